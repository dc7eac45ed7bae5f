/*
 * Synthesizes noise clips and plays sled audio for a player on clients. The three clips are built
 * once and shared statically. Each controller lazily creates a looping slide source and a looping
 * wind source on one child object of the player. Update sets their volume and pitch from speed
 * relative to an estimated natural speed for the ground, and impacts play as throttled one-shots
 * on the slide source.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ShieldSledding;

internal sealed class AudioController
{
    internal static AudioController Instance { get; private set; }

    private AudioSource _slideSource;
    private AudioSource _windSource;
    private float _lastImpactTime;
    /// <summary>
    /// Volumes saved by WarmPlaybackStart and put back by WarmPlaybackStop; they only mean
    /// something while _warmPlaying is true.
    /// </summary>
    private float _warmSlideVolume;
    private float _warmWindVolume;
    private bool _warmPlaying;

    /// <summary>
    /// Shared by every controller and rebuilt by EnsureClips only while null, so existing clips are
    /// reused across players.
    /// </summary>
    private static AudioClip _slideClip;
    private static AudioClip _windClip;
    private static AudioClip _impactClip;

    internal AudioController()
    {
        Instance = this;
    }

    internal static void Prewarm()
    {
        // A dedicated server returns without building the clips.
        if (Utility.IsDedicatedServer())
        {
            return;
        }
        EnsureClips();
    }

    internal void Begin(Player player)
    {
        EnsureSources(player);
    }

    internal void End(Player player)
    {
        if (_slideSource != null)
        {
            _slideSource.Stop();
        }
        if (_windSource != null)
        {
            _windSource.Stop();
        }
    }

    internal bool OwnsObject(GameObject go)
    {
        return go != null && _slideSource != null && go == _slideSource.gameObject;
    }

    /// <summary>
    /// Plays both loops at volume zero after saving their volumes, and WarmPlaybackStop later
    /// restores them; nothing happens before EnsureSources has made the slide source.
    /// </summary>
    internal void WarmPlaybackStart()
    {
        if (_slideSource == null)
        {
            return;
        }

        _warmSlideVolume = _slideSource.volume;
        _warmWindVolume = _windSource != null ? _windSource.volume : 0f;
        _slideSource.volume = 0f;
        _slideSource.Play();
        if (_windSource != null)
        {
            _windSource.volume = 0f;
            _windSource.Play();
        }
        _warmPlaying = true;
    }

    internal void WarmPlaybackStop()
    {
        if (!_warmPlaying)
        {
            return;
        }

        if (_slideSource != null)
        {
            _slideSource.Stop();
            _slideSource.volume = _warmSlideVolume;
        }
        if (_windSource != null)
        {
            _windSource.Stop();
            _windSource.volume = _warmWindVolume;
        }
        _warmPlaying = false;
    }

    internal void Update(Player player, float speed)
    {
        // With sound off, no player, or a dedicated server, any running loops are stopped and no
        // sources are created.
        if (!ConfigManager.EnableSoundEffects.Value || player == null || Utility.IsDedicatedServer())
        {
            if (_slideSource != null && _slideSource.isPlaying)
            {
                _slideSource.Stop();
            }
            if (_windSource != null && _windSource.isPlaying)
            {
                _windSource.Stop();
            }
            return;
        }

        EnsureSources(player);
        // Used when the ground cannot be sampled; a sampled estimate is floored at 6 so slow
        // ground cannot saturate normalized at low speed.
        float maxEstimate = 12f;
        if (Utility.TrySampleGround(player, out GroundSample ground))
        {
            maxEstimate = Mathf.Max(6f, ShieldSpeedRegistry.EstimateNaturalSpeed(ground, player));
        }
        // Example: speed 9 with an estimate of 15 gives 0.6, so slide volume is 0.42 and pitch
        // 1.12; wind plays since 9 > 6, at volume 0.24 and pitch 1.37.
        float normalized = Mathf.Clamp01(speed / maxEstimate);
        if (_slideSource != null)
        {
            // The slide loop runs above 1.5 and the wind loop only above 6, so slow movement is
            // silent.
            if (speed > 1.5f)
            {
                if (!_slideSource.isPlaying)
                {
                    _slideSource.Play();
                }
                _slideSource.volume = 0.15f + normalized * 0.45f;
                _slideSource.pitch = 0.85f + normalized * 0.45f;
            }
            else
            {
                _slideSource.Stop();
            }
        }
        if (_windSource != null)
        {
            if (speed > 6f)
            {
                if (!_windSource.isPlaying)
                {
                    _windSource.Play();
                }
                _windSource.volume = normalized * 0.4f;
                _windSource.pitch = 0.95f + normalized * 0.7f;
            }
            else
            {
                _windSource.Stop();
            }
        }
    }

    internal void OnLanding(Player player, float impact)
    {
        PlayImpact(player, impact);
    }

    internal void PlayImpact(Player player, float impact)
    {
        if (!ConfigManager.EnableSoundEffects.Value || player == null)
        {
            return;
        }
        // Impacts below 4 are ignored, and one within 0.2 seconds of the last played impact is
        // dropped, so a burst of hits makes one sound.
        if (impact < 4f || Time.time - _lastImpactTime < 0.2f)
        {
            return;
        }
        _lastImpactTime = Time.time;
        EnsureSources(player);
        if (_slideSource != null && _impactClip != null)
        {
            // Example: impact 10 plays at 10 / 20 × 0.85 = 0.425, and 20 or more caps at 0.85; the
            // one-shot layers over the slide loop without replacing its clip.
            _slideSource.PlayOneShot(_impactClip, Mathf.Clamp01(impact / 20f) * 0.85f);
        }
    }

    private void EnsureSources(Player player)
    {
        EnsureClips();
        // Sources are made once per controller, both on one child object, which is the object
        // OwnsObject compares against.
        if (_slideSource != null)
        {
            return;
        }
        GameObject root = new GameObject("ShieldSledding_Audio");
        // Local coordinates are kept so the object follows the player; spatialBlend 0 below makes
        // both sounds non-positional.
        root.transform.SetParent(player.transform, false);

        _slideSource = root.AddComponent<AudioSource>();
        _slideSource.loop = true;
        _slideSource.spatialBlend = 0f;
        _slideSource.playOnAwake = false;
        _slideSource.clip = _slideClip;
        _slideSource.volume = 0.4f;

        _windSource = root.AddComponent<AudioSource>();
        _windSource.loop = true;
        _windSource.spatialBlend = 0f;
        _windSource.playOnAwake = false;
        _windSource.clip = _windClip;
        _windSource.volume = 0.25f;
        _windSource.pitch = 1.1f;
    }

    private static void EnsureClips()
    {
        if (_slideClip == null)
        {
            _slideClip = CreateNoiseClip("ShieldSled_Slide", 0.55f, 0.35f, true);
        }
        if (_windClip == null)
        {
            _windClip = CreateNoiseClip("ShieldSled_Wind", 0.8f, 0.22f, true);
        }
        if (_impactClip == null)
        {
            _impactClip = CreateNoiseClip("ShieldSled_Impact", 0.12f, 0.85f, false);
        }
    }

    private static AudioClip CreateNoiseClip(string name, float seconds, float amplitude, bool soft)
    {
        int sampleRate = 22050;
        // Mono at 22050 Hz with at least 256 samples; the impact clip's 0.12 seconds gives 2646
        // samples.
        int samples = Mathf.Max(256, Mathf.RoundToInt(sampleRate * seconds));
        float[] buffer = new float[samples];
        float lastSoft = 0f;
        for (int i = 0; i < samples; i++)
        {
            // t runs from 0 to 1, so the non-soft envelope starts at 1 and reaches 0 on the last
            // sample, making a short decaying burst.
            float t = (float)i / (samples - 1);
            float envelope = soft
                ? 1f
                : Mathf.Exp(-t * 14f) * (1f - t);
            float raw = UnityEngine.Random.value * 2f - 1f;
            // Soft clips keep the previous value divided by 1.02 plus a small random share, so the
            // waveform drifts slowly and stays within -1..1.
            float v = soft ? (lastSoft + 0.02f * raw) / 1.02f : raw;
            lastSoft = v;
            buffer[i] = v * amplitude * envelope;
        }
        AudioClip clip = AudioClip.Create(name, samples, 1, sampleRate, false);
        if (!TrySetClipData(clip, buffer))
        {
            Plugin.Log.LogWarning("Shield Sledding: AudioClip.SetData unavailable — using empty baked clip.");
        }
        return clip;
    }

    private static bool TrySetClipData(AudioClip clip, float[] buffer)
    {
        if (clip == null || buffer == null)
        {
            return false;
        }
        try
        {
            // The float[] and int overload is looked up by reflection; a missing method or an
            // exception yields false instead of an error.
            MethodInfo setData = typeof(AudioClip).GetMethod(
                "SetData",
                new[] { typeof(float[]), typeof(int) });
            if (setData == null)
            {
                return false;
            }
            object result = setData.Invoke(clip, new object[] { buffer, 0 });
            // A non-bool return counts as success; a bool return is passed through.
            return result is not bool ok || ok;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Shield Sledding: AudioClip.SetData failed — {ex.Message}");
            return false;
        }
    }
}
