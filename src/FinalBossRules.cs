/*
 * Pure arithmetic for the final boss fight, kept free of Unity types so it runs on plain floats.
 * Each attack cycle is timed by a phase starting at zero, and the warning, hazard motion and
 * vulnerable window all read that phase. Hit combines the hazard position functions to decide
 * whether a player, given as offsets dx and dz and feet height dy, is struck. Bell progress is a
 * three-bit mask read by NextBell, CanRing and Complete. The exit helpers turn time since the run
 * began into distance, music fade and ending visibility.
 */
using System;

namespace BeyondTheWall;

/// <summary>
/// Final boss rules, independent of Unity objects: timing, hazard geometry, bells and exit.
/// </summary>
public static class FinalBossRules
{
    public const float LaserDelay = 0.85f;
    // Laser: 2..7.5s damaging beam, finished at 8.5s.
    public const float LaserFire = 2f;
    public const float LaserStop = 7.5f;
    public const float LaserFinish = 8.5f;
    public const float LaserRadius = 0.90f;
    public const float BodyLift = 16f;

    // Attack cycle: 1.8s warning, impact until 2.5s (4.6s for the orb attacks), then vulnerable until 5.2s.
    public const float Cycle = 5.2f;
    public const float Warning = 1.8f;
    public const float ImpactEnd = 2.5f;
    public const float Dissolve = 7f;
    public const float ShardHalfLength = 6.3f;
    public const float ShardFootprintWidth = 3.6f;
    public const float RageEnd = 3f;
    public const float RunEnd = 11f;
    public const float EndingEnd = 16f;

    public static bool DryArenaHeight(float y)
    {
        return !float.IsNaN(y) && !float.IsInfinity(y) && y > 2f;
    }

    public static bool NearArena(float x, float y, float z)
    {
        // The horizontal test compares squared values against 45 squared, so no square root is
        // taken.
        return x * x + z * z <= 45f * 45f && Math.Abs(y) <= 12f;
    }

    public static bool OnApproach(float x, float y, float z)
    {
        return Math.Abs(x) < 12f && Math.Abs(y) < 12f && z > 7f && z <= 100f;
    }

    public static float AimX(float x, int cycle) { return x; }
    public static float AimZ(float z, int cycle) { return z; }

    public static float AttackProbeTop(float playerY, float arenaY)
    {
        // With player and arena both at 0 the result is max(4, 16) = 16, and it rises only when
        // the player stands more than 12 m above the arena.
        return Math.Max(playerY + 4f, arenaY + 16f);
    }

    public static float AttackProbeDepth(float playerY, float arenaY)
    {
        // The probe reaches down to 16 m below the arena, so with both heights at 0 the depth is
        // 16 - (-16) = 32.
        return AttackProbeTop(playerY, arenaY) - (arenaY - 16f);
    }

    public static bool TerrainSupportedHeight(float delta)
    {
        // Terrain accepts up to 3 m of difference, while SupportedHeight accepts only 0.2 m; NaN
        // and infinities fail both.
        return !float.IsNaN(delta) && !float.IsInfinity(delta) && Math.Abs(delta) <= 3f;
    }

    public static bool SupportedHeight(float delta)
    {
        return !float.IsNaN(delta) && !float.IsInfinity(delta) && Math.Abs(delta) <= 0.2f;
    }

    public static float TorsoRadius(float sine)
    {
        // Negative sines clamp to 0 and give 8, while sine 1 gives 8 + 67 = 75.
        return 8f + 67f * (float)Math.Pow(Math.Max(0f, sine), 0.65);
    }

    // Distance from the player to the beam segment, compared against the beam radius.
    public static bool LaserTouches(float px, float py, float pz, float sx, float sy, float sz, float ex, float ey, float ez)
    {
        float lx = ex - sx, ly = ey - sy, lz = ez - sz;
        float lengthSquared = lx * lx + ly * ly + lz * lz;
        // A near-zero beam has no direction to project onto, so it never touches.
        if (lengthSquared < 1e-05f) return false;
        // Clamping t to [0, 1] keeps the nearest point between start and end rather than on the
        // infinite line.
        float t = Math.Max(0f, Math.Min(1f, ((px - sx) * lx + (py - sy) * ly + (pz - sz) * lz) / lengthSquared));
        float ox = px - (sx + lx * t), oy = py - (sy + ly * t), oz = pz - (sz + lz * t);
        return ox * ox + oy * oy + oz * oz <= LaserRadius * LaserRadius;
    }

