/*
 * Checks, each on its own, the pure rules behind the jobs: SharedCodec's encoding, validation,
 * session checks, sequence order and election; EncounterProgress's unlocks and saved text; the
 * boss's attack, bell and laser rules; the hunt's reach and strike timing; the presentation rules;
 * and corpse-return placement against real colliders. Most tests feed hand-picked values on both
 * sides of a limit. Only the last test builds a level.
 */
using System;
using UnityEngine;
using Xunit;

namespace BeyondTheWall.Tests;

// The rules the jobs rest on: each path once, related cases grouped.
public class RuleTests
{
    /// <summary>
    /// Every field is set to a non-default value, so a round trip that compares equal shows each
    /// field survives.
    /// </summary>
    static SharedFrame Frame(byte type = 1) => new()
    {
        Type = type, Kind = 2, Request = 1, Host = 11, Nonce = 12, Target = 13, Recipient = 14, Actor = 15, Sequence = 16,
        Event = 17, X = 1.5f, Y = -2, Z = 3, Yaw = 4, Remaining = 5, BellX = 6, BellY = 7, BellZ = 8, BellScale = 2,
        White = 9, Black = 10, BellSeen = true, BellPresent = true, Ready = true
    };

    /// <summary>
    /// Validation happens on decode, so an out-of-range field fails here even though Encode accepts
    /// it.
    /// </summary>
    static bool Decodes(SharedFrame frame) => SharedCodec.TryDecode(SharedCodec.Encode(frame), out _);

    [Fact]
    public void SharedCodecKeepsAFrameWhole()
    {
        byte[] data = SharedCodec.Encode(Frame());
        // Every encoded frame has the fixed length PacketSize.
        Assert.Equal(SharedCodec.PacketSize, data.Length);
        Assert.True(SharedCodec.TryDecode(data, out SharedFrame back));
        Assert.Equivalent(Frame(), back);
    }

    [Fact]
    public void SharedCodecRefusesMalformedFrames()
    {
        // A buffer one byte short is refused.
        Assert.False(SharedCodec.TryDecode(new byte[SharedCodec.PacketSize - 1], out _));
        byte[] other = SharedCodec.Encode(Frame());
        // Changing the byte at offset 4 to 5 makes the frame undecodable.
        other[4] = 5;
        Assert.False(SharedCodec.TryDecode(other, out _));
        var f = Frame(9);
        Assert.False(Decodes(f));
        // Type 1 refuses request 4. Type 4 takes request 7 with a whole yaw of 3 but refuses a yaw
        // of 3.5.
        f = Frame(1); f.Request = 4;
        Assert.False(Decodes(f));
        f = Frame(4); f.Request = 7; f.Yaw = 3;
        Assert.True(Decodes(f));
        f.Yaw = 3.5f;
        Assert.False(Decodes(f));
        // Each of these single out-of-range fields is refused: kind 3, a count of 100001 or -1, a
        // NaN position, 31.5 remaining, nonce 0, and a type 6 frame with no target.
        f = Frame(); f.Kind = 3;
        Assert.False(Decodes(f));
        f = Frame(); f.White = 100001;
        Assert.False(Decodes(f));
        f = Frame(); f.Black = -1;
        Assert.False(Decodes(f));
        f = Frame(); f.X = float.NaN;
        Assert.False(Decodes(f));
        f = Frame(); f.Remaining = 31.5f;
        Assert.False(Decodes(f));
        f = Frame(); f.Nonce = 0;
        Assert.False(Decodes(f));
        f = Frame(6); f.Target = 0;
        Assert.False(Decodes(f));
    }

