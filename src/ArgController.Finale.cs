/*
 * Runs the last stage of a boss fight. A laser aims at one player's past position, kills any
 * eligible player it touches and broadcasts each death. Around it are the laser's procedural art
 * and roar, a torn-sky effect, an exit gate, looping battle music loaded from a WAV beside the
 * plugin assembly, spiral floor searches for three bells, and finger rigs for the attack hands.
 * TickFinalLaser advances bossPhase from bossEpoch and moves bossTarget through a time-stamped
 * queue. LaserEnd, AnimateFinalLaser and UpdateLaserArt all read that target, so the beam drawn
 * and the beam that kills share one origin and one clipped end. Built objects are cached in fields
 * and built only when their field is null; ResetFinale clears those fields so the next pass
 * rebuilds them.
 */
using System;
using System.IO;
using UnityEngine;

namespace BeyondTheWall
{
    public partial class ArgController : MonoBehaviour
    {
        private void TickFinalLaser()
        {
            // bossPhase is seconds since bossEpoch, held just under 8.5, so at 10 s elapsed it
            // still reads 8.499; the finish check further down uses raw elapsed time instead, so
            // the cap cannot stop the laser from ending.
            bossPhase = Mathf.Min(8.499f, Time.unscaledTime - bossEpoch);
            PlayerCharacter target;
            // Aim lags behind the player: each frame queues the target's position one unit up with
            // the current time, then pops every sample at least LaserDelay old, leaving bossTarget
            // at the newest such sample; with a delay of 0.5 at time 10, samples stamped up to 9.5
            // are consumed. If the aim player is missing or BossCanStart fails, nothing is queued
            // or popped and bossTarget keeps its last value.
            if (sharedRoster.TryGetValue(bossAimPlayer, out target) && BossCanStart(target))
            {
                laserHistory.Enqueue(new System.Collections.Generic.KeyValuePair<float, Vector3>(
                    Time.unscaledTime, target.transform.position + Vector3.up));
                while (laserHistory.Count > 0 && laserHistory.Peek().Key <= Time.unscaledTime - FinalBossRules.LaserDelay)
                    bossTarget = laserHistory.Dequeue().Value;
            }

            // PoseBossCombatBody runs before LaserOrigin so the origin is read from the boss's
            // current pose, the same pose AnimateFinalLaser draws from.
            if (bossBody != null && FinalBossRules.LaserActive(bossPhase))
            {
                PoseBossCombatBody();
                Vector3 start = LaserOrigin();
                Vector3 end = LaserEnd(start);
                foreach (var entry in sharedRoster)
                {
                    // Only the local player and roster entries also present in sharedPeers are
                    // hit-tested; any other roster entry is skipped.
                    if (entry.Key != sharedLocal && !sharedPeers.ContainsKey(entry.Key)) continue;
                    PlayerCharacter player = entry.Value;
                    if (!BossAlive(player)) continue;
                    float graceUntil;
                    // A player whose bossGrace entry lies in the future is immune until that time
                    // passes; a player with no entry is not protected.
                    if (bossGrace.TryGetValue(entry.Key, out graceUntil) && Time.unscaledTime < graceUntil) continue;
                    // The test point sits one unit above the player's position, the same height
                    // the aim samples use, so a beam pointed at a player passes through this
                    // point.
                    Vector3 p = player.transform.position + Vector3.up;
                    if (FinalBossRules.LaserTouches(p.x, p.y, p.z, start.x, start.y, start.z, end.x, end.y, end.z))
                    {
                        // Each death stores its time and a fresh serial from the incremented
                        // counter, so two deaths never share an event number; the broadcast frame
                        // carries it and the dissolve reuses death.Event so every copy refers to
                        // the same death.
                        bossDead[entry.Key] = Time.unscaledTime;
                        bossDeathEvents[entry.Key] = ++bossDeathSerial;
                        SharedFrame death = BossDeathFrame(entry.Key);
                        BroadcastShared(death);
                        BeginBossDissolve(player, death.Event, 0f);
                    }
                }
            }

            // Ending moves bossState to 2 and records bossWonAt, which TickBossMusic uses to fade
            // the music out; from then on AnimateFinalLaser hides the beam, since it needs state
            // 1.
            if (Time.unscaledTime - bossEpoch >= FinalBossRules.LaserFinish)
            {
                bossState = 2;
                bossWonAt = Time.unscaledTime;
                HideBossAttackEffects();
                bossSendAt = 0f;
            }
        }