    public static bool Pressed(bool down, ref bool previous)
    {
        // Because previous is overwritten on every call, each input must be polled through its own
        // flag once per frame.
        bool result = down && !previous;
        previous = down;
        return result;
    }

    public static float CombatElapsed(int attack, int cycle, float phase)
    {
        // For example, cycle 2 and phase 1 give 2 × 5.2 + 1 = 11.4, and negative cycles count as
        // 0.
        return attack == 8 ? phase : Math.Max(0, cycle) * Cycle + phase;
    }

    public static bool BellCycleReady(int cycle, int last)
    {
        // A ring in cycle 2 allows the next one from cycle 5.
        return cycle - last >= 3;
    }

    /// <summary>
    /// Quadratic ease for the first 1.2s, then a steady 12 m/s run.
    /// </summary>
    public static float ExitDistance(float run)
    {
        float elapsed = Math.Max(0f, run);
        // The pieces join at 1.2 s, where 5 × 1.44 = 7.2 m and the speed 10 × 1.2 equals 12 m/s.
        // At 2 s the result is 7.2 + 0.8 × 12 = 16.8.
        return elapsed < 1.2f ? 5f * elapsed * elapsed : 7.2f + (elapsed - 1.2f) * 12f;
    }

    /// <summary>
    /// A bell can be rung only in order, once, while the boss is vulnerable and from within 3.2m.
    /// </summary>
    public static bool CanRing(int mask, int bell, float phase, float distance, bool alive, int attack = 0)
    {
        // For example, mask 1, bell 1, phase 3, attack 0 and distance 3 can ring. NextBell yields
        // -1 once all bits are set, so no further ring passes.
        return alive && bell >= 0 && bell < 3 && bell == NextBell(mask) && (mask & 1 << bell) == 0
            && Vulnerable(phase, attack) && distance <= 3.2f;
    }

    public static float Smooth(float value)
    {
        float t = Math.Min(1, Math.Max(0, value));
        // Smoothstep on the clamped input: 0.5 maps to 0.25 × 2 = 0.5, with zero slope at both
        // ends.
        return t * t * (3 - 2 * t);
    }

    public static float SweepZ(float phase)
    {
        // This runs from -9 to 9 across the 1.8 to 2.5 s window. At phase 2.15 the fraction is 0.5
        // and the sweep is at 0.
        return -9f + 18f * Math.Min(1, Math.Max(0, (phase - Warning) / (ImpactEnd - Warning)));
    }

    public static float WaveRadius(float phase)
    {
        return 3.45f + 2.1f * Math.Min(1, Math.Max(0, (phase - Warning) / (ImpactEnd - Warning)));
    }

    public static float HazardTop(int attack)
    {
        // Attacks without their own entry, including 0 and 1, use 2 m.
        return attack == 4 ? 6f : attack == 2 ? 0.55f : attack == 5 ? 1.5f : attack == 3 ? 4f : 2f;
    }

    // The player's two-metre body overlaps a ground hazard between the floor and the hazard's top.
    public static bool GroundOverlap(int attack, float feet)
    {
        // Feet from -2 up to the hazard top overlap, since the head sits two metres above the
        // feet.
        return feet <= HazardTop(attack) && feet + 2f >= 0;
    }

    // Orbs are 0.5m spheres tested against the player's two-metre body.
    public static bool OrbTouches(float x, float z, float height, float feet)
    {
        // vertical is the gap from the orb centre to the body span from feet to feet + 2, and is 0
        // inside it. The 0.25 limit is 0.5 squared.
        float vertical = Math.Max(feet - height, Math.Max(0, height - (feet + 2f)));
        return x * x + z * z + vertical * vertical <= 0.25f;
    }

    public static float HazardX(int attack, int i, float phase)
    {
        if (attack == 6) return i % 2 == 0 ? -1.2f : 1.2f;
        return (float)Math.Sin((phase - Warning) * 2 + i) * 1.2f;
    }

    public static float HazardY(int attack, int i, float phase)
    {
        // Each orb falls from 18 m at 24 m/s, starting 0.38 s after the previous one from 1.3 s,
        // and rests at 0.3 m. Orb 0 is at 18 - 24 × 0.7 = 1.2 at phase 2.0.
        if (attack == 6) return Math.Max(0.3f, 18f - 24f * Math.Max(0, phase - 1.3f - i * 0.38f));
        return 1f;
    }

    public static float HazardZ(int attack, int i, float phase)
    {
        if (attack == 6) return (i % 3 - 1) * 3.0f;
        // Other orbs travel at 7 m/s from -9 once the warning ends, each 3 m behind the previous
        // one.
        return -9f + 7f * (phase - Warning) - i * 3;
    }

