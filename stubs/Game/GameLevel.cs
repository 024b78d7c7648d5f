// Stand-in for the game Big Walk's world: one small level (island ground, the ending wall's anchor, the sun,
// the players with their bodies and the main camera) shared by the example and the tests; not the game's level.
using System.Collections.Generic;
using Mirror;
using Steamworks;
using UnityEngine;

public enum LobbyRole { Alone, Host, Guest }

public static class GameLevel
{
    public const ulong HostSteamId = 0x0110000100000000UL + 1001, GuestSteamId = 0x0110000100000000UL + 1002;
    public static PlayerCharacter LocalPlayer { get; private set; }
    public static PlayerCharacter OtherPlayer { get; private set; }

    // The player's body as the game models it: feet at y = 0, facing +z, about 1.8 m tall.
    static readonly (string name, Vector3 at, Vector3 size)[] Parts =
    {
        ("head_mesh", new(0f, 1.64f, 0f), new(.26f, .3f, .26f)),
        ("torso_mesh", new(0f, 1.27f, 0f), new(.4f, .44f, .24f)),
        ("bottom_mesh", new(0f, .95f, 0f), new(.36f, .2f, .22f)),
        ("left_leg_visualiser", new(-.1f, .47f, 0f), new(.14f, .78f, .14f)),
        ("right_leg_visualiser", new(.1f, .47f, 0f), new(.14f, .78f, .14f)),
        ("left_foot_mesh", new(-.1f, .04f, .05f), new(.12f, .08f, .26f)),
        ("right_foot_mesh", new(.1f, .04f, .05f), new(.12f, .08f, .26f)),
        ("left_arm_visualiser", new(-.27f, 1.2f, 0f), new(.1f, .56f, .1f)),
        ("right_arm_visualiser", new(.27f, 1.2f, 0f), new(.1f, .56f, .1f)),
        ("left_hand_mesh", new(-.27f, .85f, 0f), new(.09f, .14f, .06f)),
        ("right_hand_mesh", new(.27f, .85f, 0f), new(.09f, .14f, .06f)),
    };

    // Box corners: bit 0 = +x, bit 1 = +y, bit 2 = +z; quads wound clockwise seen from outside; the last is the front.
    static readonly int[][] Faces = { new[] { 1, 3, 7, 5 }, new[] { 4, 6, 2, 0 }, new[] { 2, 6, 7, 3 }, new[] { 0, 1, 5, 4 }, new[] { 0, 2, 3, 1 }, new[] { 5, 7, 6, 4 } };

