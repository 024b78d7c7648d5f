/*
 * Drives the plug-in end to end through a Host that loads it into the game's level, seeds the
 * saved progress file and advances frames and seconds. Each test steers it with key presses and
 * menu clicks, then checks the log, the named scene objects, the drawn screen and the progress
 * file. Progress strings hold the white count, the black count and a 0 or 1 bell-seen flag. A
 * `using` on each Host ends the test's load, and the last test's second block shows one Host after
 * another in a single test.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace BeyondTheWall.Tests;

// One short test a job of shared/JOBS.md, through the plug-in as BepInEx loads it into the game's level.
public class JobTests
{
    /// <summary>
    /// These codes match Unity's KeyCode for the top-row 1, 2 and 6 keys and Return. Key6 brings up
    /// the debug menu, whose buttons show Key1 spawning the White One and Key2 the Black One.
    /// </summary>
    const int Key1 = 49, Key2 = 50, Key6 = 54, Enter = 13;

    [Fact]
    public void LoadPutsTheControllerIntoTheGameAndUnloadRemovesIt()
    {
        // Two white and four black sightings are the smallest counts RuleTests shows unlocking the
        // bell, so the bell can appear here.
        using var host = new Host(progress: "2,4,0");
        Assert.True(host.Logged("[Beyond The Wall] loaded. A wall without a known door waits between worlds."));
        Assert.NotNull(GameObject.Find("Beyond The Wall Controller").GetComponent<ArgController>());
        // The second argument is a time limit in seconds for the condition to become true.
        host.RunUntil(() => host.Logged("The Third Bell is present."), 20);
        host.Press(Key6);
        host.Press(Key2);
        host.RunUntil(() => host.Logged("Black One caught the host"), 10);
        // Unloading after a catch must also remove the bell and give back the player's controls,
        // as the asserts after it check.
        host.Plugin.Unload();
        Assert.Null(GameObject.Find("Beyond The Wall Controller"));
        Assert.True(host.Logged("[Beyond The Wall] unloaded=True."));
        Assert.Null(GameObject.Find("The Third Bell"));
        // A catch freezes the avatar through bypassUpdate or a kinematic rigidbody, so unloading
        // must undo both.
        Assert.False(host.Player.bypassUpdate || host.Player.rb.isKinematic, "a caught player gets its controls back");
    }

    [Fact]
    public void ArmsInGameplayAndACameraChangeDisarmsAndClears()
    {
        using var host = new Host();
        host.RunUntil(() => host.Logged("ARG gameplay scene armed."), 3);
        host.Press(Key6);
        host.Press(Key1);
        Assert.NotNull(GameObject.Find("The White One"));
        // The new camera is tagged MainCamera before the old one goes, so Camera.main then changes
        // identity, which is the transition being detected.
        var cut = new GameObject("Cut-scene camera") { tag = "MainCamera" };
        cut.AddComponent<Camera>();
        Object.Destroy(Camera.main.gameObject);
        // Object.Destroy takes effect at the end of a frame, so one frame must pass before the
        // plug-in can see the change.
        host.Frames(1);
        Assert.True(host.Logged("ARG camera/scene transition detected; disarmed until gameplay is verified."));
        Assert.Null(GameObject.Find("The White One"));
    }

    [Fact]
    public void NaturalWhiteOneAppearsOnTheWhiteSideAndItsSightingIsSaved()
    {
        using var host = new Host(progress: "1,3,0");
        host.RunUntil(() => host.Logged("ARG gameplay scene armed."), 3);
        // RunUntil returns the seconds it ran, so a natural White One must come between 45 and 100
        // seconds, with .02 of slack for one frame.
        Assert.InRange(host.RunUntil(() => host.Logged("The White One appears"), 101), 45f, 100.02f);
        Vector3 white = GameObject.Find("The White One").transform.position;
        // With the wall at z = 60, the White One must stand at least 8 units short of it.
        Assert.True(white.z < 60f - 8f, "on the white side of the wall at z = 60");
        host.RunUntil(() => host.Logged("Noticed encounter: white=2, black=3"), 1);
        // A sighting moves the saved white count from 1 to 2, and the file is written at once,
        // within the one second allowed.
        Assert.Equal("2,3,0", File.ReadAllText(Host.ProgressPath));
    }

    [Fact]
    public void BlackOneHuntsCatchesTheHostAndReturnsItBesideItsCorpse()
    {
        using var host = new Host();
        // The cursor starts in play's locked, hidden state, so the last assert can show the
        // capture return brings that state back, not the menu's.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        host.RunUntil(() => host.Logged("The Black One appears"), 180);
        host.Press(Key6);
        Transform black = GameObject.Find("The Black One").transform;
        Vector3 start = black.position;
        // For its first 2.4 seconds the Black One holds still, matching the grace HuntState keeps
        // before a strike.
        host.Run(2.4f);
        Assert.Equal(start, black.position);
        host.Run(1f);
        Vector3 running = black.position;
        host.Run(.5f);
        // Half a second of running covers about 1.5 units, a speed near 3 units a second.
        Assert.InRange(Vector3.Distance(running, black.position), 1.45f, 1.55f);
        Assert.True(GameObject.Find("Beyond The Wall Controller").GetComponent<AudioSource>().isPlaying);
        host.RunUntil(() => host.Logged("Black One caught the host"), 30);
        // Being caught counts as a black sighting.
        Assert.True(host.Logged("Noticed encounter: white=1, black=1"));
        Vector3 caughtAt = host.Player.transform.position;
        // The capture box is drawn in the following frame, not in the frame of the catch.
        host.Frames(1);
        Assert.Contains("Box:THE BLACK ONE FOUND YOU", host.Screen);
        host.Press(Enter);
        // An Enter pressed right after the catch is ignored; the return only takes Enter once
        // about a second has passed.
        Assert.False(host.Logged("Capture return"));
        host.Run(1f);
        host.Press(Enter);
        Assert.True(host.Logged("Capture return: restored avatar physics and controls"));
        Assert.InRange(Vector3.Distance(caughtAt, host.Player.transform.position), 0f, 3.5f);
        // A height between 3 and 3.2 puts the returned player on the ground, near the 3.08 found
        // by the corpse placement test in RuleTests.
        Assert.InRange(host.Player.transform.position.y, 3f, 3.2f);
        Assert.True(Cursor.lockState == CursorLockMode.Locked && !Cursor.visible, "play's cursor, not the open menu's");
    }

    [Fact]
    public void DebugMenuSpawnsDeletesPausesAndResets()
    {
        using var host = new Host();
        // Three seconds let the scene arm before the menu opens.
        host.Run(3);
        host.Press(Key6);
        Assert.Contains("Label:Third bell: locked", host.Screen);
        // A lone player leads its own encounters with no peers.
        Assert.Contains("Encounter leader  |  Peers: 0", host.Screen);
        host.Press(Key1);
        Vector3 white = GameObject.Find("The White One").transform.position;
        // A spawn from the menu lands within 10.5 units of the player.
        Assert.True(Vector3.Distance(white, host.Player.transform.position) <= 10.5f);
        host.Click("Spawn the\nblack one  [2]");
        // Spawning the black one replaces the White One, so at most one entity shows at a time.
        Assert.Null(GameObject.Find("The White One"));
        Assert.NotNull(GameObject.Find("The Black One"));
        host.Click("Delete current\nentities");
        Assert.Null(GameObject.Find("The Black One"));
        host.Click("Disable entity\nspawning");
        // While spawning is disabled, the spawn keys do nothing and the menu reports the one
        // beyond as paused.
        host.Press(Key1);
        host.Press(Key2);
        Assert.Null(GameObject.Find("The White One"));
        Assert.Null(GameObject.Find("The Black One"));
        Assert.Contains("Label:The one beyond: paused", host.Screen);
        host.Click("Enable entity\nspawning");
        host.Click("Reset all");
        Assert.True(host.Logged("Debug reset: rebuilt encounter presentation"));
        host.Press(Key6);
        // After the reset, Key6 leaves no Reset all button on the screen.
        Assert.DoesNotContain("Reset all", host.Screen);
    }

    [Fact]
    public void ThirdBellIsSeenOnTheHorizonAndTheFinderRevealsTheOneBeyond()
    {
        using (var host = new Host(progress: "2,4,0"))
        {
            host.RunUntil(() => host.Logged("The Third Bell is present."), 20);
            Transform bell = GameObject.Find("The Third Bell").transform, shell = bell.Find("Red jingle bell shell");
            float distance = Vector3.Distance(bell.position, Camera.main.transform.position);
            // The bell is placed at the horizon distance, which PresentationRules gives as 650 for
            // an input of 1000.
            Assert.InRange(distance, 600f, 700f);
            float shellRadius = shell.GetComponent<MeshFilter>().sharedMesh.bounds.extents.x * shell.localScale.x;
            // The dark hollow's half-size must stay inside 99% of the shell's radius so it never
            // shows through the red shell.
            Assert.True(bell.Find("Dark hollow behind sound slots").localScale.magnitude / 2 < shellRadius * .99f);
            // Within 1.1 seconds of the bell showing, its sighting is saved as the third field.
            host.RunUntil(() => File.ReadAllText(Host.ProgressPath) == "2,4,1", 1.1f);
        }
        // At 6,6 with the bell seen, The One Beyond is unlocked, so the item finder's x-ray can
        // reveal it.
        using (var host = new Host(progress: "6,6,1"))
        {
            host.Run(3);
            GameLevel.SetXRay(true);
            host.Frames(1);
            Assert.True(host.Logged("Item finder reveals The One Beyond The Wall."));
            GameLevel.SetXRay(false);
            host.Frames(1);
            Assert.True(host.Logged("Item finder reveal ended; normal cloak restored."));
        }
    }

    [Fact]
    public void DreamsClearEverythingAndEventsResumeAfterWaking()
    {
        using var host = new Host(progress: "2,4,0");
        host.RunUntil(() => host.Logged("The Third Bell is present."), 20);
        host.Press(Key6);
        host.Press(Key1);
        // Dreaming clears both the spawned White One and the bell within one frame.
        GameLevel.SetDreaming(true);
        host.Frames(1);
        Assert.Null(GameObject.Find("The White One"));
        Assert.Null(GameObject.Find("The Third Bell"));
        host.Press(Key1);
        host.Click("Spawn the\nwhite one  [1]");
        // A spawn request made while dreaming stays unmet for 90 seconds, and no White One is
        // logged.
        host.Run(90);
        Assert.Null(GameObject.Find("The White One"));
        Assert.False(host.Logged("The White One appears"));
        GameLevel.SetDreaming(false);
        // After waking, natural encounters resume, here within 75 to 210 seconds.
        Assert.InRange(host.RunUntil(() => host.Logged("The White One appears"), 211), 75f, 210.02f);
    }
}
