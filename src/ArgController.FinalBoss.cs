/*
 * Runs a three-bell boss encounter anchored 100 units outward from the wall, driven once per frame
 * by TickFinalBoss. On the shared driver, each tick advances a timed attack cycle, picks a target
 * among local and known peer players inside the clearing, kills players hit by attack terrain,
 * accepts bell rings, and broadcasts state, bell and death frames every 0.1 s. Other clients only
 * advance the phase from replicated state, and they reset if bossReplicaAt goes more than 8 s
 * without an update. Once the battle starts, every client builds the boss, handles arrival and
 * return, updates visuals and music, and polls the E key for ringing. Any exception resets the
 * encounter and sets bossFailed, so later ticks return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

namespace BeyondTheWall;

public partial class ArgController
{
    /// <summary>
    /// True only when all three bell anchors have been placed on a floor. Followers get this from
    /// replication; the driver sets it in BuildFinalBoss.
    /// </summary>
    bool BossArenaReady => bossBellReady[0] && bossBellReady[1] && bossBellReady[2];

    /// <summary>
    /// Returns true while the anchor transform still exists in a loaded scene. Otherwise it
    /// rebuilds an unparented anchor 100 units outward from the wall origin, facing back toward the
    /// wall.
    /// </summary>
    bool ResolveFinalWalk()
    {
        if (finalWalk != null && finalWalk.gameObject.scene.isLoaded)
            return true;
        // Throttles the wall lookup to one attempt per unscaled second while the anchor is
        // missing.
        if (Time.unscaledTime < bossSearchAt)
            return false;
        bossSearchAt = Time.unscaledTime + 1f;
        if (!ResolveWall())
            return false;
        GameObject root = new("BeyondTheWall wall entrance arena");
        root.transform.SetPositionAndRotation(wallOrigin + wallOutward * 100f,
            Quaternion.LookRotation(-wallOutward, Vector3.up));
        finalWalk = root.transform;
        Plugin.LogSource.LogInfo($"Boss encounter anchored at the wall entrance: {wallOrigin}");
        return true;
    }

    /// <summary>
    /// Maps anchor-local coordinates at the anchor's own height to world space. finalWalk must be
    /// non-null.
    /// </summary>
    Vector3 WalkPoint(float x, float z) => finalWalk.TransformPoint(new Vector3(x, 0f, z));

    /// <summary>
    /// RaycastAll returns hits in no order, so the loop keeps the nearest one that passes the
    /// filters. point stays at origin and the method returns false when nothing passes.
    /// </summary>
    bool BossFloor(Vector3 origin, float length, out Vector3 point)
    {
        point = origin;
        float best = float.MaxValue;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, length, Physics.AllLayers,
                     QueryTriggerInteraction.Ignore))
        {
            // Skips the boss's own geometry, anything on a rigidbody, and surfaces steeper than
            // about 49 degrees (normal.y at most 0.65).
            if (hit.collider == null || bossRoot != null && hit.transform.IsChildOf(bossRoot.transform) ||
                hit.collider.attachedRigidbody != null || hit.normal.y <= .65f || hit.distance >= best)
                continue;
            point = hit.point;
            best = hit.distance;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// The arena is a vertical cylinder around bossClearing, with radius 80 and half-height 80, and
    /// it counts only once the clearing is ready. An offset of (60, 10, 50) gives 3600+2500=6100,
    /// which is at most 6400, so the player is inside; (60, 0, 60) gives 7200 and is outside.
    /// </summary>
    bool OnFinalWalk(PlayerCharacter p)
    {
        if (p == null || finalWalk == null || !p.gameObject.activeInHierarchy)
            return false;
        Vector3 away = p.transform.position - bossClearing;
        return bossClearingReady && away.x * away.x + away.z * away.z <= 80f * 80f && Mathf.Abs(away.y) < 80f;
    }

    /// <summary>
    /// Returns the first roster entry flagged as the local player, or null if the roster is absent
    /// or has no local player.
    /// </summary>
    PlayerCharacter LocalBossPlayer()
    {
        if (PlayerCharacter.allPlayerCharacters is { } players)
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null && players[i].isLocalPlayer)
                    return players[i];
        return null;
    }

    /// <summary>
    /// Yields 0 for a null player or a player without networking, and that value is then used as
    /// the dictionary key.
    /// </summary>
    ulong BossId(PlayerCharacter p) =>
        p != null && p.playerNetworking != null ? p.playerNetworking.userPlatformId : 0;

    /// <summary>
    /// A player can take part only while active, physical, not a ghost, not dreaming, and not
    /// already dead or dissolving in this fight.
    /// </summary>
    bool BossCanStart(PlayerCharacter p)
    {
        return p != null && p.rb != null && p.gameObject.activeInHierarchy && p.playerNetworking != null &&
               !p.playerNetworking.isGhost && (p.dreamer == null || !p.dreamer.isDreaming) &&
               !bossDead.ContainsKey(BossId(p)) && !bossDissolves.ContainsKey(BossId(p));
    }

    /// <summary>
    /// Applies the same death and dissolve checks as BossCanStart, but also requires the player to
    /// be above the arena floor and eligible for the hunt.
    /// </summary>
    bool BossAlive(PlayerCharacter p) =>
        !BelowArenaFloor(p) && EligibleHuntPlayer(p) && !bossDead.ContainsKey(BossId(p)) &&
        !bossDissolves.ContainsKey(BossId(p));

    /// <summary>
    /// Moves ownership of the new material from the landmark list to the boss list, so the two sets
    /// of assets are tracked separately.
    /// </summary>
    Material BossMaterial(Color color)
    {
        Material material = LandmarkMaterial(color);
        landmarkMaterials.Remove(material);
        bossMaterials.Add(material);
        return material;
    }

    GameObject BossPart(GameObject root, string name, PrimitiveType type, Vector3 pos, Vector3 size, Material mat) =>
        Part(root, name, type, pos, size, mat);

    /// <summary>
    /// Runs only once per bossRoot. Model and bell builders register their assets in the landmark
    /// lists. Each block records the list counts first, then moves the newly added tail into the
    /// boss lists.
    /// </summary>
    void BuildFinalBoss()
    {
        if (bossRoot != null)
            return;
        BuildUnderArena();
        bossRoot = new GameObject("BeyondTheWall final battle");
        bossRoot.transform.SetPositionAndRotation(finalWalk.position, finalWalk.rotation);
        // Only the dark material is kept, for the barrier; the red and white ones exist only as
        // entries in bossMaterials.
        Material black = BossMaterial(new Color(.025f, .009f, .035f));
        BossMaterial(new Color(.8f, .01f, .12f));
        BossMaterial(new Color(.85f, .92f, .9f));
        bossBody = new GameObject("The One Beyond The Wall - final manifestation");
        bossBody.transform.SetParent(bossRoot.transform, false);
        bossBody.transform.localPosition = bossBodyRest;
        GameObject model = new("Original BeyondTheWall model");
        model.transform.SetParent(bossBody.transform, false);
        model.transform.localScale = Vector3.one * .15f;
        int materialStart = landmarkMaterials.Count;
        int meshStart = landmarkMeshes.Count;
        PopulateBeyondModel(model);
        for (int i = materialStart; i < landmarkMaterials.Count; i++)
            bossMaterials.Add(landmarkMaterials[i]);
        landmarkMaterials.RemoveRange(materialStart, landmarkMaterials.Count - materialStart);
        for (int i = meshStart; i < landmarkMeshes.Count; i++)
            bossMeshes.Add(landmarkMeshes[i]);
        landmarkMeshes.RemoveRange(meshStart, landmarkMeshes.Count - meshStart);
        // The three lists stay parallel by index. Each direct child of the model is stored with
        // its rest position and rotation.
        for (int child = 0; child < model.transform.childCount; child++)
        {
            Transform part = model.transform.GetChild(child);
            bossGlitchParts.Add(part);
            bossRestParts.Add(part.localPosition);
            bossRestRotations.Add(part.localRotation);
        }

        // Each anchor starts one unit above its desired spot. The driver snaps it 1.2 units above
        // a found floor and marks it ready. Followers instead use the replicated
        // bossBellPositions, and an anchor stays hidden until its bell is ready.
        for (int bell = 0; bell < 3; bell++)
        {
            GameObject anchor = new($"Anchor bell {bell + 1}");
            anchor.transform.SetParent(bossRoot.transform, false);
            anchor.transform.position = BossBellDesired(bell) + Vector3.up;
            int bellMaterialStart = landmarkMaterials.Count;
            int bellMeshStart = landmarkMeshes.Count;
            BuildChristmasBell(anchor, new Vector3(0f, -.8f, 0f), 1.4f);
            for (int i = bellMaterialStart; i < landmarkMaterials.Count; i++)
                bossMaterials.Add(landmarkMaterials[i]);
            landmarkMaterials.RemoveRange(bellMaterialStart, landmarkMaterials.Count - bellMaterialStart);
            for (int i = bellMeshStart; i < landmarkMeshes.Count; i++)
                bossMeshes.Add(landmarkMeshes[i]);
            landmarkMeshes.RemoveRange(bellMeshStart, landmarkMeshes.Count - bellMeshStart);
            if (SharedDriver && TryBellFloor(anchor.transform.position, out Vector3 bellFloor))
            {
                anchor.transform.position = bellFloor + Vector3.up * 1.2f;
                bossBellReady[bell] = true;
            }

            if (!SharedDriver && bossBellReady[bell])
                anchor.transform.position = bossBellPositions[bell];
            anchor.SetActive(bossBellReady[bell]);
            bossBells[bell] = anchor;
            BuildBellHighlight(bell);
        }

        BuildBossBarrier(black);
        bossMark = BossWarning(bossRoot, "Attack warning", true);
        bossMark.SetActive(false);
        // The sweep marker is stretched to a 2.8 by 18 footprint in the anchor's local axes.
        bossSweepMark = BossWarning(bossRoot, "Sweep warning - exact rectangular footprint", false);
        bossSweepMark.transform.localScale = new Vector3(2.8f, 1f, 18f);
        bossSweepMark.SetActive(false);
        Plugin.LogSource.LogInfo("Wall boss model created and active.");
    }

    /// <summary>
    /// The return value is true while this client is dead in the fight, arriving without having
    /// returned, fighting, or still inside the ending window after a win.
    /// </summary>
    bool TickFinalBoss()
    {
        try
        {
            RecoverArenaFloor();
            TickDissolves();
            // Losing the connection or pausing spawns tears the whole encounter down, including
            // any dissolves in progress.
            if (!NetworkClient.isConnected)
            {
                if (finalWalk != null || bossRoot != null || bossDissolves.Count > 0)
                    ResetFinalBoss();
                return false;
            }
            if (SpawningPaused)
            {
                if (finalWalk != null || bossRoot != null || bossDissolves.Count > 0)
                    ResetFinalBoss();
                return false;
            }

            // A boss without an anchor means the anchor was destroyed, for example when its scene
            // unloaded, so the stale boss is discarded before rebuilding.
            if (bossRoot != null && finalWalk == null)
                ResetFinalBoss();
            if (bossFailed || !ResolveFinalWalk())
                return BossLocalDead;
            if (SharedDriver && !FindBossClearing())
                return BossLocalDead;
            if (!SharedDriver && !bossClearingReady)
                return BossLocalDead;
            // While the boss is idle, entry is recomputed every tick. Only the local player and
            // known peers who can start and are near the arena count.
            if (SharedDriver && bossState == 0) bossEntryObserved = false;
            if (SharedDriver && bossState == 0)
                foreach (KeyValuePair<ulong, PlayerCharacter> entry in sharedRoster)
                    if ((entry.Key == sharedLocal || sharedPeers.ContainsKey(entry.Key)) && BossCanStart(entry.Value) && NearBossArena(entry.Value))
                    {
                        FaceBossArrival(entry.Value);
                        bossEntryObserved = true;
                        break;
                    }
            PlayerCharacter self = LocalBossPlayer();
            if (self == null)
                return false;
            if (bossEntryObserved || bossState > 0)
                if (customArenaRoot == null && !TryResolveArenaCollisionLayer())
                    return BossLocalDead;
            if (SharedDriver)
            {
                // Starting sets bossCycle to -1, so the same tick sees cycle 0 as new and chooses
                // its first attack.
                if (bossState == 0 && bossEntryObserved)
                {
                    bossState = 1;
                    Plugin.LogSource.LogInfo("Arena proximity accepted; boss battle starting independently of bell placement.");
                    bossEpoch = Time.unscaledTime;
                    bossCycle = -1;
                    ClearActiveFigure();
                    SetChaseMusic(false);
                    if (beyond != null) beyond.SetActive(false);
                }
                ProtectArenaArrivals();
                // bossMask bit i is set once bell i has rung; 0b111 means all three bells are rung
                // and the laser finale replaces the attack cycles.
                if (bossState == 1 && bossMask != 0b111)
                {
                    float elapsed = Time.unscaledTime - bossEpoch;
                    bossPhase = elapsed % FinalBossRules.Cycle;
                    int cycle = (int)(elapsed / FinalBossRules.Cycle);
                    if (cycle != bossCycle)
                    {
                        bossSurfaceCache.Clear();
                        bossCycle = cycle;
                        // Attacks follow a fixed eight-step order, so each of attacks 0 to 7
                        // occurs once every eight cycles. Cycle 10 gives index 2, which is attack
                        // 1.
                        bossAttack = new[] { 0, 6, 1, 4, 7, 2, 5, 3 }[cycle % 8];
                        PlayerCharacter target = null;
                        List<PlayerCharacter> livePlayers = new();
                        foreach (KeyValuePair<ulong, PlayerCharacter> entry in sharedRoster)
                            if ((entry.Key == sharedLocal || sharedPeers.ContainsKey(entry.Key)) &&
                                BossCanStart(entry.Value) && OnFinalWalk(entry.Value))
                                livePlayers.Add(entry.Value);
                        if (livePlayers.Count > 0)
                        {
                            // Targets rotate round-robin: with 3 eligible players, cycle 4 picks
                            // index 1.
                            target = livePlayers[cycle % livePlayers.Count];
                            FaceBossArrival(target);
                        }
                        bossAimPlayer = BossId(target);
                        bossAimRetryAt = 0f;
                        // Without a target the aim falls back to the clearing. The aim is then
                        // offset in anchor-local space and snapped to ground. bossGroundReady
                        // stays false without a target or ground, which disables kills for that
                        // cycle.
                        bossTarget = target != null ? target.transform.position : bossClearing;
                        Vector3 localAim = finalWalk.InverseTransformPoint(bossTarget);
                        localAim.x = FinalBossRules.AimX(localAim.x, cycle);
                        localAim.z = FinalBossRules.AimZ(localAim.z, cycle);
                        bossTarget = finalWalk.TransformPoint(localAim);
                        bool hasGround = FindNearbyAttackGround(bossTarget, bossAttack, out Vector3 ground);
                        bossGroundReady = target != null && hasGround;
                        if (bossGroundReady)
                            bossTarget = ground;
                        Plugin.LogSource.LogInfo($"Boss attack {bossAttack} cycle {cycle}: target={target != null}, supported={hasGround}, position={bossTarget}");
                    }
                    // For the first 0.75 s of a phase, or the whole phase for attack 7, the aim is
                    // refreshed every 0.1 s and falls back to the first eligible player if the
                    // aimed one drops out. Attack 7 moves at most 0.42 units per refresh, about
                    // 4.2 units per second; other attacks snap to the player's ground.
                    if (bossPhase < .75f || bossAttack == 7)
                    {
                        if (Time.unscaledTime >= bossAimRetryAt)
                        {
                            bossAimRetryAt = Time.unscaledTime + .1f;
                            if (!sharedRoster.TryGetValue(bossAimPlayer, out PlayerCharacter aimed) ||
                                !BossCanStart(aimed))
                            {
                                aimed = null;
                                foreach (KeyValuePair<ulong, PlayerCharacter> entry in sharedRoster)
                                    if ((entry.Key == sharedLocal || sharedPeers.ContainsKey(entry.Key)) &&
                                        BossCanStart(entry.Value) && OnFinalWalk(entry.Value))
                                    {
                                        aimed = entry.Value;
                                        bossAimPlayer = entry.Key;
                                        break;
                                    }
                            }
                            if (aimed != null &&
                                FindNearbyAttackGround(aimed.transform.position, bossAttack, out Vector3 liveGround))
                            {
                                FaceBossArrival(aimed);
                                bossTarget = bossAttack == 7
                                    ? Vector3.MoveTowards(bossTarget, liveGround, .42f)
                                    : liveGround;
                                bossGroundReady = true;
                                bossSurfaceCache.Clear();
                            }
                        }
                    }
                    // Kills apply only to the local player or known peers who are alive, inside
                    // the arena, and past any revive grace period.
                    foreach (KeyValuePair<ulong, PlayerCharacter> entry in sharedRoster)
                    {
                        if (entry.Key != sharedLocal && !sharedPeers.ContainsKey(entry.Key))
                            continue;
                        PlayerCharacter player = entry.Value;
                        if (!BossAlive(player) || !OnFinalWalk(player))
                            continue;
                        if (bossGrace.TryGetValue(entry.Key, out float grace) && Time.unscaledTime < grace)
                            continue;
                        if (bossGroundReady && BossTerrainHit(player))
                        {
                            // A kill records the time and sends a type 6 frame with a new serial
                            // event id. It also starts the dissolve locally at zero elapsed time.
                            bossDead[entry.Key] = Time.unscaledTime;
                            SharedFrame death = NewSharedFrame(6);
                            death.Target = entry.Key;
                            death.Event = bossDeathEvents[entry.Key] = ++bossDeathSerial;
                            // Remaining carries the seconds since death, clamped to 0 to 30; it is
                            // always 0 at this point.
                            death.Remaining = Math.Min(30f,
                                Math.Max(0f, Time.unscaledTime - bossDead[entry.Key]));
                            BroadcastShared(death);
                            BeginBossDissolve(player, death.Event, 0f);
                        }
                    }
                }
                if (bossState == 1 && bossMask == 0b111)
                    TickFinalLaser();

                // The state frame reuses generic fields. White carries the last bell cycle plus
                // one, Request the bell mask, Yaw the attack, and BellScale the facing. Remaining
                // carries seconds since the win (capped at 30) once won, and the phase otherwise.
                if (Time.unscaledTime >= bossSendAt && bossState != 0)
                {
                    bossSendAt = Time.unscaledTime + .1f;
                    SharedFrame frame = NewSharedFrame(4);
                    frame.Kind = (byte)bossState;
                    frame.Event = (uint)Math.Max(0, bossCycle);
                    frame.White = bossLastBellCycle + 1;
                    frame.Request = (byte)bossMask;
                    frame.Yaw = bossAttack;
                    frame.Remaining = bossState == 2
                        ? Math.Min(30f,
                            Math.Max(0f, Time.unscaledTime - bossWonAt))
                        : bossPhase;
                    frame.X = bossTarget.x;
                    frame.Y = bossTarget.y;
                    frame.Z = bossTarget.z;
                    frame.Ready = bossGroundReady;
                    frame.BellPresent = bossClearingReady;
                    frame.BellX = bossClearing.x;
                    frame.BellY = bossClearing.y;
                    frame.BellZ = bossClearing.z;
                    frame.BellScale = bossFacingRadians;
                    BroadcastShared(frame);
                    if (bossBells[0] != null)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            SharedFrame bell = NewSharedFrame(8);
                            bell.Request = (byte)i;
                            bell.Ready = bossBellReady[i];
                            Vector3 bellPosition = bossBells[i].transform.position;
                            bell.X = bellPosition.x;
                            bell.Y = bellPosition.y;
                            bell.Z = bellPosition.z;
                            BroadcastShared(bell);
                        }
                    }

                    // Death frames are resent only when the tenths digit of unscaled time is 0. At
                    // 12.04 s, 120 % 10 = 0, so they are sent; at 12.15 s they are not. The keys
                    // are copied before iterating.
                    if ((int)(Time.unscaledTime * 10f) % 10 == 0)
                        foreach (ulong id in new List<ulong>(bossDead.Keys))
                            BroadcastShared(BossDeathFrame(id));
                }
            }
            else if (bossState == 1)
            {
                // Followers extrapolate the phase by at most 0.1 s per frame and stop just short
                // of the current cycle's length, or of the laser's length during attack 8.
                float maximum = bossAttack == 8 ? FinalBossRules.LaserFinish : FinalBossRules.Cycle;
                bossPhase = Math.Min(maximum - .001f,
                    bossPhase + Math.Min(.1f, Time.unscaledDeltaTime));
                if (Time.unscaledTime - bossReplicaAt > 8f)
                {
                    ResetFinalBoss();
                    return false;
                }
            }
            if (bossState > 0)
            {
                BuildFinalBoss();
                TryArenaArrival(self);
                TryArenaReturn(self);
                RetryBossBellPlacement();
                UpdateBossVisuals();
                TickBossMusic();
                // Virtual key 0x45 is polled directly and only while the window has focus. Pressed
                // reports an edge by using bossEWasDown. Presses are ignored for 0.4 s after an
                // accepted one.
                bool kDown = Application.isFocused && (GetAsyncKeyState(0x45) & 0x8000) != 0;
                if (FinalBossRules.Pressed(kDown, ref bossEWasDown) &&
                    !BossLocalDead && !debugMenuOpen && Time.unscaledTime >= bossRingAt)
                {
                    bossRingAt = Time.unscaledTime + .4f;
                    // Only the next bell in order can be rung, from within 3.2 units. The driver
                    // rings it directly; other clients send a type 5 request to the authority.
                    for (int i = 0; i < 3; i++)
                        if (i == FinalBossRules.NextBell(bossMask) &&
                            Vector3.Distance(self.transform.position, bossBells[i].transform.position) <= 3.2f)
                        {
                            if (SharedDriver)
                                RingBossBell(sharedLocal, i);
                            else
                            {
                                SharedFrame ring = NewSharedFrame(5);
                                ring.Request = (byte)i;
                                SendShared(sharedAuthority, ring);
                            }
                            break;
                        }
                }
            }

            return BossLocalDead || (arenaArrived && !arenaReturned) || bossState == 1 ||
                   bossState == 2 && Time.unscaledTime - bossWonAt < FinalBossRules.EndingEnd;
        }
        catch (Exception exception)
        {
            Plugin.LogSource.LogError($"Final battle safely disabled: {exception}");
            ResetFinalBoss();
            bossFailed = true;
            return false;
        }
    }

    /// <summary>
    /// Both dictionaries must hold id; they are filled together on a kill and emptied together on a
    /// restore.
    /// </summary>
    SharedFrame BossDeathFrame(ulong id)
    {
        SharedFrame f = NewSharedFrame(6);
        f.Target = id;
        f.Event = bossDeathEvents[id];
        f.Remaining = Math.Min(30f, Math.Max(0f, Time.unscaledTime - bossDead[id]));
        return f;
    }

    /// <summary>
    /// Rings are rejected unless the fight is active, the player and bells exist, the bell index is
    /// valid and ready, the cycle allows another ring, and the FinalBossRules.CanRing check accepts
    /// the ring.
    /// </summary>
    void RingBossBell(ulong id, int bell)
    {
        if (bossState != 1 || !sharedRoster.TryGetValue(id, out PlayerCharacter player) ||
            bossBells[0] == null)
            return;
        if (bell < 0 || bell >= 3 || !bossBellReady[bell])
            return;
        float distanceToBell = bell >= 0 && bell < 3
            ? Vector3.Distance(player.transform.position, bossBells[bell].transform.position)
            : float.MaxValue;
        if (!FinalBossRules.BellCycleReady(bossCycle, bossLastBellCycle))
            return;
        if (!FinalBossRules.CanRing(bossMask, bell, bossPhase, distanceToBell, BossCanStart(player), bossAttack))
            return;
        // Recording the cycle limits rings to one per cycle. The bit is then set: with mask 0b001,
        // ringing bell 1 gives 0b011.
        bossLastBellCycle = bossCycle;
        bossMask |= 1 << bell;
        PlayBossBell(bossBells[bell].transform.position);
        // The third ring switches to attack 8, the laser. It restarts the clock, clears laser
        // history and aims one unit above the player who rang.
        if (FinalBossRules.Complete(bossMask))
        {
            bossAttack = 8;
            bossEpoch = Time.unscaledTime;
            bossPhase = 0;
            laserHistory.Clear();
            bossTarget = player.transform.position + Vector3.up;
            bossAimPlayer = id;
            HideBossAttackEffects();
        }

        // Zeroing the send timer makes the next driver tick broadcast the new state at once.
        bossSendAt = 0f;
    }

    /// <summary>
    /// Only the driver acts here. Type 5 is a ring request from the sender. Type 7 is a revive
    /// request, honored only after the dissolve time has passed since death. A revive clears the
    /// death, grants 8 s of immunity, broadcasts the restore and ends the dissolve.
    /// </summary>
    void HandleBossRequest(ulong from, SharedFrame f)
    {
        if (!SharedDriver)
            return;
        if (f.Type == 5)
            RingBossBell(from, f.Request);
        if (f.Type == 7 && bossDead.TryGetValue(from, out float dead) && Time.unscaledTime - dead >= FinalBossRules.Dissolve)
        {
            bossDead.Remove(from);
            bossDeathEvents.Remove(from);
            bossGrace[from] = Time.unscaledTime + 8f;
            SharedFrame restore = NewSharedFrame(7);
            restore.Target = from;
            BroadcastShared(restore);
            EndBossDissolve(from, false);
        }
    }
}
