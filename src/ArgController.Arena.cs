/*
 * Places and runs the final boss arena. FindBossClearing looks for dry ground under the walk
 * origin at most once a second and fixes the sunken clearing point and the body's rest pose, and
 * the other helpers measure from these. Player positions are taken into finalWalk's local space to
 * test nearness, facing and attack hits, while surface and attack ground come from downward
 * BossFloor probes. The collision layer found under the local player is added to that player's
 * rigidbody includeLayers until RestoreArenaGround removes the added bit again. A player who sinks
 * under the floor is put back on it, and the attack parts and the 32-shard barrier are built
 * hidden.
 */
using System;
using UnityEngine;

namespace BeyondTheWall;

public partial class ArgController
{
    /// <summary>
    /// Once a site is found, the result is cached, so later calls return true without probing. A
    /// failed probe is retried at most once per unscaled second.
    /// </summary>
    bool FindBossClearing()
    {
        if (bossClearingReady)
            return true;
        if (Time.unscaledTime < clearingRetry)
            return false;
        clearingRetry = Time.unscaledTime + 1f;
        // Casts down from 200 m above the walk origin over 400 m, so ground from 200 m above to
        // 200 m below that origin can be found. The ground height must also pass the dry-arena
        // rule.
        if (!BossFloor(WalkPoint(0f, 0f) + Vector3.up * 200f, 400f, out Vector3 ground) ||
            !FinalBossRules.DryArenaHeight(ground.y))
            return false;
        // The clearing sits ArenaDepth below the found ground. The body's rest position is stored
        // in finalWalk's local space, BodyLift above that point.
        bossClearing = ground - Vector3.up * ArenaDepth;
        bossBodyRest = finalWalk.InverseTransformPoint(bossClearing + Vector3.up * FinalBossRules.BodyLift);
        bossClearingReady = true;
        Plugin.LogSource.LogInfo($"Boss arena site found on dry ground at {ground}; observatory at {bossClearing}.");
        return true;
    }

    bool NearBossArena(PlayerCharacter p)
    {
        if (p == null || finalWalk == null || !p.gameObject.activeInHierarchy)
            return false;
        // Both arena tests take coordinates in finalWalk's local frame, so the player's world
        // position is converted first.
        Vector3 local = finalWalk.InverseTransformPoint(p.transform.position);
        return FinalBossRules.NearArena(local.x, local.y, local.z) || FinalBossRules.OnApproach(local.x, local.y, local.z);
    }

    void FaceBossArrival(PlayerCharacter p)
    {
        if (p == null || finalWalk == null)
            return;
        Vector3 toward = finalWalk.InverseTransformPoint(p.transform.position) - bossBodyRest;
        // A horizontal distance under 1 cm gives no usable direction, so the previous facing is
        // kept.
        if (toward.x * toward.x + toward.z * toward.z < .0001f)
            return;
        // Atan2(x, z) measures yaw from +z toward +x, as Unity's Euler y does. For example, a
        // player straight along local +x gives π/2, which is 90°. Repeat keeps the stored angle in
        // 0 to 2π.
        bossFacingRadians = Mathf.Repeat(Mathf.Atan2(toward.x, toward.z), Mathf.PI * 2f);
        bossFacing = Quaternion.Euler(0f, bossFacingRadians * Mathf.Rad2Deg, 0f);
    }

