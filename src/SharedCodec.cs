/*
 * Defines the host-broadcast state record and its fixed binary layout. Encode writes a magic
 * number, the protocol and the fields in one order, which differs from their declaration order.
 * TryDecode reads the fields back in that same order and then range-checks every value.
 * ForSession, Newer and Elect decide whether a decoded frame belongs to this sender and recipient,
 * whether its sequence advances, and which participant acts as authority.
 */
using System;
using System.IO;

namespace BeyondTheWall;

/// <summary>
/// Host-owned shared frame. Packet data is inert; receivers validate session
/// and sequence before acting on it.
/// </summary>
public sealed class SharedFrame
{
    public byte Type; public byte Kind; public byte Request; public ulong Host; public ulong Nonce; public ulong Target; public ulong Recipient;
    public uint Actor; public uint Sequence; public uint Event;
    public float X, Y, Z, Yaw, Remaining, BellX, BellY, BellZ, BellScale;
    public int White, Black;
    public bool BellSeen, BellPresent, Ready;
}

public static class SharedCodec
{
    // Protocol 6 frames are 102 bytes; frames from other protocols are refused.
    public const int Protocol = 6, PacketSize = 102;

    public static byte[] Encode(SharedFrame f)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // The sizes sum to 102: two 4-byte headers, three bytes, four 8-byte ids, three uints,
        // nine floats, two ints and three bools. Any reordering here must be mirrored in
        // TryDecode.
        bw.Write(0x42545753); bw.Write(Protocol); bw.Write(f.Type); bw.Write(f.Host); bw.Write(f.Actor); bw.Write(f.Nonce); bw.Write(f.Sequence);
        bw.Write(f.Kind); bw.Write(f.Request); bw.Write(f.Event); bw.Write(f.Target); bw.Write(f.X); bw.Write(f.Y); bw.Write(f.Z); bw.Write(f.Yaw);
        bw.Write(f.Remaining); bw.Write(f.White); bw.Write(f.Black); bw.Write(f.BellSeen); bw.Write(f.BellPresent);
        bw.Write(f.BellX); bw.Write(f.BellY); bw.Write(f.BellZ); bw.Write(f.BellScale); bw.Write(f.Ready); bw.Write(f.Recipient);
        return ms.ToArray();
    }

    static bool Finite(float v, float max) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) <= max; }

    public static bool TryDecode(byte[] data, out SharedFrame f)
    {
        f = null;
        // A buffer of any other length is refused before a field is read.
        if (data == null || data.Length != PacketSize) return false;
        try
        {
            using var br = new BinaryReader(new MemoryStream(data));
            if (br.ReadInt32() != 0x42545753 || br.ReadInt32() != Protocol) return false;
            var frame = new SharedFrame
            {
                Type = br.ReadByte(), Host = br.ReadUInt64(), Actor = br.ReadUInt32(), Nonce = br.ReadUInt64(), Sequence = br.ReadUInt32(),
                Kind = br.ReadByte(), Request = br.ReadByte(), Event = br.ReadUInt32(), Target = br.ReadUInt64(),
                X = br.ReadSingle(), Y = br.ReadSingle(), Z = br.ReadSingle(), Yaw = br.ReadSingle(), Remaining = br.ReadSingle(),
                White = br.ReadInt32(), Black = br.ReadInt32(), BellSeen = br.ReadBoolean(), BellPresent = br.ReadBoolean(),
                BellX = br.ReadSingle(), BellY = br.ReadSingle(), BellZ = br.ReadSingle(), BellScale = br.ReadSingle(), Ready = br.ReadBoolean(), Recipient = br.ReadUInt64()
            };
            // The bound on Request depends on Type: 7 for type 4, 3 for type 1 and 2 otherwise. A
            // zero nonce or actor, out-of-range counts, or floats that are non-finite or outside
            // their limits reject the frame.
            if (frame.Type > 8 || frame.Kind > 2 || frame.Request > (frame.Type == 4 ? 7 : frame.Type == 1 ? 3 : 2) ||
                frame.Nonce == 0 || frame.Actor == 0 || frame.White < 0 || frame.Black < 0 || frame.White > 100000 || frame.Black > 100000 ||
                !Finite(frame.X, 100000) || !Finite(frame.Y, 100000) || !Finite(frame.Z, 100000) || !Finite(frame.Yaw, 360) ||
                !Finite(frame.Remaining, 31) || frame.Remaining < 0 || !Finite(frame.BellX, 100000) || !Finite(frame.BellY, 100000) ||
                !Finite(frame.BellZ, 100000) || !Finite(frame.BellScale, 10) || frame.BellScale < 0)
                return false;
            // Type 4 carries a whole number from 0 to 8 in Yaw, and its Remaining must stay below
            // 9 unless Kind is 2.
            if (frame.Type == 4 && ((frame.Kind != 2 && frame.Remaining >= 9f) || frame.Yaw < 0 || frame.Yaw > 8 || frame.Yaw != (int)frame.Yaw)) return false;
            // Type 6 needs both a target and an event id.
            if (frame.Type == 6 && (frame.Target == 0 || frame.Event == 0)) return false;
            f = frame;
            return true;
        }
        catch { return false; }
    }

    public static bool ForSession(SharedFrame frame, ulong senderNonce, ulong recipientNonce)
    {
        // Zero nonces never match, so a session without both ids accepts nothing.
        return frame != null && senderNonce != 0 && recipientNonce != 0 &&
            frame.Nonce == senderNonce && frame.Recipient == recipientNonce;
    }

    /// <summary>
    /// The difference is read as signed. So 1 is newer than 0xFFFFFFFF (difference 2), while a gap
    /// of 2^31 or more counts as older.
    /// </summary>
    public static bool Newer(uint sequence, uint previous) { return unchecked((int)(sequence - previous)) > 0; }

    /// <summary>
    /// Elect the lowest nonzero participant identity. A participating host wins outright,
    /// and the host itself always elects itself.
    /// </summary>
    public static ulong Elect(ulong local, ulong host, ulong[] participants)
    {
        ulong low = local;
        foreach (ulong p in participants)
        {
            // This returns as soon as the host is listed, before any lower identity is considered.
            if (p == host) return host;
            if (p != 0 && p < low) low = p;
        }
        // For example, local 50, host 10 and participants 30, 0 and 70 give 30, since the host is
        // absent and 0 is skipped.
        return local == host ? host : low;
    }
}
