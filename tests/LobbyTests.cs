/*
 * Runs the plug-in as a lobby guest while the test plays the lobby's leader over loopback UDP.
 * Each datagram carries the sender's 8-byte id, a 4-byte channel and a SharedCodec frame. The
 * leader learns the guest's nonce from the guest's type 0 frames and addresses every later frame
 * to it. The single test steps through following encounters, losing and regaining the leader,
 * being caught, and the battle with its erase, return and bell ring.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Steamworks;
using UnityEngine;
using Xunit;

namespace BeyondTheWall.Tests;

public class LobbyTests
{
    /// <summary>
    /// Written at offset 8 of each datagram's header.
    /// </summary>
    const int Channel = 14731;

    // The lobby's leader, played by the test over the Steam stand-in's wire: UDP on the loopback address.
    sealed class Leader : IDisposable
    {
        readonly UdpClient socket;
        readonly ulong id = GameLevel.HostSteamId;
        /// <summary>
        /// The leader's session nonce; SharedCodec refuses a frame whose nonce is 0.
        /// </summary>
        public const ulong Nonce = 0x5eed0001;
        /// <summary>
        /// Filled from the guest's type 0 frames and used as the recipient of every non-zero frame
        /// type.
        /// </summary>
        public ulong GuestNonce;
        /// <summary>
        /// Incremented before each send, so the first frame carries 1 and no two frames repeat a
        /// number, which Newer would reject.
        /// </summary>
        uint sequence;
        public readonly List<SharedFrame> Received = new();

        /// <summary>
        /// Bound to the port PortFor gives the host id, so frames the guest sends the leader reach
        /// this socket.
        /// </summary>
        public Leader() => socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, SteamNetworking.PortFor((CSteamID)id)));

        public void Send(SharedFrame f)
        {
            f.Host = id; f.Actor = 1; f.Nonce = Nonce; f.Sequence = ++sequence;
            // Type 0 frames go to any recipient (0); all others must name the guest's nonce to
            // pass ForSession.
            f.Recipient = f.Type == 0 ? 0 : GuestNonce;
            // The 12-byte header is the 8-byte sender id followed by the 4-byte channel.
            byte[] payload = SharedCodec.Encode(f), datagram = new byte[12 + payload.Length];
            BitConverter.GetBytes(id).CopyTo(datagram, 0);
            BitConverter.GetBytes(Channel).CopyTo(datagram, 8);
            payload.CopyTo(datagram, 12);
            socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, SteamNetworking.PortFor((CSteamID)GameLevel.GuestSteamId)));
        }

        public void Read()
        {
            // Reads only what has already arrived, so a frame tick never blocks.
            while (socket.Available > 0)
            {
                IPEndPoint from = null;
                byte[] datagram = socket.Receive(ref from);
                Assert.Equal(GameLevel.GuestSteamId, BitConverter.ToUInt64(datagram, 0));
                // Decodes the payload after the 12-byte header; a malformed frame fails the test.
                Assert.True(SharedCodec.TryDecode(datagram[12..], out SharedFrame f));
                if (f.Type == 0) GuestNonce = f.Nonce;
                Received.Add(f);
            }
        }

        public void Dispose() => socket.Dispose();
    }

    [Fact]
    public void GuestFollowsTheLeadersEncountersCatchAndBattle()
    {
        using var host = new Host(LobbyRole.Guest);
        using var leader = new Leader();
        // Each frame the leader reads, and every 30 frames (at 60 a second) it sends a type 0
        // frame.
        Action tick = () => { leader.Read(); if ((int)(host.Seconds * 60) % 30 == 0) leader.Send(new SharedFrame { Type = 0 }); };
        // Sending anything addressed to the guest needs its nonce, so this waits for both.
        host.RunUntil(() => host.Logged("following lobby encounter leader; modded peers=1") && leader.GuestNonce != 0, 3, tick);

        leader.Send(new SharedFrame { Type = 1, Kind = 1, Event = 1, X = 2, Y = 3, Z = 8, Remaining = 10, White = 2, Black = 4 });
        host.Frames(2, tick);
        // A type 1 frame puts the White One exactly at the sent X, Y, Z.
        Assert.Equal(new Vector3(2, 3, 8), GameObject.Find("The White One").transform.position);
        host.Press(54);
        host.Press(49);
        host.Frames(1, tick);
        // As a guest, Key6 then Key1 sends the leader a type 2 request instead of spawning
        // locally.
        Assert.Contains(leader.Received, f => f.Type == 2 && f.Request == 1);
        host.RunUntil(() => host.Logged("ARG gameplay scene armed."), 3, tick);
        Assert.Contains("Label:Third bell: enabled", host.Screen);
        // For nine seconds only reads run and no type 0 frames go out, so the guest stops
        // following and shows its own progress, with the bell locked again.
        host.Run(9, leader.Read);
        Assert.Contains("Label:Third bell: locked", host.Screen);
        // A second "following" log line shows the guest rejoining once type 0 frames resume.
        host.RunUntil(() => host.Log.Split("following lobby encounter leader").Length > 2, 3, tick);

        // A type 3 frame targeting the guest makes it caught.
        leader.Send(new SharedFrame { Type = 3, Target = GameLevel.GuestSteamId, Event = 1 });
        host.Frames(2, tick);
        Assert.True(host.Logged("Black One caught the local guest"));
        Assert.Contains("Box:THE BLACK ONE FOUND YOU", host.Screen);
        host.Run(1.1f, tick);
        host.Press(13);
        Assert.True(host.Logged("Capture return"));

        GameLevel.Move(host.Player, new Vector3(0, 3, 110));
        // The arena clearing lies 297 units below ground; the bell stands 14 units off in x and z
        // from it, 1.2 units up.
        Vector3 clearing = new(0, -297, 160), bell = clearing + new Vector3(14, 1.2f, -14);
        // During the battle each frame sends the type 0 tick, the arena state (type 4) and the
        // bell's position (type 8).
        Action battle = () =>
        {
            tick();
            leader.Send(new SharedFrame { Type = 4, Kind = 1, Yaw = 0, Remaining = 3, X = 0, Y = -297, Z = 160, Ready = true,
                BellPresent = true, BellX = clearing.x, BellY = clearing.y, BellZ = clearing.z, BellScale = 1 });
            leader.Send(new SharedFrame { Type = 8, Request = 0, Ready = true, X = bell.x, Y = bell.y, Z = bell.z });
        };
        host.RunUntil(() => host.Logged("Local player placed on validated arena ground."), 3, battle);
        // A type 6 frame for the guest shows the erase screen.
        leader.Send(new SharedFrame { Type = 6, Target = GameLevel.GuestSteamId, Event = 1 });
        host.Frames(2, battle);
        Assert.Contains("CONNECTION TO REALITY LOST", host.Screen);
        host.Run(7f, battle);
        host.Press(13);
        host.Frames(2, battle);
        // After seven seconds, Enter makes the guest send a type 7 frame; the leader's type 7
        // answer then clears the erase screen.
        Assert.Contains(leader.Received, f => f.Type == 7);
        leader.Send(new SharedFrame { Type = 7, Target = GameLevel.GuestSteamId });
        host.Frames(2, battle);
        Assert.DoesNotContain("YOU WERE ERASED", host.Screen);

        // Puts the player beside the bell at clearing height, one unit along x.
        GameLevel.Move(host.Player, bell + new Vector3(1, -1.2f, 0));
        host.Frames(2, battle);
        host.Press(69);
        host.Frames(1, battle);
        // Key 69 beside the bell sends the leader a type 5 frame with request 0.
        Assert.Contains(leader.Received, f => f.Type == 5 && f.Request == 0);
    }
}