        /// <summary>
        /// Shortens the beam to the nearest blocking surface between start and bossTarget. A hit
        /// counts only if its collider has no attached rigidbody and is not under bossRoot;
        /// triggers are ignored and all layers are tested. RaycastAll returns hits in no set order,
        /// so the loop keeps the smallest distance. If start equals bossTarget the length is zero
        /// and start is returned.
        /// </summary>
        private Vector3 LaserEnd(Vector3 start)
        {
            Vector3 ray = bossTarget - start;
            float distance = ray.magnitude;
            foreach (RaycastHit hit in Physics.RaycastAll(start, ray.normalized, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && hit.collider.attachedRigidbody == null &&
                    !hit.transform.IsChildOf(bossRoot.transform) && hit.distance < distance) distance = hit.distance;
            }
            return start + ray.normalized * distance;
        }

        private void AnimateFinalLaser()
        {
            // Beam art shows only for state 1 with mask 7 and attack 8; any other combination
            // hides the root if it exists and does no work.
            if (bossState != 1 || bossMask != 7 || bossAttack != 8)
            {
                if (laserRoot != null) laserRoot.SetActive(false);
                return;
            }
            BuildLaserArt();
            laserRoot.SetActive(true);
            // laserRoared is cleared only by ResetFinale, so the roar plays once per finale even
            // though this runs every frame.
            if (!laserRoared)
            {
                laserRoared = true;
                PlayFinalRoar();
            }

            Vector3 start = LaserOrigin();
            Vector3 end = LaserEnd(start);
            UpdateLaserArt(start, end);
        }

