/*
 * Saves a player's pose and physics settings so Restore can reapply them later. The constructor
 * records every child's layer and each collider on the player's own rigidbody, and measures the
 * bounds of the enabled, non-trigger ones. The TryUse methods pass that box to
 * CorpseReturnPlacement.TryFind and replace the return position only when a spot is found. Restore
 * then applies everything in one pass, moving the body to whichever return position was last set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BeyondTheWall;

/// <summary>
/// Captures a player's transform, rigidbody, layer and collider state so the host can put the
/// body back afterwards, optionally at a free spot beside a corpse or another origin.
/// </summary>
internal sealed class HostPhysicsSnapshot
{
    readonly PlayerCharacter player;
    readonly Vector3 position;
    readonly Vector3 bodyPosition;
    readonly Quaternion rotation;
    readonly Quaternion bodyRotation;
    readonly bool kinematic;
    readonly bool collisions;
    readonly bool gravity;
    readonly Vector3 centerOffset;
    readonly Vector3 halfSize;
    Vector3 returnBodyPosition;
    readonly List<LayerState> layers = new List<LayerState>();
    readonly List<ColliderState> colliders = new List<ColliderState>();

    public HostPhysicsSnapshot(PlayerCharacter value)
    {
        player = value;
        position = value.transform.position;
        rotation = value.transform.rotation;
        bodyPosition = value.rb.position;
        bodyRotation = value.rb.rotation;
        returnBodyPosition = bodyPosition;
        kinematic = value.rb.isKinematic;
        collisions = value.rb.detectCollisions;
        gravity = value.rb.useGravity;

        foreach (Transform child in value.GetComponentsInChildren<Transform>(true))
            layers.Add(new LayerState { target = child.gameObject, layer = child.gameObject.layer });

        Bounds bounds = default;
        bool found = false;
        foreach (Collider collider in value.GetComponentsInChildren<Collider>(true))
        {
            if (collider.attachedRigidbody != value.rb) continue;
            colliders.Add(new ColliderState { target = collider, enabled = collider.enabled, trigger = collider.isTrigger });
            // Disabled and trigger colliders are still recorded for restoring but do not count
            // toward the body's size.
            if (!collider.enabled || collider.isTrigger) continue;
            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else bounds.Encapsulate(collider.bounds);
        }
        // The centre is stored relative to the body, so placement can shift the box to any
        // candidate position.
        centerOffset = found ? bounds.center - bodyPosition : Vector3.zero;
        // When no solid collider exists, a 0.7 × 1.8 × 0.7 m box is assumed.
        halfSize = found ? bounds.extents : new Vector3(0.35f, 0.9f, 0.35f);
    }

    public bool TryUseCorpsePosition(Corpse corpse)
    {
        if (corpse == null) return false;
        Vector3 origin = corpse.prop != null && corpse.prop.rb != null
            ? corpse.prop.rb.worldCenterOfMass : corpse.transform.position;
        if (!CorpseReturnPlacement.TryFind(player, corpse, origin, centerOffset, halfSize, out Vector3 found)) return false;
        returnBodyPosition = found;
        return true;
    }

    public bool TryUsePosition(Vector3 origin)
    {
        if (!CorpseReturnPlacement.TryFind(player, null, origin, centerOffset, halfSize, out Vector3 found)) return false;
        returnBodyPosition = found;
        return true;
    }

    public void Restore()
    {
        if (player == null || player.rb == null) return;
        Rigidbody body = player.rb;
        // The body is held kinematic while layers, colliders and pose change; its original flag
        // returns only after the sync.
        body.isKinematic = true;
        foreach (LayerState state in layers)
            if (state.target != null) state.target.layer = state.layer;
        foreach (ColliderState state in colliders)
        {
            if (state.target == null) continue;
            state.target.enabled = state.enabled;
            state.target.isTrigger = state.trigger;
        }
        // The transform moves by the same offset as the body, which keeps their captured relative
        // placement.
        player.transform.position = position + (returnBodyPosition - bodyPosition);
        player.transform.rotation = rotation;
        body.position = returnBodyPosition;
        body.rotation = bodyRotation;
        body.detectCollisions = collisions;
        body.useGravity = gravity;
        // This pushes the new transforms into the physics scene before the body may become dynamic
        // again.
        Physics.SyncTransforms();
        body.isKinematic = kinematic;
        if (!kinematic)
        {
            // Leftover motion is cleared so a dynamic body starts at rest at the new spot.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.WakeUp();
        }
    }

    sealed class LayerState
    {
        public GameObject target;
        public int layer;
    }

    sealed class ColliderState
    {
        public Collider target;
        public bool enabled;
        public bool trigger;
    }
}
