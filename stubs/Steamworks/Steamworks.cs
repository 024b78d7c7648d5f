// Stand-in for Steamworks.NET (CSteamID, EP2PSend, SteamNetworking P2P): a plain replacement so the mod can run
// off Steam; packets travel as UDP datagrams on the loopback address, one port per Steam ID. Not Valve's code.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Steamworks;

public struct CSteamID
{
    public ulong m_SteamID;

    public CSteamID(ulong id) => m_SteamID = id;
    public static explicit operator CSteamID(ulong id) => new(id);
    public static explicit operator ulong(CSteamID id) => id.m_SteamID;

    internal uint AccountId => (uint)m_SteamID;
    uint Instance => (uint)(m_SteamID >> 32) & 0xFFFFF;
    uint AccountType => (uint)(m_SteamID >> 52) & 0xF;
    uint Universe => (uint)(m_SteamID >> 56);

    public bool BIndividualAccount() => AccountType == 1;

    // Account types 1..10 and universes 1..4 exist; individuals, game servers and clans need an account id,
    // an individual a desktop/web instance (0..4), a clan instance 0.
    public bool IsValid() => AccountType is >= 1 and <= 10 && Universe is >= 1 and <= 4 &&
        (AccountType is not (1 or 3 or 7) || AccountId != 0) && (AccountType != 1 || Instance <= 4) && (AccountType != 7 || Instance == 0);
}

public enum EP2PSend { k_EP2PSendUnreliable, k_EP2PSendUnreliableNoDelay, k_EP2PSendReliable, k_EP2PSendReliableWithBuffering }

public static class SteamNetworking
{
    const int Header = 12; // sender Steam ID (8 bytes) and channel (4 bytes) before the payload
    static Socket socket;
    static CSteamID local;
    static readonly List<(ulong from, int channel, byte[] data)> inbox = new();
    static readonly HashSet<ulong> sessions = new();

    // Setting it binds this process's port (the one its Steam ID owns); packets sent to it wait in the OS until read.
    public static CSteamID LocalId
    {
        get => local;
        set
        {
            Shutdown();
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try { s.Bind(new IPEndPoint(IPAddress.Loopback, PortFor(value))); }
            catch { s.Dispose(); throw; }
            socket = s;
            local = value;
        }
    }

    public static int PortFor(CSteamID id) =>
        (int.TryParse(Environment.GetEnvironmentVariable("BTW_STEAM_PORT_BASE"), out int b) ? b : 27000) + (int)(id.AccountId % 10000);

    public static void Shutdown()
    {
        socket?.Dispose();
        socket = null;
        local = default;
        inbox.Clear();
        sessions.Clear();
    }

    // As Steam: packets from a user wait until this side accepts the session or sends to that user.
    public static bool AcceptP2PSessionWithUser(CSteamID user)
    {
        if (socket == null || !user.IsValid()) return false;
        sessions.Add(user.m_SteamID);
        return true;
    }

    public static bool SendP2PPacket(CSteamID to, Il2CppStructArray<byte> data, uint cubData, EP2PSend sendType, int channel = 0)
    {
        uint limit = sendType < EP2PSend.k_EP2PSendReliable ? 1200u : 65000u;
        if (socket == null || !to.IsValid() || data == null || cubData > data.Length || cubData > limit) return false;
        sessions.Add(to.m_SteamID);
        var datagram = new byte[Header + cubData];
        BitConverter.GetBytes(local.m_SteamID).CopyTo(datagram, 0);
        BitConverter.GetBytes(channel).CopyTo(datagram, 8);
        for (int i = 0; i < cubData; i++) datagram[Header + i] = data[i];
        try { socket.SendTo(datagram, new IPEndPoint(IPAddress.Loopback, PortFor(to))); }
        catch (SocketException) { return false; }
        return true;
    }

    public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int channel = 0)
    {
        int i = Next(channel);
        pcubMsgSize = i < 0 ? 0 : (uint)inbox[i].data.Length;
        return i >= 0;
    }

    public static bool ReadP2PPacket(Il2CppStructArray<byte> dest, uint cubDest, ref uint pcubMsgSize, ref CSteamID psteamIDRemote, int channel = 0)
    {
        int i = Next(channel);
        if (i < 0 || dest == null) { pcubMsgSize = 0; return false; }
        var (from, _, data) = inbox[i];
        inbox.RemoveAt(i);
        uint n = Math.Min(Math.Min(cubDest, (uint)dest.Length), (uint)data.Length);
        for (int k = 0; k < n; k++) dest[k] = data[k];
        pcubMsgSize = n;
        psteamIDRemote = new CSteamID(from);
        return true;
    }

    static int Next(int channel)
    {
        Receive();
        return inbox.FindIndex(p => p.channel == channel && sessions.Contains(p.from));
    }

    static void Receive()
    {
        if (socket == null) return;
        var buffer = new byte[65536];
        EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (socket.Available > 0)
            {
                int n = socket.ReceiveFrom(buffer, ref sender);
                if (n >= Header)
                    inbox.Add((BitConverter.ToUInt64(buffer, 0), BitConverter.ToInt32(buffer, 8), buffer.AsSpan(Header, n - Header).ToArray()));
            }
        }
        catch (SocketException) { }
    }
}
