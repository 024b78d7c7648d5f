/*
 * Keeps encounter state in step across a Mirror lobby by sending fixed-size frames over Steam P2P
 * on SharedChannel. TickShared drives everything. Once a second it rebuilds the roster of players
 * with Steam accounts and says hello to each of them. Each tick it reads incoming frames, tracks
 * modded peers by their session nonce, and elects one authority. The authority broadcasts
 * snapshots, and the others mirror them through UpdateSharedReplica. SharedCatch and
 * RequestSharedSpawn send one-off events, and every method works through the shared* fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using Steamworks;
using UnityEngine;

namespace BeyondTheWall;

public partial class ArgController : MonoBehaviour
{
    /// <summary>
    /// Any exception ends the tick early, and warnings are throttled to one per 10 seconds so a
    /// repeating failure cannot flood the log.
    /// </summary>
    private void TickShared()
    {
        try
        {
            if (!NetworkClient.isConnected)
            {
                // sharedLocal is non-zero only while a session is set up, so losing the Mirror
                // connection resets the shared state exactly once.
                if (sharedLocal != 0) ResetShared();
                return;
            }
            float now = Time.unscaledTime;
            // The roster is rebuilt at most once per second, because sharedRosterAt is pushed one
            // second ahead below.
            if (now >= sharedRosterAt)
            {
                Dictionary<ulong, PlayerCharacter> roster = new();
                ulong host = 0, local = 0;
                uint actor = 0;
                var players = PlayerCharacter.allPlayerCharacters;
                if (players != null)
                    for (int i = 0; i < players.Count; i++)
                    {
                        PlayerCharacter p = players[i];
                        // Only active, networked players with an individual Steam account id are
                        // kept, since only those can be addressed over Steam P2P.
                        if (p == null || p.playerNetworking == null || !p.gameObject.activeInHierarchy || p.netId == 0) continue;
                        ulong id = p.playerNetworking.userPlatformId;
                        CSteamID steam = (CSteamID)id;
                        if (id == 0 || !steam.IsValid() || !steam.BIndividualAccount()) continue;
                        roster[id] = p;
                        if (p.playerNetworking.isHost) host = id;
                        if (p.isLocalPlayer) { local = id; actor = p.netId; }
                    }
                if (local == 0) { if (sharedLocal != 0) ResetShared(); return; }
                // A new local id or netId starts a new session with a fresh random nonce. OR-ing
                // in 1 sets the lowest bit, so the nonce is never zero: a random value ending in
                // binary 10 becomes one ending in 11.
                if (sharedLocal != local || sharedActor != actor) { ResetShared(); sharedLocal = local; sharedActor = actor; sharedNonce = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) | 1; }
                sharedRoster.Clear();
                foreach (var kv in roster) sharedRoster[kv.Key] = kv.Value;
                sharedHost = host; sharedRosterAt = now + 1;
                List<ulong> expired = new();
                // A peer is dropped when it leaves the roster or has been silent for more than 7
                // seconds. The ids are collected first because a Dictionary cannot be changed
                // while it is enumerated.
                foreach (var kv in sharedPeers) if (!sharedRoster.ContainsKey(kv.Key) || now - kv.Value.Seen > 7) expired.Add(kv.Key);
                foreach (var id in expired) sharedPeers.Remove(id);
            }
            if (sharedLocal == 0) return;
            // Hellos go to every roster player, not only to known peers, so new peers can discover
            // this one. The sender is also accepted as a P2P partner.
            if (now >= sharedHelloAt)
            {
                sharedHelloAt = now + 1;
                foreach (var peer in sharedRoster)
                    if (peer.Key != sharedLocal)
                    {
                        SteamNetworking.AcceptP2PSessionWithUser((CSteamID)peer.Key);
                        SendShared(peer.Key, NewSharedFrame(0));
                    }
            }
            // At most 32 packets are read per tick, and any others wait for a later tick.
            for (int received = 0; received < 32 && SteamNetworking.IsP2PPacketAvailable(out uint size, SharedChannel); received++)
            {
                // A packet larger than 1 MiB stops reading for this tick.
                if (size > 1048576) break;
                // Math.Max keeps the buffer at least one byte long when a zero-byte packet
                // arrives.
                var buffer = new Il2CppStructArray<byte>(Math.Max(size, 1));
                uint read = 0; CSteamID from = default;
                if (!SteamNetworking.ReadP2PPacket(buffer, size, ref read, ref from, SharedChannel)) break;
                ulong sender = (ulong)from;
                // Frames of the wrong size, frames from players outside the roster and frames from
                // ourselves are ignored.
                if (read != SharedCodec.PacketSize || !sharedRoster.TryGetValue(sender, out PlayerCharacter senderPlayer) || sender == sharedLocal) continue;
                byte[] managed = new byte[read];
                for (int k = 0; k < managed.Length; k++) managed[k] = buffer[k];
                // The frame must agree with our view of the host and with the sender's in-game
                // netId, which ties the Steam sender to the player object.
                if (!SharedCodec.TryDecode(managed, out SharedFrame frame) || frame.Host != sharedHost || frame.Actor != senderPlayer.netId) continue;
                if (frame.Type == 0)
                {
                    // An unknown nonce or actor counts as a join or rejoin. Its boss dissolve is
                    // ended, its death records are cleared, and it gets 8 seconds of grace. Both
                    // timers are zeroed so a hello and a snapshot go out on the next tick.
                    if (!sharedPeers.TryGetValue(sender, out Peer known) || known.Nonce != frame.Nonce || known.Actor != frame.Actor)
                    {
                        EndBossDissolve(sender, true);
                        bossDead.Remove(sender); bossDeathEvents.Remove(sender);
                        bossGrace[sender] = now + 8;
                        sharedPeers[sender] = new Peer { Nonce = frame.Nonce, Actor = frame.Actor };
                        sharedHelloAt = 0; sharedSnapshotAt = 0;
                        Plugin.LogSource.LogInfo($"Shared peer joined/rejoined; reset session and queued a fresh snapshot. Actor={frame.Actor}");
                    }
                    sharedPeers[sender].Seen = now;
                    continue;
                }
                // Frames other than hellos need a known peer and must pass SharedCodec.ForSession
                // against both the sender's nonce and ours.
                if (!sharedPeers.TryGetValue(sender, out Peer p) || !SharedCodec.ForSession(frame, p.Nonce, sharedNonce)) continue;
                p.Seen = now;
                // The driver handles boss requests of type 5 and 7 before the authority check,
                // because any peer may send them.
                if ((frame.Type == 5 || frame.Type == 7) && SharedDriver)
                {
                    HandleBossRequest(sender, frame);
                    continue;
                }
                // Spawn requests are limited to one per peer every 2 seconds. Request 1 spawns the
                // white figure and any other positive value spawns the black one.
                if (frame.Type == 2 && SharedDriver && frame.Request > 0 && now - p.RequestAt >= 2)
                {
                    p.RequestAt = now;
                    if (frame.Request == 1) DebugSpawnWhiteOne(); else DebugSpawnBlackOne();
                    continue;
                }
                // From here on, frames count only if they come from the current authority under
                // its nonce and carry a sequence newer than the last one accepted. Stale and
                // reordered frames are dropped.
                if (sender != sharedAuthority || frame.Nonce != sharedAuthorityNonce) continue;
                if (!SharedCodec.Newer(frame.Sequence, sharedLastSequence)) continue;
                sharedLastSequence = frame.Sequence;
                if (frame.Type >= 4)
                {
                    ApplyBossFrame(frame);
                    continue;
                }
                if (frame.Type == 1)
                {
                    // The snapshot becomes the replica. It expires after Remaining seconds, which
                    // the leader caps at 30.
                    replica = frame;
                    sharedReplicaExpires = now + frame.Remaining;
                    if (SpawningPaused) { ClearActiveFigure(); ClearLateEntities(); }
                }
                else if (frame.Type == 3 && frame.Target == sharedLocal && frame.Event != 0 && frame.Event != sharedCapturedEvent)
                {
                    // A capture aimed at this player is applied once per event id: the replica and
                    // figure are cleared before CapturePlayer runs. The early return skips the
                    // election for this tick.
                    sharedCapturedEvent = frame.Event; replica = null; sharedReplicaExpires = 0; sharedTarget = 0; ClearActiveFigure();
                    if (sharedRoster.TryGetValue(sharedLocal, out PlayerCharacter local)) CapturePlayer(local);
                    if (!NetworkClient.isConnected) ResetShared();
                    return;
                }
            }
            // The authority nonce comes from our own session when we win the election, otherwise
            // from the elected peer's record.
            ulong desired = SharedCodec.Elect(sharedLocal, sharedHost, new List<ulong>(sharedPeers.Keys).ToArray());
            ulong desiredNonce = desired == sharedLocal ? sharedNonce : sharedPeers[desired].Nonce;
            // When the authority or its session changes, this client's view of the encounter is
            // discarded, so nothing carries over from the old leader. Followers reload their own
            // progress, and the snapshot timer is zeroed so a new driver broadcasts at once.
            if (desired != sharedAuthority || desiredNonce != sharedAuthorityNonce)
            {
                ClearActiveFigure(); ClearLateEntities(); replica = null; sharedLastSequence = 0; sharedCapturedEvent = 0; sharedFigureInstance = 0;
                foreach (ulong id in new List<ulong>(bossDissolves.Keys)) EndBossDissolve(id, true);
                bossDead.Clear(); bossDeathEvents.Clear();
                // The epoch is rebased so that now minus bossEpoch equals the elapsed combat time,
                // which keeps an ongoing fight in step. A boss in state 0 restarts its clock
                // instead.
                if (bossState == 1) bossEpoch = Time.unscaledTime - FinalBossRules.CombatElapsed(bossAttack, bossCycle, bossPhase);
                else if (bossState == 0) { bossEpoch = Time.unscaledTime; bossPhase = 0; bossCycle = -1; }
                if (SharedFollower) LoadOwnProgress();
                sharedAuthority = desired; sharedAuthorityNonce = desiredNonce; sharedSnapshotAt = 0;
                ScheduleNextEvent(45f, 100f);
                Plugin.LogSource.LogInfo("Shared encounters: " + (SharedFollower ? "following lobby encounter leader" : "leading lobby encounters") + "; modded peers=" + sharedPeers.Count);
            }
            // The driver broadcasts a snapshot every 0.1 seconds, so up to ten per second.
            if (SharedDriver && now >= sharedSnapshotAt)
            {
                sharedSnapshotAt = now + 0.1f;
                BroadcastShared(MakeSharedSnapshot());
            }
        }
        catch (Exception e)
        {
            if (Time.unscaledTime >= sharedErrorAt)
            {
                sharedErrorAt = Time.unscaledTime + 10;
                Plugin.LogSource.LogWarning("Encounter sync: " + e.Message);
            }
        }
    }
    // This player's saved progress, or none. A follower shows the leader's and loads its own again when it stops following.
    private void LoadOwnProgress()
    {
        // A missing file loads "0,0,0", which is empty progress. Read or parse failures are logged
        // and do not propagate.
        try { progress.Load(File.Exists(progressPath) ? File.ReadAllText(progressPath) : "0,0,0"); }
        catch (Exception e) { Plugin.LogSource.LogWarning("Progress load: " + e.Message); }
    }
    /// <summary>
    /// The sequence is incremented before use, so the first frame of a session carries 1.
    /// </summary>
    private SharedFrame NewSharedFrame(byte type) => new SharedFrame { Type = type, Host = sharedHost, Actor = sharedActor, Nonce = sharedNonce, Sequence = ++sharedSequence };
    /// <summary>
    /// Nothing is sent to id 0, to ourselves or to players outside the roster. Hellos carry
    /// Recipient 0 because the target's nonce may still be unknown. Other frames are sent only to
    /// known peers and carry that peer's nonce.
    /// </summary>
    private void SendShared(ulong target, SharedFrame frame)
    {
        if (target == 0 || target == sharedLocal || !sharedRoster.ContainsKey(target)) return;
        frame.Recipient = 0;
        if (frame.Type != 0)
        {
            if (!sharedPeers.TryGetValue(target, out Peer p)) return;
            frame.Recipient = p.Nonce;
        }
        byte[] managed = SharedCodec.Encode(frame);
        SteamNetworking.SendP2PPacket((CSteamID)target, new Il2CppStructArray<byte>(managed), (uint)managed.Length, EP2PSend.k_EP2PSendReliable, SharedChannel);
    }
    /// <summary>
    /// The same frame object goes to every peer. SendShared overwrites Recipient and encodes it
    /// straight away, so each packet carries its own recipient nonce.
    /// </summary>
    private void BroadcastShared(SharedFrame frame) { foreach (ulong id in new List<ulong>(sharedPeers.Keys)) SendShared(id, frame); }
    /// <summary>
    /// The snapshot carries the progress counters and the debug flags as bits (1 when spawning is
    /// paused, 2 when late entities are hidden). It adds figure data only while an event is
    /// running, and bell data when the bell exists.
    /// </summary>
    private SharedFrame MakeSharedSnapshot()
    {
        var f = NewSharedFrame(1);
        f.White = progress.White; f.Black = progress.Black; f.BellSeen = progress.BellSeen;
        f.Request = (byte)((debugSpawningPaused ? 1 : 0) | (debugLateHidden ? 2 : 0));
        if (activeFigure != null && Time.time < eventEndAt)
        {
            int instance = activeFigure.GetInstanceID();
            // A new figure instance bumps sharedEvent, which tells followers to rebuild their
            // replica. Kind is 1 when the figure's name contains "White" and 2 otherwise.
            if (instance != sharedFigureInstance) { sharedFigureInstance = instance; sharedEvent++; }
            f.Event = sharedEvent;
            f.Kind = (byte)(activeFigure.name.Contains("White") ? 1 : 2);
            Vector3 p = activeFigure.transform.position; f.X = p.x; f.Y = p.y; f.Z = p.z;
            // Remaining is clamped to between 0 and 30 seconds; for example, 42 seconds left is
            // sent as 30.
            f.Yaw = activeFigure.transform.eulerAngles.y; f.Remaining = Math.Min(30f, Math.Max(0, eventEndAt - Time.time));
            f.Ready = hunt != null && hunt.Ready; f.Target = sharedTarget;
        }
        else sharedFigureInstance = 0;
        if (thirdBell != null)
        {
            f.BellPresent = true; Vector3 p = thirdBell.transform.position; f.BellX = p.x; f.BellY = p.y; f.BellZ = p.z; f.BellScale = thirdBell.transform.localScale.x;
        }
        return f;
    }
    /// <summary>
    /// Returns false when this client is not following, so the caller spawns locally instead.
    /// </summary>
    private bool RequestSharedSpawn(byte kind)
    {
        if (!SharedFollower) return false;
        var f = NewSharedFrame(2); f.Request = kind; SendShared(sharedAuthority, f); return true;
    }
    /// <summary>
    /// Requires activeFigure. Chooses the eligible local player or known peer closest, by squared
    /// distance, to a point 1.1 units above the figure, with HuntRules.Closer breaking ties. The
    /// winner's id is recorded in sharedTarget.
    /// </summary>
    private PlayerCharacter SharedHuntPlayer()
    {
        if (sharedLocal == 0) return null;
        sharedTarget = 0; PlayerCharacter best = null; float bestScore = float.MaxValue;
        Vector3 center = activeFigure.transform.position + Vector3.up * 1.1f;
        foreach (var kv in sharedRoster)
        {
            if (kv.Key != sharedLocal && !sharedPeers.ContainsKey(kv.Key)) continue;
            PlayerCharacter p = kv.Value;
            if (!EligibleHuntPlayer(p)) continue;
            float score = (p.rb.worldCenterOfMass - center).sqrMagnitude;
            if (!HuntRules.Closer(score, kv.Key, bestScore, sharedTarget)) continue;
            bestScore = score; best = p; sharedTarget = kv.Key;
        }
        return best;
    }
    /// <summary>
    /// The local player is skipped while its rigidbody is kinematic, and ghosts and dreaming
    /// players are never eligible.
    /// </summary>
    private bool EligibleHuntPlayer(PlayerCharacter p) => p != null && p.rb != null && (!p.isLocalPlayer || !p.rb.isKinematic) && p.gameObject.activeInHierarchy && p.playerNetworking != null && !p.playerNetworking.isGhost && (p.dreamer == null || !p.dreamer.isDreaming);
    private void SharedCatch(PlayerCharacter p)
    {
        // MakeSharedSnapshot is called for its side effect of updating sharedEvent for the current
        // figure, so the capture frame carries the current event id.
        if (sharedLocal != 0) { MakeSharedSnapshot(); var c = NewSharedFrame(3); c.Target = p.playerNetworking.userPlatformId; c.Event = sharedEvent; BroadcastShared(c); }
        EndActiveFigure(); if (p.isLocalPlayer) CapturePlayer(p);
    }
    /// <summary>
    /// On a follower, sharedFigureInstance holds the replica's event id, and a change of event
    /// rebuilds the figure. The white figure snaps to its target, while the black one closes min(1,
    /// dt*20) of the gap: at 60 fps that is about a third per frame. eventEndAt converts the
    /// unscaled expiry into game time.
    /// </summary>
    private void UpdateSharedReplica()
    {
        if (!SharedFollower) return;
        if (replica == null || replica.Kind == 0 || Time.unscaledTime >= sharedReplicaExpires)
        { if (activeFigure != null) ClearActiveFigure(); return; }
        bool white = replica.Kind == 1;
        if (activeFigure == null || sharedFigureInstance != (int)replica.Event)
        {
            ClearActiveFigure();
            activeFigure = BuildPlayerFigure(white ? "The White One" : "The Black One", white);
            if (activeFigure == null) return;
            sharedFigureInstance = (int)replica.Event; activeFigureIsDebug = true;
            activeFigure.transform.position = new Vector3(replica.X, replica.Y, replica.Z);
        }
        Vector3 target = new Vector3(replica.X, replica.Y, replica.Z);
        activeFigure.transform.position = white ? target : Vector3.Lerp(activeFigure.transform.position, target, Math.Min(1, Time.unscaledDeltaTime * 20));
        activeFigure.transform.rotation = Quaternion.Euler(0, replica.Yaw, 0);
        eventEndAt = Time.time + Math.Max(0, sharedReplicaExpires - Time.unscaledTime);
        SetChaseMusic(!white && replica.Ready);
    }
    private sealed class DissolvePart
    {
        public Renderer original; public bool hidden; public GameObject copy; public Mesh mesh;
        public readonly List<int[]> triangles = new(); public readonly List<float[]> times = new();
        public float next;
    }
    private sealed class DissolveDigit { public Transform t; public Vector3 origin, velocity; public TextMesh text; public float delay; }
    /// <summary>
    /// Per-player state of a boss dissolve. Entries in bossDissolves are ended through
    /// EndBossDissolve when a peer rejoins or the authority changes.
    /// </summary>
    private sealed class BossDissolve
    {
        public PlayerCharacter player; public uint serial; public float start;
        public Vector3 position, bodyPosition; public Quaternion rotation, bodyRotation;
        public HostPhysicsSnapshot physics;
        public bool update, late, fixedUpdate, cursor, wasKinematic;
        public CursorLockMode cursorLock;
        public Camera camera; public Vector3 cameraPosition; public Quaternion cameraRotation;
        public GameObject root; public AudioSource voice; public AudioEchoFilter echo;
        public float volume, echoAt = 3.5f;
        public readonly List<DissolvePart> parts = new();
        public readonly List<DissolveDigit> digits = new();
        public bool ready; public float retry, visibilityScan;
    }

    /// <summary>
    /// Nonce identifies the peer's session, Seen drives the 7-second expiry, RequestAt drives the
    /// 2-second spawn limit, and Actor is the netId announced in its hello.
    /// </summary>
    private sealed class Peer { public ulong Nonce; public float Seen, RequestAt; public uint Actor; }
}