    [Fact]
    public void SharedCodecSessionsSequencesAndElection()
    {
        var f = Frame();
        // ForSession matches the frame's nonce (12) and recipient (14); a wrong recipient or a
        // session of 0 fails.
        Assert.True(SharedCodec.ForSession(f, 12, 14));
        Assert.False(SharedCodec.ForSession(f, 12, 99));
        Assert.False(SharedCodec.ForSession(f, 0, 14));
        // Sequences wrap, so 2 counts as newer than uint.MaxValue, and an equal number is never
        // newer.
        Assert.True(SharedCodec.Newer(2, uint.MaxValue));
        Assert.False(SharedCodec.Newer(uint.MaxValue, 2));
        Assert.False(SharedCodec.Newer(7, 7));
        Assert.Equal(30ul, SharedCodec.Elect(20, 30, new ulong[] { 10, 30 }));
        Assert.Equal(10ul, SharedCodec.Elect(20, 30, new ulong[] { 0, 10, 40 }));
        Assert.Equal(30ul, SharedCodec.Elect(30, 30, new ulong[] { 10 }));
    }

    /// <summary>
    /// Notice(true) counts a white sighting, Notice(false) a black one.
    /// </summary>
    static EncounterProgress Progress(int white, int black)
    {
        var p = new EncounterProgress();
        for (int i = 0; i < white; i++) p.Notice(true);
        for (int i = 0; i < black; i++) p.Notice(false);
        return p;
    }

    [Fact]
    public void ProgressUnlocksTheBellThenTheOneBeyond()
    {
        // The bell needs at least 2 white and 4 black; 5,1, 1,5 and 2,3 each fall short.
        Assert.False(Progress(5, 1).BellUnlocked);
        Assert.False(Progress(1, 5).BellUnlocked);
        Assert.False(Progress(2, 3).BellUnlocked);
        var p = Progress(2, 4);
        Assert.True(p.BellUnlocked);
        Assert.False(p.BeyondUnlocked);
        var locked = Progress(1, 1);
        // Seeing the bell before it unlocks is not recorded.
        locked.NoticeBell();
        Assert.False(locked.BellSeen);
        p.NoticeBell();
        Assert.True(p.BellSeen);
        Assert.False(p.BeyondUnlocked);
        // Three more of each gives 5 white and 7 black with the bell seen, which unlocks The One
        // Beyond.
        for (int i = 0; i < 6; i++) p.Notice(i % 2 == 0);
        Assert.True(p.BeyondUnlocked);
    }

    [Fact]
    public void ProgressSavesAndLoadsAndKeepsMalformedValuesOut()
    {
        var p = new EncounterProgress();
        p.Load(Progress(3, 3).Save());
        Assert.Equal("3,3,0", p.Save());
        // Each malformed string, including the empty one, leaves the loaded 3,3,0 untouched.
        foreach (string bad in new[] { "4,4", "a,4,1", "-1,4,1", "4,100001,1", "4,4,2", "" })
        {
            p.Load(bad);
            Assert.Equal("3,3,0", p.Save());
        }
        // A bell-seen flag loaded with counts too low for the bell is dropped.
        p.Load("1,1,1");
        Assert.False(p.BellSeen);
        // Surrounding whitespace is ignored when loading.
        p.Load(" 6,6,1\n");
        Assert.True(p.BeyondUnlocked);
    }

