/*
 * Runs the death sequence for a player erased by the boss, plus two boss attack visuals and arena
 * arrival placement. BeginBossDissolve hides the player's renderers and builds eroding mesh copies
 * and floating digits under one root object. For a local player it also freezes input, physics,
 * cursor and camera. Per-frame methods then erode those copies, fade the voice, and keep the local
 * player and camera pinned. RequestBossRespawn finds safe ground and sends the respawn request.
 * EndBossDissolve restores whatever was saved and destroys the generated objects, and it is the
 * only place entries leave bossDissolves.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BeyondTheWall
{
    public partial class ArgController : MonoBehaviour
    {
        /// <summary>
        /// True only while the entry keyed by sharedLocal exists and its player is the local one.
        /// </summary>
        private bool BossLocalDead => bossDissolves.TryGetValue(sharedLocal, out BossDissolve dissolving) && dissolving.player != null && dissolving.player.isLocalPlayer;

        /// <summary>
        /// age backdates the start, so a dissolve can join mid-way. With age 1.5, the first tick
        /// already sees elapsed 1.5. An id of 0, a missing rigidbody, or an id already dissolving
        /// makes the call do nothing.
        /// </summary>
        private void BeginBossDissolve(PlayerCharacter p, uint serial, float age)
        {
            var id = BossId(p);
            if (p == null || p.rb == null || id == 0 || bossDissolves.ContainsKey(id)) return;
            var d = new BossDissolve { player = p, serial = serial, start = Time.unscaledTime - age, position = p.transform.position, rotation = p.transform.rotation, bodyPosition = p.rb.position, bodyRotation = p.rb.rotation };
            // The entry is registered before any setup, so the catch block can hand it to
            // EndBossDissolve and undo partial work.
            bossDissolves[id] = d;
            try
            {
                // Only the local player has its bypass flags, kinematic state, cursor, physics
                // snapshot and camera pose saved. EndBossDissolve restores exactly these.
                if (p.isLocalPlayer)
                {
                    d.update = p.bypassUpdate; d.late = p.bypassLateUpdate; d.fixedUpdate = p.bypassFixedUpdate; d.wasKinematic = p.rb.isKinematic;
                    SetDebugMenu(false); d.cursor = Cursor.visible; d.cursorLock = Cursor.lockState;
                    d.physics = new HostPhysicsSnapshot(p);
                    p.bypassUpdate = p.bypassLateUpdate = p.bypassFixedUpdate = true; p.rb.isKinematic = true;
                    d.camera = Camera.main;
                    if (d.camera != null) { d.cameraPosition = d.camera.transform.position; d.cameraRotation = d.camera.transform.rotation; }
                    Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
                }
                // Every copy and digit is parented here, so destroying this one object clears all
                // generated visuals.
                d.root = new GameObject("Binary disintegration " + id);
                foreach (var renderer in p.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers under a Prop are left alone. Every other renderer is tracked with
                    // its prior forceRenderingOff value, so it can be restored later, even when no
                    // copy is made.
                    if (renderer == null || renderer.GetComponentInParent<Prop>() != null) continue;
                    var part = new DissolvePart { original = renderer, hidden = renderer.forceRenderingOff };
                    d.parts.Add(part);
                    var lowered = renderer.name.ToLowerInvariant();
                    // For the local player, renderers named with these suffixes are copied even
                    // when disabled.
                    bool localUnderside = p.isLocalPlayer && (lowered.EndsWith("_mesh") || lowered.EndsWith("_visualiser"));
                    bool copyWasActive = renderer.gameObject.activeInHierarchy && (renderer.enabled || localUnderside);
                    renderer.forceRenderingOff = true;
                    if (!copyWasActive) continue;
                    var filter = renderer.GetComponent<MeshFilter>();
                    var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                    Mesh mesh = null;
                    // Skinned meshes are baked in their current pose. Static meshes are only
                    // cloned when readable, because the per-triangle timing below needs vertex
                    // access. Anything else stays hidden with no copy.
                    if (skinned != null) { mesh = new Mesh(); skinned.BakeMesh(mesh); }
                    else if (filter != null && filter.sharedMesh != null && filter.sharedMesh.isReadable) mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                    if (mesh == null) continue;
                    part.mesh = mesh;
                    var copy = new GameObject("Eroding " + renderer.name);
                    // The root sits at the world origin, so the world pose and lossyScale applied
                    // next reproduce the original placement.
                    copy.transform.SetParent(d.root.transform, false);
                    part.copy = copy;
                    copy.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
                    copy.transform.localScale = renderer.transform.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var copyRenderer = copy.AddComponent<MeshRenderer>();
                    copyRenderer.sharedMaterials = renderer.sharedMaterials;
                    var block = new MaterialPropertyBlock();
                    // The source renderer's property block is copied so per-renderer material
                    // overrides still show on the copy.
                    renderer.GetPropertyBlock(block);
                    copyRenderer.SetPropertyBlock(block);
                    var vertices = mesh.vertices;
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        var sourceTriangles = mesh.GetTriangles(sub);
                        var triangles = new int[sourceTriangles.Length];
                        var times = new float[sourceTriangles.Length / 3];
                        // The triangle list is copied so TickDissolves can rebuild each frame's
                        // subset from the full list after the mesh itself has shrunk.
                        for (int i = 0; i < sourceTriangles.Length; i++) triangles[i] = sourceTriangles[i];
                        for (int i = 0; i < times.Length; i++)
                        {
                            // Each triangle's time comes from its centroid height above the start
                            // position over a 2-unit range. A centroid 1 unit up gives height 0.5,
                            // which becomes 0.35 + 1.35 plus up to 0.45 random, so it vanishes
                            // between 1.7 and 2.15 s. Lower triangles erode first, and the top
                            // finishes by 3.5 s.
                            float height = Mathf.Clamp01((copy.transform.TransformPoint((vertices[triangles[i * 3]] + vertices[triangles[i * 3 + 1]] + vertices[triangles[i * 3 + 2]]) / 3f).y - d.position.y) / 2f);
                            times[i] = 0.35f + height * 2.7f + (float)rng.NextDouble() * 0.45f;
                        }
                        part.triangles.Add(triangles); part.times.Add(times);
                    }
                }
                var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                // Spawns 192 alternating "0"/"1" text signs. Each defaults to a random point in a
                // 1 by 1.9 by 1 box over the feet.
                for (int i = 0; i < 192; i++)
                {
                    var sign = new GameObject(i % 2 == 0 ? "0" : "1");
                    sign.transform.SetParent(d.root.transform, false);
                    var text = sign.AddComponent<TextMesh>();
                    text.text = sign.name; text.font = font; text.fontSize = 32; text.characterSize = 0.12f;
                    text.anchor = TextAnchor.MiddleCenter; text.color = new Color(0.3f, 1f, 0.85f, 1f);
                    if (font != null) sign.GetComponent<MeshRenderer>().sharedMaterial = font.material;
                    Vector3 position = d.position + new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() * 1.9f, (float)rng.NextDouble() - 0.5f);
                    if (d.parts.Count > 0)
                    {
                        // When copies exist, each sign is moved onto a vertex of part i % count.
                        // The stride gives a spread of indices: with 100 vertices, sign 1 uses
                        // vertex 19.
                        var link = d.parts[i % d.parts.Count];
                        if (link.mesh != null && link.copy != null)
                        {
                            var vertices = link.mesh.vertices;
                            if (vertices.Length > 0) position = link.copy.transform.TransformPoint(vertices[(i * 7919) % vertices.Length]);
                        }
                    }
                    float height = Mathf.Clamp01((position.y - d.position.y) / 2f);
                    // A sign's delay uses the same height formula as the triangles, without the
                    // random term. Its velocity drifts up between 0.5 and 1.5 units per second,
                    // and sideways within ±1 on x and z.
                    d.digits.Add(new DissolveDigit { t = sign.transform, text = text, origin = position, delay = 0.35f + height * 2.7f, velocity = new Vector3((float)rng.NextDouble() * 2f - 1f, 0.5f + (float)rng.NextDouble(), (float)rng.NextDouble() * 2f - 1f) });
                    sign.SetActive(false);
                }
            }
            catch
            {
                // Forced cleanup undoes whatever was set up before the failure. The exception is
                // then rethrown.
                EndBossDissolve(id, true);
                throw;
            }
        }

        private void TickDissolves()
        {
            // Iterates a copy of the keys because EndBossDissolve removes entries during the loop.
            foreach (var entry in new List<ulong>(bossDissolves.Keys))
            {
                var d = bossDissolves[entry];
                // A destroyed or deactivated player ends the dissolve forcibly, skipping the local
                // ready check.
                if (d.player == null || !d.player.gameObject.activeInHierarchy) { EndBossDissolve(entry, true); continue; }
                float elapsed = Time.unscaledTime - d.start;
                // Every 0.25 s the player is rescanned. Renderers that appeared after the start
                // get hidden and tracked with their prior flag, so EndBossDissolve restores them
                // too. They get no eroding copy.
                if (elapsed >= d.visibilityScan)
                {
                    d.visibilityScan = elapsed + .25f;
                    foreach (var renderer in d.player.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer == null || renderer.GetComponentInParent<Prop>() != null) continue;
                        bool tracked = false;
                        foreach (var trackedPart in d.parts) if (trackedPart.original == renderer) { tracked = true; break; }
                        if (!tracked) d.parts.Add(new DissolvePart { original = renderer, hidden = renderer.forceRenderingOff });
                        renderer.forceRenderingOff = true;
                    }
                }
                foreach (var part in d.parts)
                {
                    if (part.original != null) part.original.forceRenderingOff = true;
                    // Copies are rebuilt at most every 0.08 s. After 3.6 s, past the latest
                    // possible triangle time of 3.5, the copy is simply deactivated.
                    if (part.copy != null && part.mesh != null && elapsed >= part.next)
                    {
                        part.next = elapsed + 0.08f;
                        if (elapsed >= 3.6f) { part.copy.SetActive(false); continue; }
                        for (int sub = 0; sub < part.triangles.Count; sub++)
                        {
                            var all = part.triangles[sub]; var times = part.times[sub]; var kept = new List<int>(all.Length);
                            // Keeps only triangles whose scheduled time has not yet passed. The
                            // mesh is shrunk in place, without recalculating bounds.
                            for (int i = 0; i < times.Length; i++) if (elapsed < times[i]) { kept.Add(all[i * 3]); kept.Add(all[i * 3 + 1]); kept.Add(all[i * 3 + 2]); }
                            part.mesh.SetTriangles(kept.ToArray(), sub, false);
                        }
                    }
                }
                foreach (var digit in d.digits)
                {
                    float digitAge = elapsed - digit.delay;
                    // Each sign is shown for 3 s after its delay. It moves linearly, faces the
                    // same way as the main camera, and its alpha fades from 1 to 0.
                    digit.t.gameObject.SetActive(digitAge >= 0f && digitAge < 3f);
                    if (digitAge < 0f || digitAge >= 3f) continue;
                    digit.t.position = digit.origin + digit.velocity * digitAge;
                    var camera = Camera.main;
                    if (camera != null) digit.t.rotation = camera.transform.rotation;
                    digit.text.color = new Color(0.3f, 1f, 0.85f, 1f - digitAge / 3f);
                }
                // The voice starts fading at echoAt, with time measured from that point.
                if (elapsed >= d.echoAt) UpdateDissolvingVoice(d, elapsed - d.echoAt);
                if (d.player.isLocalPlayer)
                {
                    HoldBossPlayer(d);
                    Cursor.visible = true;
                    Cursor.lockState = CursorLockMode.None;
                    // Respawn by key needs the full Dissolve duration to have passed and the
                    // window to be focused. The key state is read through its 0x8000 bit. This
                    // shares the one-second throttle in RequestBossRespawn with the on-screen
                    // button.
                    if (elapsed >= FinalBossRules.Dissolve && Application.isFocused && (GetAsyncKeyState(13) & 0x8000) != 0) RequestBossRespawn(d, entry);
                }
            }
        }

        /// <summary>
        /// Re-applies the freeze and snaps both the transform and the rigidbody back to the
        /// captured pose. It is called from the tick, late and fixed-step paths, so nothing else
        /// can move the player in between.
        /// </summary>
        private void HoldBossPlayer(BossDissolve d)
        {
            var p = d.player;
            if (p == null || p.rb == null || !p.isLocalPlayer) return;
            p.bypassUpdate = p.bypassLateUpdate = p.bypassFixedUpdate = true;
            p.rb.isKinematic = true;
            p.transform.SetPositionAndRotation(d.position, d.rotation);
            p.rb.position = d.bodyPosition; p.rb.rotation = d.bodyRotation;
        }

        /// <summary>
        /// Repeats the hiding and voice update, then places the local camera orbiting the frozen
        /// body.
        /// </summary>
        private void BossLateUpdate()
        {
            foreach (var d in bossDissolves.Values)
            {
                foreach (var part in d.parts) if (part.original != null) part.original.forceRenderingOff = true;
                float elapsed = Time.unscaledTime - d.start;
                if (elapsed >= d.echoAt) UpdateDissolvingVoice(d, elapsed - d.echoAt);
                if (d.player != null && d.player.isLocalPlayer)
                {
                    HoldBossPlayer(d);
                    if (d.camera != null)
                    {
                        var focus = d.position + Vector3.up;
                        // The camera sits 3 units behind the frozen facing and 0.7 up from a focus
                        // 1 unit above the feet.
                        var cameraPoint = focus - d.rotation * Vector3.forward * 3f + Vector3.up * 0.7f;
                        // If geometry that is not part of the player blocks the view, the camera
                        // is pulled to 0.2 units in front of the hit point.
                        if (Physics.Raycast(focus, (cameraPoint - focus).normalized, out RaycastHit hit, Vector3.Distance(focus, cameraPoint), Physics.AllLayers, QueryTriggerInteraction.Ignore) && !hit.transform.IsChildOf(d.player.transform)) cameraPoint = hit.point + (focus - hit.point).normalized * .2f;
                        d.camera.transform.SetPositionAndRotation(cameraPoint, Quaternion.LookRotation(focus - cameraPoint));
                    }
                }
            }
        }

        public void FixedUpdate()
        {
            RecoverArenaFloor();
            // Also pins dissolving local players on every physics step, so rigidbody motion cannot
            // drift them.
            foreach (var d in bossDissolves.Values) if (d.player != null && d.player.isLocalPlayer) HoldBossPlayer(d);
        }

        /// <summary>
        /// Finds the AudioSource belonging to this player's voice control. If none is found,
        /// earlier changes are undone.
        /// </summary>
        private void UpdateDissolvingVoice(BossDissolve d, float elapsed)
        {
            AudioSource source = null;
            var controls = PlayerVoicePlaybackControl.controls;
            if (controls != null)
                for (int i = 0; i < controls.Count; i++)
                {
                    var control = controls[i];
                    if (control != null && control.playerCharacter == d.player && control.SourceController != null)
                    {
                        source = control.SourceController.AudioSource; break;
                    }
                }
            if (source == null) { RestoreBossVoice(d); return; }
            // When the source changes, the old one is restored before the new one's volume is
            // saved and an echo filter is added.
            if (d.voice != source)
            {
                RestoreBossVoice(d); d.voice = source; d.volume = source.volume;
                d.echo = source.gameObject.AddComponent<AudioEchoFilter>();
                d.echo.delay = 330f; d.echo.decayRatio = .65f; d.echo.wetMix = .8f; d.echo.dryMix = 1f;
            }
            // The dry signal fades over 1.4 s, the echo over 3.2 s, and the volume over 3.5 s. At
            // 0.7 s that gives dry 0.5, wet 0.625, and volume 0.8 of the saved level.
            if (d.echo != null) { d.echo.dryMix = Mathf.Clamp01(1f - elapsed / 1.4f); d.echo.wetMix = .8f * Mathf.Clamp01(1f - elapsed / 3.2f); }
            source.volume = d.volume * Mathf.Clamp01(1f - elapsed / 3.5f);
        }
        private void RestoreBossVoice(BossDissolve d)
        {
            if (d.voice != null) d.voice.volume = d.volume;
            if (d.echo != null) Destroy(d.echo);
            d.voice = null; d.echo = null;
        }

        /// <summary>
        /// Can be called by the button or the key, at most once per second. On failure, bossNotice
        /// tells the player why.
        /// </summary>
        private void RequestBossRespawn(BossDissolve d, ulong id)
        {
            if (Time.unscaledTime < d.retry) return;
            d.retry = Time.unscaledTime + 1f;
            if (!bossClearingReady || finalWalk == null || d.physics == null) { bossNotice = "Waiting for the arena to load..."; return; }
            bool safe = false;
            // Tries 15 candidates: distances 24, 18, then 30 behind the clearing, each with
            // sideways offsets 0, ±6 and ±12. It takes the first one where the floor probe, the
            // arena height check and the physics snapshot all accept a point 1 unit up.
            foreach (var distance in new float[] { 24f, 18f, 30f })
            {
                foreach (var side in new float[] { 0f, -6f, 6f, -12f, 12f })
                {
                    var search = bossClearing - finalWalk.forward * distance + finalWalk.right * side;
                    if (BossFloor(search + Vector3.up * 20f, 45f, out Vector3 at) && ArenaFloorHeight(at.y) && d.physics.TryUsePosition(at + Vector3.up)) { safe = true; break; }
                }
                if (safe) break;
            }
            if (!safe) { bossNotice = "No safe standing space near the arena yet. Retry in a moment."; return; }
            // ready lets a non-forced EndBossDissolve finish for the local player.
            d.ready = true; bossNotice = "";
            // The driver handles the request itself, and everyone else sends it to
            // sharedAuthority.
            if (SharedDriver) HandleBossRequest(id, NewSharedFrame(7));
            else SendShared(sharedAuthority, NewSharedFrame(7));
        }

        private void EndBossDissolve(ulong id, bool force)
        {
            if (!bossDissolves.TryGetValue(id, out BossDissolve d)) return;
            // A non-forced end is ignored for the local player until a respawn spot has been
            // accepted.
            if (!force && d.player != null && d.player.isLocalPlayer && !d.ready) return;
            // The entry is removed first, so a repeated call returns early.
            bossDissolves.Remove(id);
            RestorePart(() => RestoreBossVoice(d), "boss voice");
            // Each renderer gets back its own prior forceRenderingOff value, so renderers that
            // were hidden before stay hidden.
            foreach (var part in d.parts) RestorePart(() => { if (part.original != null) part.original.forceRenderingOff = part.hidden; }, "boss visibility");
            RestorePart(() => { if (d.root != null) Destroy(d.root); }, "binary fragments");
            // The baked and cloned meshes belong to this dissolve and are destroyed separately
            // from the root object.
            foreach (var part in d.parts) if (part.mesh != null) Destroy(part.mesh);
            var p = d.player;
            if (p != null && p.isLocalPlayer)
            {
                RestorePart(() => { if (d.physics != null) d.physics.Restore(); }, "boss respawn placement");
                RestorePart(() => { p.bypassUpdate = d.update; p.bypassLateUpdate = d.late; p.bypassFixedUpdate = d.fixedUpdate; if (p.rb != null) p.rb.isKinematic = d.wasKinematic; }, "boss controls");
                // The physics step runs first. The camera then keeps its saved framing, shifted by
                // how far the player ended up from the frozen position.
                RestorePart(() => { if (d.camera != null) d.camera.transform.SetPositionAndRotation(d.cameraPosition + (p.transform.position - d.position), d.cameraRotation); }, "boss camera");
                Cursor.visible = d.cursor;
                Cursor.lockState = d.cursorLock;
            }
        }

        /// <summary>
        /// Returns true while the local player is dissolving, so the caller can use it to replace
        /// its normal GUI.
        /// </summary>
        private bool DrawBossDeath()
        {
            if (!bossDissolves.TryGetValue(sharedLocal, out BossDissolve d) || d.player == null || !d.player.isLocalPlayer) return false;
            // During the Dissolve duration only a small banner is drawn. After that the respawn
            // panel, button and bossNotice appear.
            if (Time.unscaledTime - d.start < FinalBossRules.Dissolve)
            {
                GUI.Box(new Rect(Screen.width / 2 - 170, Screen.height - 100, 340, 55), "CONNECTION TO REALITY LOST\n01001100 01001111 01010011 01010100");
                return true;
            }
            GUI.Box(new Rect(Screen.width / 2 - 240, Screen.height / 2 - 100, 480, 210), "YOU WERE ERASED");
            GUI.Label(new Rect(Screen.width / 2 - 220, Screen.height / 2 - 60, 440, 45), "Your friends can keep fighting.\nReturn near the battle when you are ready.");
            if (GUI.Button(new Rect(Screen.width / 2 - 200, Screen.height / 2, 400, 45), "Respawn near the battle  [Enter]")) RequestBossRespawn(d, sharedLocal);
            GUI.Label(new Rect(Screen.width / 2 - 220, Screen.height / 2 + 55, 440, 50), bossNotice);
            return true;
        }

        private void PlayBossBell(Vector3 position)
        {
            // The clip is synthesized once and cached in bossBellClip. It holds 48000 samples at
            // 24000 Hz, which is 2 seconds.
            if (bossBellClip == null)
            {
                const int rate = 24000; float[] samples = new float[48000];
                for (int i = 0; i < samples.Length; i++)
                {
                    double t = i / (double)rate;
                    // Three partials weighted 1, 0.4 and 0.2 are scaled by 0.22, so the peak stays
                    // under 0.36. The exp(-3t) envelope cuts the level to about 5% after one
                    // second.
                    samples[i] = (float)((Math.Sin(t * 2 * Math.PI * 440) + .4 * Math.Sin(t * 2 * Math.PI * 1189) + .2 * Math.Sin(t * 2 * Math.PI * 2213)) * .22 * Math.Exp(-t * 3));
                }
                bossBellClip = AudioClip.Create("Broken anchor bell", samples.Length, 1, rate, false);
                bossBellClip.SetData(samples, 0);
            }
            AudioSource.PlayClipAtPoint(bossBellClip, position, .7f);
        }

        private void BuildExtraAttacks()
        {
            // All marks and shards share this root, so AnimateExtraAttacks can show or hide the
            // whole effect at once.
            extraRoot = new GameObject("Rupture cage and shard effects");
            extraRoot.transform.SetParent(bossRoot.transform, false);
            BossMaterial(new Color(.8f, .015f, .15f));
            var glow = BossGlow(new Color(.15f, .85f, .95f));
            // Builds 3 warning marks and 18 shards. AnimateExtraAttacks indexes both arrays with
            // these fixed counts.
            for (int i = 0; i < 3; i++) extraMarks[i] = BossWarning(extraRoot, "Hazard warning", false).transform;
            for (int i = 0; i < 18; i++) extraEffects[i] = BossShard(extraRoot, "Faceted rupture shard", glow).transform;
        }

        private void AnimateExtraAttacks(Vector3 ground, bool retreating)
        {
            // Built lazily on first use. The effect is only shown for attacks 3 to 5 when
            // FinalBossRules.EffectsVisible allows it.
            if (extraRoot == null) BuildExtraAttacks();
            bool visible = bossAttack >= 3 && bossAttack <= 5 && FinalBossRules.EffectsVisible(bossAttack, bossPhase, retreating);
            extraRoot.SetActive(visible);
            if (!visible) return;
            bool burst = bossPhase >= FinalBossRules.Warning;
            // settle's input goes from 0 at phase 1.25 to 1 at phase 1.8.
            float settle = FinalBossRules.Smooth((bossPhase - 1.25f) / .55f);
            for (int i = 0; i < 3; i++)
            {
                var mark = extraMarks[i];
                // Attack 5 shows all three marks, attack 4 shows two, and attack 3 shows one.
                mark.gameObject.SetActive(bossAttack == 5 || i < (bossAttack == 4 ? 2 : 1));
                // Attack 4 spreads its marks sideways by ShardRow. Attack 5 spaces them at -3, 0
                // and 3 along the walk direction, and attack 3 puts its single mark at the ground
                // point.
                Vector3 offset = bossAttack == 4 ? finalWalk.right * FinalBossRules.ShardRow(i) : bossAttack == 5 ? finalWalk.forward * ((i - 1) * 3f) : Vector3.zero;
                mark.position = BossSurface(ground + offset) + Vector3.up * .1f;
                mark.rotation = finalWalk.rotation;
                // Attack 4 uses a long 0.8 by 12.6 strip, while attacks 3 and 5 use discs of 2.4
                // and 2.2. The next line flattens all of them to 0.06 high.
                mark.localScale = bossAttack == 4 ? new Vector3(.8f, .06f, 12.6f) : Vector3.one * (bossAttack == 3 ? 2.4f : 2.2f);
                mark.localScale = new Vector3(mark.localScale.x, .06f, mark.localScale.z);
            }
            for (int i = 0; i < 18; i++)
            {
                var effect = extraEffects[i];
                effect.gameObject.SetActive(true);
                if (bossAttack == 3)
                {
                    // Before the burst, shards hover stacked from 14 units up and swaying 1.5
                    // wide. On the burst they form a column from the ground up at 0.7 spacing,
                    // swaying only 0.35.
                    float height = burst ? i * .7f : 14f + i * .2f;
                    float spread = burst ? .35f : 1.5f;
                    effect.position = ground + Vector3.up * height + finalWalk.right * (Mathf.Sin(i * 2 + bossPhase * 25f) * spread);
                    effect.localScale = burst ? new Vector3(.45f, 1.2f, .45f) : Vector3.one * .4f;
                    effect.rotation = Quaternion.Euler(0, bossPhase * 90f, i % 2 == 0 ? 25f : -25f);
                }
                else if (bossAttack == 4)
                {
                    float height = burst ? 6f : Mathf.Lerp(.1f, 1f, settle);
                    // Two rows of nine, with i below 9 in row 0, spaced 1.4 along the walk from
                    // -5.6 to 5.6. They are raised by half their height so their base sits on the
                    // surface, grow from 0.1 to 1 with settle, and jump to 6 on the burst.
                    effect.position = BossSurface(ground + finalWalk.right * FinalBossRules.ShardRow(i >= 9 ? 1 : 0) + finalWalk.forward * ((i % 9 - 4) * 1.4f)) + Vector3.up * (height * .5f);
                    effect.rotation = finalWalk.rotation;
                    effect.localScale = new Vector3(.8f, height, 1.4f);
                }
                else
                {
                    // Three rows of six, placed at the same forward offsets as the attack 5 marks.
                    // Each row is a ring of radius 0.5 at 60° steps, dropping from 20 to 0.5 with
                    // settle, and each shard is staggered 0.16 higher than the last.
                    int row = i / 6; float angle = i % 6 * Mathf.PI / 3f;
                    effect.position = BossSurface(ground + finalWalk.forward * ((row - 1) * 3f)) + Vector3.up * (Mathf.Lerp(20f, .5f, settle) + i % 6 * .16f) + finalWalk.right * Mathf.Cos(angle) * .5f + finalWalk.forward * Mathf.Sin(angle) * .5f;
                    effect.rotation = Quaternion.Euler(bossPhase * 180f + i * 20, bossPhase * 100f, 45f);
                    effect.localScale = Vector3.one * .65f;
                }
            }
        }

        /// <summary>
        /// Only the driver, and only in boss state 1, grants arriving players 8 s of grace. The
        /// HashSet Add stops a player from being granted it twice.
        /// </summary>
        private void ProtectArenaArrivals()
        {
            if (!SharedDriver || bossState != 1) return;
            foreach (var entry in sharedRoster)
                if (BossCanStart(entry.Value) && NearBossArena(entry.Value) && arenaProtected.Add(entry.Key))
                    bossGrace[entry.Key] = Time.unscaledTime + 8f;
        }

        /// <summary>
        /// Places the local player once per arrival, with attempts throttled to one per second. It
        /// tries five sideways offsets 22 units behind the clearing.
        /// </summary>
        private void TryArenaArrival(PlayerCharacter p)
        {
            if (arenaArrived || bossState != 1 || !BossCanStart(p) || !NearBossArena(p) || Time.unscaledTime < arrivalRetry) return;
            arrivalRetry = Time.unscaledTime + 1f;
            var snapshot = new HostPhysicsSnapshot(p);
            foreach (var side in new float[] { 0f, -5f, 5f, -10f, 10f })
            {
                var search = bossClearing - finalWalk.forward * 22f + finalWalk.right * side;
                if (BossFloor(search + Vector3.up * 20f, 45f, out Vector3 at) && ArenaFloorHeight(at.y) && snapshot.TryUsePosition(at + Vector3.up))
                {
                    // The arrival point and return snapshot are taken after ConfigureArenaGround.
                    // Only then is the probing snapshot restored and arrival marked done.
                    ConfigureArenaGround(p); arenaArrivalPoint = p.transform.position; arenaReturnSnapshot = new HostPhysicsSnapshot(p); snapshot.Restore(); arenaArrived = true; if (SharedDriver) bossGrace[BossId(p)] = Time.unscaledTime + 8f; Plugin.LogSource.LogInfo("Local player placed on validated arena ground."); return;
                }
            }
        }

        /// <summary>
        /// A fixed point on the boss body, converted to world space.
        /// </summary>
        private Vector3 LaserOrigin() { return bossBody.transform.TransformPoint(new Vector3(0f, 49.35f, 6.5f)); }
    }
}
