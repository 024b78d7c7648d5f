/*
 * Plays one battle from start to finish through Host at 60 frames a second. The player is moved
 * down to the arena and then dropped below its floor to check that it is put back on it. The
 * player is then erased and respawned with Enter (13). From there the player is steered frame by
 * frame past the bells, the beam and the attack warnings until the ending text appears and the
 * player stands on the surface again.
 */
using UnityEngine;
using Xunit;

namespace BeyondTheWall.Tests;

public class BattleTests
{
    /// <summary>
    /// Left and Right sit 30 units from the clearing on opposite diagonals, about 84.9 units apart,
    /// so hopping from one to the other always leaves the 20-unit radius that is checked around the
    /// attack warning.
    /// </summary>
    static readonly Vector3 Clearing = new(0, -297, 160), Left = Clearing + new Vector3(-30, 0, -30), Right = Clearing + new Vector3(30, 0, 30);

    [Fact]
    public void BattleFromTheArenaSiteThroughErasureBellsAndLaserToTheSurface()
    {
        using var host = new Host();
        Cursor.lockState = CursorLockMode.Locked;
        host.Run(3);
        GameLevel.Move(host.Player, new Vector3(0, 3, 110));
        host.RunUntil(() => host.Logged("Local player placed on validated arena ground."), 2);
        Assert.True(host.Player.transform.position.y < -290f);
        Assert.True(host.Logged("Final battle music loaded"));
        GameLevel.Move(host.Player, Clearing + new Vector3(0, -20, 22));
        host.Frames(1);
        // The range allows only a fifth of a unit above the clearing floor at y = -297, so the
        // player must land on the floor itself and not merely somewhere near it.
        Assert.InRange(host.Player.transform.position.y, -297f, -296.8f);
        Assert.True(host.Logged("Player fell below the arena floor; put back on it"));

        GameObject bell1 = GameObject.Find("Anchor bell 1");
        GameLevel.Move(host.Player, bell1.transform.position + new Vector3(1, -1.2f, 0));
        host.Press(69);
        Assert.True(bell1.activeSelf, "a bell is guarded before three attack cycles");

        host.Press(54);
        host.RunUntil(() => host.Screen.Contains("CONNECTION TO REALITY LOST"), 20);
        host.RunUntil(() => host.Screen.Contains("Button:Respawn near the battle  [Enter]"), 7.1f);
        Assert.Contains("YOU WERE ERASED", host.Screen);
        host.Press(13);
        Assert.DoesNotContain("YOU WERE ERASED", host.Screen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        GameObject mark = Host.Find("Attack warning");
        float angle = 0;
        host.RunUntil(() => host.Screen.Contains("TO BE CONTINUED"), 90, () =>
        {
            Vector3 feet = host.Player.transform.position;
            // The bell number is read as the single character just before this message, so the
            // lookup only works for bells numbered 1 to 9.
            int exposed = host.Screen.IndexOf(" is exposed — press E nearby");
            if (exposed > 0)
            {
                GameObject bell = GameObject.Find("Anchor bell " + host.Screen[exposed - 1]);
                GameLevel.Move(host.Player, bell.transform.position + new Vector3(1, -1.2f, 0));
                // E is held for one frame by hand instead of through Press, and Seconds is
                // advanced by hand as well, so that the 90-second limit still counts that frame.
                Keyboard.Set(69, true);
                EngineHost.RunFrame(1f / 60f);
                host.Seconds += 1f / 60f;
                Keyboard.Set(69, false);
            }
            else if (Host.Find("Charged eye beam - layered plasma")?.activeInHierarchy == true)
            {
                // At 8/25 radians per second on a 25-unit radius, the player circles at 8 units
                // per second, which is about 0.0053 radians per frame.
                angle += 8f / 25f / 60f;
                GameLevel.Move(host.Player, Clearing + new Vector3(Mathf.Cos(angle) * 25, 0, Mathf.Sin(angle) * 25));
            }
            else if (Vector3.Distance(mark.transform.position, feet) < 20f)
                GameLevel.Move(host.Player, Vector3.Distance(feet, Left) < 1f ? Right : Left);
        });
        Assert.False(bell1.activeSelf);
        Assert.True(host.Logged("Boss attack 3 cycle"));
        host.RunUntil(() => host.Logged("Returned local player to checked surface ground"), 6);
        Assert.InRange(host.Player.transform.position.y, 2.9f, 4.2f);
    }
}