    [Fact]
    public void BossHitsFollowEachAttackShapeInsideItsWindow()
    {
        // Attack 0 reaches about 3 units, only at times near 2 (not 1.7 or 2.5), and not with 2.1
        // in the fourth argument.
        Assert.True(FinalBossRules.Hit(0, 2.9f, 0, 0, 2f));
        Assert.False(FinalBossRules.Hit(0, 3.1f, 0, 0, 2f));
        Assert.False(FinalBossRules.Hit(0, 0, 0, 0, 1.7f));
        Assert.False(FinalBossRules.Hit(0, 0, 0, 0, 2.5f));
        Assert.False(FinalBossRules.Hit(0, 0, 0, 2.1f, 2f));
        // Sweeps and waves hit at the position SweepZ and WaveRadius give for the same time; 2
        // units off the sweep or a radius of 1 misses.
        Assert.True(FinalBossRules.Hit(1, 0, FinalBossRules.SweepZ(2.2f), 0, 2.2f));
        Assert.False(FinalBossRules.Hit(1, 0, FinalBossRules.SweepZ(2.2f) + 2f, 0, 2.2f));
        Assert.True(FinalBossRules.Hit(2, FinalBossRules.WaveRadius(2.2f), 0, 0, 2.2f));
        Assert.False(FinalBossRules.Hit(2, 1f, 0, 0, 2.2f));
        Assert.True(FinalBossRules.Hit(3, 0, 1.1f, 3.9f, 2f));
        Assert.True(FinalBossRules.Hit(4, 3.2f, 6f, 0, 2f));
        Assert.False(FinalBossRules.Hit(4, 1.6f, 0, 0, 2f));
        Assert.True(FinalBossRules.Hit(5, 0, 3f, 0, 2f));
        Assert.False(FinalBossRules.Hit(5, 0, 1.5f, 0, 2f));
        float phase = 3f;
        // Attack 7 hits exactly where HazardX and HazardZ put the hazard; one unit off misses.
        float x = FinalBossRules.HazardX(7, 0, phase), z = FinalBossRules.HazardZ(7, 0, phase);
        Assert.True(FinalBossRules.Hit(7, x, z, 0, phase));
        Assert.False(FinalBossRules.Hit(7, x + 1f, z, 0, phase));
        // Attack 6 hits at neither time tried.
        Assert.False(FinalBossRules.Hit(6, 0, 0, 0, 3f));
        Assert.False(FinalBossRules.Hit(6, 0, 0, 0, 4.7f));
    }

    [Fact]
    public void BellsRingInOrderWhileVulnerableAndWithinReach()
    {
        // Ringing needs a time between 2.4 and 5.2, a distance of at most 3.2 and a vulnerable
        // boss; the first two arguments decide order.
        Assert.True(FinalBossRules.CanRing(0, 0, 3f, 3.2f, true));
        Assert.False(FinalBossRules.CanRing(0, 1, 3f, 1f, true));
        Assert.True(FinalBossRules.CanRing(1, 1, 3f, 1f, true));
        Assert.True(FinalBossRules.CanRing(3, 2, 3f, 1f, true));
        Assert.False(FinalBossRules.CanRing(1, 0, 3f, 1f, true));
        Assert.False(FinalBossRules.CanRing(0, 0, 2.4f, 1f, true));
        Assert.False(FinalBossRules.CanRing(0, 0, 5.2f, 1f, true));
        // A sixth argument of 6 shifts the window: 3 now fails and 4.7 passes.
        Assert.False(FinalBossRules.CanRing(0, 0, 3f, 1f, true, 6));
        Assert.True(FinalBossRules.CanRing(0, 0, 4.7f, 1f, true, 6));
        Assert.False(FinalBossRules.CanRing(0, 0, 3f, 3.3f, true));
        Assert.False(FinalBossRules.CanRing(0, 0, 3f, 1f, false));
        // With 2 as the second argument, a first argument of 5 is ready and 4 is not.
        Assert.False(FinalBossRules.BellCycleReady(4, 2));
        Assert.True(FinalBossRules.BellCycleReady(5, 2));
    }

    [Fact]
    public void LaserTouchesOnlyWithinItsRadiusOfTheBeam()
    {
        // A point 0.85 off the beam is touched and 0.95 is not; a point before the start misses,
        // and a zero-length beam touches nothing.
        Assert.True(FinalBossRules.LaserTouches(0.85f, 5, 0, 0, 10, 0, 0, 0, 0));
        Assert.False(FinalBossRules.LaserTouches(0.95f, 5, 0, 0, 10, 0, 0, 0, 0));
        Assert.False(FinalBossRules.LaserTouches(0, -1.2f, 0, 0, 10, 0, 0, 0, 0));
        Assert.False(FinalBossRules.LaserTouches(0, 0, 0, 1, 1, 1, 1, 1, 1));
        Assert.True(FinalBossRules.LaserActive(2f));
        Assert.False(FinalBossRules.LaserActive(7.5f));
    }

