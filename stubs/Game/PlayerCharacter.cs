// Stand-in for the game Big Walk's PlayerCharacter and what hangs off it (networking, dreamer, menu, registry,
// looks, voice playback): a plain replacement so the mod can run off the game; not the game's code.
using UnityEngine;

public class PlayerCharacter : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<PlayerCharacter> allPlayerCharacters = new();
    public static readonly Vector3 EyeHeight = new(0f, 1.6f, 0f);

    public uint netId;
    public bool isLocalPlayer;
    public Rigidbody rb;
    public PlayerNetworking playerNetworking;
    public PlayerDreamer dreamer;
    public PlayerMenu menu;
    public PlayerRegistry registry;
    public bool bypassUpdate, bypassLateUpdate, bypassFixedUpdate;

    // The game's camera rig: the local player's camera rides at eye height unless LateUpdate is bypassed.
    void LateUpdate()
    {
        if (bypassLateUpdate || !isLocalPlayer) return;
        var cam = Camera.main;
        if (cam != null && cam.transform.parent == transform) cam.transform.localPosition = EyeHeight;
    }
}

public class PlayerNetworking : MonoBehaviour
{
    public ulong userPlatformId;
    public bool isHost, isGhost, isAudioGhost;

    // Mirror's SyncVar setters: a ghost is not seen, an audio ghost is not heard.
    public bool NetworkisGhost
    {
        get => isGhost;
        set
        {
            isGhost = value;
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = !value;
        }
    }

    public bool NetworkisAudioGhost
    {
        get => isAudioGhost;
        set
        {
            isAudioGhost = value;
            var voice = GetComponent<PlayerVoicePlaybackControl>();
            if (voice != null) voice.SourceController.AudioSource.mute = value;
        }
    }
}

public class PlayerDreamer : MonoBehaviour
{
    public bool isDreaming;
}

public class PlayerMenu : MonoBehaviour
{
    public bool localHasMenuOpen, localHasSteamOverlay;
}

public class PlayerRegistry
{
    public GameObject corpsePrefab;
}

public static class PlayerLooks
{
    public static string lookColorPropertyName = "_Color0";
}

public class PlayerVoicePlaybackControl : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<PlayerVoicePlaybackControl> controls = new();
    public PlayerCharacter playerCharacter;
    public VoiceSourceController SourceController;
}

public class VoiceSourceController
{
    public AudioSource AudioSource;
}
