// Stand-in for Unity's UnityEngine (camera): a plain replacement so the mod can run off the game; not Unity's code.
// A perspective camera: viewport/screen projection, the main camera, frustum planes and box tests.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Camera : Behaviour
{
    public static Camera main => Live<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    public float fieldOfView { get; set; } = 60;
    public float nearClipPlane { get; set; } = .3f;
    public float farClipPlane { get; set; } = 1000;
    public float aspect => Screen.width / (float)Screen.height;
    public int cullingMask { get; set; } = -1;

    // x and y run 0..1 across the view (bottom-left origin); z is the depth along the camera's forward.
    public Vector3 WorldToViewportPoint(Vector3 p)
    {
        Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
        float t = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        return new Vector3(.5f + v.x / (v.z * t * aspect) / 2, .5f + v.y / (v.z * t) / 2, v.z);
    }
    public Vector3 WorldToScreenPoint(Vector3 p)
    {
        Vector3 v = WorldToViewportPoint(p);
        return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
    }
}

public static class GeometryUtility
{
    // Left, right, bottom, top, near, far; each normal points into the frustum.
    public static Il2CppStructArray<Plane> CalculateFrustumPlanes(Camera cam)
    {
        Quaternion r = cam.transform.rotation;
        Vector3 o = cam.transform.position, f = r * Vector3.forward;
        float tv = MathF.Tan(cam.fieldOfView * Mathf.Deg2Rad / 2), th = tv * cam.aspect;
        return new[]
        {
            new Plane(r * new Vector3(1, 0, th), o), new Plane(r * new Vector3(-1, 0, th), o),
            new Plane(r * new Vector3(0, 1, tv), o), new Plane(r * new Vector3(0, -1, tv), o),
            new Plane(f, o + f * cam.nearClipPlane), new Plane(-f, o + f * cam.farClipPlane),
        };
    }

    public static bool TestPlanesAABB(Il2CppStructArray<Plane> planes, Bounds b)
    {
        foreach (var p in planes)
        {
            float reach = Math.Abs(p.normal.x) * b.extents.x + Math.Abs(p.normal.y) * b.extents.y + Math.Abs(p.normal.z) * b.extents.z;
            if (p.GetDistanceToPoint(b.center) + reach < 0) return false;
        }
        return true;
    }
}