    [Fact]
    public void HuntReachTieAndSingleStrikeAfterGrace()
    {
        // InAttackRange takes a squared distance; the reach is 1.25.
        Assert.True(HuntRules.InAttackRange(1.25f * 1.25f));
        Assert.False(HuntRules.InAttackRange(1.26f * 1.26f));
        // With equal first values of 4, 5 wins over 9; infinite distances never count as closer.
        Assert.True(HuntRules.Closer(4, 5, 4, 9));
        Assert.False(HuntRules.Closer(4, 9, 4, 5));
        Assert.False(HuntRules.Closer(1, 0, 4, 5));
        Assert.False(HuntRules.Closer(float.PositiveInfinity, 5, float.MaxValue, 0));
        var hunt = new HuntState();
        // Forty-nine one-second ticks age the hunt only 2.45, so each tick counts at most .05.
        for (int i = 0; i < 49; i++) Assert.False(hunt.Tick(1f, true));
        Assert.Equal(2.45f, hunt.Age, 3);
        // Past the grace, a tick with false does not strike; the next with true strikes once, and
        // Ready then stays false.
        Assert.False(hunt.Tick(.05f, false));
        Assert.True(hunt.Tick(.05f, true));
        Assert.False(hunt.Ready);
        Assert.False(hunt.Tick(.05f, true));
    }

    [Fact]
    public void PresentationKeepsTheHorizonInRangeAndTheFinderHonest()
    {
        // The horizon distance is 650 for 1000, capped at 1400 and kept at least .1.
        Assert.Equal(650f, PresentationRules.HorizonDistance(1000f), 3);
        Assert.Equal(1400f, PresentationRules.HorizonDistance(1e6f));
        Assert.Equal(.1f, PresentationRules.HorizonDistance(0f));
        // The finder reveals only when its first two inputs are true and the third is false.
        Assert.True(PresentationRules.FinderReveal(true, true, false));
        Assert.False(PresentationRules.FinderReveal(false, true, false));
        Assert.False(PresentationRules.FinderReveal(true, false, false));
        Assert.False(PresentationRules.FinderReveal(true, true, true));
    }

    [Fact]
    public void CorpseReturnFindsFreeSupportedGroundAndPassesOverTheRest()
    {
        GameLevel.Build(LobbyRole.Alone);
        PlayerCharacter player = GameLevel.LocalPlayer;
        // Half-size and centre describe the player's box; origin is 3.5 up over open ground.
        Vector3 halfSize = new(.3f, .9f, .3f), centre = new(0, .9f, 0), origin = new(20, 3.5f, 20);
        Assert.True(CorpseReturnPlacement.TryFind(player, null, origin, centre, halfSize, out Vector3 free));
        // The free spot rests on the ground at y 3.08.
        Assert.True(Vector3.Distance(new Vector3(20, 3.08f, 20), free) < .001f);
        var rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The rock fills x 19.5 to 20.5 and y 3 to 6 around the origin, so the spot must move at
        // least .9 sideways.
        rock.transform.position = new Vector3(20, 4.5f, 20);
        rock.transform.localScale = new Vector3(1, 3, 1);
        Assert.True(CorpseReturnPlacement.TryFind(player, null, origin, centre, halfSize, out Vector3 beside));
        Assert.True(new Vector2(beside.x - 20, beside.z - 20).magnitude >= .9f);
        var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The post's top is only .2 wide, too little to support the box, and nothing else lies
        // near it.
        post.transform.position = new Vector3(-20, 20, -20);
        post.transform.localScale = new Vector3(.2f, 2f, .2f);
        Assert.False(CorpseReturnPlacement.TryFind(player, null, new Vector3(-20, 21.5f, -20), centre, halfSize, out _));
    }
}
