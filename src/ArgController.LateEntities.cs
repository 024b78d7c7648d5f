/*
 * Maintains the Third Bell on the horizon and the cloaked figure while the boss fight is off.
 * UpdateLateEntities clears everything when hidden, and on followers mirrors replicated progress.
 * It tries to create the bell at most every 30 s once unlocked, and on the driver marks the bell
 * seen after 1 s in view. It shows the figure's renderers only when the figure lines up with a
 * raised sun or the finder is active. ClearLateEntities destroys what was built and resets the
 * search timers.
 */
using System;
using Mirror;
using UnityEngine;

namespace BeyondTheWall;

public partial class ArgController : MonoBehaviour
{
    /// <summary>
    /// Tries up to 16 random spots ahead of the camera, min to max along the flattened view and up
    /// to max/2 to either side. With min 20 and max 40, that is 20 to 40 ahead and up to 20
    /// sideways. Each spot is dropped onto ground by a ray from 60 above, lifted by clearance, and
    /// kept only if visible and, when requested, on the white side.
    /// </summary>
    bool TryNaturalPosition(float min, float max, float clearance, out Vector3 point, bool white = false)
    {
        point = Vector3.zero;
        if (cam == null)
            return false;
        Vector3 towardWall = cam.transform.forward;
        towardWall.y = 0f;
        // Looking almost straight up or down leaves too short a flat forward, so world forward is
        // used instead.
        if (towardWall.sqrMagnitude < .1f)
            towardWall = Vector3.forward;
        towardWall.Normalize();
        Vector3 across = cam.transform.right;
        across.y = 0f;
        across.Normalize();
        for (int attempt = 0; attempt < 16; attempt++)
        {
            Vector3 candidate = cam.transform.position + towardWall * (min + (float)rng.NextDouble() * (max - min)) +
                                across * ((float)rng.NextDouble() * 2f - 1f) * (max * .5f);
            if (!Physics.Raycast(candidate + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 180f, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
                continue;
            candidate = hit.point + Vector3.up * clearance;
            if (white && !WhiteSideOfWall(candidate) || !VisiblePoint(candidate + Vector3.up * 2.5f))
                continue;
            point = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parts get no collider. Parts of the figure start with the renderer off and are registered so
    /// the reveal logic can toggle them.
    /// </summary>
    GameObject Part(GameObject root, string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        part.name = name;
        part.transform.SetParent(root.transform, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        ApplyMaterial(part, material);
        RemoveCollider(part);
        if (root == beyond && part.GetComponent<Renderer>() is { } partRenderer)
        {
            partRenderer.enabled = false;
            beyondRenderers.Add(partRenderer);
        }

        return part;
    }

    void UpdateLateEntities(float delta)
    {
        if (LateEntitiesHidden)
        {
            if (thirdBell != null || beyond != null)
                ClearLateEntities();
            return;
        }

        if (cam == null)
            return;
        if (SharedFollower)
        {
            if (replica == null)
                return;
            // Followers rebuild progress from the replicated values and drop their bell when the
            // driver no longer has one.
            progress.Load($"{replica.White},{replica.Black},{(replica.BellSeen ? 1 : 0)}");
            if (!replica.BellPresent && thirdBell != null)
            {
                UnityEngine.Object.Destroy(thirdBell);
                thirdBell = null;
            }
        }

        if (blackMaterial == null)
            blackMaterial = LandmarkMaterial(Color.black);
        if (blackMaterial == null)
            return;
        if (!ResolveWall())
            return;
        if (bossState > 0)
        {
            if (beyond != null)
                beyond.SetActive(false);
            return;
        }

        if (beyond != null)
            beyond.SetActive(false);
        // The 30 s wait is set before building, so a bell that is later lost is not rebuilt
        // immediately.
        if (thirdBell == null &&
            (SharedFollower ? replica != null && replica.BellPresent : progress.BellUnlocked && activeFigure == null &&
                                                                       Time.time >= nextLateAttempt))
        {
            nextLateAttempt = Time.time + 30f;
            bellBearing = cam.transform.forward;
            bellBearing.y = 0f;
            if (bellBearing.sqrMagnitude < .1f)
                bellBearing = Vector3.forward;
            bellBearing.Normalize();
            thirdBell = new GameObject("The Third Bell");
            thirdBell.SetActive(false);
            PositionHorizonBell();
            BuildChristmasBell(thirdBell, Vector3.zero, 70f);
            thirdBell.SetActive(true);
            Plugin.LogSource.LogInfo("The Third Bell is present.");
        }

        PositionHorizonBell();
        if (SharedDriver && thirdBell != null && !progress.BellSeen)
        {
            // The driver counts continuous seconds with a point above the bell in view, scaled by
            // the bell's size; looking away resets the count to zero.
            bellLookTime = VisiblePoint(
                thirdBell.transform.position + Vector3.up * (40f * thirdBell.transform.localScale.y))
                ? bellLookTime + delta
                : 0f;
            if (bellLookTime >= 1f)
            {
                progress.NoticeBell();
                SaveProgress();
            }
        }

        Light sun = FindSun();
        bool traditionalReveal = false;
        // The figure is revealed when the sun is above the horizon and the figure lies within
        // about 10 degrees of the sun direction (dot product above 0.985).
        if (beyond != null && progress.BeyondUnlocked && sun != null && sun.enabled)
        {
            Vector3 toBeyond = beyond.transform.position - cam.transform.position;
            toBeyond.Normalize();
            Vector3 sunToWorld = -sun.transform.forward;
            traditionalReveal = sunToWorld.y > 0f && Vector3.Dot(toBeyond, sunToWorld) > .985f;
        }

        bool itemReveal = progress.BeyondUnlocked && FinderActive();
        foreach (Renderer renderer in beyondRenderers)
            if (renderer != null)
                renderer.enabled = traditionalReveal || itemReveal;
        if (itemReveal != lastFinderReveal)
        {
            lastFinderReveal = itemReveal;
            Plugin.LogSource.LogInfo(itemReveal
                ? "Item finder reveals The One Beyond The Wall."
                : "Item finder reveal ended; normal cloak restored.");
        }
    }

    /// <summary>
    /// Also forces the wall to be found again and delays the next bell attempt by 15 s.
    /// </summary>
    void ClearLateEntities()
    {
        if (thirdBell != null)
            UnityEngine.Object.Destroy(thirdBell);
        if (beyond != null)
            UnityEngine.Object.Destroy(beyond);
        if (finderMaterial != null)
            UnityEngine.Object.Destroy(finderMaterial);
        finderMaterial = null;
        lastFinderReveal = false;
        ClearLandmarkAssets();
        wallReady = false;
        nextWallSearch = 0f;
        thirdBell = null;
        beyond = null;
        fallbackSun = null;
        nextSunSearch = 0f;
        beyondRenderers.Clear();
        bellLookTime = 0f;
        nextLateAttempt = Time.time + 15f;
    }
}
