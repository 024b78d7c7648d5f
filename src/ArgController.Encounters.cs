/*
 * Drives the roaming encounters on scaled Time.time. A natural White One stands in sight for 20
 * seconds and then queues a Black One, whose failed placements retry every 2 seconds before the
 * event is rescheduled. Ending a natural figure schedules the next event 45 to 100 seconds out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BeyondTheWall;

public partial class ArgController : MonoBehaviour
{
    private void ScheduleNextEvent(float min, float max)
    {
        // Uniform in [min, max) seconds from now. For example, 45 and 100 give 45 to 100 s.
        nextEventAt = Time.time + min + (float)rng.NextDouble() * (max - min);
    }

    private void BeginWhiteOneEvent()
    {
        if (cam == null) cam = Camera.main;
        GameObject figure = cam != null ? BuildPlayerFigure("The White One", true) : null;
        // A figure that cannot be placed is destroyed, so none is left in the scene.
        if (figure == null || !TryNaturalPosition(14f, 40f, 0.6f, out Vector3 position, white: true))
        {
            if (figure != null) DestroyFigure(figure);
            ScheduleNextEvent(45f, 100f);
            Plugin.LogSource.LogInfo("The White One found no place in sight on the white side; event rescheduled.");
            return;
        }
        activeFigure = figure;
        activeFigure.transform.position = position;
        FaceCamera(activeFigure);
        activeFigureIsDebug = false;
        activeFigureIsNaturalWhite = true;
        activeFigureIsNaturalBlack = false;
        eventEndAt = Time.time + 20f;
        blackConstructionRetries = 0;
        // The Black One comes 8 to 20 s after the White One leaves.
        blackSpawnAt = eventEndAt + 8f + (float)rng.NextDouble() * 12f;
        Plugin.LogSource.LogInfo("The White One appears at " + position + ".");
    }

    private void SpawnBlackOne()
    {
        GameObject figure = BuildPlayerFigure("The Black One", false);
        if (figure == null || !TryNaturalPosition(10f, 24f, 0.03f, out Vector3 position))
        {
            if (figure != null) DestroyFigure(figure);
            // The post-increment compares before counting, so there are
            // MaxBlackConstructionRetries retries after the first failure.
            if (blackConstructionRetries++ < MaxBlackConstructionRetries)
            {
                blackSpawnAt = Time.time + 2f;
                return;
            }
            blackConstructionRetries = 0;
            ScheduleNextEvent(45f, 100f);
            Plugin.LogSource.LogWarning("The Black One could not take form; event rescheduled.");
            return;
        }
        blackConstructionRetries = 0;
        activeFigure = figure;
        activeFigure.transform.position = position;
        activeFigure.transform.localScale = new Vector3(0.68f, 1.85f, 0.68f);
        FaceCamera(activeFigure);
        activeFigureIsDebug = false;
        activeFigureIsNaturalWhite = false;
        activeFigureIsNaturalBlack = true;
        BeginHunt();
        Plugin.LogSource.LogInfo("The Black One appears at " + position + " and begins to hunt.");
    }

    private void EndActiveFigure()
    {
        // Read before ClearFigureOnly runs. Debug figures never schedule a new event.
        bool natural = activeFigureIsNaturalWhite || activeFigureIsNaturalBlack;
        ClearFigureOnly();
        if (natural && gameplayArmed) ScheduleNextEvent(45f, 100f);
    }

    private void RecoverMissingFigure()
    {
        Plugin.LogSource.LogWarning("Encounter figure vanished; encounter state recovered.");
        EndActiveFigure();
    }

    private void FaceCamera(GameObject figure)
    {
        if (cam == null || figure == null) return;
        Vector3 toCamera = cam.transform.position - figure.transform.position;
        toCamera.y = 0f;
        // Turns the figure by yaw only, and skips this when the camera is straight above it.
        if (toCamera.sqrMagnitude > 0.0001f)
            figure.transform.rotation = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
    }

    private static void ApplyMaterial(GameObject part, Material material)
    {
        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null) renderer.sharedMaterial = material;
    }

    private static void RemoveCollider(GameObject part)
    {
        Collider collider = part.GetComponent<Collider>();
        // Unity destroys the collider at the end of the frame, not at once.
        if (collider != null) Destroy(collider);
    }

    private void ScanIsland()
    {
        List<string> found = new();
        foreach (GameObject obj in FindAllGameObjectsSafe())
        {
            if (obj == null || !obj.activeInHierarchy || string.IsNullOrEmpty(obj.name)) continue;
            string low = obj.name.ToLowerInvariant();
            // Matching is case-insensitive. Each name is logged once per controller, because
            // HashSet.Add returns false for a repeat.
            if ((low.Contains("gourd") || low.Contains("puzzle") || low.Contains("bell") || low.Contains("train") ||
                 low.Contains("tram") || low.Contains("bird") || low.Contains("wall") || low.Contains("gate")) &&
                alreadyLoggedObjectNames.Add(obj.name))
                found.Add(obj.name);
        }
        if (found.Count > 0)
            Plugin.LogSource.LogInfo("Island scan found: " + string.Join(", ", found));
    }
}
