/*
 * Builds and drives the final boss's combat visuals: per-frame arm poses and the expanding ground
 * wave, procedural crystal and hazard-footprint meshes with their materials, through-wall bell
 * highlights with an on-screen prompt, and a walled collision arena plus the logic that returns
 * the local player from it. BuildAttackArt lazily creates the shared materials and meshes that
 * DetailedCrystal, BossWarning and TickWarningArt rely on, and ResetAttackArt drops them so the
 * next call rebuilds. Every generated mesh is added to bossMeshes. BuildUnderArena and
 * DisposeUnderArena bracket the arena's life, and TryArenaReturn is polled until it succeeds.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Steamworks;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;

namespace BeyondTheWall
{
    public partial class ArgController : MonoBehaviour
    {
        /// <summary>
        /// Poses both attack arms from bossPhase. windup reaches 1 when phase hits 1.25; strike
        /// eases cubically from 1.25 to 1.80, e.g. phase 1.525 gives (0.275/0.55)^3 = 0.125;
        /// recovery starts at AttackEnd(bossAttack) and takes 1.1 more.
        /// </summary>
        void AnimateBossAttack(Vector3 ground, bool retreating)
        {
            // The attack rig is built on first use, so waveRoot and the arm and wave arrays exist
            // before anything below reads them.
            if (waveRoot == null) BuildAttackAnimation();
            float attackTime = bossPhase;
            float windup = FinalBossRules.Smooth(attackTime / 1.25f);
            float strike = Mathf.Pow(Mathf.Clamp01((attackTime - 1.25f) / .55f), 3f);
            float trueEnd = FinalBossRules.AttackEnd(bossAttack);
            float recovery = FinalBossRules.Smooth((attackTime - trueEnd) / 1.1f);
            // While retreating the body keeps its current pose and the arm parts are hidden by the
            // loop.
            if (!retreating) PoseBossCombatBody();
            // Arm 0 sits on the negative right side (side -1) and arm 1 on the positive side.
            for (int arm = 0; arm < 2; arm++)
            {
                attackUpper[arm].gameObject.SetActive(!retreating);
                attackFore[arm].gameObject.SetActive(!retreating);
                attackHands[arm].gameObject.SetActive(!retreating);
                if (retreating) continue;
                float side = arm == 0 ? -1f : 1f;
                // Shoulder and guard are local offsets on the body, so they follow its position,
                // rotation and scale.
                Vector3 shoulder = bossBody.transform.TransformPoint(new Vector3(side * 20f, 37.5f, 0f));
                Vector3 guard = bossBody.transform.TransformPoint(new Vector3(side * 26f, -6f, 0f));
                // Default target is 1.2 units to each side of ground and one unit up, with the
                // wind-up point 22 above and 4 behind it; the branches below override these per
                // attack.
                Vector3 strikeTarget = ground + finalWalk.right * side * 1.2f + Vector3.up;
                Vector3 sweep = strikeTarget + Vector3.up * 22f - finalWalk.forward * 4f;
                if (bossAttack == 1)
                {
                    // Attack 1 drags the strike point forward along the walk direction by
                    // SweepZ(attackTime), snapped to BossSurface.
                    strikeTarget = BossSurface(ground + finalWalk.forward * FinalBossRules.SweepZ(attackTime)) + Vector3.up;
                    sweep = ground - finalWalk.forward * 12f + finalWalk.right * side * 7f + Vector3.up * 9f;
                }
                else if (bossAttack == 2)
                {
                    sweep = ground + finalWalk.right * side * 9f + Vector3.up * 12f;
                    strikeTarget = ground + finalWalk.right * side * 1.2f + Vector3.up;
                }
                if (bossAttack == 3) { sweep = shoulder + Vector3.up * 20f; strikeTarget = shoulder + finalWalk.forward * 8f; }
                if (bossAttack == 4)
                {
                    sweep = ground + finalWalk.right * side * 12f + Vector3.up * 12f;
                    // Attack 4 sends each arm to its own ShardRow(arm) lateral offset rather than
                    // a mirrored side.
                    strikeTarget = ground + finalWalk.right * FinalBossRules.ShardRow(arm) + Vector3.up * 4f;
                }
                if (bossAttack == 5) { sweep = shoulder + Vector3.up * 10f + finalWalk.forward * 8f; strikeTarget = shoulder + Vector3.down * 12f + finalWalk.forward * 12f; }
                if (bossAttack >= 6) { sweep = shoulder + Vector3.up * 24f; strikeTarget = shoulder + finalWalk.right * side * 18f + Vector3.up * 16f; }
                // Two chained lerps: guard to sweep by windup, then that result to strikeTarget by
                // strike, so the strike starts from wherever the wind-up left the hand.
                Vector3 elbow = Vector3.Lerp(Vector3.Lerp(guard, sweep, windup), strikeTarget, strike);
                // During attack 1 only the right arm sweeps; arm 0 just lifts 8 units above guard.
                if (bossAttack == 1 && arm == 0) elbow = Vector3.Lerp(guard, guard + Vector3.up * 8f, windup);
                // Recovery blends the hand back to guard after the attack's end time.
                elbow = Vector3.Lerp(elbow, guard, recovery);
                // The variable named elbow holds the hand end; this joint sits 48% of the way from
                // shoulder to hand, pushed outward by 5 to 10 units as windup grows and raised by
                // 3.
                Vector3 forearm = Vector3.Lerp(shoulder, elbow, .48f) + finalWalk.right * side * (5f + 5f * windup) + Vector3.up * 3f;
                BeamSegment(attackUpper[arm], shoulder, forearm, 3f); BeamSegment(attackFore[arm], forearm, elbow, 2.5f);
                attackHands[arm].position = elbow;
                // Hand faces along the shoulder-to-hand line, using the walk direction as its up
                // hint.
                attackHands[arm].rotation = Quaternion.LookRotation((elbow - shoulder).normalized, finalWalk.forward);
                AnimateBossFingers(arm, windup, strike, recovery);
            }
            // The wave ring shows only for attack 2, only when the ground is ready, and only
            // between Warning and ImpactEnd.
            bool waveActive = !retreating && bossGroundReady && bossAttack == 2 && bossPhase >= FinalBossRules.Warning && bossPhase < FinalBossRules.ImpactEnd;
            waveRoot.SetActive(waveActive);
            if (!waveActive) return;
            float radius = FinalBossRules.WaveRadius(bossPhase);
            for (int i = 0; i < waveSegments.Length; i++)
            {
                // Segments are spaced evenly around a full circle.
                float angle = (float)i / waveSegments.Length * Mathf.PI * 2f;
                Transform seg = waveSegments[i];
                seg.position = BossSurface(ground + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius)) + Vector3.up * .3f;
                // A yaw of minus the angle turns each segment's local Z axis onto the circle's
                // tangent at that point.
                seg.rotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
                // Z scale is the arc length per segment times 1.1 so neighbours overlap; with
                // radius 10 and 32 segments that is 1.96 × 1.1 ≈ 2.16.
                seg.localScale = new Vector3(.9f, .55f, 2f * Mathf.PI * radius / waveSegments.Length * 1.1f);
            }
        }
        /// <summary>
        /// Runs once: crystalDark doubles as the built flag until ResetAttackArt clears it.
        /// </summary>
        void BuildAttackArt()
        {
            if (crystalDark != null) return;
            crystalDark = BossMaterial(new Color(.035f, .018f, .095f));
            crystalLight = BossMaterial(new Color(.16f, .32f, .45f));
            crystalCore = BossGlow(new Color(.32f, 1f, .88f));
            // Properties are checked first because the shader picked by BossMaterial may not
            // expose them.
            if (crystalDark.HasProperty("_Smoothness")) crystalDark.SetFloat("_Smoothness", .82f);
            if (crystalLight.HasProperty("_Metallic")) crystalLight.SetFloat("_Metallic", .65f);
            // The fill is faint (alpha .13, emission 1.4) while the edge is strong (alpha .78,
            // emission 3).
            warningFill = BossTransparent(new Color(1f, .08f, .24f, .13f), 1.4f);
            warningEdge = BossTransparent(new Color(1f, .35f, .5f, .78f), 3f);
            crystalMesh = MakeCrystalMesh();
            // Solid round disc, round ring with a hollow centre of radius .25, and a solid unit
            // square.
            warningDisc = MakeWarningMesh(true, false, false);
            warningRing = MakeWarningMesh(true, true, false);
            warningSquare = MakeWarningMesh(false, false, false);
        }
        /// <summary>
        /// Turns a BossMaterial into an alpha-blended, unlit-looking overlay; each setting is
        /// applied only when the shader has that property.
        /// </summary>
        Material BossTransparent(Color color, float emission)
        {
            Material m = BossMaterial(color);
            // Without a _Surface property the shader cannot be switched to transparent, so the URP
            // Unlit shader is used when it is found and supported.
            if (!m.HasProperty("_Surface"))
            {
                Shader fallback = Shader.Find("Universal Render Pipeline/Unlit");
                if (fallback != null && fallback.isSupported) m.shader = fallback;
            }
            // Both colour property names are set because either may be the one the shader reads.
            foreach (string p in new[] { "_Color", "_BaseColor" })
                if (m.HasProperty(p)) m.SetColor(p, color);
            // In URP a surface of 1 means transparent and a blend of 0 means alpha blending.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are off so overlays never hide what is drawn after them, and culling is
            // off so both faces render.
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            if (m.HasProperty("_ZTest")) m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (m.HasProperty("_EmissionColor"))
            {
                // Emission is the colour scaled without alpha, e.g. (1, .08, .24) × 1.4 gives
                // (1.4, .112, .336).
                m.SetColor("_EmissionColor", new Color(color.r * emission, color.g * emission, color.b * emission));
                m.EnableKeyword("_EMISSION");
            }
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.DisableKeyword("_ALPHATEST_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent"); m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return m;
        }
        /// <summary>
        /// Builds a seven-sided crystal; each side adds four triangles (bottom point, lower band,
        /// split upper band, apex) from 12 unshared vertices, so recalculated normals stay flat per
        /// facet.
        /// </summary>
        Mesh MakeCrystalMesh()
        {
            List<Vector3> v = new List<Vector3>();
            List<int> tri = new List<int>(), polished = new List<int>();
            for (int k = 0; k < 7; k++)
            {
                float an = k * Mathf.PI * 2f / 7f, ann = (k + 1) * Mathf.PI * 2f / 7f;
                Vector3 low = new Vector3(Mathf.Cos(an) * .32f, -.270f, Mathf.Sin(an) * .32f), lowNext = new Vector3(Mathf.Cos(ann) * .32f, -.270f, Mathf.Sin(ann) * .32f);
                // The upper ring height alternates between .16 and .22 by side parity.
                Vector3 high = new Vector3(Mathf.Cos(an) * .38f, .16f + k % 2 * .060f, Mathf.Sin(an) * .38f), highNext = new Vector3(Mathf.Cos(ann) * .38f, .16f + (k + 1) % 2 * .060f, Mathf.Sin(ann) * .38f);
                // Apex and bottom are off-centre so the crystal leans.
                Vector3 apex = new Vector3(.060f, .500f, -.030f), bottom = new Vector3(-.035f, -.500f, .025f);
                Vector3[] corners = { bottom, lowNext, low, low, lowNext, highNext, low, highNext, high, high, highNext, apex };
                foreach (Vector3 corner in corners)
                {
                    (k % 3 == 0 ? polished : tri).Add(v.Count);
                    v.Add(corner);
                }
            }
            foreach (List<int> list in new[] { tri, polished })
                for (int i = 0; i < list.Count; i += 3) { int swap = list[i + 1]; list[i + 1] = list[i + 2]; list[i + 2] = swap; }
            Mesh m = new Mesh(); m.name = "Seven-sided split-facet crystal"; m.vertices = v.ToArray(); m.subMeshCount = 2;
            m.SetTriangles(tri.ToArray(), 0); m.SetTriangles(polished.ToArray(), 1); m.RecalculateNormals(); m.RecalculateBounds(); bossMeshes.Add(m); return m;
        }
        /// <summary>
        /// Makes a crystal instance from the shared mesh and materials, so BuildAttackArt is called
        /// first.
        /// </summary>
        GameObject DetailedCrystal(GameObject parent, string name)
        {
            BuildAttackArt();
            GameObject root = new GameObject(name); root.transform.SetParent(parent.transform, false);
            GameObject form = new GameObject("Obsidian and teal crystal facets"); form.transform.SetParent(root.transform, false);
            form.AddComponent<MeshFilter>().sharedMesh = crystalMesh;
            // Material order must match submesh order: dark for submesh 0, light for the polished
            // submesh 1.
            form.AddComponent<MeshRenderer>().sharedMaterials = new Il2CppReferenceArray<Material>(new[] { crystalDark, crystalLight });
            for (int i = 0; i < 3; i++)
            {
                // Veins sit on the odd sevenths of a turn (1/7, 3/7, 5/7), at radius .365 between
                // the lower and upper bands, tilted by -12, 0 and 12 degrees.
                float a = (i * 2 + 1) * Mathf.PI * 2f / 7f;
                GameObject vein = BossPart(root, "Luminous fracture", PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * .365f, -.035f, Mathf.Sin(a) * .365f), new Vector3(.018f, .40f, .025f), crystalCore);
                vein.transform.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 12f * (i - 1));
            }
            BossPart(root, "Exposed glowing tip", PrimitiveType.Sphere, new Vector3(.045f, .340f, -.020f), new Vector3(.12f, .18f, .12f), crystalCore);
            return root;
        }
        /// <summary>
        /// Builds a flat XZ footprint one unit across as a ring of quads; each quad joins an outer
        /// edge to the same edge scaled by t = inner / .5.
        /// </summary>
        Mesh MakeWarningMesh(bool round, bool hollow, bool edge)
        {
            List<Vector3> v = new List<Vector3>(); List<int> idx = new List<int>(); int segs = round ? 64 : 4;
            // edge wins over hollow: an edge gives t = .92, a thin band; hollow gives t = .5;
            // solid gives t = 0, collapsing the inner edge to the centre.
            float inner = edge ? .46f : hollow ? .25f : 0f;
            for (int i = 0; i < segs; i++)
            {
                // The square uses four segments turned 45° with corner radius √.5, which puts its
                // sides at ±.5.
                float a0 = (float)i / segs * Mathf.PI * 2f + (round ? 0f : Mathf.PI / 4f), a1 = (float)(i + 1) / segs * Mathf.PI * 2f + (round ? 0f : Mathf.PI / 4f);
                float r = round ? .5f : Mathf.Sqrt(.5f), t = inner / .5f; int start = v.Count;
                Vector3 p0 = new Vector3(Mathf.Cos(a0) * r, 0f, Mathf.Sin(a0) * r), p1 = new Vector3(Mathf.Cos(a1) * r, 0f, Mathf.Sin(a1) * r);
                v.Add(p0); v.Add(p1); v.Add(p1 * t); v.Add(p0 * t);
                idx.Add(start); idx.Add(start + 2); idx.Add(start + 1); idx.Add(start); idx.Add(start + 3); idx.Add(start + 2);
            }
            Mesh m = new Mesh(); m.name = "Translucent hazard footprint"; m.vertices = v.ToArray(); m.triangles = idx.ToArray();
            m.RecalculateNormals(); m.RecalculateBounds(); bossMeshes.Add(m); return m;
        }
        /// <summary>
        /// Hazard footprint: a fill using the shared disc or square mesh, plus a child edge band.
        /// </summary>
        GameObject BossWarning(GameObject parent, string name, bool round)
        {
            BuildAttackArt(); GameObject o = new GameObject(name); o.transform.SetParent(parent.transform, false);
            o.AddComponent<MeshFilter>().sharedMesh = round ? warningDisc : warningSquare;
            MeshRenderer r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = warningFill;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            // The edge sits .2 above the fill rather than in the same plane.
            GameObject e = new GameObject("Glowing danger boundary"); e.transform.SetParent(o.transform, false); e.transform.localPosition = Vector3.up * .2f;
            // A new edge mesh is generated per warning instead of sharing one.
            e.AddComponent<MeshFilter>().sharedMesh = MakeWarningMesh(round, false, true);
            MeshRenderer er = e.AddComponent<MeshRenderer>(); er.sharedMaterial = warningEdge;
            er.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; er.receiveShadows = false;
            return o;
        }
        /// <summary>
        /// Does nothing until BuildAttackArt has run.
        /// </summary>
        void TickWarningArt()
        {
            if (warningEdge == null) return;
            // Edge alpha pulses between .40 and .90, faster (18 instead of 10 rad per phase unit)
            // once the warning time has passed; since warningEdge is shared, every edge pulses
            // together.
            float pulse = .65f + .25f * Mathf.Sin(bossPhase * (bossPhase < FinalBossRules.Warning ? 10f : 18f)); Color bright = new Color(1f, .25f, .42f, pulse);
            foreach (string p in new[] { "_BaseColor", "_Color" }) if (warningEdge.HasProperty(p)) warningEdge.SetColor(p, bright);
            if (bossMark != null)
            {
                // Attack 2 swaps the mark to the ring mesh, leaving its centre uncovered.
                bossMark.GetComponent<MeshFilter>().sharedMesh = bossAttack == 2 ? warningRing : warningDisc;
                // The inner boundary is created once and found by name on later ticks.
                Transform safe = bossMark.transform.Find("Safe centre boundary");
                if (safe == null)
                {
                    // A .5 XZ scale shrinks the radius-.5 edge band to .25, matching warningRing's
                    // inner radius.
                    GameObject ring = new GameObject("Safe centre boundary"); ring.transform.SetParent(bossMark.transform, false); ring.transform.localPosition = Vector3.up * .2f; ring.transform.localScale = new Vector3(.5f, 1f, .5f);
                    // Copies the mesh of the mark's edge child, so bossMark must have been made by
                    // BossWarning.
                    ring.AddComponent<MeshFilter>().sharedMesh = bossMark.transform.Find("Glowing danger boundary").GetComponent<MeshFilter>().sharedMesh;
                    MeshRenderer rr = ring.AddComponent<MeshRenderer>(); rr.sharedMaterial = warningEdge; rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rr.receiveShadows = false; safe = ring.transform;
                }
                safe.gameObject.SetActive(bossAttack == 2);
            }
        }
        /// <summary>
        /// Only drops references so the next BuildAttackArt rebuilds; nothing is destroyed here.
        /// </summary>
        void ResetAttackArt() { crystalDark = crystalLight = crystalCore = warningFill = warningEdge = null; crystalMesh = warningDisc = warningRing = warningSquare = null; }
        /// <summary>
        /// Adds a glowing copy of every bell mesh that draws through walls: ZTest Always ignores
        /// depth and queue 3100 draws after ordinary transparent objects.
        /// </summary>
        void BuildBellHighlight(int index)
        {
            GameObject visual = bossBells[index];
            // Renderers are collected before any copies exist, so the glow copies are never copied
            // themselves.
            Il2CppArrayBase<MeshRenderer> renderers = visual.GetComponentsInChildren<MeshRenderer>(true);
            GameObject root = new GameObject("Exposed bell through-wall glow"); root.transform.SetParent(visual.transform, false);
            Material m = BossTransparent(new Color(.35f, 1f, .8f, .65f), 3f); m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always); m.renderQueue = 3100;
            foreach (MeshRenderer source in renderers)
            {
                MeshFilter filter = source.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                GameObject o = new GameObject("Bell glow silhouette");
                // Parenting without keeping world position gives the copy the source's pose;
                // re-parenting with it kept moves the copy under root without moving it.
                o.transform.SetParent(source.transform, false);
                o.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                o.transform.SetParent(root.transform, true);
            }
            // Highlights start hidden; UpdateBellHighlights shows them.
            bellHighlights[index] = root; root.SetActive(false);
        }
        /// <summary>
        /// The range check runs first so bossBellReady is never indexed outside 0 to 2; the bell
        /// must also be the next in order, in state 1, ready, and inside the vulnerable window.
        /// </summary>
        bool BellExposed(int i) { return i >= 0 && i < 3 && FinalBossRules.BellCycleReady(bossCycle, bossLastBellCycle) && bossState == 1 && i == FinalBossRules.NextBell(bossMask) && bossBellReady[i] && FinalBossRules.Vulnerable(bossPhase, bossAttack); }
        void UpdateBellHighlights()
        {
            for (int i = 0; i < 3; i++) if (bellHighlights[i] != null) bellHighlights[i].SetActive(BellExposed(i));
        }
        /// <summary>
        /// Draws an IMGUI label over the exposed bell, so it only has effect during OnGUI.
        /// </summary>
        void DrawExposedBell()
        {
            int index = FinalBossRules.NextBell(bossMask);
            if (index < 0 || !BellExposed(index) || cam == null || bossBells[index] == null) return;
            // A z of zero or below means the point is behind the camera.
            Vector3 p = cam.WorldToScreenPoint(bossBells[index].transform.position + Vector3.up * 1.8f); if (p.z <= 0f) return;
            PlayerCharacter lp = LocalBossPlayer(); if (lp == null) return;
            float distance = Vector3.Distance(lp.transform.position, bossBells[index].transform.position);
            Color old = GUI.color; GUI.color = new Color(.4f, 1f, .8f);
            // GUI y runs downward, so screen y is flipped; the 180×45 box is centred on the point
            // and clamped to [0, width-180] and [130, height-55].
            GUI.Box(new Rect(Mathf.Clamp(p.x - 90f, 0, Screen.width - 180), Mathf.Clamp(Screen.height - p.y, 130, Screen.height - 55), 180, 45),
                "BELL " + (index + 1) + "  " + distance.ToString("0.0") + " m\n" + (distance <= 3.2f ? "Press E" : "Exposed"));
            GUI.color = old;
        }
        bool ArenaFloorHeight(float y)
        {
            // Accepts finite heights less than 4 from the clearing, e.g. with clearing y 10, 13.9
            // passes and 14 fails.
            return !float.IsNaN(y) && !float.IsInfinity(y) && Mathf.Abs(y - bossClearing.y) < 4f;
        }
        /// <summary>
        /// Decorative blocks go through BossPart; solid blocks get a primitive cube with its
        /// BoxCollider configured below.
        /// </summary>
        GameObject ArenaBlock(string name, Vector3 position, Vector3 scale, Material material, bool solid)
        {
            if (!solid) return BossPart(customArenaRoot, name, PrimitiveType.Cube, position, scale, material);
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name; o.transform.SetParent(customArenaRoot.transform, false);
            o.transform.localPosition = position; o.transform.localScale = scale; o.layer = arenaCollisionLayer; ApplyMaterial(o, material);
            BoxCollider collider = o.GetComponent<BoxCollider>();
            // Collider layer overrides with priority 100 make this box take part in player
            // contacts whatever the layer matrix says.
            collider.includeLayers = ArenaPlayerContactLayers();
            collider.excludeLayers = 0;
            collider.layerOverridePriority = 100;
            // A unit box at the origin matches the cube mesh, so the transform scale sizes the
            // collider.
            collider.center = Vector3.zero; collider.size = Vector3.one; collider.isTrigger = false; collider.enabled = true; return o;
        }
        /// <summary>
        /// Builds once; everything is local to a root at the clearing turned to the walk direction.
        /// </summary>
        void BuildUnderArena()
        {
            if (customArenaRoot != null) return;
            customArenaRoot = new GameObject("The Sunken Observatory - custom collision arena");
            customArenaRoot.transform.SetPositionAndRotation(bossClearing, finalWalk.rotation);
            Material stone = BossMaterial(new Color(.085f, .095f, .12f)), pave = BossMaterial(new Color(.17f, .19f, .23f)), bronze = BossMaterial(new Color(.36f, .24f, .12f)), cyan = BossGlow(new Color(.14f, .65f, .75f)), dark = BossMaterial(new Color(.012f, .016f, .030f));
            // Floor top is at local y 0 (centre -2, height 4); walls at z ±59 and x ±51 rise from
            // -2 to 102.
            ArenaBlock("Continuous load-bearing floor", new Vector3(0f, -2f, 0f), new Vector3(100f, 4f, 116f), stone, true);
            ArenaBlock("North enclosure", new Vector3(0f, 50f, 59f), new Vector3(104f, 104f, 4f), stone, true);
            ArenaBlock("South enclosure", new Vector3(0f, 50f, -59f), new Vector3(104f, 104f, 4f), stone, true);
            ArenaBlock("West enclosure", new Vector3(-51f, 50f, 0f), new Vector3(4f, 104f, 116f), stone, true);
            ArenaBlock("East enclosure", new Vector3(51f, 50f, 0f), new Vector3(4f, 104f, 116f), stone, true);
            ArenaBlock("Dark vaulted canopy", new Vector3(0f, 103f, 0f), new Vector3(104f, 4f, 122f), dark, true);
            // 11 × 13 tiles on an 8-unit grid, 7.92 wide to leave thin seams, alternating
            // materials by (x + z) parity.
            for (int x = -5; x <= 5; x++) for (int z = -6; z <= 6; z++) ArenaBlock("Inset basalt paving", new Vector3(x * 8f, .012f, z * 8f), new Vector3(7.92f, .024f, 7.92f), (x + z) % 2 == 0 ? pave : stone, false);
            // Three rings of 64 inlays at radii 10, 28 and 43; each is lr × .10 long, just over
            // the 2π·lr/64 arc, so they touch; the middle ring glows.
            for (int i = 0; i < 3; i++) for (int s = 0; s < 64; s++) { float a = s * Mathf.PI * 2f / 64f, lr = i == 0 ? 10f : i == 1 ? 28f : 43f; ArenaBlock("Concentric bronze observatory inlay", new Vector3(Mathf.Cos(a) * lr, .04f, Mathf.Sin(a) * lr), new Vector3(.09f, .025f, lr * .10f), i == 1 ? cyan : bronze, false).transform.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f); }
            // Seven column stations per side at z -48 to 48, each with its own point light.
            for (int side = -1; side <= 1; side += 2) for (int z = -48; z <= 48; z += 16)
                {
                    ArenaBlock("Stepped column foot", new Vector3(side * 46f, 1.5f, z), new Vector3(5f, 3f, 5f), pave, true);
                    ArenaBlock("Ribbed basalt pier", new Vector3(side * 46f, 30f, z), new Vector3(3f, 56f, 3f), stone, true);
                    ArenaBlock("Bronze column capital", new Vector3(side * 46f, 59f, z), new Vector3(5f, 2f, 5f), bronze, false);
                    ArenaBlock("Luminous vertical rib", new Vector3(side * 44.4f, 30f, z), new Vector3(.08f, 44f, .22f), cyan, false);
                    ArenaBlock("Angled vault rib", new Vector3(side * 25f, 76f, z), new Vector3(3f, 58f, 2f), pave, false).transform.localRotation = Quaternion.Euler(0f, 0f, side * 48f);
                    GameObject lightObject = new GameObject("Cyan architectural wash"); lightObject.transform.SetParent(customArenaRoot.transform, false); lightObject.transform.localPosition = new Vector3(side * 40f, 12f, z);
                    Light light = lightObject.AddComponent<Light>(); light.type = LightType.Point; light.color = new Color(.3f, .7f, .8f); light.range = 32f; light.intensity = 2f; light.shadows = LightShadows.None;
                }
            for (int i = 0; i < 3; i++)
            {
                Vector3 anchor = new Vector3(FinalBossRules.BellX(i), 0f, FinalBossRules.BellZ(i));
                for (int p = 0; p < 12; p++) { float a = p * Mathf.PI * 2f / 12f; ArenaBlock("Bell sanctuary inlay", anchor + new Vector3(Mathf.Cos(a) * 3f, .06f, Mathf.Sin(a) * 3f), new Vector3(.35f, .06f, .35f), cyan, false); }
            }
            // Pushes the new transforms into the physics scene so the colliders are solid before
            // the next simulation step.
            Physics.SyncTransforms();
        }
        /// <summary>
        /// Polled after a win; waits out the ending, throttles attempts to one per unscaled second
        /// and needs a live local player and a stored snapshot.
        /// </summary>
        void TryArenaReturn(PlayerCharacter player)
        {
            if (!arenaArrived || arenaReturned || bossState != 2 || Time.unscaledTime - bossWonAt < FinalBossRules.EndingEnd || BossLocalDead || player == null || Time.unscaledTime < returnRetry) return;
            returnRetry = Time.unscaledTime + 1f;
            if (arenaReturnSnapshot == null) { return; }
            // Two search centres: the clearing offset by ArenaDepth and the recorded arrival
            // point.
            Vector3 source = bossClearing + Vector3.up * ArenaDepth;
            Vector3[] bases = { source, arenaArrivalPoint };
            foreach (Vector3 basePoint in bases)
            {
                for (int ring = 0; ring <= 3; ring++)
                {
                    // Ring 0 is one sample at the centre; rings 1 to 3 take 8 samples each at 45°
                    // steps, 4 units apart, so up to 25 tries per centre.
                    int samples = ring == 0 ? 1 : 8;
                    for (int sample = 0; sample < samples; sample++)
                    {
                        float angle = sample * Mathf.PI / 4f;
                        // Each probe starts 12 units up and asks BossFloor for ground with 28 as
                        // its limit.
                        Vector3 test = basePoint + new Vector3(Mathf.Cos(angle) * ring * 4f, 12f, Mathf.Sin(angle) * ring * 4f), found;
                        // The spot must be dry and the snapshot must accept standing room one unit
                        // above it.
                        if (BossFloor(test, 28f, out found) && FinalBossRules.DryArenaHeight(found.y) && arenaReturnSnapshot.TryUsePosition(found + Vector3.up))
                        {
                            // The snapshot is applied once and cleared so later calls cannot move
                            // the player again.
                            arenaReturnSnapshot.Restore();
                            arenaReturnSnapshot = null;
                            arenaReturned = true;
                            RestoreArenaGround();
                            Plugin.LogSource.LogInfo("Returned local player to checked surface ground at " + found);
                            return;
                        }
                    }
                }
            }
            // No spot found; the throttle above sets when the next attempt runs.
            bossNotice = "Surface return is waiting for clear standing space; retrying safely.";
        }
        void DisposeUnderArena()
        {
            // Failed finish attempts must not carry displacement into the next run.
            if (arenaReturnSnapshot != null) { RestorePart(delegate { arenaReturnSnapshot.Restore(); }, "arena return"); arenaReturnSnapshot = null; }
            // Deactivated first because Destroy only takes effect at the end of the frame, so the
            // arena stops drawing and colliding at once.
            if (customArenaRoot != null) { customArenaRoot.SetActive(false); UnityEngine.Object.Destroy(customArenaRoot); customArenaRoot = null; }
            // Clearing these lets the next run build and return from a fresh arena.
            RestoreArenaGround(); arenaReturned = false; returnRetry = 0f; arenaArrivalPoint = Vector3.zero;
        }
    }
}