        /// <summary>
        /// Synthesizes the roar once and caches it in finaleRoar: 2 s of mono at 24000 Hz, 48000
        /// samples. The fixed seed 827 makes the noise the same on every build.
        /// </summary>
        private void PlayFinalRoar()
        {
            if (finaleRoar == null)
            {
                const int rate = 24000;
                float[] samples = new float[rate * 2];
                System.Random random = new System.Random(827);
                for (int i = 0; i < samples.Length; i++)
                {
                    double t = i / (double)rate;
                    // The envelope sin(pi t/2) rises from 0 at t=0 to 1 at t=1 and falls back to 0
                    // at t=2, so the clip starts and ends silent.
                    double envelope = System.Math.Sin(System.Math.PI * t / 2d);
                    // The phase's rate of change is 95 - 34t cycles per second, so the pitch
                    // slides from 95 Hz down to 27 Hz at t=2. The three amplitudes add to at most
                    // 0.57, which stays inside the -1..1 sample range.
                    double phase = 2 * System.Math.PI * (95 * t - 17 * t * t);
                    samples[i] = (float)(envelope * (0.3 * System.Math.Sin(phase) +
                        0.14 * System.Math.Sin(phase * 1.51) + 0.13 * (random.NextDouble() * 2 - 1)));
                }
                finaleRoar = AudioClip.Create("Final distorted roar", samples.Length, 1, rate, false);
                finaleRoar.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples), 0);
            }
            // A new AudioSource is added to laserRoot for each roar; it plays non-spatially, at
            // the same loudness wherever the listener is.
            AudioSource audio = laserRoot.AddComponent<AudioSource>();
            audio.clip = finaleRoar; audio.spatialBlend = 0f; audio.volume = .65f; audio.Play();
        }

        private void AnimateSkyRip()
        {
            // The rip shows only during attack 6 in state 1 and hides once bossPhase reaches 4.6,
            // where the fade-out term below reaches its end.
            if (bossState != 1 || bossAttack != 6 || bossPhase >= 4.6f)
            {
                if (skyRipRoot != null) skyRipRoot.SetActive(false);
                return;
            }
            // Without a camera there is nowhere to place the rip; the root stays as it was and the
            // method exits.
            if (cam == null) return;
            if (skyRipRoot == null)
            {
                skyRipRoot = new GameObject("Ripped sky - jagged void and luminous torn edges");
                skyRipRoot.transform.SetParent(bossRoot.transform, false);
                // Builds a jagged lens-shaped strip of 25 columns, each with a top vertex and a
                // mirrored bottom one, spanning x from -1 to 1. Height follows a sine hump scaled
                // by 0.17 plus a tear of 0.12 on every third column, or minus 0.05 elsewhere. At
                // the middle column (12, a multiple of 3) the height is 0.29; at column 13 it is
                // about 0.99 × 0.12 ≈ 0.12, which gives the torn edge.
                var vertices = new System.Collections.Generic.List<Vector3>(); var triangles = new System.Collections.Generic.List<int>();
                const int segments = 24;
                for (int i = 0; i <= segments; i++)
                {
                    float u = (i / (float)segments - .5f) * 2f, tear = i % 3 == 0 ? .12f : -.05f;
                    float height = Mathf.Sin(i / (float)segments * Mathf.PI) * (.17f + tear);
                    vertices.Add(new Vector3(u, height, 0)); vertices.Add(new Vector3(u, -height, 0));
                    // Each pair of neighbouring columns adds a quad as two triangles, 24 quads and
                    // 144 indices in all.
                    if (i > 0) { int v = (i - 1) * 2; triangles.AddRange(new[] { v, v + 1, v + 2, v + 1, v + 3, v + 2 }); }
                }
                var mesh = new Mesh();
                mesh.vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(vertices.ToArray());
                mesh.triangles = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(triangles.ToArray());
                mesh.RecalculateBounds(); mesh.RecalculateNormals(); bossMeshes.Add(mesh);
                // The rim is queued at 2499, before the void at 2500, and scaled 1.01 by 1.12, so
                // the void draws over its middle and only the glowing border stays visible.
                Material voidMat = BossTransparent(new Color(.002f, 0, .008f, 1), 0); voidMat.renderQueue = 2500;
                Material light = BossTransparent(new Color(.65f, .35f, 1, .9f), 4); light.renderQueue = 2499;
                foreach (bool rim in new[] { true, false })
                {
                    GameObject edge = new GameObject(rim ? "Luminous torn rim" : "Starless hole in sky");
                    edge.transform.SetParent(skyRipRoot.transform, false);
                    edge.transform.localScale = rim ? new Vector3(1.01f, 1.12f, 1) : Vector3.one;
                    edge.AddComponent<MeshFilter>().sharedMesh = mesh;
                    edge.AddComponent<MeshRenderer>().sharedMaterial = rim ? light : voidMat;
                }
            }
            skyRipRoot.SetActive(true);
            // In a custom arena the rip sits 75 units out; elsewhere it sits at 80% of the far
            // clip plane, capped at 1500, so it stays inside the camera's view range.
            float distance = customArenaRoot != null ? 75f : Mathf.Min(1500f, cam.farClipPlane * 0.8f);
            Vector3 direction = (Vector3.up * .8f + finalWalk.forward * .6f).normalized;
            skyRipRoot.transform.position = cam.transform.position + direction * distance;
            // LookRotation(-direction) turns the quad to face back toward the camera;
            // finalWalk.forward fixes which way its local up points.
            skyRipRoot.transform.rotation = Quaternion.LookRotation(-direction, finalWalk.forward);
            // reveal is a fade-in term over the first 0.9 of phase times a fade-out term whose
            // input reaches 1 at phase 4.6. Width is 1.4 × distance per mesh unit, and height
            // grows with reveal.
            float reveal = FinalBossRules.Smooth(bossPhase / .9f) * (1 - FinalBossRules.Smooth((bossPhase - 4f) / .6f));
            skyRipRoot.transform.localScale = new Vector3(distance * 1.4f, distance * reveal, 1);
        }

        /// <summary>
        /// Clears finale references so later frames rebuild the laser, rip and gate from scratch.
        /// Of the objects built here, only the roar clip is destroyed in this method.
        /// </summary>
        private void ResetFinale()
        {
            ResetLaserArt(); exitRift = null; laserRoot = null; skyRipRoot = null; laserEye = null; laserBeam = null;
            arenaArrived = laserRoared = false; arrivalRetry = 0; laserHistory.Clear(); arenaProtected.Clear();
            // Only the Destroy is guarded by the null check; the field is set to null either way.
            if (finaleRoar != null) UnityEngine.Object.Destroy(finaleRoar); finaleRoar = null;
        }

        /// <summary>
        /// Builds the beam parts once, all at the origin with unit scale; UpdateLaserArt positions
        /// and sizes them every frame. UpdateLaserArt groups coils in runs of 16 and ring segments
        /// in 32 steps per circle, so it depends on how the three arrays are sized.
        /// </summary>
        private void BuildLaserArt()
        {
            if (laserRoot != null) return;
            laserRoot = new GameObject("Charged eye beam - layered plasma");
            laserRoot.transform.SetParent(bossRoot.transform, false);
            Material core = BossGlow(new Color(1, .94f, .8f));
            Material sheath = BossTransparent(new Color(1, .07f, .14f, .48f), 4);
            Material halo = BossTransparent(new Color(.8f, .03f, .18f, .1f), 2);
            Material ember = BossGlow(new Color(1, .4f, .15f));
            laserEye = BossPart(laserRoot, "White-hot iris", PrimitiveType.Sphere, Vector3.zero, Vector3.one, core).transform;
            laserBeam = BossPart(laserRoot, "White-hot beam core", PrimitiveType.Cylinder, Vector3.zero, Vector3.one, core).transform;
            laserSheath = BossPart(laserRoot, "Plasma sheath", PrimitiveType.Cylinder, Vector3.zero, Vector3.one, sheath).transform;
            laserHalo = BossPart(laserRoot, "Soft atmospheric glow", PrimitiveType.Cylinder, Vector3.zero, Vector3.one, halo).transform;
            laserImpact = BossPart(laserRoot, "Contact flare", PrimitiveType.Sphere, Vector3.zero, Vector3.one, core).transform;
            laserGuide = BossPart(laserRoot, "Non-damaging aim guide", PrimitiveType.Cylinder, Vector3.zero, Vector3.one, sheath).transform;
            for (int i = 0; i < laserCoils.Length; i++)
                laserCoils[i] = BossPart(laserRoot, "Travelling plasma strand", PrimitiveType.Cylinder,
                    Vector3.zero, Vector3.one, ember).transform;
            for (int i = 0; i < laserCharge.Length; i++)
                laserCharge[i] = BossPart(laserRoot, "Contracting iris ring", PrimitiveType.Cylinder,
                    Vector3.zero, Vector3.one, ember).transform;
            for (int i = 0; i < laserSparks.Length; i++)
                laserSparks[i] = BossPart(laserRoot, "Contact spark", PrimitiveType.Sphere,
                    Vector3.zero, Vector3.one, ember).transform;
            GameObject eyeLightObject = new GameObject("Eye charge illumination");
            eyeLightObject.transform.SetParent(laserRoot.transform, false);
            laserSourceLight = eyeLightObject.AddComponent<Light>();
            GameObject impactLightObject = new GameObject("Contact illumination");
            impactLightObject.transform.SetParent(laserRoot.transform, false);
            laserImpactLight = impactLightObject.AddComponent<Light>();
            // Both point lights share one colour, a range of 16 and no shadows; only their
            // positions and intensities differ, set per frame.
            foreach (Light light in new[] { laserSourceLight, laserImpactLight })
            {
                light.type = LightType.Point; light.color = new Color(1, .12f, .05f);
                light.range = 16; light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Stretches a primitive whose long axis is local Y to span from-to. Unity's cylinder is 2
        /// units tall, so a 10-unit span gets a Y scale of 5. Rotation is skipped for near-zero
        /// spans to avoid normalizing a zero vector, so the part keeps its previous rotation.
        /// </summary>
        private void BeamSegment(Transform part, Vector3 from, Vector3 to, float diameter)
        {
            Vector3 delta = to - from;
            part.position = (from + to) * .5f;
            if (delta.sqrMagnitude > .00001f)
                part.rotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
            part.localScale = new Vector3(diameter, delta.magnitude * .5f, diameter);
        }

        private void UpdateLaserArt(Vector3 origin, Vector3 end)
        {
            float phase = bossPhase;
            bool firing = FinalBossRules.LaserActive(phase);
            // charge eases toward 1 as phase approaches LaserFire. retreat holds at 1 until
            // LaserStop and then drops to 0 over 0.6, shrinking and dimming the eye.
            float charge = FinalBossRules.Smooth(phase / FinalBossRules.LaserFire);
            float retreat = 1f - FinalBossRules.Smooth((phase - FinalBossRules.LaserStop) / .6f);

            // u and v form a basis perpendicular to the beam for the coils, rings and sparks. A
            // zero-length beam falls back to pointing down, and a vertical beam, whose cross
            // product with up vanishes, falls back to u = right.
            Vector3 axis = (end - origin).normalized;
            if (axis.sqrMagnitude < .01f) axis = Vector3.down;
            Vector3 u = Vector3.Cross(axis, Vector3.up).normalized;
            if (u.sqrMagnitude < .01f) u = Vector3.right;
            Vector3 v = Vector3.Cross(u, axis).normalized;

            laserEye.position = origin;
            laserEye.localScale = Vector3.one * (.35f + charge * 1.8f) * retreat;
            laserSourceLight.transform.position = origin;
            laserSourceLight.intensity = (firing ? 5f : charge * 3f) * retreat;
            laserImpactLight.transform.position = end;
            laserImpactLight.intensity = firing ? 4 : 0;
            laserImpact.gameObject.SetActive(firing);
            laserImpact.position = end;
            laserImpact.localScale = Vector3.one * (1.1f + .18f * Mathf.Sin(phase * 25f));

            // The thin guide is drawn only before LaserFire, as an aim telegraph; the core, sheath
            // and halo appear only while firing.
            laserGuide.gameObject.SetActive(phase < FinalBossRules.LaserFire);
            BeamSegment(laserGuide, origin, end, .045f);
            foreach (Transform part in new[] { laserBeam, laserSheath, laserHalo })
                part.gameObject.SetActive(firing);
            BeamSegment(laserBeam, origin, end, .5f);
            BeamSegment(laserSheath, origin, end, 1.25f);
            BeamSegment(laserHalo, origin, end, 1.8f);

            for (int i = 0; i < laserCoils.Length; i++)
            {
                Transform coil = laserCoils[i]; coil.gameObject.SetActive(firing);
                if (!firing) continue;
                // Each run of 16 consecutive coils forms one helical strand, and each strand is
                // offset by a third of a turn. A strand winds 20 radians along the beam and spins
                // at 15 radians per second, so the helix appears to travel.
                int strand = i / 16; int local = i % 16;
                float begin = local / 16f; float finish = (local + 1) / 16f;
                float offset = phase * 15f - strand * Mathf.PI * 2 / 3;
                float aB = begin * 20f - offset, aE = finish * 20f - offset;
                // The helix radius 0.55·sin(pi·t) is zero at both ends, so strands pinch into the
                // eye and the impact point; the middle segment, begin 0.5, sits at the full 0.55.
                Vector3 b = Vector3.Lerp(origin, end, begin) + (u * Mathf.Cos(aB) + v * Mathf.Sin(aB)) * (.55f * Mathf.Sin(begin * Mathf.PI));
                Vector3 e = Vector3.Lerp(origin, end, finish) + (u * Mathf.Cos(aE) + v * Mathf.Sin(aE)) * (.55f * Mathf.Sin(finish * Mathf.PI));
                BeamSegment(coil, b, e, .045f);
            }
            for (int i = 0; i < laserCharge.Length; i++)
            {
                // Ring segments cover 1/32 of a turn each and circle the eye at 1.8 radians per
                // second. Their radius shrinks from 5 to 1.3 while charging and holds at 1.6 while
                // firing; they vanish at LaserStop.
                Transform ring = laserCharge[i]; ring.gameObject.SetActive(phase < FinalBossRules.LaserStop);
                if (phase >= FinalBossRules.LaserStop) continue;
                float a = i * Mathf.PI * 2 / 32f + phase * 1.8f;
                float b = (i + 1) * Mathf.PI * 2 / 32f + phase * 1.8f;
                float r = firing ? 1.6f : Mathf.Lerp(5f, 1.3f, charge);
                BeamSegment(ring, origin + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r,
                    origin + (u * Mathf.Cos(b) + v * Mathf.Sin(b)) * r, .09f);
            }
            for (int i = 0; i < laserSparks.Length; i++)
            {
                Transform spark = laserSparks[i]; spark.gameObject.SetActive(firing);
                if (!firing) continue;
                // Each spark loops t from 0 to 1 about 1.8 times a second, offset per index so
                // sparks are out of step. It moves out to radius 2 around the axis and arcs back
                // along the beam by up to 1.4 at t = 0.5, shrinking to nothing by t = 1.
                float t = Mathf.Repeat(phase * 1.8f + i * .137f, 1f);
                // A fixed angle step per index fans successive sparks around the beam axis instead
                // of stacking them.
                float angle = i * 2.39996f;
                spark.position = end + (u * Mathf.Cos(angle) + v * Mathf.Sin(angle)) * t * 2
                    - axis * Mathf.Sin(t * Mathf.PI) * 1.4f;
                spark.localScale = Vector3.one * (.13f * (1 - t));
            }
        }

        /// <summary>
        /// Nulls the cached laser parts and lights; laserEye, laserBeam and laserRoot are cleared
        /// by ResetFinale instead.
        /// </summary>
        private void ResetLaserArt()
        {
            laserGuide = laserSheath = laserHalo = laserImpact = null;
            laserSourceLight = laserImpactLight = null;
            for (int i = 0; i < laserCoils.Length; i++) laserCoils[i] = null;
            for (int i = 0; i < laserCharge.Length; i++) laserCharge[i] = null;
            for (int i = 0; i < laserSparks.Length; i++) laserSparks[i] = null;
        }

        /// <summary>
        /// Undoes the gate's side effect in a custom arena by re-enabling the North enclosure
        /// renderer that BuildExitRift hides.
        /// </summary>
        private void HideExitRift()
        {
            if (exitRift != null) exitRift.SetActive(false);
            if (customArenaRoot != null)
            {
                Transform shell = customArenaRoot.transform.Find("North enclosure");
                if (shell != null)
                {
                    var renderer = shell.GetComponent<Renderer>();
                    if (renderer != null) renderer.enabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the gate once, 57 units ahead of and 48 above bossClearing and aligned with
        /// finalWalk. In a custom arena the North enclosure renderer is turned off so the gate can
        /// be seen; HideExitRift turns it back on.
        /// </summary>
        private void BuildExitRift()
        {
            if (exitRift != null) return;
            exitRift = new GameObject("Retreat gate - beyond the observatory");
            exitRift.transform.SetParent(bossRoot.transform, false);
            exitRift.transform.SetPositionAndRotation(bossClearing + finalWalk.forward * 57f +
                Vector3.up * 48f, finalWalk.rotation);
            if (customArenaRoot != null)
            {
                Transform shell = customArenaRoot.transform.Find("North enclosure");
                if (shell != null)
                {
                    var renderer = shell.GetComponent<Renderer>();
                    if (renderer != null) renderer.enabled = false;
                }
            }
            Material hole = BossMaterial(new Color(.003f, .002f, .008f));
            Material glow = BossGlow(new Color(1, .28f, .07f));
            BossPart(exitRift, "Black escape opening", PrimitiveType.Cube, Vector3.zero,
                new Vector3(100, 104, .3f), hole);
            // 48 glowing shards sit on an ellipse of radii 47 by 48 around the 100 by 104 black
            // panel, just in front of it at z -0.4, each rolled to its own angle so they trace the
            // rim.
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2 / 48;
                BossPart(exitRift, "Burning fractured rim", PrimitiveType.Cube,
                    new Vector3(Mathf.Cos(angle) * 47, Mathf.Sin(angle) * 48, -.4f),
                    new Vector3(.4f, 6, .25f), glow).transform.localRotation =
                    Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg);
            }
        }

        private void LoadBossMusic()
        {
            try
            {
                string directory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                // Parses a RIFF/WAVE file by walking its chunks. Each chunk is checked against the
                // stream length before it is read, and a size above int.MaxValue throws
                // OverflowException from the checked cast. Every failure lands in the catch, which
                // leaves bossAudio null so music is skipped.
                using (var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(Path.Combine(directory, "BossBattle.wav")))))
                {
                    if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Expected RIFF WAV");
                    reader.ReadUInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Expected WAVE");
                    int channels = 0, rate = 0, bits = 0, format = 0; byte[] pcm = null;
                    while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                    {
                        string chunk = new string(reader.ReadChars(4)); int size = checked((int)reader.ReadUInt32());
                        long next = reader.BaseStream.Position + size;
                        if (next > reader.BaseStream.Length) throw new InvalidDataException("Truncated WAV chunk");
                        if (chunk == "fmt ")
                        {
                            if (size < 16) throw new InvalidDataException("Invalid format chunk");
                            format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32();
                            // The fmt chunk's byte-rate and block-align fields are read and
                            // dropped; any extra fmt bytes are skipped by jumping to next.
                            reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16();
                        }
                        else if (chunk == "data") { pcm = reader.ReadBytes(size); }
                        // RIFF pads odd-sized chunks to an even length, so size & 1 adds the pad
                        // byte; a 7-byte chunk advances 8.
                        reader.BaseStream.Position = next + (size & 1);
                    }
                    // Only 16-bit integer PCM with one or two channels at 8000 Hz or more is
                    // accepted, with whole frames only; stereo data must be a multiple of 4 bytes.
                    if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || pcm == null || pcm.Length % (channels * 2) != 0)
                        throw new InvalidDataException("Expected 16-bit PCM mono/stereo WAV");
                    var samples = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(pcm.Length / 2);
                    for (int i = 0; i < samples.Length; i++)
                        samples[i] = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)) / 32768f;
                    // Clip length is given in frames, so samples are divided by the channel count;
                    // the interleaved buffer is uploaded as is.
                    bossClip = AudioClip.Create("Hopes And Dreams", samples.Length / channels, channels, rate, false);
                    if (!bossClip.SetData(samples, 0)) throw new InvalidDataException("Audio sample upload failed");
                }
                bossAudio = gameObject.AddComponent<AudioSource>();
                bossAudio.playOnAwake = false; bossAudio.clip = bossClip; bossAudio.loop = true;
                bossAudio.spatialBlend = 0f; bossAudio.volume = 0.22f;
                Plugin.LogSource.LogInfo("Final battle music loaded: " + bossClip.length.ToString("F1") + " seconds.");
            }
            catch (Exception e)
            {
                Plugin.LogSource.LogWarning("Battle music unavailable; encounters remain active: " + e.Message);
            }
        }

        private void TickBossMusic()
        {
            // Loading is tried once, on the first tick with bossState 1; DisposeBossMusic clears
            // the flag so a later fight can try again.
            if (bossState == 1 && !bossMusicAttempted) { bossMusicAttempted = true; LoadBossMusic(); }
            if (bossAudio == null) return;
            if (bossState == 1)
            {
                bossAudio.volume = 0.22f;
                if (!bossAudio.isPlaying) bossAudio.Play();
                return;
            }

            // Outside state 1 the volume follows MusicVolume of the time since bossWonAt, and
            // playback stops once that reaches zero.
            bossAudio.volume = FinalBossRules.MusicVolume(Time.unscaledTime - bossWonAt);
            if (bossAudio.volume <= 0f) bossAudio.Stop();
        }

        private void DisposeBossMusic()
        {
            if (bossAudio != null) { bossAudio.Stop(); UnityEngine.Object.Destroy(bossAudio); }
            if (bossClip != null) UnityEngine.Object.Destroy(bossClip);
            bossAudio = null; bossClip = null; bossMusicAttempted = false;
        }

        /// <summary>
        /// Searches outward for a clear floor near desired: rings of radius 0 to 16 units, 8 spokes
        /// 45° apart in finalWalk's horizontal plane, up to 136 probes, each cast from 20 units
        /// above. Ring 0 tests the same point eight times. A spot passes if BossFloor finds floor
        /// within 50, ArenaFloorHeight accepts its height, no rigidbody-free solid collider lies
        /// within 0.65 of the point 1.2 above it, and no placed bell is within 4. On failure floor
        /// is set to desired.
        /// </summary>
        private bool FindBellFloor(Vector3 desired, out Vector3 floor)
        {
            for (int ring = 0; ring <= 16; ring++)
            {
                for (int spoke = 0; spoke < 8; spoke++)
                {
                    float angle = spoke * Mathf.PI / 4f;
                    Vector3 probe = desired + finalWalk.right * (Mathf.Cos(angle) * ring) +
                        finalWalk.forward * (Mathf.Sin(angle) * ring) + Vector3.up * 20f;
                    if (!BossFloor(probe, 50f, out floor) || !ArenaFloorHeight(floor.y)) continue;
                    bool clear = true;
                    foreach (Collider one in Physics.OverlapSphere(floor + Vector3.up * 1.2f, .65f,
                        ~0, QueryTriggerInteraction.Ignore))
                        if (one != null && one.attachedRigidbody == null) { clear = false; break; }
                    for (int slot = 0; slot < 3; slot++)
                        if (bossBellReady[slot] && bossBells[slot] != null &&
                            Vector3.Distance(bossBells[slot].transform.position, floor + Vector3.up * 1.2f) < 4f) clear = false;
                    if (clear) return true;
                }
            }
            floor = desired; return false;
        }

        private bool TryBellFloor(Vector3 desired, out Vector3 floor)
        {
            // Any exception is logged and treated as no floor found, so RetryBossBellPlacement
            // tries that bell again on its next one-second attempt.
            try { return FindBellFloor(desired, out floor); }
            catch (Exception e) { floor = desired; Plugin.LogSource.LogWarning("Bell floor placement will retry: " + e.Message); return false; }
        }

        private void RetryBossBellPlacement()
        {
            // Only the shared driver places bells, at most once per second, and only until
            // BossArenaReady reports the arena ready.
            if (!SharedDriver || BossArenaReady || Time.unscaledTime < bossBellRetryAt) return;
            bossBellRetryAt = Time.unscaledTime + 1f;
            for (int i = 0; i < 3; i++)
            {
                if (bossBellReady[i] || bossBells[i] == null) continue;
                Vector3 desired = BossBellDesired(i) + Vector3.up;
                Vector3 floor;
                if (!TryBellFloor(desired, out floor)) continue;
                // Bells sit 1.2 above the floor found, the same height FindBellFloor used for its
                // clearance and spacing checks.
                bossBells[i].transform.position = floor + Vector3.up * 1.2f;
                bossBellReady[i] = true;
                Plugin.LogSource.LogInfo("Boss bell " + (i + 1) + " placed at " + floor);
            }
            if (BossArenaReady) Plugin.LogSource.LogInfo("Wall boss visible; all three entrance bells placed.");
        }

        private void BuildBossFingers(Material dark)
        {
            for (int hand = 0; hand < 2; hand++)
            {
                for (int i = 0; i < 5; i++)
                {
                    var joint = BossPart(attackHands[hand].gameObject, "Articulated knuckle", PrimitiveType.Sphere,
                        new Vector3((i - 2) * .19f, 0, .35f), new Vector3(.17f, .25f, .22f), dark).transform;
                    var tip = BossPart(joint.gameObject, "Hooked fingertip", PrimitiveType.Capsule,
                        new Vector3(0, 0, .65f), new Vector3(.7f, .7f, 1.7f), dark).transform;
                    // Finger transforms are packed per hand in blocks of 10: slot hand·10 + i·2
                    // holds finger i's knuckle and the next slot its tip. The tip is parented to
                    // the knuckle, so its curl adds to the knuckle's.
                    bossFingers[hand * 10 + i * 2] = joint; bossFingers[hand * 10 + i * 2 + 1] = tip;
                }
            }
        }

        private void AnimateBossFingers(int hand, float wind, float strike, float recover)
        {
            for (int i = 0; i < 5; i++)
            {
                // Grip rises mostly with strike and a little with wind, and each finger lags by
                // 0.035 more. With strike 0.5 and no wind or recover, finger 0 grips 0.65 and
                // finger 4 grips 0.51; recover 1 opens them all.
                float grip = Mathf.Clamp01(strike * 1.3f + wind * .35f - i * .035f) * (1f - recover);
                // Knuckles curl up to 65° and splay by (i-2)·(12-8·grip): an open hand fans ±24°,
                // a full grip narrows that to ±8°. Tips add up to 55° more curl.
                bossFingers[hand * 10 + i * 2].localRotation = Quaternion.Euler(-65 * grip, (i - 2) * (12 - 8 * grip), 0);
                bossFingers[hand * 10 + i * 2 + 1].localRotation = Quaternion.Euler(55 * grip, 0, 0);
            }
        }

        private Material BossGlow(Color color)
        {
            Material value = BossMaterial(color);
            // Emission at twice the base colour is set only when the shader has an _EmissionColor
            // property; otherwise the plain material is returned.
            if (value.HasProperty("_EmissionColor")) { value.SetColor("_EmissionColor", color * 2); value.EnableKeyword("_EMISSION"); }
            return value;
        }

        private GameObject BossShard(GameObject parent, string name, Material material)
        {
            return DetailedCrystal(parent, name);
        }
        private void BuildBossDetail()
        {
            // Creates every impact splinter and rift-rim piece up front under detailRoot, one per
            // array slot, at unit scale with no offset.
            detailRoot = new GameObject("Pooled boss impact and rift detail"); detailRoot.transform.SetParent(bossRoot.transform, false);
            Material debrisMaterial = BossMaterial(new Color(.12f, .085f, .1f));
            Material glow = BossGlow(new Color(.32f, .64f, .85f));
            for (int i = 0; i < impactDebris.Length; i++)
                impactDebris[i] = BossPart(detailRoot, "Impact splinter", PrimitiveType.Cube,
                    Vector3.zero, Vector3.one, debrisMaterial).transform;
            for (int i = 0; i < riftRim.Length; i++)
                riftRim[i] = BossPart(detailRoot, "Fractured luminous rift edge", PrimitiveType.Capsule,
                    Vector3.zero, Vector3.one, glow).transform;
        }
    }
}
