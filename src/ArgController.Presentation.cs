/*
 * Drives the presentation side of the encounters: boss effects, chase music, the debug menu, the
 * horizon bell, sun lookup, progress saving and sighting detection. The three animate methods run
 * each frame from the shared bossAttack, bossPhase and finalWalk state and build their objects the
 * first time they are needed. Chase music is decoded once by LoadChaseMusic, and the later play,
 * stop and dispose calls do nothing when that load failed. The debug menu saves and restores the
 * cursor and GUI state around drawing. On followers, pause and hide flags come from the leader's
 * replica rather than from local debug fields.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BeyondTheWall;

public partial class ArgController : MonoBehaviour
{
    /// <summary>
    /// A follower reads bit 0 of replica.Request and reports false while no replica exists; a
    /// leader uses its own debug flag. For example, Request 3 means both paused and hidden.
    /// </summary>
    private bool SpawningPaused => SharedFollower ? replica is not null
        && (replica.Request & 1u) != 0 : debugSpawningPaused;
    /// <summary>
    /// Hidden whenever spawning is paused; otherwise a follower uses bit 1 of Request and a leader
    /// uses debugLateHidden. With Request 2, late entities are hidden while spawning still runs.
    /// </summary>
    private bool LateEntitiesHidden => SpawningPaused || (SharedFollower
        ? replica is not null && (replica.Request & 2u) != 0 : debugLateHidden);

    /// <summary>
    /// Exiting only hides the detail root and returns early. The debris and rim pieces are touched
    /// only while the detail is shown.
    /// </summary>
    private void AnimateBossDetail(Vector3 ground, bool exit)
    {
        if (detailRoot == null)
        {
            BuildBossDetail();
        }

        detailRoot.SetActive(!exit);
        if (exit)
        {
            return;
        }

        // a is the time since the warning mark. Debris shows only for attacks below 6 while a is
        // in [0, 0.65). Height follows 0.15 + 4a − 5a², so at a = 0.4 a piece sits 0.95 up. Scale
        // shrinks linearly from full size to zero at a = 0.65.
        float a = bossPhase - FinalBossRules.Warning;
        for (int i = 0; i < impactDebris.Length; i++)
        {
            var p = impactDebris[i];
            bool visible = bossAttack < 6 && a >= 0f && a < 0.65f;
            p.gameObject.SetActive(visible);
            if (!visible)
            {
                continue;
            }

            // Each index gets its own bearing. Radius cycles through five rings of 1, 1.4, 1.8,
            // 2.2 and 2.6, so the pieces spread outward instead of stacking.
            float angle = i * 2.39996f;
            float radius = 1f + i % 5 * 0.4f;
            p.position = ground + finalWalk.right * (Mathf.Cos(angle) * a * radius)
                + finalWalk.forward * (Mathf.Sin(angle) * a * radius)
                + Vector3.up * (0.15f + 4f * a - 5f * a * a);
            p.rotation = Quaternion.Euler(i * 33 + a * 130f, i * 57 + a * 80f, i * 13);
            p.localScale = new Vector3(0.12f, 0.3f, 0.12f) * (1f - a / 0.65f);
        }

        // The rim is drawn only for attack 7 while its effects are visible. open is Smooth of
        // bossPhase/0.8, so the ring widens as the phase approaches 0.8.
        bool riftVisible = bossAttack == 7
            && FinalBossRules.EffectsVisible(bossAttack, bossPhase, false);
        float open = FinalBossRules.Smooth(bossPhase / 0.8f);
        for (int i = 0; i < riftRim.Length; i++)
        {
            var p = riftRim[i];
            p.gameObject.SetActive(riftVisible);
            if (!riftVisible)
            {
                continue;
            }

            // Each segment is a chord from angle a0 to a1 on an ellipse around the rift centre, so
            // the segments together close the loop. The wobble varies the radius by up to ±5.5%
            // per segment over time.
            float a0 = i * Mathf.PI * 2f / riftRim.Length;
            float a1 = (i + 1) * Mathf.PI * 2f / riftRim.Length;
            Vector3 centre = ground + Vector3.up * (bossAttack == 6 ? 21 : 3)
                - finalWalk.forward * (bossAttack == 7 ? 10 : 0);
            Vector3 forward = bossAttack == 6 ? finalWalk.forward : Vector3.up;
            float rx = bossAttack == 6 ? 4f : 2.5f;
            float ry = bossAttack == 6 ? 6 : 3;
            float wobble = 1f + 0.055f * Mathf.Sin(i * 7.1f + bossPhase * 7f);
            Vector3 start = centre + (finalWalk.right * Mathf.Cos(a0) * rx
                + forward * Mathf.Sin(a0) * ry) * open * wobble;
            Vector3 end = centre + (finalWalk.right * Mathf.Cos(a1) * rx
                + forward * Mathf.Sin(a1) * ry) * open * wobble;
            // Beam width pulses between 0.065 and 0.115, with a different phase for each segment.
            BeamSegment(p, start, end, 0.09f + 0.025f * Mathf.Sin(bossPhase * 12f + i));
        }
    }

    private void AnimateBossExit(float elapsed)
    {
        // Once the run time has ended, the body and exit rift stay hidden. Nothing else below is
        // evaluated in that case.
        if (elapsed >= FinalBossRules.RunEnd)
        {
            bossBody.SetActive(false);
            HideExitRift();
            return;
        }

        BuildExitRift();
        // Four eased curves layer the motion. release spans the first 0.65 s, recoil the 0.22 s
        // window starting at 0.75 s, and correction the 0.6 s window starting at 1.25 s. leave
        // counts time after RageEnd, and travel eases it over 0.65 s.
        float release = FinalBossRules.Smooth(elapsed / 0.65f);
        float recoil = FinalBossRules.Smooth((elapsed - 0.75f) / 0.22f);
        float correction = FinalBossRules.Smooth((elapsed - 1.25f) / 0.6f);
        float leave = Mathf.Max(0f, elapsed - FinalBossRules.RageEnd);
        float travel = FinalBossRules.Smooth(leave / 0.65f);
        float tease = leave * 5.5f;
        bossExitDirection = Vector3.forward;
        // The body pitches through the release, recoil and correction angles, then slerps back to
        // identity as travel reaches 1.
        bossBody.transform.localRotation = Quaternion.Slerp(bossFacing * Quaternion.Euler(
            -18f * release + 38f * recoil - 14f * correction, 0f, 0f),
            Quaternion.identity, travel);
        // Before departure the body dips by 2.5 on recoil and rises by 1.5 on correction. As
        // travel grows, that offset fades and is replaced by a bouncing |sin| hop of up to 0.8,
        // while ExitDistance(leave) carries the body forward.
        bossBody.transform.localPosition = bossBodyRest + bossExitDirection
            * FinalBossRules.ExitDistance(leave)
            + Vector3.up * ((-2.5f * recoil + 1.5f * correction) * (1f - travel)
                + Mathf.Abs(Mathf.Sin(tease)) * 0.8f * travel);
        // Every part is first reset to its rest pose, so the motions never build up across frames.
        // Only parts named as hanging arms are then re-posed.
        for (int i = 0; i < bossGlitchParts.Count; i++)
        {
            var p = bossGlitchParts[i];
            p.localPosition = bossRestParts[i];
            p.localRotation = bossRestRotations[i];
            if (p.name.Contains("hanging arm"))
            {
                p.gameObject.SetActive(true);
                // The side comes from the sign of the rest x coordinate. The pivot joint is fixed
                // per arm; for a left outer arm it is (−158, 245, 0).
                float side = bossRestParts[i].x < 0f ? -1f : 1f;
                bool outer = p.name.Contains("Outer");
                Vector3 joint = new Vector3(side * (outer ? 158 : 112),
                    outer ? 245 : 235, outer ? 0 : 10);
                float lift = (65f * release - 95f * recoil + 20f * correction)
                    * (1f - travel);
                // The right arm's swing is offset by π, so the two arms swing in opposite phase
                // while the boss hops away.
                float free = side < 0f ? 0f : Mathf.PI;
                Quaternion motion = Quaternion.Euler(Mathf.Sin(tease + free) * 38f * travel,
                    0f, side * lift);
                // The arm is rotated about the joint rather than its own origin: the rest offset
                // from the joint is rotated and then added back to the joint.
                p.localPosition = joint + motion * (bossRestParts[i] - joint);
                p.localRotation = motion * bossRestRotations[i];
            }
        }
        bossBody.SetActive(elapsed < FinalBossRules.RunEnd);
    }

    private void AnimateRiftAttacks(Vector3 ground, bool retreating)
    {
        // The root, the opening and six hazard/warning pairs are created once and then only
        // repositioned each frame. The hazard and warning arrays must already have room for six
        // entries.
        if (riftRoot == null)
        {
            riftRoot = new GameObject("Sky tear and weaving barrage");
            riftRoot.transform.SetParent(bossRoot.transform, false);
            Material graveVoid = BossMaterial(new Color(0.015f, 0.005f, 0.025f));
            Color crimson = new(0.9f, 0.08f, 0.2f);
            BossGlow(new Color(0.7f, 0.1f, 0.9f));
            BossMaterial(crimson);
            riftOpening = BossPart(riftRoot, "Opening in the sky",
                PrimitiveType.Sphere, Vector3.zero, Vector3.one, graveVoid).transform;
            for (int i = 0; i < 6; i++)
            {
                riftHazards[i] = DetailedCrystal(riftRoot, "Falling or weaving fragment").transform;
                riftWarnings[i] = BossWarning(riftRoot, "Landing mark",
                    true).transform;
            }
        }

        // Shown only for attacks 6 and 7 while the rules report their effects visible. Otherwise
        // the whole root is hidden at once.
        bool visible = bossAttack >= 6 && bossAttack <= 7
            && FinalBossRules.EffectsVisible(bossAttack, bossPhase, retreating);
        riftRoot.SetActive(visible);
        if (!visible)
        {
            return;
        }

        float open = FinalBossRules.Smooth(bossPhase / 0.8f);

        // For attack 6 the opening sits 21 above the ground and is hidden, leaving a flat 8×12
        // footprint scale. For attack 7 it sits 3 up and 10 behind the walk direction, with an
        // upright 5×6 shape. Both scales grow with open.
        riftOpening.position = ground + Vector3.up * (bossAttack == 6 ? 21 : 3)
            - finalWalk.forward * (bossAttack == 7 ? 10 : 0);
        riftOpening.gameObject.SetActive(bossAttack != 6);
        riftOpening.rotation = finalWalk.rotation;
        riftOpening.localScale = bossAttack == 6
            ? new Vector3(8f * open, 0.3f, 12f * open)
            : new Vector3(5f * open, 6f * open, 0.3f);

        // The positions of all six hazards come from the rules for the current phase. Each warning
        // mark sits 0.12 above the surface point directly under its hazard, so a mark shows where
        // its fragment will land.
        for (int i = 0; i < 6; i++)
        {
            bool present = FinalBossRules.HazardPresent(bossAttack, i, bossPhase);
            riftHazards[i].gameObject.SetActive(present);
            riftWarnings[i].gameObject.SetActive(present);
            float x = FinalBossRules.HazardX(bossAttack, i, bossPhase);
            float height = FinalBossRules.HazardY(bossAttack, i, bossPhase);
            float depth = FinalBossRules.HazardZ(bossAttack, i, bossPhase);
            Vector3 target = BossSurface(ground + finalWalk.right * x
                + finalWalk.forward * depth);
            riftHazards[i].position = target + Vector3.up * height;
            riftHazards[i].rotation = Quaternion.Euler(bossPhase * 100f + i * 30,
                bossPhase * 80f, 45f);
            riftHazards[i].localScale = Vector3.one;
            riftWarnings[i].position = target + Vector3.up * 0.12f;
        }
    }

    private void LoadChaseMusic()
    {
        // Any failure here, including a missing file, bad chunks or an overflowing length, is
        // caught below and only logged. In that case chaseAudio stays null and later music calls
        // do nothing.
        try
        {
            var file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
                "BlackOneChase.wav");
            using var input = new BinaryReader(new MemoryStream(File.ReadAllBytes(file)));
            if (new string(input.ReadChars(4)) != "RIFF")
            {
                throw new InvalidDataException("Expected RIFF WAV");
            }
            input.ReadUInt32();
            if (new string(input.ReadChars(4)) != "WAVE")
            {
                throw new InvalidDataException("Expected WAVE");
            }

            int channels = 0, rate = 0, bits = 0, format = 0;
            byte[]? data = null;
            // Chunks are walked by their headers, so unknown chunks are skipped. The loop needs at
            // least 8 bytes for an id and length. A chunk claiming more bytes than remain stops
            // the load.
            while (input.BaseStream.Position + 8 <= input.BaseStream.Length)
            {
                string id = new(input.ReadChars(4));
                int length = checked((int)input.ReadUInt32());
                long next = input.BaseStream.Position + length;
                if (next > input.BaseStream.Length)
                {
                    throw new InvalidDataException("Truncated WAV chunk");
                }

                if (id == "fmt ")
                {
                    if (length < 16)
                    {
                        throw new InvalidDataException("Invalid format chunk");
                    }
                    // In the fmt chunk, byte rate and block align are read and discarded, leaving
                    // format, channels, rate and bits. Any extra bytes in a longer fmt chunk are
                    // skipped by the seek below.
                    format = input.ReadUInt16();
                    channels = input.ReadUInt16();
                    rate = input.ReadInt32();
                    input.ReadUInt32();
                    input.ReadUInt16();
                    bits = input.ReadUInt16();
                }
                else if (id == "data")
                {
                    data = input.ReadBytes(length);
                }

                // RIFF pads odd-length chunks with one byte, so the next chunk starts at next + 1
                // when length is odd.
                input.BaseStream.Position = next + (length & 1);
            }

            // Only uncompressed 16-bit PCM with one or two channels at 8 kHz or more is accepted.
            // The data length must also be a whole number of frames; for stereo that is a multiple
            // of 4 bytes.
            if (format != 1 || bits != 16 || channels < 1 || channels > 2
                || rate < 8000 || data is null || data.Length % (channels * 2) != 0)
            {
                throw new InvalidDataException("Expected 16-bit PCM mono/stereo WAV");
            }

            var samples = new Il2CppStructArray<float>(data.Length / 2);
            for (int i = 0; i < samples.Length; i++)
            {
                // Each little-endian pair becomes a signed short scaled into [−1, 1). Bytes 00 80
                // give −32768, which maps to −1.0. Bytes FF 7F give 32767, which maps to about
                // 0.99997.
                samples[i] = (short)(data[i * 2] | (data[i * 2 + 1] << 8)) / 32768f;
            }

            // Samples are interleaved, so the clip length in frames is the sample count divided by
            // channels.
            chaseClip = AudioClip.Create("Black One - Run!", samples.Length / channels,
                channels, rate, false);
            if (!chaseClip.SetData(samples, 0))
            {
                throw new InvalidDataException("Audio sample upload failed");
            }
            chaseAudio = gameObject.AddComponent<AudioSource>();
            chaseAudio.playOnAwake = false;
            chaseAudio.clip = chaseClip;
            chaseAudio.loop = true;
            chaseAudio.spatialBlend = 0f;
            chaseAudio.volume = 0.65f;
            Plugin.LogSource.LogInfo("Black One chase music loaded: "
                + chaseClip.length.ToString("F1") + " seconds.");
        }
        catch (Exception e)
        {
            Plugin.LogSource.LogWarning("Chase music unavailable; encounters remain active: "
                + e.Message);
        }
    }

    private void SetChaseMusic(bool playing)
    {
        // Music is forced off during boss state 1, and for 12 unscaled seconds after a boss win in
        // state 2, whatever the caller asked for.
        if (bossState == 1 || (bossState == 2
            && Time.unscaledTime - bossWonAt < 12f))
        {
            playing = false;
        }
        if (chaseAudio == null)
        {
            return;
        }
        if (!playing)
        {
            if (chaseStarted)
            {
                chaseAudio.Pause();
            }
            return;
        }
        // The first request starts from the beginning. Later requests only resume a paused source,
        // so the track continues where it stopped.
        if (!chaseStarted)
        {
            chaseAudio.Play();
            chaseStarted = true;
        }
        else if (!chaseAudio.isPlaying)
        {
            chaseAudio.UnPause();
        }
    }

    private void StopChaseMusic()
    {
        if (chaseAudio != null)
        {
            chaseAudio.Stop();
        }
        // Clearing chaseStarted makes the next play request call Play, so the track restarts from
        // the start instead of resuming.
        chaseStarted = false;
    }

    private void DisposeChaseMusic()
    {
        // The source is stopped before the component and clip are destroyed. Nulling the fields
        // afterwards turns later music calls into no-ops.
        StopChaseMusic();
        if (chaseAudio != null)
        {
            Destroy(chaseAudio);
        }
        if (chaseClip != null)
        {
            Destroy(chaseClip);
        }
        chaseAudio = null;
        chaseClip = null;
    }

    public void OnDisable()
    {
        // Disabling stops the music but keeps the clip and source, so they can be used again after
        // re-enabling. Closing the menu here also restores the cursor.
        ResetFinalBoss();
        SetDebugMenu(false);
        StopChaseMusic();
    }

    public void OnDestroy()
    {
        ReleaseCapture(true);
        ClearActiveFigure();
        ClearLateEntities();
        DisposeChaseMusic();
        DisposeDebugMenu();
    }

    private void SetDebugMenu(bool open)
    {
        // The cursor state is captured only on the first open. Repeated opens therefore cannot
        // overwrite the saved state with the menu's own unlocked cursor.
        debugMenuOpen = open;
        if (open && !debugCursorOwned)
        {
            debugPreviousCursorLock = Cursor.lockState;
            debugPreviousCursorVisible = Cursor.visible;
            debugCursorOwned = true;
        }
        if (!open && debugCursorOwned)
        {
            Cursor.lockState = debugPreviousCursorLock;
            Cursor.visible = debugPreviousCursorVisible;
            debugCursorOwned = false;
        }
    }

    public void LateUpdate()
    {
        BossLateUpdate();
        // While the menu is open and the window is focused, the cursor is forced free every frame.
        // This overrides anything that relocks it during the frame.
        if (debugMenuOpen && Application.isFocused)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    private void DisposeDebugMenu()
    {
        SetDebugMenu(false);
        if (debugRounded != null)
        {
            Destroy(debugRounded);
        }
        if (debugEye != null)
        {
            Destroy(debugEye);
        }
    }

    private void DeleteDebugEntities()
    {
        // Only the leader may delete. It clears current entities, hides late ones and schedules
        // the next event with 75 and 210 as bounds.
        if (SharedFollower)
        {
            return;
        }
        ClearActiveFigure();
        ClearLateEntities();
        debugLateHidden = true;
        ScheduleNextEvent(75f, 210f);
        sharedSnapshotAt = 0f;
    }

    private void ToggleDebugSpawning()
    {
        if (SharedFollower)
        {
            return;
        }
        // Pausing clears the current entities. Resuming clears the hide and failure flags, zeroes
        // the probe and snapshot timers, and schedules an event with 45 and 100 as bounds.
        debugSpawningPaused = !debugSpawningPaused;
        if (debugSpawningPaused)
        {
            ClearActiveFigure();
            ClearLateEntities();
        }
        else
        {
            debugLateHidden = false;
            lateFailed = false;
            nextGameplayProbeAt = 0f;
            ScheduleNextEvent(45f, 100f);
        }
        sharedSnapshotAt = 0f;
    }

    /// <summary>
    /// Runs on leaders and followers alike and resets the sync timers and figure instance. Only the
    /// leader reschedules an event, and saved progress is never touched here.
    /// </summary>
    private void RefreshDebugEntities()
    {
        ClearActiveFigure();
        ClearLateEntities();
        lateFailed = false;
        debugLateHidden = false;
        sharedFigureInstance = 0;
        sharedHelloAt = 0f;
        sharedSnapshotAt = 0f;
        nextGameplayProbeAt = 0f;
        nextLateAttempt = 0f;
        if (SharedDriver)
        {
            ScheduleNextEvent(45f, 100f);
        }
        Plugin.LogSource.LogInfo(
            "Debug reset: rebuilt encounter presentation and refreshed sync; saved progress preserved.");
    }

    private Texture2D MakeMenuTexture(int width, int height, bool eye)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // u and v sample pixel centres, so both stay strictly inside (0, 1).
                float u = (x + 0.5f) / width;
                float v = (y + 0.5f) / height;
                Color color = Color.clear;
                if (eye)
                {
                    // For the eye, each later test overwrites the earlier ones: dark red above a
                    // bell-shaped lid, then a white ellipse, a cream ellipse and a near-black
                    // centre. The lid peaks at 0.57 at u = 0.52 and falls to about 0.10 at u = 0.
                    float lid = 0.1f + 0.47f * (float)Math.Exp(-Math.Pow((u - 0.52f) / 0.235f, 2));
                    if (v > lid)
                    {
                        color = new Color(0.39f, 0f, 0.09f, 1f);
                    }
                    float pupilX = (u - 0.52f) / 0.27f;
                    float pupilY = (v - 0.56f) / 0.095f;
                    if (pupilX * pupilX + pupilY * pupilY < 1f)
                    {
                        color = Color.white;
                    }
                    float irisX = (u - 0.53f) / 0.207f;
                    float irisY = (v - 0.48f) / 0.31f;
                    if (irisX * irisX + irisY * irisY < 1f)
                    {
                        color = new Color(1f, 0.945f, 0.8f, 1f);
                    }
                    float blackX = (u - 0.54f) / 0.087f;
                    float blackY = (v - 0.48f) / 0.185f;
                    if (blackX * blackX + blackY * blackY < 1f)
                    {
                        color = new Color(0.115f, 0f, 0f, 1f);
                    }
                }
                else
                {
                    // The rounded shape is a square inset 0.32 from the centre with a corner
                    // radius of 0.18. Alpha ramps from 1 to 0 across about one pixel at that edge,
                    // and the corners, at a distance of about 0.25, are fully transparent.
                    float dx = Math.Max(0f, Math.Abs(u - 0.5f) - 0.32f);
                    float dy = Math.Max(0f, Math.Abs(v - 0.5f) - 0.32f);
                    float distance = (float)Math.Sqrt(dx * dx + dy * dy);
                    float alpha = Math.Max(0f,
                        Math.Min(1f, (0.18f - distance) * width));
                    color = new Color(1f, 1f, 1f, alpha);
                }
                pixels[y * width + x] = color;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private void PrepareMenuStyles()
    {
        // The two textures are rebuilt independently if destroyed. The styles are built only once,
        // and GUI.skin means this must run during OnGUI.
        if (debugRounded == null)
        {
            debugRounded = MakeMenuTexture(128, 128, false);
        }
        if (debugEye == null)
        {
            debugEye = MakeMenuTexture(1024, 340, true);
        }
        if (debugButton != null)
        {
            return;
        }
        debugButton = new GUIStyle(GUI.skin.button);
        debugButton.fontSize = 31;
        debugButton.fontStyle = FontStyle.Bold;
        debugButton.alignment = TextAnchor.MiddleCenter;
        debugButton.wordWrap = true;
        debugButton.normal.background = debugRounded;
        debugButton.hover.background = debugRounded;
        debugButton.active.background = debugRounded;
        debugButton.focused.background = debugRounded;
        debugButton.normal.textColor = Color.white;
        debugButton.hover.textColor = new Color(1f, 0.945f, 0.8f);
        debugButton.active.textColor = Color.white;
        debugButton.focused.textColor = Color.white;
        // The 24-pixel border slices the rounded texture so its corners keep their shape when a
        // button is stretched.
        debugButton.border = new RectOffset(24, 24, 24, 24);
        debugButton.padding = new RectOffset(14, 14, 8, 8);
        debugLabel = new GUIStyle(GUI.skin.label);
        debugLabel.fontSize = 28;
        debugLabel.fontStyle = FontStyle.Bold;
        debugLabel.normal.textColor = new Color(1f, 0.945f, 0.8f);
        debugSmall = new GUIStyle(debugLabel);
        debugSmall.fontSize = 17;
        debugSmall.wordWrap = true;
    }

    private void MenuPanel(Rect rect, Color color)
    {
        // The rounded texture is white, so GUI.color alone sets the panel colour. The previous
        // colour is restored afterwards.
        var oldColor = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, debugRounded);
        GUI.color = oldColor;
    }

    private bool MenuButton(Rect rect, string text, Color color)
    {
        var oldBackground = GUI.backgroundColor;
        GUI.backgroundColor = color;
        bool activated = GUI.Button(rect, text, debugButton);
        GUI.backgroundColor = oldBackground;
        return activated;
    }

    private void DrawDebugMenu()
    {
        PrepareMenuStyles();
        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        var oldBackground = GUI.backgroundColor;
        bool oldEnabled = GUI.enabled;
        try
        {
            // The menu is laid out on a fixed 1100×820 canvas, scaled uniformly to 94% of the
            // tighter screen axis and centred. On a 1920×1080 screen, scale is about 1.238, left
            // is about 279 and top is about 32.
            float scale = Math.Min(Screen.width / 1100f, Screen.height / 820f) * 0.94f;
            float left = (Screen.width - 1100f * scale) * 0.5f;
            float top = (Screen.height - 820f * scale) * 0.5f;
            GUI.matrix = Matrix4x4.TRS(new Vector3(left, top, 0f), Quaternion.identity,
                new Vector3(scale, scale, 1f));
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0f, 0f, 1100f, 820f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(0f, 0f, 1100f, 340f), debugEye);
            if (MenuButton(new Rect(986f, 16f, 94f, 48f), "6 / X",
                new Color(0.24f, 0f, 0.055f)))
            {
                SetDebugMenu(false);
            }

            // Both spawn buttons are disabled while spawning is paused, on top of any outer
            // disabled state.
            GUI.enabled = oldEnabled && !SpawningPaused;
            if (MenuButton(new Rect(48f, 350f, 456f, 148f), "Spawn the\nblack one  [2]",
                new Color(0.115f, 0.115f, 0.115f)))
            {
                DebugSpawnBlackOne();
            }
            // The white button shares the style with the others, so its dark text colours are
            // swapped in just for it and restored right after.
            debugButton!.normal.textColor = new Color(0.39f, 0f, 0.09f);
            debugButton.hover.textColor = new Color(0.55f, 0f, 0.12f);
            if (MenuButton(new Rect(596f, 350f, 456f, 148f), "Spawn the\nwhite one  [1]",
                new Color(0.86f, 0.86f, 0.86f)))
            {
                DebugSpawnWhiteOne();
            }
            debugButton.normal.textColor = Color.white;
            debugButton.hover.textColor = new Color(1f, 0.945f, 0.8f);
            GUI.enabled = oldEnabled;

            MenuPanel(new Rect(32f, 530f, 646f, 256f), new Color(0.2f, 0.23f, 0.28f));
            string beyond = LateEntitiesHidden ? "paused"
                : progress.BeyondUnlocked ? "enabled" : "locked";
            string bell = LateEntitiesHidden ? "paused"
                : progress.BellUnlocked ? "enabled" : "locked";
            GUI.Label(new Rect(56f, 548f, 610f, 42f), "The one beyond: " + beyond, debugLabel);
            GUI.Label(new Rect(56f, 592f, 610f, 42f), "Third bell: " + bell, debugLabel);
            if (MenuButton(new Rect(52f, 645f, 605f, 78f), "Reset all",
                new Color(0.39f, 0f, 0.09f)))
            {
                RefreshDebugEntities();
            }
            GUI.Label(new Rect(57f, 732f, 600f, 46f),
                "Use if others can't see them. Refreshes entities; keeps progress.",
                debugSmall);

            // Delete and pause controls are enabled only for the leader.
            GUI.enabled = oldEnabled && SharedDriver;
            if (MenuButton(new Rect(726f, 520f, 326f, 118f),
                "Delete current\nentities", new Color(0.88f, 0.06f, 0.24f)))
            {
                DeleteDebugEntities();
            }
            if (MenuButton(new Rect(726f, 653f, 326f, 133f),
                SpawningPaused ? "Enable entity\nspawning" : "Disable entity\nspawning",
                new Color(0.39f, 0f, 0.09f)))
            {
                ToggleDebugSpawning();
            }
            GUI.enabled = oldEnabled;
            // The footer's text colour is changed on the shared small style only for this label
            // and set back afterwards.
            debugSmall.normal.textColor = new Color(0.39f, 0f, 0.09f);
            GUI.Label(new Rect(35f, 790f, 1040f, 28f),
                (SharedFollower ? "Following leader (delete / disable: leader only)" : "Encounter leader")
                    + "  |  Peers: " + sharedPeers.Count + "  |  6 to close",
                debugSmall);
            debugSmall.normal.textColor = new Color(1f, 0.945f, 0.8f);
        }
        finally
        {
            // The finally block restores the matrix, colours and enabled flag even when drawing
            // throws, so the game's own GUI is not left scaled or tinted.
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            GUI.backgroundColor = oldBackground;
            GUI.enabled = oldEnabled;
        }
    }

    private bool FinderActive()
    {
        var finder = PeckEffectPropXRay.activeEffect;
        // Passes the unlock state plus whether the finder effect exists and is active, and whether
        // it is in its dead zone. A missing finder counts as inactive and not in the dead zone.
        return PresentationRules.FinderReveal(progress.BeyondUnlocked,
            finder != null && finder.isActiveAndEnabled, finder != null && finder.isInDeadZone);
    }

    private void PositionHorizonBell()
    {
        if (thirdBell == null || cam == null)
        {
            return;
        }
        if (SharedFollower)
        {
            // Followers copy the leader's bell position and scale. If the replica has no bell, the
            // bell is left where it was.
            if (replica is not null && replica.BellPresent)
            {
                thirdBell.transform.position = new Vector3(replica.BellX, replica.BellY, replica.BellZ);
                thirdBell.transform.localScale = Vector3.one * replica.BellScale;
            }
            return;
        }
        // The leader places the bell along bellBearing at the horizon distance, lowered by 8% of
        // that distance. At a distance of 480 it sits 38.4 below eye line with scale 2.
        float distance = PresentationRules.HorizonDistance(cam.farClipPlane);
        thirdBell.transform.position = cam.transform.position + bellBearing * distance
            - Vector3.up * (distance * 0.08f);
        thirdBell.transform.localScale = Vector3.one * (distance / 240f);
    }

    private Light? FindSun()
    {
        // An enabled scene sun always wins. Otherwise the scene is scanned at most once every 15
        // seconds, and the cached result, which may be null, is returned between scans.
        var main = RenderSettings.sun;
        if (main != null && main.enabled)
        {
            return main;
        }
        if (Time.time >= nextSunSearch)
        {
            nextSunSearch = Time.time + 15f;
            fallbackSun = null;
            foreach (var obj in FindAllGameObjectsSafe())
            {
                if (obj == null || !obj.activeInHierarchy)
                {
                    continue;
                }
                var light = obj.GetComponent<Light>();
                // Keeps the brightest enabled directional light with positive intensity on an
                // active object.
                if (light != null && light.enabled && light.type == LightType.Directional
                    && light.intensity > 0f &&
                    (fallbackSun == null || light.intensity > fallbackSun.intensity))
                {
                    fallbackSun = light;
                }
            }
        }
        return fallbackSun;
    }

    private void SaveProgress()
    {
        try
        {
            // Progress is written to a temporary file first and then swapped in, so a failed write
            // leaves the previous save file in place. Errors are only logged.
            string temp = progressPath + ".tmp";
            File.WriteAllText(temp, progress.Save());
            if (File.Exists(progressPath))
            {
                File.Replace(temp, progressPath, null);
            }
            else
            {
                File.Move(temp, progressPath);
            }
        }
        catch (Exception e)
        {
            Plugin.LogSource.LogWarning("Progress save failed: " + e.Message);
        }
    }

    private bool VisiblePoint(Vector3 point)
    {
        if (cam == null)
        {
            return false;
        }
        var viewport = cam.WorldToViewportPoint(point);
        // The point must be in front of the camera and inside the central 76% of the viewport. For
        // example, viewport x = 0.9 counts as not visible.
        if (viewport.z <= 0f || viewport.x < 0.12f
            || viewport.x > 0.88f
            || viewport.y < 0.12f
            || viewport.y > 0.88f)
        {
            return false;
        }
        var direction = point - cam.transform.position;
        float distance = (float)Math.Sqrt(direction.sqrMagnitude);
        if (distance < 0.1f)
        {
            return false;
        }
        direction.Normalize();
        // The ray stops 0.4 short of the point, so a collider right at the target does not block
        // it. The ~4 mask skips layer 2, and triggers are ignored.
        return !Physics.Raycast(cam.transform.position, direction, out _,
            Math.Max(0.1f, distance - 0.4f), ~4,
            QueryTriggerInteraction.Ignore);
    }

    private void ObserveEncounter(float delta)
    {
        // Only natural white or black figures count, and only during their event. Debug spawns
        // never add sightings.
        bool eligible = activeFigure != null && Time.time < eventEndAt && !activeFigureIsDebug
            && (activeFigureIsNaturalWhite || activeFigureIsNaturalBlack);
        if (!eligible)
        {
            noticedFigure = null;
            noticedTime = 0f;
            sightingCounted = false;
            return;
        }
        if (noticedFigure != activeFigure)
        {
            noticedFigure = activeFigure;
            noticedTime = 0f;
            sightingCounted = false;
        }
        if (sightingCounted)
        {
            return;
        }

        // Any frame without a clear view resets the timer, so a sighting needs 0.75 s of
        // continuous visibility. Each figure is counted at most once, then saved and logged.
        if (VisiblePoint(activeFigure.transform.position + Vector3.up * 2.5f))
        {
            noticedTime += delta;
        }
        else
        {
            noticedTime = 0f;
        }
        if (noticedTime < 0.75f)
        {
            return;
        }
        sightingCounted = true;
        progress.Notice(activeFigureIsNaturalWhite);
        SaveProgress();
        Plugin.LogSource.LogInfo("Noticed encounter: white=" + progress.White
            + ", black=" + progress.Black);
    }
}
