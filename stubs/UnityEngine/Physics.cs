// Stand-in for Unity's UnityEngine (physics): a plain replacement so the mod can run off the game; not Unity's code.
// Queries (ray casts, box and sphere overlaps) against active, enabled BoxColliders as oriented boxes; no simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    public int value;
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new() { value = v };
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Transform transform => collider?.transform;
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public LayerMask includeLayers { get; set; }
    public LayerMask excludeLayers { get; set; }
    public int layerOverridePriority { get; set; }
    public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    // The box in world space: centre and three half-edge vectors (a parallelepiped under sheared parents).
    internal (Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2) World()
    {
        var m = transform.localToWorldMatrix;
        return (m.MultiplyPoint3x4(center), m.MultiplyVector(new Vector3(size.x * .5f, 0, 0)),
            m.MultiplyVector(new Vector3(0, size.y * .5f, 0)), m.MultiplyVector(new Vector3(0, 0, size.z * .5f)));
    }

    public override Bounds bounds
    {
        get
        {
            var (c, a0, a1, a2) = World();
            Vector3 e = new(Math.Abs(a0.x) + Math.Abs(a1.x) + Math.Abs(a2.x), Math.Abs(a0.y) + Math.Abs(a1.y) + Math.Abs(a2.y), Math.Abs(a0.z) + Math.Abs(a1.z) + Math.Abs(a2.z));
            return new Bounds(c, e * 2);
        }
    }
}

public class Rigidbody : Component
{
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public bool useGravity { get; set; } = true;
    /// <summary>
    /// Velocities and gravity are only stored. Nothing moves bodies here, whereas Unity integrates
    /// them every physics step.
    /// </summary>
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public LayerMask includeLayers { get; set; }
    public LayerMask excludeLayers { get; set; }
    public void WakeUp() { } // nothing sleeps: there is no simulation
    public Vector3 worldCenterOfMass
    {
        get
        {
            // Unity derives the centre of mass from the colliders' shapes and densities unless one
            // is set. This stub takes the centre of the box around the bounds of the body's own
            // enabled, non-trigger colliders, so two boxes of unequal size give the midpoint of
            // their combined box, not a volume-weighted point.
            var own = gameObject.GetComponentsInChildren<Collider>(true).Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == this).ToList();
            if (own.Count == 0) return transform.position;
            Bounds b = own[0].bounds;
            foreach (var c in own.Skip(1)) b.Encapsulate(c.bounds);
            return b.center;
        }
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;

    /// <summary>
    /// Only BoxColliders that are enabled, active and on a layer in the mask are tested, so sphere,
    /// capsule and mesh colliders, which Unity also queries, are never hit here. UseGlobal counts
    /// triggers, which matches Unity only while queriesHitTriggers keeps its default of true.
    /// </summary>
    static IEnumerable<BoxCollider> Candidates(int mask, QueryTriggerInteraction q) =>
        Object.Live<BoxCollider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

    static bool Cast(BoxCollider box, Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
    {
        hit = default;
        var inv = box.transform.localToWorldMatrix.inverse;
        if (inv.m33 == 0) return false;
        Vector3 o = inv.MultiplyPoint3x4(origin), d = inv.MultiplyVector(dir), lo = box.center - box.size * .5f, hi = box.center + box.size * .5f;
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        int axis = -1;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
            float t0 = (lo[i] - o[i]) / d[i], t1 = (hi[i] - o[i]) / d[i];
            if (t0 > t1) (t0, t1) = (t1, t0);
            if (t0 > enter) { enter = t0; axis = i; }
            exit = Math.Min(exit, t1);
        }
        if (axis < 0 || enter < 0 || enter > exit || enter > max) return false;
        Vector3 n = new(inv[axis, 0], inv[axis, 1], inv[axis, 2]);
        hit = new RaycastHit { point = origin + dir * enter, distance = enter, collider = box, normal = (d[axis] > 0 ? -n : n).normalized };
        return true;
    }

    public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 dir = direction.normalized;
        var hits = new List<RaycastHit>();
        if (dir == Vector3.zero) return hits.ToArray();
        foreach (var c in Candidates(layerMask, q))
            if (Cast(c, origin, dir, maxDistance, out var h)) hits.Add(h);
        return hits.ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        var hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Length > 0;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, q);

    // Separating-axis test between two parallelepipeds given as centre and half-edge vectors.
    static bool Overlap(Vector3 ca, Vector3[] a, Vector3 cb, Vector3[] b)
    {
        var axes = new List<Vector3>();
        for (int i = 0; i < 3; i++)
        {
            axes.Add(Vector3.Cross(a[(i + 1) % 3], a[(i + 2) % 3]));
            axes.Add(Vector3.Cross(b[(i + 1) % 3], b[(i + 2) % 3]));
            for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(a[i], b[j]));
        }
        Vector3 d = cb - ca;
        foreach (var l in axes)
        {
            if (l.sqrMagnitude < 1e-12f) continue;
            float ra = a.Sum(e => Math.Abs(Vector3.Dot(e, l))), rb = b.Sum(e => Math.Abs(Vector3.Dot(e, l)));
            if (Math.Abs(Vector3.Dot(d, l)) > ra + rb) return false;
        }
        return true;
    }

    public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        Vector3[] query = { orientation * new Vector3(halfExtents.x, 0, 0), orientation * new Vector3(0, halfExtents.y, 0), orientation * new Vector3(0, 0, halfExtents.z) };
        return Candidates(layerMask, q).Where(c => { var w = c.World(); return Overlap(center, query, w.c, new[] { w.a0, w.a1, w.a2 }); }).ToArray<Collider>();
    }

    public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
        Candidates(layerMask, q).Where(c =>
        {
            // Closest point of the box to the sphere's centre, found in the box's own space.
            var m = c.transform.localToWorldMatrix;
            var inv = m.inverse;
            if (inv.m33 == 0) return false;
            Vector3 p = inv.MultiplyPoint3x4(position), lo = c.center - c.size * .5f, hi = c.center + c.size * .5f;
            Vector3 nearest = new(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
            return Vector3.Distance(m.MultiplyPoint3x4(nearest), position) <= radius;
        }).ToArray<Collider>();

    // Collider poses are read from their transforms on every query, so they are always in sync.
    public static void SyncTransforms() { }
}