    public static void Build(LobbyRole role)
    {
        EngineHost.Reset();
        SteamNetworking.Shutdown();
        PlayerCharacter.allPlayerCharacters = new();
        PlayerVoicePlaybackControl.controls = new();
        PeckEffectPropXRay.activeEffect = null;

        string[] lit = { "_BaseColor", "_BaseMap", "_Metallic", "_Smoothness", "_EmissionColor", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull" };
        // Unity's Shader class has no Register method. Here, the level declares each shader's
        // properties and passes itself before Shader.Find is called.
        Shader.Register("Universal Render Pipeline/Lit", lit, new[] { "Forward" });
        Shader.Register("Universal Render Pipeline/Unlit", new[] { "_BaseColor", "_BaseMap", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull", "_EmissionColor" }, new[] { "Unlit" });
        Shader.Register("househouse/PlayerCharacter", new[] { "_Color0", "_Rewardness", "_Speechlessness" }, new[] { "Forward" });
        Shader.Register("househouse/eyes", new[] { "_MainTex", "_Emission", "_EmissionColor", "_AlphaClip" }, new[] { "Forward" });

        var ground = new GameObject("Island ground");
        ground.transform.position = new Vector3(0f, -2f, 40f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 10f, 480f);
        Visual(ground, Box("Island ground", new Vector3(400f, 10f, 480f)), Paint(new Color(.55f, .5f, .38f)));

        var gate = new GameObject("GatePositioner");
        gate.transform.position = new Vector3(0f, 3f, 60f);
        var wall = new GameObject("EndingWall_Components");
        wall.transform.SetParent(gate.transform, false);
        wall.transform.localPosition = new Vector3(0f, 40f, 0f);
        Visual(wall, Box("Ending wall", new Vector3(400f, 80f, 1f)), Paint(new Color(.8f, .8f, .82f)));

        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.intensity = 1f;
        sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        RenderSettings.sun = sun;

        var eyes = new Material(Shader.Find("househouse/eyes"));
        var template = new GameObject("Corpse prefab");
        template.SetActive(false);
        Body(template.transform, Skin(new Color(.6f, .6f, .6f)), eyes);

        var host = Spawn(HostSteamId, 1, new Vector3(0f, 3f, 0f), role != LobbyRole.Guest, template, eyes, new Color(.85f, .4f, .25f));
        var guest = role == LobbyRole.Alone ? null : Spawn(GuestSteamId, 2, new Vector3(4f, 3f, 0f), role == LobbyRole.Guest, template, eyes, new Color(.25f, .45f, .85f));
        LocalPlayer = role == LobbyRole.Guest ? guest : host;
        OtherPlayer = role == LobbyRole.Guest ? host : guest;

        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.transform.SetParent(LocalPlayer.transform, false);
        cam.transform.localPosition = PlayerCharacter.EyeHeight;

        // In Mirror, both flags are read-only and follow a real connection and a started server.
        // Here they are set directly.
        NetworkClient.isConnected = true;
        NetworkServer.active = role != LobbyRole.Guest;
        SteamNetworking.LocalId = (CSteamID)LocalPlayer.playerNetworking.userPlatformId;
    }

    public static void Move(PlayerCharacter p, Vector3 feet)
    {
        p.transform.position = feet;
        p.rb.position = feet;
    }

    public static void Look(Vector3 point)
    {
        var cam = Camera.main;
        if (cam != null) cam.transform.rotation = Quaternion.LookRotation(point - cam.transform.position);
    }

    public static void SetDreaming(bool on) => LocalPlayer.dreamer.isDreaming = on;

    // The item finder in the local player's hands: enabled and out of any dead zone while on.
    public static void SetXRay(bool on)
    {
        var effect = LocalPlayer.GetComponent<PeckEffectPropXRay>();
        if (effect == null) effect = LocalPlayer.gameObject.AddComponent<PeckEffectPropXRay>();
        effect.enabled = on;
        effect.isInDeadZone = false;
        PeckEffectPropXRay.activeEffect = on ? effect : null;
    }

    static PlayerCharacter Spawn(ulong steamId, uint netId, Vector3 feet, bool local, GameObject template, Material eyes, Color look)
    {
        var go = new GameObject("Player") { layer = 8 };
        go.transform.position = feet;
        var p = go.AddComponent<PlayerCharacter>();
        p.netId = netId;
        p.isLocalPlayer = local;
        p.rb = go.AddComponent<Rigidbody>();
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, .9f, 0f);
        box.size = new Vector3(.6f, 1.8f, .6f);
        p.playerNetworking = go.AddComponent<PlayerNetworking>();
        p.playerNetworking.userPlatformId = steamId;
        p.playerNetworking.isHost = steamId == HostSteamId;
        p.dreamer = go.AddComponent<PlayerDreamer>();
        p.menu = go.AddComponent<PlayerMenu>();
        p.registry = new PlayerRegistry { corpsePrefab = template };
        Body(go.transform, Skin(look), eyes);
        var voice = go.AddComponent<PlayerVoicePlaybackControl>();
        voice.playerCharacter = p;
        voice.SourceController = new VoiceSourceController { AudioSource = go.AddComponent<AudioSource>() };
        PlayerCharacter.allPlayerCharacters.Add(p);
        PlayerVoicePlaybackControl.controls.Add(voice);
        return p;
    }

    static void Body(Transform root, Material skin, Material eyes)
    {
        foreach (var (name, at, size) in Parts)
        {
            var part = new GameObject(name) { layer = root.gameObject.layer };
            part.transform.SetParent(root, false);
            part.transform.localPosition = at;
            bool head = name == "head_mesh";
            Visual(part, Box(name, size, head), head ? new[] { skin, eyes } : new[] { skin });
        }
    }

    static void Visual(GameObject go, Mesh mesh, params Material[] materials)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }

    static Material Skin(Color look)
    {
        var m = new Material(Shader.Find("househouse/PlayerCharacter"));
        m.SetColor(PlayerLooks.lookColorPropertyName, look);
        return m;
    }

    static Material Paint(Color c)
    {
        var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        m.SetColor("_BaseColor", c);
        return m;
    }

    // A box mesh centred on its origin; with eyes, the front face is a second sub-mesh.
    static Mesh Box(string name, Vector3 size, bool eyes = false)
    {
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = Vector3.Scale(size * .5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1));
        var mesh = new Mesh { name = name, vertices = v, subMeshCount = eyes ? 2 : 1 };
        var body = new List<int>();
        var front = new List<int>();
        for (int f = 0; f < Faces.Length; f++)
        {
            var q = Faces[f];
            (eyes && f == Faces.Length - 1 ? front : body).AddRange(new[] { q[0], q[1], q[2], q[0], q[2], q[3] });
        }
        mesh.SetTriangles(body.ToArray(), 0);
        if (eyes) mesh.SetTriangles(front.ToArray(), 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
