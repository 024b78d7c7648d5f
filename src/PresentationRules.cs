using System;

namespace BeyondTheWall;

public static class PresentationRules
{
    /// <summary>Visible neutral band outside every authored environment.</summary>
    public static float HorizonDistance(float farClip) { return Math.Max(0.1f, Math.Min(1400f, farClip * .65f)); }

    /// <summary>The directable unlocks the finder; dead-zone/loading suppresses lifesign snaps.</summary>
    public static bool FinderReveal(bool unlocked, bool active, bool deadZone) { return unlocked & active && !deadZone; }
}
