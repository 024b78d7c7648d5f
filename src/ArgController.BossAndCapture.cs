/*
 * Runs the replicated final boss encounter, the local player's capture and return, the figure's
 * hunt and the wall and landmark helpers for ArgController. Incoming shared frames pass through
 * ApplyBossFrame, which copies boss state, bell mask, attack, cycle, phase, target and clearing
 * into fields. UpdateBossVisuals and DrawFinalBoss then read those fields every tick to drive
 * scene objects and IMGUI overlays, and ResetFinalBoss tears the boss down and restores every
 * field it uses to its idle value. CapturePlayer saves the local avatar's flags, cursor and
 * physics before suspending it; UpdateCapture polls each frame, and ReleaseCapture restores the
 * saved values step by step. UpdateHunt walks the active figure toward a target until its
 * HuntState reports a catch, and that catch leads into CapturePlayer.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

namespace BeyondTheWall
{
    public partial class ArgController
    {
        /// <summary>
        /// Dispatches on frame.Type: 8 updates one bell, 4 replaces the whole boss snapshot, 6
        /// starts a player dissolve and 7 ends one. Other types fall through and change nothing.
        /// </summary>
        private void ApplyBossFrame(SharedFrame frame)
        {
            if (frame.Type == 8)
            {
                // For bell frames, Request carries the bell index, and only the three bell slots 0
                // to 2 are accepted.
                int bellIndex = frame.Request;
                if (bellIndex < 0 || bellIndex >= 3)
                    return;
                // Bell updates are dropped until a type 4 frame has placed the clearing, so bell
                // positions are never stored before the arena exists.
                if (!bossClearingReady)
                    return;
                bossBellPositions[bellIndex] = new Vector3(frame.X, frame.Y, frame.Z);
                bossBellReady[bellIndex] = frame.Ready;
                if (bossBells[bellIndex] != null)
                {
                    bossBells[bellIndex].transform.position = bossBellPositions[bellIndex];
                    // A bell shows only when it is ready and its bit in bossMask is clear. For
                    // example, index 1 with bossMask 2 (binary 010) stays hidden because that bell
                    // is already cut.
                    bossBells[bellIndex].SetActive(frame.Ready && (bossMask & (1 << bellIndex)) == 0);
                }
                return;
            }

            if (frame.Type == 4)
            {
                // The whole snapshot is rejected, with no field touched, unless it carries bell
                // data, the clearing height plus ArenaDepth passes DryArenaHeight, and the final
                // walk resolves.
                if (!frame.BellPresent ||
                    !FinalBossRules.DryArenaHeight(frame.BellY + ArenaDepth) ||
                    !ResolveFinalWalk())
                {
                    return;
                }
                // The old mask and the won flag are read before the fields are overwritten, so the
                // bell sound below and the win timestamp can compare the previous state with the
                // new one.
                int oldMask = bossMask;
                bool wasWon = bossState == 2;
                // The generic frame fields are reused here: Kind is the state, Request the
                // cut-bell mask, Yaw and Event the attack and cycle truncated to int, and White is
                // one above the last bell cycle. A White of 0 therefore gives -1, the same value
                // ResetFinalBoss uses.
                bossState = frame.Kind;
                bossMask = frame.Request;
                bossAttack = (int)frame.Yaw;
                bossCycle = (int)frame.Event;
                bossLastBellCycle = frame.White - 1;
                bossPhase = frame.Remaining;
                bossReplicaAt = Time.unscaledTime;
                Vector3 reportedTarget = new Vector3(frame.X, frame.Y, frame.Z);
                // Unity's Vector3 inequality is approximate, so the surface cache is cleared only
                // when the reported target really moves.
                if (reportedTarget != bossTarget)
                {
                    bossSurfaceCache.Clear();
                }
                bossTarget = reportedTarget;
                bossGroundReady = frame.Ready;
                if (frame.BellPresent && ResolveFinalWalk())
                {
                    // BellScale carries the facing in radians, which is converted to degrees for
                    // the yaw-only rotation.
                    bossClearing = new Vector3(frame.BellX, frame.BellY, frame.BellZ);
                    bossClearingReady = true;
                    bossFacingRadians = frame.BellScale;
                    bossFacing = Quaternion.Euler(0f, bossFacingRadians * Mathf.Rad2Deg, 0f);
                    // The rest point is stored in finalWalk's local space, lifted by BodyLift
                    // above the clearing, so it stays attached to that transform.
                    bossBodyRest = finalWalk.InverseTransformPoint(bossClearing + Vector3.up * FinalBossRules.BodyLift);
                }
                if (bossState == 2)
                {
                    // RetreatEpoch gets the previous bossWonAt, the current time, frame.Remaining
                    // and wasWon to pick the win timestamp, and all attack effects are hidden once
                    // the boss is won.
                    bossWonAt = FinalBossRules.RetreatEpoch(bossWonAt, Time.unscaledTime, frame.Remaining, wasWon);
                    HideBossAttackEffects();
                }
                // A sound plays only for bits that go from clear to set. For example, an old mask
                // of 001 and a new mask of 011 rings bell 1 alone, and bits that are cleared play
                // nothing.
                if (bossBells[0] != null)
                {
                    for (int bell = 0; bell < 3; bell++)
                    {
                        bool wasCut = (oldMask & (1 << bell)) != 0;
                        bool nowCut = (bossMask & (1 << bell)) != 0;
                        if (!wasCut && nowCut)
                        {
                            PlayBossBell(bossBells[bell].transform.position);
                        }
                    }
                }
            }

            // Dissolve frames for ids not in sharedRoster are ignored.
            if (frame.Type == 6 && sharedRoster.TryGetValue(frame.Target, out PlayerCharacter body))
            {
                BeginBossDissolve(body, frame.Event, frame.Remaining);
            }
            if (frame.Type == 7)
            {
                // The end frame removes the id from bossDead and passes false to EndBossDissolve;
                // ResetFinalBoss passes true for the same call.
                bossDead.Remove(frame.Target);
                EndBossDissolve(frame.Target, false);
            }
        }

        /// <summary>
        /// Reads bossBarrier, bossMark, bossSweepMark and every bossBells entry without null
        /// checks, so it may run only while the boss objects are built.
        /// </summary>
        private void UpdateBossVisuals()
        {
            float now = Time.unscaledTime;
            bool won = bossState == 2;
            for (int i = 0; i < bossGlitchParts.Count; i++)
            {
                // flicker is 1 only while the sine is above 0.7. Each part jitters along its local
                // x axis with amplitude 1 + 0.2 * bossMask, using the mask as a plain integer, so
                // a mask of 7 gives 2.4 and a mask of 4 gives 1.8.
                float flicker = Mathf.Sin(now * 13f + i * 2) > 0.7f ? 1f : 0f;
                bossGlitchParts[i].localPosition = bossRestParts[i] + new Vector3(Mathf.Sin(now * 37f + i) * flicker * (1f + bossMask * 0.2f), 0f, 0f);
                // Parts with this name appear only after the win.
                if (bossGlitchParts[i].name.Contains("Outer hanging arm"))
                {
                    bossGlitchParts[i].gameObject.SetActive(won);
                }
            }
            // Time since the win is clamped at zero, so the exit animation never gets a negative
            // time.
            if (won) AnimateBossExit(Math.Max(0f, now - bossWonAt));
            bossBarrier.SetActive(FinalBossRules.BarrierActive(bossState));
            for (int i = 0; i < 3; i++)
            {
                bool cut = (bossMask & (1 << i)) != 0;
                bossBells[i].SetActive(!cut && bossBellReady[i]);
                // Uncut bells are tilted every tick: exposed ones swing ±14 degrees around z at
                // sin(8t), and the rest are held upright.
                if (!cut) bossBells[i].transform.localRotation = Quaternion.Euler(0, 0, BellExposed(i) ? Mathf.Sin(now * 8) * 14f : 0f);
            }
            UpdateBellHighlights();
            // The ground mark covers attacks 0 and 2, and the sweep mark covers attack 1. Both
            // show only before ImpactEnd and while not won, and attacks 3 and up use neither.
            bossMark.SetActive(!won && bossPhase < FinalBossRules.ImpactEnd && bossAttack != 1 && bossAttack < 3);
            bossSweepMark.SetActive(!won && bossPhase < FinalBossRules.ImpactEnd && bossAttack == 1);
            AnimateBossAttack(bossTarget, won);
            // The extra, rift and detail animations receive won or a ground that is not ready as
            // their second argument.
            AnimateExtraAttacks(bossTarget, won || !bossGroundReady);
            AnimateRiftAttacks(bossTarget, won || !bossGroundReady);
            AnimateBossDetail(bossTarget, won || !bossGroundReady);

            // This overrides the mark flags set above whenever the ground is not ready, after the
            // attack animations have run.
            if (!bossGroundReady)
            {
                bossMark.SetActive(false);
                bossSweepMark.SetActive(false);
            }
            bossMark.transform.position = bossTarget + Vector3.up * 0.12f;
            bossSweepMark.transform.position = bossTarget + Vector3.up * 0.12f;
            // Attack 1 uses a thin 2.8 by 18 strip, attack 2 a 12 by 12 square and every other
            // attack 6 by 6, all 0.06 high and placed 0.12 above the target.
            bossMark.transform.localScale = bossAttack == 1 ? new Vector3(2.8f, 0.06f, 18f) : new Vector3(bossAttack==2 ? 12 : 6, 0.06f, bossAttack==2 ? 12 : 6);
            TickWarningArt();
            AnimateFinalLaser();
            AnimateSkyRip();
        }

        private void DrawFinalBoss()
        {
            // When DrawBossDeath draws, it takes over the overlay for this frame.
            if (DrawBossDeath()) return;
            // Once the ending has run out after the arena is reached and before the return, only
            // the return notice box is drawn.
            if (arenaArrived && !arenaReturned && bossState == 2 && Time.unscaledTime - bossWonAt >= FinalBossRules.EndingEnd)
            {
                GUI.Box(new Rect(Screen.width / 2 - 240, Screen.height - 80, 480, 55), "Returning to the surface...\n" + bossNotice);
            }
            PlayerCharacter body = LocalBossPlayer();
            // Nothing more is drawn while idle (state 0), while fighting but off the final walk,
            // or once a win is older than EndingEnd.
            if (bossState == 0 || (bossState == 1 && !OnFinalWalk(body)) || (bossState == 2 && Time.unscaledTime - bossWonAt >= FinalBossRules.EndingEnd)) {
                return;
            }
            if (bossState == 1)
            {
                Color oldScan = GUI.color;
                GUI.color = new Color(0.15f, 0.9f, 0.8f, 0.08f);
                for (int line = 0; line < 6; line++)
                {
                    float y = (Time.unscaledTime * 22f + line * Screen.height / 6) % Screen.height;
                    GUI.DrawTexture(new Rect(0, y, Screen.width, 2), Texture2D.whiteTexture);
                }
                GUI.color = oldScan;
            }

            if (bossState == 2)
            {
                if (FinalBossRules.EndingVisible(Time.unscaledTime - bossWonAt))
                {
                    Color oldEnd = GUI.color;
                    GUI.color = Color.black;
                    GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUIStyle endStyle = new GUIStyle(GUI.skin.label);
                    endStyle.alignment = TextAnchor.MiddleCenter;
                    // The font scales with the screen but never goes below 24: 1080 high gives 54,
                    // and 400 high gives 24 instead of 20.
                    endStyle.fontSize = Math.Max(24, Screen.height / 20);
                    GUI.Label(new Rect(0, Screen.height / 2 - 50, Screen.width, 100), "TO BE CONTINUED", endStyle);
                    GUI.color = oldEnd;
                }
                // While won, the fight HUD below is never drawn, even when the ending text is not
                // visible.
                return;
            }
            DrawExposedBell();
            GUI.Box(new Rect(Screen.width / 2 - 230, 25, 460, 65), "THE ONE BEYOND THE WALL\nDodge the marked ground. Ring bells in order with E. Survive three attack cycles between bells.");
            // The hint appears only mid-fight and while not all three bells are cut (mask 7). With
            // cycle 5 and last bell cycle 4 it reads 2 more attack cycles, and negative remainders
            // show as 0.
            if (bossState == 1 && bossMask != 7)
            {
                GUI.Label(new Rect(Screen.width / 2 - 160, 95, 320, 30), BellExposed(FinalBossRules.NextBell(bossMask)) ? "Bell " + (FinalBossRules.NextBell(bossMask) + 1).ToString() + " is exposed — press E nearby" : !FinalBossRules.BellCycleReady(bossCycle, bossLastBellCycle) ? "Bell guarded: " + Math.Max(0, 3 - (bossCycle - bossLastBellCycle)).ToString() + " more attack cycles" : "An attack is forming...");
            }
        }

        /// <summary>
        /// Every reference is null-checked, so this can run before the boss is built or partway
        /// through teardown.
        /// </summary>
        private void HideBossAttackEffects()
        {
            if (laserRoot != null) laserRoot.SetActive(false);
            if (skyRipRoot != null) skyRipRoot.SetActive(false);
            if (detailRoot != null) detailRoot.SetActive(false);
            if (riftRoot != null) riftRoot.SetActive(false);
            if (extraRoot != null) extraRoot.SetActive(false);
            if (waveRoot != null) waveRoot.SetActive(false);
            if (bossMark != null) bossMark.SetActive(false);
            if (bossSweepMark != null) bossSweepMark.SetActive(false);
            for (int side = 0; side < 2; side++)
            {
                if (attackHands[side] != null) attackHands[side].gameObject.SetActive(false);
                if (attackUpper[side] != null) attackUpper[side].gameObject.SetActive(false);
                if (attackFore[side] != null) attackFore[side].gameObject.SetActive(false);
            }
        }

        private void ResetFinalBoss()
        {
            HideBossAttackEffects();
            DisposeBossMusic();
            // The keys are copied into a list first, so EndBossDissolve may change bossDissolves
            // without breaking the loop.
            foreach (ulong id in new System.Collections.Generic.List<ulong>(bossDissolves.Keys))
            {
                EndBossDissolve(id, true);
            }
            DisposeUnderArena();
            if (bossRoot != null)
            {
                // Destroy takes effect at the end of the frame, so the root is deactivated first
                // to vanish at once.
                bossRoot.SetActive(false);
                UnityEngine.Object.Destroy(bossRoot);
            }
            // Materials and meshes made at runtime are not freed with their GameObject, so each is
            // destroyed explicitly and the lists are emptied.
            foreach (Material material in bossMaterials)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }
            bossMaterials.Clear();
            foreach (Mesh mesh in bossMeshes)
            {
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            }
            bossMeshes.Clear();
            ResetFinale();
            ResetAttackArt();
            bossGlitchParts.Clear();
            bossRestParts.Clear();
            bossRestRotations.Clear();
            bossDead.Clear();
            bossGrace.Clear();
            bossDeathEvents.Clear();
            waveRoot = null;
            extraRoot = null;
            riftRoot = null;
            detailRoot = null;
            bossExitDirection = Vector3.zero;
            bossFacing = Quaternion.identity;
            bossFacingRadians = 0f;
            if (finalWalk != null) UnityEngine.Object.Destroy(finalWalk.gameObject);
            bossAimPlayer = 0ul;
            bossAimRetryAt = 0f;
            bossSurfaceCache.Clear();
            bossEntryObserved = bossClearingReady = bossGroundReady = false;
            clearingRetry = 0f;
            bossRoot = bossBody = bossBarrier = bossMark = bossSweepMark = null;
            for (int bell = 0; bell < 3; bell++)
            {
                bossBells[bell] = null;
                bellHighlights[bell] = null;
                bossBellReady[bell] = false;
            }
            bossBellRetryAt = 0f;
            // State and mask return to 0 and both cycles to -1, the values the HUD and bell logic
            // treat as not yet started.
            bossState = bossMask = 0;
            bossCycle = -1;
            bossLastBellCycle = -1;
            bossWonAt = 0f;
            finalWalk = null;
            bossSearchAt = 0f;
            bossEWasDown = false;
            bossFailed = false;
        }

        /// <summary>
        /// Only the local player is captured. A running server takes the host path with a corpse
        /// and ghost flags, and a connected client only suspends its own controls.
        /// </summary>
        private void CapturePlayer(PlayerCharacter player)
        {
            if (player == null || !player.isLocalPlayer)
                return;
            if (Mirror.NetworkServer.active)
            {
                // The host path refuses a second capture and any player missing the rigidbody,
                // registry, corpse prefab or networking it needs.
                if (capturedPlayer != null || player.rb == null || player.registry == null ||
                    player.registry.corpsePrefab == null || player.playerNetworking == null)
                    return;
                // Every value changed below is saved first, so ReleaseCapture can put it back.
                savedUpdate = player.bypassUpdate;
                savedLate = player.bypassLateUpdate;
                savedFixed = player.bypassFixedUpdate;
                savedKinematic = player.rb.isKinematic;
                savedGhost = player.playerNetworking.isGhost;
                savedAudioGhost = player.playerNetworking.isAudioGhost;
                SetDebugMenu(false);
                savedCursorVisible = Cursor.visible;
                savedCursorLock = Cursor.lockState;
                capturedPhysics = new HostPhysicsSnapshot(player);
                // capturedPlayer and captureActive are set before the try because ReleaseCapture
                // returns early unless captureActive is set, so a failure in the try can still be
                // rolled back.
                capturedPlayer = player;
                captureWasHost = true;
                captureActive = true;
                returnNotice = "";
                capturedAt = Time.unscaledTime;
                try
                {
                    // A null corpse counts as failure: the catch force-releases whatever was
                    // already changed and rethrows.
                    capturedCorpse = Corpse.CreateAndSpawn(player, player.registry.corpsePrefab);
                    if (capturedCorpse == null)
                        throw new InvalidOperationException("Vanilla corpse creation failed");
                    // Ghost flags are set through the Network-prefixed setters, which Mirror uses
                    // for synced fields, so other peers see the change.
                    player.playerNetworking.NetworkisGhost = true;
                    player.playerNetworking.NetworkisAudioGhost = true;
                    player.bypassUpdate = true;
                    player.bypassLateUpdate = true;
                    player.bypassFixedUpdate = true;
                    player.rb.isKinematic = true;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    Plugin.LogSource.LogInfo("Black One caught the host: avatar suspended, native corpse spawned, server kept running.");
                }
                catch
                {
                    ReleaseCapture(true);
                    throw;
                }
            }
            else if (Mirror.NetworkClient.isConnected)
            {
                // A guest needs only the rigidbody. No corpse is made, ghost flags are left alone,
                // and nextReturnAttempt is cleared so Enter works once the one-second delay
                // passes.
                if (captureActive || player.rb == null)
                    return;
                savedUpdate = player.bypassUpdate;
                savedLate = player.bypassLateUpdate;
                savedFixed = player.bypassFixedUpdate;
                SetDebugMenu(false);
                savedCursorVisible = Cursor.visible;
                savedCursorLock = Cursor.lockState;
                capturedPhysics = new HostPhysicsSnapshot(player);
                capturedPlayer = player;
                captureWasHost = false;
                capturedCorpse = null;
                captureActive = true;
                returnNotice = "";
                capturedAt = Time.unscaledTime;
                nextReturnAttempt = 0f;
                try
                {
                    player.bypassUpdate = true;
                    player.bypassLateUpdate = true;
                    player.bypassFixedUpdate = true;
                    player.rb.isKinematic = true;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    Plugin.LogSource.LogInfo("Black One caught the local guest: controls suspended; lobby, avatar and voice retained.");
                }
                catch
                {
                    ReleaseCapture(true);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true while the capture is still holding the player, and false once it has ended.
        /// </summary>
        private bool UpdateCapture()
        {
            if (!captureActive)
                return false;
            // Losing the player, losing the role the capture began under, or the avatar going
            // inactive forces a release with no safe-spot check.
            if (capturedPlayer == null ||
                (captureWasHost ? !Mirror.NetworkServer.active : !Mirror.NetworkClient.isConnected) ||
                !capturedPlayer.gameObject.activeInHierarchy)
            {
                ReleaseCapture(true);
                return false;
            }
            // The cursor is unlocked every frame, not only at capture, so changes made elsewhere
            // do not stick while captured.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Enter is accepted only when the window is focused, more than a second after capture
            // and at most once a second. GetAsyncKeyState with 13 (VK_RETURN) sets the 0x8000 bit
            // while the key is down.
            if (Application.isFocused &&
                Time.unscaledTime - capturedAt > 1f &&
                Time.unscaledTime >= nextReturnAttempt &&
                (GetAsyncKeyState(13) & 32768) != 0)
            {
                nextReturnAttempt = Time.unscaledTime + 1f;
                ReleaseCapture(false);
                // Returns captureActive rather than false, because a non-forced release can refuse
                // and leave the capture in place.
                return captureActive;
            }
            return true;
        }

        /// <summary>
        /// Wraps one restore step so its exception is logged with the step name and the remaining
        /// steps still run.
        /// </summary>
        private void RestorePart(Action action, string name)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Plugin.LogSource.LogWarning("Host return " + name + ": " + ex.Message);
            }
        }

        private void ReleaseCapture(bool force = false)
        {
            if (!captureActive)
                return;
            PlayerCharacter player = capturedPlayer;
            // A normal host return first needs a safe standing spot near the corpse. If there is
            // none, or the check throws, a notice is shown and the capture stays active. A forced
            // release skips this check.
            if (!force && player != null && capturedCorpse != null && capturedPhysics != null && Mirror.NetworkServer.active)
            {
                try
                {
                    if (!capturedPhysics.TryUseCorpsePosition(capturedCorpse))
                    {
                        returnNotice = "No safe standing space near your body. Move it to open ground and retry.";
                        Plugin.LogSource.LogWarning(returnNotice);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    returnNotice = "Could not check a safe return spot. Please retry.";
                    Plugin.LogSource.LogWarning(returnNotice + " " + ex.Message);
                    return;
                }
            }
            if (player != null)
            {
                if (capturedCorpse != null && Mirror.NetworkServer.active)
                {
                    // The corpse is expired through the revival path only while the server is
                    // running.
                    RestorePart(() => capturedCorpse.ExpireDueToRevival(player), "corpse/item return");
                }
                if (captureWasHost && Mirror.NetworkServer.active && player.playerNetworking != null)
                {
                    RestorePart(() => player.playerNetworking.NetworkisGhost = savedGhost, "visibility");
                    RestorePart(() => player.playerNetworking.NetworkisAudioGhost = savedAudioGhost, "voice");
                }
                // Physics is restored before the update bypass flags are reset, so the avatar's
                // own updates resume only once its physics state is back.
                RestorePart(() =>
                {
                    if (capturedPhysics != null)
                        capturedPhysics.Restore();
                }, "collision and safe return");
                RestorePart(() => player.bypassUpdate = savedUpdate, "Update");
                RestorePart(() => player.bypassLateUpdate = savedLate, "LateUpdate");
                RestorePart(() => player.bypassFixedUpdate = savedFixed, "FixedUpdate");
                Plugin.LogSource.LogInfo("Capture return: restored avatar physics and controls; connection preserved.");
            }
            // These fields are cleared even when the player is gone, so a forced release always
            // ends the capture and gives back the saved cursor state.
            capturedPhysics = null;
            capturedPlayer = null;
            captureActive = false;
            capturedCorpse = null;
            Cursor.lockState = savedCursorLock;
            Cursor.visible = savedCursorVisible;
            ClearActiveFigure();
            // The figure is cleared, and the next event is scheduled with the bounds 75 and 210.
            ScheduleNextEvent(75f, 210f);
        }

        /// <summary>
        /// Draws the full-screen capture overlay and returns true while a player is captured; it
        /// checks capturedPlayer, not captureActive.
        /// </summary>
        private bool DrawCapture()
        {
            if (capturedPlayer == null)
                return false;
            int oldDepth = GUI.depth;
            Color oldColor = GUI.color;
            // A depth of -10000 draws this overlay above other GUI.
            GUI.depth = -10000;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The panel is at most 560 wide with a 16-pixel margin on each side. On a 480-wide
            // screen it becomes 448 wide with left at 16.
            float width = Math.Min(560f, Screen.width - 32f);
            float left = (Screen.width - width) / 2f;
            float top = Screen.height / 2f - 90f;
            GUI.Box(new Rect(left, top, width, 240f), "THE BLACK ONE FOUND YOU");
            GUI.Label(new Rect(left + 20f, top + 40f, width - 40f, 60f), captureWasHost
                ? "You are out of play. Your body remains with your friends.\nYour PC is still hosting the lobby so they can keep playing."
                : "You were caught, but you are still connected.\nYour avatar and voice remain in the lobby. Return when ready.");
            if (returnNotice.Length > 0)
            {
                GUI.Label(new Rect(left + 20f, top + 170f, width - 40f, 60f), returnNotice);
            }
            bool oldEnabled = GUI.enabled;
            // The button stays disabled for the first second, matching the delay on the Enter key
            // in UpdateCapture.
            GUI.enabled = Time.unscaledTime - capturedAt > 1f;
            if (GUI.Button(new Rect(left + 40f, top + 115f, width - 80f, 44f), "Return to play  [Enter]"))
            {
                ReleaseCapture(false);
            }
            GUI.enabled = oldEnabled;
            GUI.color = oldColor;
            GUI.depth = oldDepth;
            return true;
        }

        /// <summary>
        /// Binds a new hunt to the current figure and clears sharedTarget. The 30-second end time
        /// uses scaled Time.time, unlike the unscaled clock used for the boss and capture.
        /// </summary>
        private void BeginHunt()
        {
            StopChaseMusic();
            huntedFigure = activeFigure;
            hunt = new HuntState();
            sharedTarget = 0ul;
            eventEndAt = Time.time + 30f;
        }

        private void UpdateHunt()
        {
            if (hunt == null)
            {
                StopChaseMusic();
                return;
            }
            // If the figure has been replaced or ended, the hunt is dropped rather than carried
            // over to the new figure.
            if (activeFigure == null || huntedFigure != activeFigure)
            {
                StopChaseMusic();
                hunt = null;
                huntedFigure = null;
                return;
            }
            try
            {
                PlayerCharacter target = SharedHuntPlayer();
                Il2CppSystem.Collections.Generic.List<PlayerCharacter> players = PlayerCharacter.allPlayerCharacters;
                // With no shared target and sharedLocal at 0, the first local player found is
                // hunted.
                if (target == null && sharedLocal == 0ul && players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        if (players[i] != null && players[i].isLocalPlayer)
                        {
                            target = players[i];
                            break;
                        }
                    }
                }
                // A kinematic local player, which is how CapturePlayer leaves the avatar, is
                // treated as not huntable, so the figure stops.
                if (target == null || !target.gameObject.activeInHierarchy || target.rb == null ||
                    (target.isLocalPlayer && target.rb.isKinematic))
                {
                    SetChaseMusic(false);
                    return;
                }
                if (target.isLocalPlayer &&
                    (!Application.isFocused ||
                     (target.menu != null && (target.menu.localHasMenuOpen || target.menu.localHasSteamOverlay))))
                {
                    SetChaseMusic(false);
                    // While the local player is unfocused or has a menu or the Steam overlay open,
                    // the hunt is ticked with zero time and not in range.
                    hunt.Tick(0f, false);
                    return;
                }
                Vector3 figurePosition = activeFigure.transform.position;
                Vector3 center = target.rb.worldCenterOfMass;
                // The goal sits 1.1 below the target's center of mass, and the range check adds
                // the same 1.1 to the figure's position, so both compare matching heights.
                Vector3 goal = center - Vector3.up * 1.1f;
                Vector3 toGoal = goal - figurePosition;
                float distance = toGoal.magnitude;
                Vector3 flat = toGoal;
                flat.y = 0f;
                // The figure turns only around the vertical axis, and a near-zero flat direction
                // is skipped so LookRotation never gets a zero vector.
                if (flat.sqrMagnitude > 0.0001f)
                {
                    activeFigure.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
                }
                bool inRange = HuntRules.InAttackRange((center - (figurePosition + Vector3.up * 1.1f)).sqrMagnitude);
                // Tick returning true means the target is caught, and the catch replaces any
                // movement this frame.
                if (hunt.Tick(Time.deltaTime, inRange))
                {
                    SharedCatch(target);
                    return;
                }
                SetChaseMusic(hunt.Ready);
                // The figure moves only once the hunt is ready, out of range and at least 0.01
                // away from the goal.
                if (!hunt.Ready || inRange || distance < 0.01f)
                    return;
                // Speed is 3 units a second with the delta capped at 0.05, so a frame hitch moves
                // the figure at most 0.15.
                float step = 3f * Math.Min(Time.deltaTime, 0.05f);
                activeFigure.transform.position = Vector3.MoveTowards(figurePosition, goal, step);
            }
            catch (Exception ex)
            {
                // Any exception ends the whole encounter instead of leaving a hunt half updated.
                hunt = null;
                huntedFigure = null;
                EndActiveFigure();
                Plugin.LogSource.LogWarning("Black One encounter safely ended: " + ex.Message);
            }
        }

        /// <summary>
        /// The result is cached once found. Until then, the scene is searched at most once every 10
        /// seconds of scaled time, and each search needs an object with this exact name whose
        /// parent is named GatePositioner.
        /// </summary>
        private bool ResolveWall()
        {
            if (wallReady)
                return true;
            if (Time.time < nextWallSearch)
                return false;
            nextWallSearch = Time.time + 10f;
            foreach (GameObject candidate in FindAllGameObjectsSafe())
            {
                if (candidate == null || !candidate.activeInHierarchy)
                    continue;
                if (!candidate.scene.IsValid() || !candidate.scene.isLoaded || candidate.name != "EndingWall_Components")
                    continue;
                Transform positioner = candidate.transform.parent;
                if (positioner == null || positioner.name != "GatePositioner")
                    continue;
                wallOrigin = positioner.position;
                // The outward normal is flattened to the horizontal plane and flipped so that its
                // world z component is never negative.
                wallOutward = positioner.forward;
                wallOutward.y = 0f;
                wallOutward.Normalize();
                if (Vector3.Dot(wallOutward, Vector3.forward) < 0f)
                    wallOutward = -wallOutward;
                wallReady = true;
                Plugin.LogSource.LogInfo("Ending wall anchor resolved at " + wallOrigin.ToString() + "; far-side normal " + wallOutward.ToString());
                return true;
            }
            return false;
        }

        private bool WhiteSideOfWall(Vector3 point)
        {
            // True only for points more than 8 units on the negative side of the outward normal. A
            // point 10 units behind gives a dot of -10 and passes, while 5 units behind does not.
            return ResolveWall() && Vector3.Dot(point - wallOrigin, wallOutward) < -8f;
        }

        /// <summary>
        /// Tries URP Lit first, then copies a supported material from a player corpse prefab, and
        /// throws if neither works. The result is then forced to an opaque, non-emissive surface in
        /// the given color.
        /// </summary>
        private Material LandmarkMaterial(Color color)
        {
            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            Material material = null;
            if (lit != null && lit.isSupported)
                material = new Material(lit);
            if (material == null)
            {
                Il2CppSystem.Collections.Generic.List<PlayerCharacter> players = PlayerCharacter.allPlayerCharacters;
                if (players != null)
                {
                    for (int i = 0; i < players.Count && material == null; i++)
                    {
                        PlayerCharacter player = players[i];
                        if (player == null || player.registry == null || player.registry.corpsePrefab == null)
                            continue;
                        foreach (MeshRenderer renderer in player.registry.corpsePrefab.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            foreach (Material shared in renderer.sharedMaterials)
                            {
                                if (shared != null && shared.shader != null &&
                                    shared.shader.name == "househouse/PlayerCharacter" && shared.shader.isSupported)
                                {
                                    material = new Material(shared);
                                    break;
                                }
                            }
                            if (material != null)
                                break;
                        }
                    }
                }
            }
            if (material == null)
                throw new InvalidOperationException("No supported landmark shader");
            // The color is written to every listed property the shader has, so it works with
            // either shader's naming.
            foreach (string property in new string[] { "_Color", "_BaseColor", "_BaseColour", "_Color0", PlayerLooks.lookColorPropertyName })
            {
                if (!string.IsNullOrEmpty(property) && material.HasProperty(property))
                    material.SetColor(property, color);
            }
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.35f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.38f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.38f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            material.DisableKeyword("_EMISSION");
            // A value of 0 here selects opaque for _Surface and Zero for _DstBlend; with _SrcBlend
            // at 1 (One) the material blends as plain opaque.
            foreach (string property in new string[] { "_Surface", "_Blend", "_AlphaClip", "_DstBlend", "_Rewardness", "_Speechlessness" })
            {
                if (material.HasProperty(property))
                    material.SetFloat(property, 0f);
            }
            foreach (string property in new string[] { "_ZWrite", "_SrcBlend" })
            {
                if (material.HasProperty(property))
                    material.SetFloat(property, 1f);
            }
            // A ZTest of 4 is LessEqual, and render queue 2000 is Unity's standard opaque Geometry
            // queue.
            if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", 4);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.renderQueue = 2000;
            material.SetOverrideTag("RenderType", "Opaque");
            // Each material created here is added to landmarkMaterials.
            landmarkMaterials.Add(material);
            return material;
        }

        /// <summary>
        /// Hides the part by turning off its Renderer, and leaves parts without one untouched.
        /// </summary>
        private void RegisterBeyond(GameObject part, Color color)
        {
            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer == null)
                return;
            renderer.enabled = false;
        }
    }
}
