// Stand-in for Unity's UnityEngine (audio): a plain replacement so the mod can run off the game; not Unity's code.
// Clips hold their samples; sources keep a play position that the engine loop advances. There is no mixer.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    float[] data;
    int channels, frequency;
    bool stream;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency, stream = stream };
    public float length => frequency > 0 && channels > 0 ? data.Length / channels / (float)frequency : 0;
    // As in Unity, data running past the end of the clip wraps around to its start.
    public bool SetData(Il2CppStructArray<float> samples, int offsetSamples)
    {
        if (stream || data.Length == 0 || samples == null) return false;
        for (int i = 0; i < samples.Length; i++) data[(offsetSamples * channels + i) % data.Length] = samples[i];
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    bool playing, paused, oneShot;
    float position;
    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public float volume { get; set; } = 1;
    public float spatialBlend { get; set; }
    public bool playOnAwake { get; set; } = true;
    public bool mute { get; set; }
    public bool isPlaying => playing && !paused;
    public void Play() { playing = clip != null; paused = false; position = 0; }
    public void Pause() => paused = true;
    public void UnPause() => paused = false;
    public void Stop() { playing = paused = false; position = 0; }

    public static void PlayClipAtPoint(AudioClip clip, Vector3 at, float volume = 1)
    {
        var go = new GameObject("One shot audio");
        go.transform.position = at;
        var s = go.AddComponent<AudioSource>();
        s.clip = clip; s.volume = volume; s.spatialBlend = 1; s.oneShot = true;
        s.Play();
    }

    internal void Advance(float dt)
    {
        if (!isPlaying || !isActiveAndEnabled) return;
        position += dt;
        if (clip == null || clip.length <= 0 || position < clip.length) return;
        if (loop) { position %= clip.length; return; }
        Stop();
        if (oneShot) Destroy(gameObject);
    }
}

public sealed class AudioEchoFilter : Behaviour
{
    public float delay { get; set; } = 500;
    public float decayRatio { get; set; } = .5f;
    public float wetMix { get; set; } = 1;
    public float dryMix { get; set; } = 1;
}
