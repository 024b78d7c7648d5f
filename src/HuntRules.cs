using System;

namespace BeyondTheWall;

/// <summary>
/// The Hunt's gameplay decisions, independent of Unity terrain and lighting.
/// A running hunter is harmless until it closes inside the normal attack reach.
/// </summary>
public static class HuntRules
{
    public const float AttackRadius = 1.25f;
    public static bool InAttackRange(float squaredDistance) { return squaredDistance >= 0 && squaredDistance <= AttackRadius * AttackRadius; }
    // Nearest survivor with the lowest stable networked identity breaks an exact tie.
    public static bool Closer(float squaredDistance, ulong id, float bestDistance, ulong bestId)
    {
        // An id of 0 never wins and marks an empty best. NaN and negative distances fail the >= 0
        // test.
        return id != 0 && squaredDistance >= 0 && !float.IsInfinity(squaredDistance)
            && (squaredDistance < bestDistance || squaredDistance == bestDistance && (bestId == 0 || id < bestId));
    }
}

/// <summary>
/// Pure age clock and at-most-once strike latch for a hunter.
/// The caller owns object lifetime, hunt-band gating, and why a strike was refused.
/// </summary>
public sealed class HuntState
{
    public float Age { get; private set; }
    public bool Struck { get; private set; }
    // A fixed 2.5s grace before the hunter can strike.
    public bool Ready { get { return Age >= 2.5f && !Struck; } }

    public bool Tick(float delta, bool canAttack)
    {
        // A long frame advances age by at most 0.05s, so the 2.5s grace takes at least 50 ticks.
        delta = Math.Max(0f, Math.Min(0.05f, delta));
        Age += delta;
        if (!Ready || !canAttack) return false;
        // Once struck, Ready stays false, so a hunter strikes at most once.
        Struck = true;
        return true;
    }
}
