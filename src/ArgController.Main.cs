/*
 * Runs a per-frame encounter loop as a Unity component: each Update first gives the shared
 * session, the final boss and the capture sequence a chance to take the frame, then pauses while
 * the local player is dreaming or spawning is paused. It also disarms on any main-camera change
 * and periodically probes whether the scene looks like gameplay before arming timed events. Once
 * armed, a non-follower instance runs island scans, a deferred Black One spawn and the White One
 * event, while the shared driver observes sightings and late entities advance with a clamped frame
 * delta. The current figure lives in activeFigure plus three flags recording how it was spawned,
 * and the clear helpers reset them together. Debug keys 6, 1 and 2 are read from physical key
 * state to toggle a menu and spawn figures a few metres from the camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Mirror;
using UnityEngine;

namespace BeyondTheWall
{
    public partial class ArgController : MonoBehaviour
    {
        /// <summary>
        /// Forwards the native object pointer to the base class, as components wrapped by the
        /// Il2Cpp interop layer require; it holds no logic of its own.
        /// </summary>
        public ArgController(IntPtr ptr) : base(ptr) { }

        private readonly EncounterProgress progress = new EncounterProgress();
        private GameObject noticedFigure;
        private GameObject thirdBell;
        private GameObject beyond;
        private float noticedTime;
        private float bellLookTime;
        private float nextLateAttempt;
        private float nextEventAt;
        private float nextScanAt;
        private float eventEndAt;
        private float lastNoticeTick;
        /// <summary>
        /// Pending Black One spawn time; any value at or below zero means nothing is queued, and
        /// Update only acts when it is positive and reached.
        /// </summary>
        private float blackSpawnAt = -1f;
        private int blackConstructionRetries;
        private const int MaxBlackConstructionRetries = 3;
        private bool sightingCounted;
        /// <summary>
        /// Once set by a throw from UpdateLateEntities, Update stops calling it for the rest of the
        /// component's life.
        /// </summary>
        private bool lateFailed;
        /// <summary>
        /// Built in Start from the plugin assembly's folder, so the progress file sits beside the
        /// plugin.
        /// </summary>
        private string progressPath;
        private uint sharedEvent;
        private uint sharedLastSequence;
        private uint sharedCapturedEvent;
        private int sharedFigureInstance;
        private float sharedHelloAt;
        private float sharedSnapshotAt;
        private float sharedRosterAt;
        private float sharedReplicaExpires;
        private float sharedErrorAt;
        private uint sharedActor;
        private uint sharedSequence;
        private ulong sharedTarget;
        private readonly Dictionary<ulong, Peer> sharedPeers = new Dictionary<ulong, Peer>();
        private readonly Dictionary<ulong, PlayerCharacter> sharedRoster = new Dictionary<ulong, PlayerCharacter>();
        private SharedFrame replica;
        private GameObject activeFigure;
        private Camera cam;
        private bool debugMenuOpen;
        private Material whiteMaterial;
        private Material blackMaterial;
        private System.Random rng = new System.Random();
        /// <summary>
        /// True only after LooksLikeGameplayScene succeeds; while false, event and scan timers are
        /// held at infinity.
        /// </summary>
        private bool gameplayArmed;
        private float nextGameplayProbeAt;
        /// <summary>
        /// Instance id of Camera.main seen last frame, with 0 meaning no main camera; a change
        /// disarms everything.
        /// </summary>
        private int lastMainCameraId;
        /// <summary>
        /// Exactly one of these three flags is meant to describe activeFigure; they outlive the
        /// object so a destroyed figure can be noticed and recovered.
        /// </summary>
        private bool activeFigureIsDebug;
        private bool activeFigureIsNaturalWhite;
        private bool activeFigureIsNaturalBlack;
        /// <summary>
        /// Previous physical key states, kept so each press triggers once rather than every frame
        /// it is held.
        /// </summary>
        private bool key6WasDown;
        private bool key1WasDown;
        private bool key2WasDown;
        /// <summary>
        /// Set while the local player dreams so the figure and late entities are cleared once on
        /// entry, not every frame.
        /// </summary>
        private bool dreamSuspended;

        private Vector3 bossClearing;
        private Vector3 bossBodyRest;
        private float bossFacingRadians;
        private bool bossClearingReady;
        private bool bossGroundReady;
        private float clearingRetry;
        private float floorRecoveryLogAt;
        private float arenaLayerRetry;
        private int addedArenaGroundBit;
        private PlayerCharacter arenaGroundPlayer;
        private GameObject waveRoot;
        private Material crystalDark;
        private Material crystalLight;
        private Material crystalCore;
        private Material warningFill;
        private Material warningEdge;
        private Mesh crystalMesh;
        private Mesh warningDisc;
        private Mesh warningRing;
        private Mesh warningSquare;
        private const float ArenaDepth = 300f;
        private GameObject customArenaRoot;
        private int arenaCollisionLayer;
        private HostPhysicsSnapshot arenaReturnSnapshot;
        private Vector3 arenaArrivalPoint;
        private bool arenaReturned;
        private float returnRetry;
        private AudioClip bossBellClip;
        private GameObject extraRoot;
        private GameObject laserRoot;
        private GameObject skyRipRoot;
        private Transform laserBeam;
        private Transform laserEye;
        private AudioClip finaleRoar;
        private bool arenaArrived;
        private bool laserRoared;
        private float arrivalRetry;
        private Transform laserSheath;
        private Transform laserHalo;
        private Transform laserImpact;
        private Transform laserGuide;
        private Light laserSourceLight;
        private Light laserImpactLight;
        private GameObject exitRift;
        private AudioSource bossAudio;
        private AudioClip bossClip;
        private bool bossMusicAttempted;
        private GameObject detailRoot;
        private Vector3 bossExitDirection;
        private GameObject riftRoot;
        private Transform riftOpening;
        private AudioSource chaseAudio;
        private AudioClip chaseClip;
        private bool chaseStarted;
        private bool debugSpawningPaused;
        private bool debugLateHidden;
        private bool debugCursorOwned;
        private bool debugPreviousCursorVisible;
        private CursorLockMode debugPreviousCursorLock;
        private Texture2D debugRounded;
        private Texture2D debugEye;
        private GUIStyle debugButton;
        private GUIStyle debugLabel;
        private GUIStyle debugSmall;
        private Light fallbackSun;
        private Vector3 bellBearing;
        private Material finderMaterial;
        private bool lastFinderReveal;
        private float nextSunSearch;
        private float bossBellRetryAt;
        private ulong bossAimPlayer;
        private float bossAimRetryAt;
        private Transform finalWalk;
        private GameObject bossRoot;
        private GameObject bossBody;
        private GameObject bossBarrier;
        private GameObject bossMark;
        private GameObject bossSweepMark;
        private int bossState;
        private int bossMask;
        private int bossAttack;
        private float bossEpoch;
        private float bossPhase;
        private float bossSearchAt;
        private float bossSendAt;
        private float bossReplicaAt;
        private float bossWonAt;
        private float bossRingAt;
        private Vector3 bossTarget;
        private uint bossDeathSerial;
        private bool bossEWasDown;
        private bool bossFailed;
        private bool bossEntryObserved;
        private PlayerCharacter capturedPlayer;
        private Corpse capturedCorpse;
        private HostPhysicsSnapshot capturedPhysics;
        private bool savedUpdate;
        private bool savedLate;
        private bool savedFixed;
        private bool savedKinematic;
        private bool savedGhost;
        private bool savedAudioGhost;
        private bool savedCursorVisible;
        private CursorLockMode savedCursorLock;
        private float capturedAt;
        private bool captureActive;
        private bool captureWasHost;
        private float nextReturnAttempt;
        private GameObject huntedFigure;
        private HuntState hunt;
        private bool wallReady;
        private float nextWallSearch;
        private Vector3 wallOrigin;
        private Vector3 wallOutward;
        private int renderAuditId;
        private float renderAuditAt;
        private bool renderAudited;
        private const int SharedChannel = 14731;
        private ulong sharedLocal;
        private ulong sharedHost;
        private ulong sharedAuthority;
        private ulong sharedNonce;
        private ulong sharedAuthorityNonce;
        private readonly List<Renderer> beyondRenderers = new List<Renderer>();
        private HashSet<string> alreadyLoggedObjectNames = new HashSet<string>();
        private Quaternion bossFacing = Quaternion.identity;
        private readonly Dictionary<Vector2, float> bossSurfaceCache = new Dictionary<Vector2, float>();
        private readonly Transform[] attackUpper = new Transform[2];
        private readonly Transform[] attackFore = new Transform[2];
        private readonly Transform[] attackHands = new Transform[2];
        private readonly Transform[] waveSegments = new Transform[64];
        private readonly GameObject[] bellHighlights = new GameObject[3];
        private readonly Dictionary<ulong, BossDissolve> bossDissolves = new Dictionary<ulong, BossDissolve>();
        private readonly Transform[] extraMarks = new Transform[3];
        private readonly Transform[] extraEffects = new Transform[18];
        private readonly HashSet<ulong> arenaProtected = new HashSet<ulong>();
        private readonly Queue<KeyValuePair<float, Vector3>> laserHistory = new Queue<KeyValuePair<float, Vector3>>();
        private readonly Transform[] laserCoils = new Transform[48];
        private readonly Transform[] laserCharge = new Transform[32];
        private readonly Transform[] laserSparks = new Transform[24];
        private readonly Transform[] bossFingers = new Transform[20];
        private readonly Transform[] impactDebris = new Transform[24];
        private readonly Transform[] riftRim = new Transform[48];
        private readonly Transform[] riftHazards = new Transform[6];
        private readonly Transform[] riftWarnings = new Transform[6];
        private readonly bool[] bossBellReady = new bool[3];
        private readonly Vector3[] bossBellPositions = new Vector3[3];
        private readonly List<Mesh> bossMeshes = new List<Mesh>();
        private readonly GameObject[] bossBells = new GameObject[3];
        private readonly List<Material> bossMaterials = new List<Material>();
        private readonly List<Transform> bossGlitchParts = new List<Transform>();
        private readonly List<Quaternion> bossRestRotations = new List<Quaternion>();
        private readonly List<Vector3> bossRestParts = new List<Vector3>();
        private readonly Dictionary<ulong, float> bossDead = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, float> bossGrace = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, uint> bossDeathEvents = new Dictionary<ulong, uint>();
        /// <summary>
        /// Starts at -1 so the first real cycle number, if zero or more, differs from both values.
        /// </summary>
        private int bossCycle = -1;
        private int bossLastBellCycle = -1;
        private string bossNotice = "";
        private string returnNotice = "";
        private readonly List<Material> landmarkMaterials = new List<Material>();
        private readonly List<Mesh> landmarkMeshes = new List<Mesh>();
        private readonly List<Mesh> figureMeshes = new List<Mesh>();
        private readonly List<Material> figureMaterials = new List<Material>();

        /// <summary>
        /// Windows user32 call; the high bit (0x8000) of its result is set while the key is
        /// physically down, regardless of which window has focus.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Standard Windows virtual-key codes: top-row digits share the ASCII codes of '1', '2' and
        /// '6', and the numpad digits have their own codes.
        /// </summary>
        private const int VK_1=49, VK_2=50, VK_6=54, VK_NUMPAD1=97, VK_NUMPAD2=98, VK_NUMPAD6=102;
        /// <summary>
        /// Reports true if either the top-row or numpad variant is down; any exception from the
        /// native call, such as the library being unavailable, reads as not pressed.
        /// </summary>
        private bool PhysicalKeyDown(int mainKey, int numpadKey)
        {
            try { return (GetAsyncKeyState(mainKey) & 0x8000) != 0 || (GetAsyncKeyState(numpadKey) & 0x8000) != 0; }
            catch { return false; }
        }

        private void PollDebugKeysFallback()
        {
            // Because GetAsyncKeyState sees keys pressed in any window, polling is skipped unless
            // the game window has focus.
            if (!Application.isFocused) return;
            // Update can call this twice in one frame; since the previous states are stored at the
            // end of each call, the second call sees no new edge and cannot fire again.
            bool k6=PhysicalKeyDown(VK_6,VK_NUMPAD6), k1=PhysicalKeyDown(VK_1,VK_NUMPAD1), k2=PhysicalKeyDown(VK_2,VK_NUMPAD2);
            if (k6 && !key6WasDown) { SetDebugMenu(!debugMenuOpen); if(Plugin.LogSource!=null) Plugin.LogSource.LogInfo(debugMenuOpen?"DEBUG MENU OPEN":"DEBUG MENU CLOSED"); }
            if (debugMenuOpen)
            {
                // Spawn keys only act while the menu is open, and only on the frame the key goes
                // from up to down.
                if (k1 && !key1WasDown) DebugSpawnWhiteOne();
                if (k2 && !key2WasDown) DebugSpawnBlackOne();
            }
            key6WasDown=k6; key1WasDown=k1; key2WasDown=k2;
        }

        /// <summary>
        /// Order matters: the progress path must exist before LoadOwnProgress reads it, and both
        /// timers start at infinity so nothing fires before the first gameplay probe two seconds
        /// later.
        /// </summary>
        public void Start()
        {
            LoadChaseMusic();
            progressPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
                "BeyondTheWall.progress.txt");
            LoadOwnProgress();
            lastNoticeTick = Time.time;
            nextEventAt = Mathf.Infinity;
            nextScanAt = Mathf.Infinity;
            nextGameplayProbeAt = Time.time + 2f;
            try
            {
                Camera mainNow = Camera.main;
                // Recording the current camera here keeps the first Update from mistaking the
                // startup camera for a scene transition.
                lastMainCameraId = mainNow != null ? mainNow.GetInstanceID() : 0;
            }
            catch { lastMainCameraId = 0; }
        }

        public void Update()
        {
            TickShared();

            // During the boss fight the debug keys are still polled even though TickFinalBoss may
            // end the frame right after.
            if (bossState==1 && !BossLocalDead) PollDebugKeysFallback();
            // A true result from either call means that sequence owns this frame; capture also
            // forces the debug menu shut.
            if (TickFinalBoss()) return;
            if (UpdateCapture()) { SetDebugMenu(false); return; }

            bool dreaming = false;
            {
                // Scans for the first local player and takes its dreaming state; with no list or
                // no local player, dreaming stays false.
                Il2CppSystem.Collections.Generic.List<PlayerCharacter> lp = PlayerCharacter.allPlayerCharacters;
                if (lp != null) for (int i = 0; i < lp.Count; i++)
                    if (lp[i] != null && lp[i].isLocalPlayer) { dreaming = lp[i].dreamer != null && lp[i].dreamer.isDreaming; break; }
            }

            if (dreaming)
            {
                if (!dreamSuspended)
                {
                    ClearActiveFigure();
                    ClearLateEntities();
                    dreamSuspended = true;
                }
                // Keeping the tick current means the first frame after the dream yields a dt near
                // zero rather than the clamped maximum.
                lastNoticeTick = Time.time;
                return;
            }
            if (dreamSuspended)
            {
                dreamSuspended = false;
                // Leaving the dream reschedules the White One event with the 75 and 210 bounds
                // instead of reusing the old time.
                ScheduleNextEvent(75f, 210f);
            }

            PollDebugKeysFallback();

            if (SpawningPaused)
            {
                lastNoticeTick = Time.time;
                return;
            }

            // A new main camera usually means a scene load, so everything is disarmed and the
            // probe is retried in one second; exceptions from the camera query are ignored for
            // this frame.
            try
            {
                Camera mainNow = Camera.main;
                int nowId = mainNow != null ? mainNow.GetInstanceID() : 0;
                if (nowId != lastMainCameraId)
                {
                    lastMainCameraId = nowId;
                    gameplayArmed = false;
                    ClearActiveFigure();
                    ClearLateEntities();
                    nextEventAt = Mathf.Infinity;
                    nextScanAt = Mathf.Infinity;
                    nextGameplayProbeAt = Time.time + 1f;
                    alreadyLoggedObjectNames.Clear();
                    cam = mainNow;
                    if (Plugin.LogSource != null) Plugin.LogSource.LogInfo("ARG camera/scene transition detected; disarmed until gameplay is verified.");
                }
            }
            catch { }

            if (cam == null) cam = Camera.main;

            if (Time.time >= nextGameplayProbeAt)
            {
                // Probes run at most every 15 seconds, and a probe only changes anything when its
                // result disagrees with the armed state.
                nextGameplayProbeAt = Time.time + 15f;
                bool gameplay = LooksLikeGameplayScene();
                if (!gameplayArmed && gameplay)
                {
                    gameplayArmed = true;
                    // Arming schedules the first White One event with the 45 and 100 bounds and
                    // the first island scan ten seconds later.
                    ScheduleNextEvent(45f, 100f);
                    nextScanAt = Time.time + 10f;
                    if (Plugin.LogSource != null) Plugin.LogSource.LogInfo("ARG gameplay scene armed.");
                }
                else if (gameplayArmed && !gameplay)
                {
                    gameplayArmed = false;
                    ClearActiveFigure();
                    ClearLateEntities();
                    nextEventAt = Mathf.Infinity;
                    nextScanAt = Mathf.Infinity;
                    if (Plugin.LogSource != null) Plugin.LogSource.LogInfo("ARG gameplay scene disarmed.");
                }
            }

            // Frame delta clamped to 0 to 0.1; for example a 0.25 second gap gives dt 0.1, and a
            // clock that went backwards gives 0.
            float dt = Mathf.Max(0f, Mathf.Min(0.1f, Time.time - lastNoticeTick));
            lastNoticeTick = Time.time;

            if (gameplayArmed)
            {
                try
                {
                    // Only the shared driver checks sightings; a failure forces the gameplay probe
                    // to run next frame, which may disarm the scene.
                    if (SharedDriver) ObserveEncounter(dt);
                }
                catch (Exception e)
                {
                    Plugin.LogSource.LogWarning("Sighting check skipped: " + e.Message);
                    nextGameplayProbeAt = Time.time;
                }
                if (!lateFailed)
                {
                    try { UpdateLateEntities(dt); }
                    catch (Exception e)
                    {
                        lateFailed = true;
                        ClearLateEntities();
                        Plugin.LogSource.LogError("Late entities disabled: " + e);
                    }
                }
            }

            // Unity reports a destroyed object as null, so a figure removed elsewhere while its
            // flags remain set is handed to RecoverMissingFigure.
            if (activeFigure == null && (activeFigureIsDebug || activeFigureIsNaturalWhite || activeFigureIsNaturalBlack))
                RecoverMissingFigure();

            if (activeFigure != null && Time.time >= eventEndAt) EndActiveFigure();

            AuditFigureRendering();
            // The driver advances the hunt locally; any other instance follows the replicated
            // state instead.
            if (SharedDriver) UpdateHunt();
            else UpdateSharedReplica();

            // Followers and unarmed scenes stop here, so scanning and spawning run only on the
            // instance that is not following.
            if (!gameplayArmed || SharedFollower) return;

            if (Time.time >= nextScanAt)
            {
                nextScanAt = Time.time + 120f;
                ScanIsland();
            }

            // A queued Black One waits in half-second steps while there is no camera or another
            // figure is still active.
            if (blackSpawnAt > 0f && Time.time >= blackSpawnAt)
            {
                if (cam == null) cam = Camera.main;
                if (cam == null || activeFigure != null)
                    blackSpawnAt = Time.time + 0.5f;
                else
                {
                    blackSpawnAt = -1f;
                    SpawnBlackOne();
                }
            }

            // The White One event only starts when no figure exists and no Black One spawn is
            // pending, so the two never overlap.
            if (activeFigure == null && blackSpawnAt <= 0f && Time.time >= nextEventAt)
                BeginWhiteOneEvent();
        }

        public void OnGUI()
        {
            // The boss overlay is drawn first; a locally dead boss player or an active capture
            // overlay hides the debug menu.
            DrawFinalBoss();
            if (BossLocalDead) return;
            if (DrawCapture()) return;

            if (!debugMenuOpen) return;
            DrawDebugMenu();
        }

        // ===================== DEBUG SPAWN CONTROLS =====================

        private void PrepareForDebugSpawn()
        {
            // Replacing a natural White One reschedules its next event so the natural cycle
            // continues, or parks it at infinity if the scene is not armed.
            if (activeFigure != null && activeFigureIsNaturalWhite)
            {
                if (gameplayArmed) ScheduleNextEvent(75f, 210f);
                else nextEventAt = Mathf.Infinity;
            }
            // A natural Black One being replaced is requeued half a second later with its retry
            // count reset, and only when armed.
            if (activeFigure != null && activeFigureIsNaturalBlack)
            {
                blackConstructionRetries = 0;
                blackSpawnAt = gameplayArmed ? Time.time + 0.5f : -1f;
            }
            // ClearFigureOnly is used rather than ClearActiveFigure so the blackSpawnAt value just
            // set above survives.
            ClearFigureOnly();
        }

        /// <summary>
        /// Makes up to 18 random tries: each picks a horizontal distance from 3 to 10 metres around
        /// the camera, for example a draw of 0.5 gives 6.5 metres, then finds ground by casting
        /// down from 6 metres above camera height for 12 metres. A candidate is rejected if no
        /// ground is hit, if white is requested and the point fails WhiteSideOfWall, or if anything
        /// blocks the line from the camera to a point 1.25 metres above it. Returns false with a
        /// zero position when every try fails.
        /// </summary>
        private bool TryFindNearbyDebugSpawn(float groundOffset, out Vector3 position, bool white = false)
        {
            position = Vector3.zero;
            if (cam == null) cam = Camera.main;
            if (cam == null) return false;
            Vector3 camPos = cam.transform.position;
            for (int attempt = 0; attempt < 18; attempt++)
            {
                float ang = (float)(rng.NextDouble() * Math.PI * 2.0);
                float dist = 3f + (float)rng.NextDouble() * 7f;
                Vector3 candidate = new Vector3(
                    camPos.x + (float)Math.Cos(ang) * dist,
                    camPos.y + 2f,
                    camPos.z + (float)Math.Sin(ang) * dist);
                RaycastHit rh;
                if (!Physics.Raycast(candidate + Vector3.up * 4f, Vector3.down, out rh, 12f, -1, QueryTriggerInteraction.Ignore))
                    continue;
                candidate = rh.point + Vector3.up * groundOffset;
                if (white && !WhiteSideOfWall(candidate)) continue;
                Vector3 toFace = (candidate + Vector3.up * 1.25f) - camPos;
                float faceDist = toFace.magnitude;
                if (faceDist < 0.01f) continue;
                Vector3 faceDir = toFace / faceDist;
                // The sight ray stops 0.35 metres short of the face point, but never below 0.1
                // metres, so geometry right at the target does not count as a blocker.
                if (Physics.Raycast(camPos, faceDir, out rh, Mathf.Max(0.1f, faceDist - 0.35f), -1, QueryTriggerInteraction.Ignore))
                    continue;
                position = candidate;
                return true;
            }
            return false;
        }

        private void DebugSpawnWhiteOne()
        {
            if (SpawningPaused || dreamSuspended) return;
            debugLateHidden = false;
            // A true result means the shared session takes the request, so no local figure is
            // built.
            if (RequestSharedSpawn(1)) return;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            PrepareForDebugSpawn();
            try
            {
                activeFigure = BuildPlayerFigure("The White One", true);
                activeFigureIsDebug = true;
                activeFigureIsNaturalWhite = false;
                activeFigureIsNaturalBlack = false;
            }
            catch (Exception e)
            {
                activeFigure = null;
                if (Plugin.LogSource != null)
                    Plugin.LogSource.LogWarning("White One debug spawn skipped: " + e.Message);
                return;
            }
            // BuildPlayerFigure may return null without throwing; the debug flag is then cleared
            // so Update does not try to recover a figure that never existed.
            if (activeFigure == null) { activeFigureIsDebug = false; return; }
            try
            {
                Vector3 spawnPos;
                if (!TryFindNearbyDebugSpawn(0.6f, out spawnPos, true))
                {
                    AbortSpawnedFigure();
                    if (Plugin.LogSource != null)
                        Plugin.LogSource.LogWarning("DEBUG: could not find a clear nearby spawn point for The White One.");
                    return;
                }
                activeFigure.transform.position = spawnPos;
                FaceCamera(activeFigure);
                // Debug White Ones last twelve seconds, after which Update calls EndActiveFigure.
                eventEndAt = Time.time + 12f;
                if (Plugin.LogSource != null)
                    Plugin.LogSource.LogInfo("DEBUG: spawned The White One within 10m.");
            }
            catch (Exception e)
            {
                AbortSpawnedFigure();
                // Clearing cam makes the next use fetch Camera.main again, in case the failure
                // came from a stale camera.
                cam = null;
                if (Plugin.LogSource != null)
                    Plugin.LogSource.LogWarning("White One debug placement aborted: " + e.Message);
            }
        }

        private void DebugSpawnBlackOne()
        {
            if (SpawningPaused || dreamSuspended) return;
            debugLateHidden = false;
            if (RequestSharedSpawn(2)) return;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            PrepareForDebugSpawn();
            try
            {
                activeFigure = BuildPlayerFigure("The Black One", false);
                activeFigureIsDebug = true;
                activeFigureIsNaturalWhite = false;
                activeFigureIsNaturalBlack = false;
            }
            catch (Exception e)
            {
                activeFigure = null;
                activeFigureIsDebug = false;
                if (Plugin.LogSource != null)
                    Plugin.LogSource.LogWarning("Black One spawn skipped: " + e.Message);
                return;
            }
            if (activeFigure == null) { activeFigureIsDebug = false; return; }
            try
            {
                Vector3 spawnPos;
                // The Black One is placed only 0.03 above ground and skips the wall-side test,
                // unlike the White One.
                if (!TryFindNearbyDebugSpawn(0.03f, out spawnPos))
                {
                    AbortSpawnedFigure();
                    if (Plugin.LogSource != null)
                        Plugin.LogSource.LogWarning("DEBUG: could not find a clear nearby spawn point for The Black One.");
                    return;
                }
                activeFigure.transform.position = spawnPos;
                // A fixed stretched scale is applied after placement; the figure then starts
                // hunting instead of running on a timer.
                activeFigure.transform.localScale = new Vector3(0.68f, 1.85f, 0.68f);
                FaceCamera(activeFigure);
                BeginHunt();
                if (Plugin.LogSource != null)
                    Plugin.LogSource.LogInfo("DEBUG: spawned The Black One within 10m.");
            }
            catch (Exception e)
            {
                AbortSpawnedFigure();
                cam = null;
                if (Plugin.LogSource != null)
                    Plugin.LogSource.LogWarning("Black One debug placement aborted: " + e.Message);
            }
        }

        /// <summary>
        /// Stops chase music, clears sighting state, destroys the figure and clears all three
        /// origin flags; a pending blackSpawnAt is left untouched.
        /// </summary>
        private void AbortSpawnedFigure()
        {
            StopChaseMusic();
            noticedFigure = null;
            noticedTime = 0f;
            sightingCounted = false;
            eventEndAt = 0f;
            if (activeFigure != null) DestroyFigure(activeFigure);
            activeFigure = null;
            activeFigureIsDebug = false;
            activeFigureIsNaturalWhite = false;
            activeFigureIsNaturalBlack = false;
        }

        /// <summary>
        /// Resets only the current figure and its sighting state; pending spawn timers and retry
        /// counts are kept for the caller to decide.
        /// </summary>
        private void ClearFigureOnly()
        {
            StopChaseMusic();
            noticedFigure = null;
            noticedTime = 0f;
            sightingCounted = false;
            eventEndAt = 0f;
            if (activeFigure != null) DestroyFigure(activeFigure);
            activeFigure = null;
            activeFigureIsDebug = false;
            activeFigureIsNaturalWhite = false;
            activeFigureIsNaturalBlack = false;
        }

        private void ClearActiveFigure()
        {
            // Also reset the natural-spawn guards so normal play resumes
            // after a dream/scene change.
            blackSpawnAt = -1f;
            blackConstructionRetries = 0;
            ClearFigureOnly();
        }

        /// <summary>
        /// Uses reflection to find the public static, generic, parameterless FindObjectsOfTypeAll
        /// on Resources, instantiates it for GameObject and copies the results. The first overload
        /// that yields any objects is returned; every failure is swallowed, so the result may be
        /// empty. Unity's FindObjectsOfTypeAll also returns inactive objects and assets, which is
        /// why callers check activeInHierarchy.
        /// </summary>
        private List<GameObject> FindAllGameObjectsSafe()
        {
            List<GameObject> result = new List<GameObject>();
            try
            {
                MethodInfo[] methods = typeof(Resources).GetMethods(BindingFlags.Public | BindingFlags.Static);
                foreach (MethodInfo m in methods)
                {
                    if (m == null || m.Name != "FindObjectsOfTypeAll") continue;
                    if (!m.IsGenericMethodDefinition || m.GetGenericArguments().Length != 1) continue;
                    if (m.GetParameters().Length != 0) continue;
                    try
                    {
                        MethodInfo concrete = m.MakeGenericMethod(typeof(GameObject));
                        object raw = concrete.Invoke(null, null);
                        IEnumerable enumerable = raw as IEnumerable;
                        if (enumerable == null) continue;
                        foreach (object item in enumerable)
                        {
                            GameObject go = item as GameObject;
                            if (go != null) result.Add(go);
                        }
                        if (result.Count > 0) return result;
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Needs a main camera, then walks the objects in enumeration order: any active object
        /// whose name contains a gameplay keyword returns true at once. A menu, loading or boot
        /// name returns false only while fewer than 40 active objects have been counted; for
        /// example one met as the 12th active object means false, as the 50th it is ignored.
        /// </summary>
        private bool LooksLikeGameplayScene()
        {
            try
            {
                Camera main = Camera.main;
                if (main == null) return false;
                List<GameObject> live = FindAllGameObjectsSafe();
                int activeCount = 0;
                for (int i = 0; i < live.Count; i++)
                {
                    GameObject go = live[i];
                    if (go == null) continue;
                    bool active;
                    string name;
                    try
                    {
                        active = go.activeInHierarchy;
                        name = go.name;
                    }
                    catch { continue; }
                    if (!active) continue;
                    activeCount++;
                    if (string.IsNullOrEmpty(name)) continue;
                    string low = name.ToLowerInvariant();
                    if (low.Contains("gourd") || low.Contains("puzzle") || low.Contains("bell") ||
                        low.Contains("train") || low.Contains("tram") || low.Contains("bird") ||
                        low.Contains("player"))
                        return true;
                    if ((low.Contains("mainmenu") || low.Contains("titlemenu") ||
                        low.Contains("loading") || low.Contains("boot")) && activeCount < 40)
                        return false;
                }
                // With no objects enumerated, the camera's own name decides: menu-like names mean
                // false and anything else counts as gameplay.
                if (live.Count == 0)
                {
                    string mainName = "";
                    try { mainName = main.gameObject != null ? main.gameObject.name.ToLowerInvariant() : ""; }
                    catch { }
                    if (mainName.Contains("menu") || mainName.Contains("title") ||
                        mainName.Contains("loading") || mainName.Contains("boot"))
                        return false;
                    return true;
                }
                return activeCount >= 40;
            }
            catch (Exception e)
            {
                if (Plugin.LogSource != null) Plugin.LogSource.LogWarning("Gameplay probe skipped: " + e.Message);
                // A probe that throws keeps the current armed state, so an error alone never arms
                // or disarms the scene.
                return gameplayArmed;
            }
        }

        /// <summary>
        /// Casts down from 20 metres above the point for 80 metres, so it finds ground from 20
        /// above down to 60 below and sets the height to hit plus footClearance.
        /// </summary>
        private Vector3 PutOnGround(Vector3 position, float fallbackYOffset, float footClearance)
        {
            RaycastHit rh;
            Vector3 start = position + Vector3.up * 20f;
            try
            {
                // Mask ~4 skips layer 2, Unity's built-in Ignore Raycast layer.
                int mask = ~4;
                if (Physics.Raycast(start, Vector3.down, out rh, 80f, mask, QueryTriggerInteraction.Ignore))
                {
                    position.y = rh.point.y + footClearance;
                    return position;
                }
            }
            catch { }
            // Without a hit, the height falls back to camera height plus both offsets, or to the
            // original height plus clearance when there is no camera.
            position.y = cam != null ? cam.transform.position.y + fallbackYOffset + footClearance : position.y + footClearance;
            return position;
        }
    }
}