    public static float ShardRow(int index) { return index == 0 ? 0f : 3.2f; }

    public static float BellX(int index) { return index == 1 ? 14f : -14f; }
    public static float BellZ(int index)
    {
        // Bells 0, 1 and 2 sit at (-14, 14), (14, 0) and (-14, -14).
        return 14f - index * 14f;
    }

    // Bells ring in order 0, 1, 2; any other mask has no next bell.
    public static int NextBell(int mask)
    {
        return mask == 3 ? 2 : mask == 1 ? 1 : mask == 0 ? 0 : -1;
    }

    public static bool LaserActive(float phase)
    {
        return phase >= LaserFire && phase < LaserStop;
    }

    public static bool BarrierActive(int state)
    {
        return state == 1;
    }

    public static float AttackEnd(int attack)
    {
        if (attack < 6) return ImpactEnd;
        // Attacks 6 and above keep impact until 4.6 s, which shortens their vulnerable window to
        // 0.6 s.
        return 4.6f;
    }

    public static bool EffectsVisible(int attack, float phase, bool retreat)
    {
        return !retreat && attack >= 0 && attack < 8 && phase < AttackEnd(attack);
    }

    public static bool Vulnerable(float phase) { return Vulnerable(phase, 0); }
    public static bool Vulnerable(float phase, int attack) { return phase >= AttackEnd(attack) && phase < Cycle; }

    public static bool HazardPresent(int attack, int i, float phase)
    {
        float local = HazardZ(attack, i, phase);
        return attack == 6 || (local >= -10 && local <= 12);
    }

    public static bool Hit(int attack, float dx, float dz, float dy, float phase)
    {
        // Nothing is dangerous during the warning or after the attack's impact window.
        if (phase < Warning || phase >= AttackEnd(attack)) return false;

        if (attack == 6 || attack == 7)
        {
            for (int i = 0; i < 6; i++)
            {
                if (!HazardPresent(attack, i, phase)) continue;
                float height = HazardY(attack, i, phase);
                // This cheaply rejects orbs whose 0.5 m vertical extent misses the span dy to dy +
                // 2.
                if (height + 0.5f < dy || height - 0.5f > dy + 2) continue;
                float zDiff = dz - HazardZ(attack, i, phase);
                if (OrbTouches(dx - HazardX(attack, i, phase), zDiff, height, dy)) return true;
            }
            return false;
        }

        if (!GroundOverlap(attack, dy)) return false;

        float a = dx * dx + dz * dz;
        if (attack == 3) return a <= 1.2f * 1.2f;
        // Two strips 0.8 m wide are centred at x = 0 and x = 3.2, each reaching 6.3 m either way
        // along z.
        if (attack == 4) return (Math.Abs(dx - ShardRow(0)) <= 0.4f || Math.Abs(dx - ShardRow(1)) <= 0.4f) && Math.Abs(dz) <= ShardHalfLength;
        if (attack == 5)
        {
            for (int lane = -1; lane <= 1; lane++) if (dx * dx + (dz - lane * 3) * (dz - lane * 3) <= 1.1f * 1.1f) return true;
            return false;
        }
        if (attack < 0 || attack > 5) return false;
        // A bar 2.8 m wide and 3 m deep follows SweepZ and is limited to |dz| below 9.
        if (attack == 1) return Math.Abs(dx) < 1.4f && Math.Abs(dz - SweepZ(phase)) <= 1.5f && Math.Abs(dz) < 9f;
        if (attack == 0) return a <= 9;
        // Expanding ring between three and six metres.
        return a >= 9 && a <= 36 && Math.Abs(Math.Sqrt(a) - WaveRadius(phase)) <= 0.45f;
    }

    public static float RetreatEpoch(float previous, float now, float elapsed, bool alreadyRetreating)
    {
        float epoch = now - Math.Max(0f, elapsed);
        // The earliest start wins: now 10 and elapsed 3 give 7, but a previous 6 is kept.
        return alreadyRetreating ? Math.Min(previous, epoch) : epoch;
    }

    public static float MusicVolume(float elapsed)
    {
        // The volume fades linearly from 0.22 to silence over 4 s, so 2 s gives 0.11.
        return 0.22f * (1f - Math.Min(1f, Math.Max(0f, elapsed) / 4f));
    }

    public static bool EndingVisible(float elapsed)
    {
        return elapsed >= RunEnd && elapsed < EndingEnd;
    }

    public static bool Complete(int mask)
    {
        return mask == 7;
    }
}