    /// <summary>
    /// Retried at most once per unscaled second until a layer is found.
    /// </summary>
    bool TryResolveArenaCollisionLayer()
    {
        if (Time.unscaledTime < arenaLayerRetry)
            return false;
        arenaLayerRetry = Time.unscaledTime + 1f;
        PlayerCharacter self = LocalBossPlayer();
        if (self == null)
            return false;
        // The ray starts 1 m above the player's feet and runs 4 m down, ignoring triggers.
        foreach (RaycastHit hit in Physics.RaycastAll(self.transform.position + Vector3.up, Vector3.down, 4f,
                     Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            // Skips the player's own colliders and anything with a rigidbody, so only static
            // ground decides the layer.
            if (hit.collider == null || hit.transform.IsChildOf(self.transform) || hit.collider.attachedRigidbody != null)
                continue;
            arenaCollisionLayer = hit.collider.gameObject.layer;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a bitmask of the layers of all of the local player's colliders, including inactive
    /// ones. The result is 0 when there is no local player.
    /// </summary>
    int ArenaPlayerContactLayers()
    {
        int layers = 0;
        PlayerCharacter self = LocalBossPlayer();
        if (self != null)
            foreach (Collider collider in self.GetComponentsInChildren<Collider>(true))
                layers |= 1 << collider.gameObject.layer;
        return layers;
    }

    void ConfigureArenaGround(PlayerCharacter p)
    {
        // Undoing any earlier change first means only one player carries an added bit at a time.
        RestoreArenaGround();
        if (p == null || p.rb == null)
            return;
        int bit = 1 << arenaCollisionLayer;
        // The bit is recorded only when this code added it. For example, layer 9 gives bit 512. A
        // layer the body already included is then left alone on restore.
        if (((int)p.rb.includeLayers & bit) == 0)
        {
            p.rb.includeLayers = (int)p.rb.includeLayers | bit;
            addedArenaGroundBit = bit;
        }
        arenaGroundPlayer = p;
    }

    void RestoreArenaGround()
    {
        if (arenaGroundPlayer != null && arenaGroundPlayer.rb != null && addedArenaGroundBit != 0)
            arenaGroundPlayer.rb.includeLayers = (int)arenaGroundPlayer.rb.includeLayers & ~addedArenaGroundBit;
        addedArenaGroundBit = 0;
        arenaGroundPlayer = null;
    }

    bool BelowArenaFloor(PlayerCharacter p)
    {
        if (p == null || customArenaRoot == null || !bossClearingReady)
            return false;
        Vector3 away = p.transform.position - bossClearing;
        // True within 60 m horizontally of the clearing and between 1 m and ArenaDepth below it.
        return away.x * away.x + away.z * away.z <= 60f * 60f && away.y < -1f && away.y > -ArenaDepth;
    }

    void RecoverArenaFloor()
    {
        PlayerCharacter self = LocalBossPlayer();
        if (!arenaArrived || arenaReturned || BossLocalDead || !BelowArenaFloor(self))
            return;
        Vector3 feet = self.transform.position;
        // Probes from 20 m above the clearing height at the player's x and z over 40 m. If there
        // is no hit, or the height fails the floor rule, the player is put at the clearing centre.
        if (!BossFloor(new Vector3(feet.x, bossClearing.y + 20f, feet.z), 40f, out Vector3 floor) || !ArenaFloorHeight(floor.y))
            floor = bossClearing;
        self.transform.position = floor + Vector3.up * .1f;
        if (self.rb != null)
        {
            // The rigidbody position is moved as well, so physics does not pull the body back.
            // Velocity is zeroed only on a dynamic body, because Unity does not support setting it
            // on a kinematic one.
            self.rb.position = self.transform.position;
            if (!self.rb.isKinematic)
                self.rb.linearVelocity = Vector3.zero;
        }
        // Pushes the moved transform to the physics scene now, so queries in the same frame see
        // the new position.
        Physics.SyncTransforms();
        if (Time.unscaledTime >= floorRecoveryLogAt)
        {
            floorRecoveryLogAt = Time.unscaledTime + 5f;
            Plugin.LogSource.LogWarning($"Player fell below the arena floor; put back on it at {floor}.");
        }
    }

    /// <summary>
    /// Takes bell i's offset from finalWalk's origin, as WalkPoint gives it, and moves it onto the
    /// clearing.
    /// </summary>
    Vector3 BossBellDesired(int i) =>
        bossClearing + WalkPoint(FinalBossRules.BellX(i), FinalBossRules.BellZ(i)) - finalWalk.position;

    Vector3 BossSurface(Vector3 point)
    {
        // Heights are cached on a 0.25 m grid. For example, x = 1.37 gives 5.48, which rounds to
        // 5, and 5 × 0.25 is 1.25.
        Vector2 key = new(Mathf.Round(point.x * 4f) * .25f, Mathf.Round(point.z * 4f) * .25f);
        if (!bossSurfaceCache.TryGetValue(key, out float height))
        {
            // Probes from 8 m above over 24 m. On a miss, the point's own height is cached and
            // reused.
            height = BossFloor(point + Vector3.up * 8f, 24f, out Vector3 floor) ? floor.y : point.y;
            bossSurfaceCache[key] = height;
        }
        return new Vector3(point.x, height, point.z);
    }

    bool FindNearbyAttackGround(Vector3 near, int attack, out Vector3 ground)
    {
        ground = near;
        if (!bossClearingReady || finalWalk == null)
            return false;
        float top = FinalBossRules.AttackProbeTop(near.y, bossClearing.y);
        float depth = FinalBossRules.AttackProbeDepth(near.y, bossClearing.y);
        // Edge probes reach the shard's half-length for attacks 1 and 4, 6 m for attack 2 and 1.2
        // m otherwise.
        float reach = attack == 1 || attack == 4 ? FinalBossRules.ShardHalfLength : attack == 2 ? 6f : 1.2f;
        Vector3[] edges = { finalWalk.right, -finalWalk.right, finalWalk.forward, -finalWalk.forward };
        // Ring 0 is the point itself. Rings 1 to 3 each have 8 spokes 45° apart at 1.5, 3 and 4.5
        // m. The first probe that passes wins, so nearer ground is preferred, and at most 25
        // centres and 100 edge casts are tried.
        for (int ring = 0; ring <= 3; ring++)
            for (int spoke = 0; spoke < (ring == 0 ? 1 : 8); spoke++)
            {
                float angle = spoke * Mathf.PI / 4f;
                Vector3 probe = near + (finalWalk.right * Mathf.Cos(angle) + finalWalk.forward * Mathf.Sin(angle)) * (ring * 1.5f);
                probe.y = top;
                if (!BossFloor(probe, depth, out Vector3 centre) || !FinalBossRules.TerrainSupportedHeight(centre.y - near.y))
                    continue;
                bool supported = true;
                // All four edges along finalWalk's ±right and ±forward must land within the
                // supported height of the centre.
                foreach (Vector3 edge in edges)
                    if (!BossFloor(probe + edge * reach, depth, out Vector3 side) || !FinalBossRules.SupportedHeight(side.y - centre.y))
                    {
                        supported = false;
                        break;
                    }
                if (!supported)
                    continue;
                ground = centre;
                return true;
            }
        return false;
    }

    bool BossTerrainHit(PlayerCharacter p)
    {
        // InverseTransformDirection ignores scale, so the offset keeps world metres in finalWalk's
        // axes. Note the argument order x, z, y.
        Vector3 offset = finalWalk.InverseTransformDirection(p.transform.position - bossTarget);
        return FinalBossRules.Hit(bossAttack, offset.x, offset.z, offset.y, bossPhase);
    }

    void PoseBossCombatBody()
    {
        if (bossBody == null)
            return;
        bossBody.transform.localPosition = bossBodyRest;
        bossBody.transform.localRotation = bossFacing;
        // bossRestRotations is read by the same index as bossGlitchParts, so it must hold at least
        // as many entries.
        for (int i = 0; i < bossGlitchParts.Count; i++)
            bossGlitchParts[i].localRotation = bossRestRotations[i];
    }

    void BuildAttackAnimation()
    {
        Material dark = BossMaterial(new Color(.03f, .01f, .04f));
        Material glow = BossGlow(new Color(.9f, .12f, .3f));
        waveRoot = new GameObject("Expanding shock ring");
        waveRoot.transform.SetParent(bossRoot.transform, false);
        for (int i = 0; i < waveSegments.Length; i++)
            waveSegments[i] = BossPart(waveRoot, "Shock ring segment", PrimitiveType.Cube, Vector3.zero, Vector3.one, glow).transform;
        for (int arm = 0; arm < 2; arm++)
        {
            attackUpper[arm] = BossPart(bossRoot, "Striking upper arm", PrimitiveType.Capsule, Vector3.zero, Vector3.one, dark).transform;
            attackFore[arm] = BossPart(bossRoot, "Striking forearm", PrimitiveType.Capsule, Vector3.zero, Vector3.one, dark).transform;
            attackHands[arm] = BossPart(bossRoot, "Grasping hand", PrimitiveType.Sphere, Vector3.zero, Vector3.one * 3f, dark).transform;
        }
        BuildBossFingers(dark);
        // Only the shock ring's root is hidden here.
        waveRoot.SetActive(false);
    }

    void BuildBossBarrier(Material material)
    {
        bossBarrier = new GameObject("Arena barrier - sealed while the battle lasts");
        bossBarrier.transform.SetParent(bossRoot.transform, false);
        bossBarrier.transform.SetPositionAndRotation(bossClearing, finalWalk.rotation);
        // The shards are spaced 360/32 = 11.25° apart on a 47 m radius, about 9.2 m apart, inside
        // the 60 m recovery radius. A centre height of 6 with a height of 12 sets their bases at
        // the clearing.
        for (int i = 0; i < 32; i++)
        {
            float angle = i * Mathf.PI * 2f / 32f;
            BossPart(bossBarrier, "Barrier shard", PrimitiveType.Cube, new Vector3(Mathf.Cos(angle) * 47f, 6f, Mathf.Sin(angle) * 47f),
                new Vector3(1.2f, 12f, 1.2f), material).transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
        }
        bossBarrier.SetActive(false);
    }
}
