/*
 * Searches near an origin for a spot where a box-shaped body can stand on static, fairly flat
 * ground. It samples rings of increasing radius, casting a ray down 4 units from 1 unit above each
 * sample point, and tries the hits closest to the origin's height first. A hit qualifies only if
 * the box above it is free of other colliders and all four corners have ground under them.
 * Colliders of the player and of the corpse are ignored throughout. On failure it returns false
 * and leaves position at origin.
 */
using System;
using System.Linq;
using UnityEngine;

namespace BeyondTheWall;

internal static class CorpseReturnPlacement
{
    internal static readonly float[] SearchRadii = { 0f, .5f, 1f, 1.5f, 2f, 3f };

    private static bool Ignored(Collider c, PlayerCharacter player, Corpse corpse) =>
        c == null || c.transform.IsChildOf(player.transform) ||
        (corpse != null && c.transform.IsChildOf(corpse.transform));

    internal static bool TryFind(PlayerCharacter player, Corpse corpse, Vector3 origin,
        Vector3 centerOffset, Vector3 halfSize, out Vector3 position)
    {
        position = origin;
        float footOffset = halfSize.y;
        // footOffset is captured before the half size is widened to at least 0.3 by 0.9 by 0.3, so
        // the widened box is used only for the clearance and corner tests, while the final height
        // uses the real half height.
        halfSize = new Vector3(Math.Max(.3f, halfSize.x), Math.Max(.9f, halfSize.y),
            Math.Max(.3f, halfSize.z));
        foreach (float radius in SearchRadii)
        {
            // The centre gets a single sample and each other ring gets 12, so at most 1 + 5*12 =
            // 61 rays are cast.
            int samples = radius == 0 ? 1 : 12;
            for (int sample = 0; sample < samples; sample++)
            {
                float angle = sample * Mathf.PI * 2 / samples;
                Vector3 top = origin + new Vector3((float)Math.Cos(angle) * radius, 1,
                    (float)Math.Sin(angle) * radius);
                var hits = Physics.RaycastAll(top, Vector3.down, 4, -1, QueryTriggerInteraction.Ignore).ToArray();
                // Il2CppStructArray lacks List order helpers; keep the nearby descent first.
                for (int i = 0; i < hits.Length; i++)
                    for (int j = i + 1; j < hits.Length; j++)
                        if (Math.Abs(hits[j].point.y - origin.y) < Math.Abs(hits[i].point.y - origin.y))
                            (hits[i], hits[j]) = (hits[j], hits[i]);
                foreach (RaycastHit hit in hits)
                {
                    // Hits on rigidbodies or on surfaces whose normal has a y below 0.7 are
                    // skipped as unstable or too steep.
                    if (Ignored(hit.collider, player, corpse) ||
                        hit.collider.attachedRigidbody != null || hit.normal.y < .7f)
                        continue;
                    // The box sits 0.08 units above the hit and is grown by 0.02 for the overlap
                    // test. Any collider that is not ignored sets clear, which rejects the spot.
                    Vector3 center = hit.point + Vector3.up * (halfSize.y + .08f);
                    bool clear = false;
                    foreach (var near in Physics.OverlapBox(center, halfSize + Vector3.one * .02f, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                        if (!Ignored(near, player, corpse)) { clear = true; break; }
                    if (clear) continue;
                    bool supported = true;
                    for (int footIndex = 0; footIndex < 4; footIndex++)
                    {
                        // Corners sit at 70% of the half extents, and each ray starts 0.25 above
                        // the hit and reaches 0.55 down, so ground must lie within 0.3 units below
                        // the hit point.
                        Vector3 foot = hit.point + new Vector3(
                            (footIndex % 2 == 0 ? -1 : 1) * halfSize.x * .7f, .25f,
                            (footIndex < 2 ? -1 : 1) * halfSize.z * .7f);
                        bool hasGround = false;
                        foreach (var support in Physics.RaycastAll(foot, Vector3.down, .55f, -1, QueryTriggerInteraction.Ignore))
                            if (!Ignored(support.collider, player, corpse) &&
                                support.collider.attachedRigidbody == null && support.normal.y >= .7f)
                            { hasGround = true; break; }
                        if (!hasGround) { supported = false; break; }
                    }
                    if (!supported) continue;
                    // For example, a hit at y 10 with a real half height of 1 and a zero
                    // centerOffset gives y 11.08.
                    position = hit.point + Vector3.up * (footOffset + .08f) - centerOffset;
                    return true;
                }
            }
        }
        return false;
    }
}
