// Stand-in for the Unity engine's audio: AudioClip (samples kept in memory; Create and SetData/GetData) and
// AudioSource (clip, volume, pitch, loop, spatial blend; Play/Stop/PlayOneShot). Nothing is heard: a source knows
// what it plays, and a non-looping clip stops playing once its length has passed on the engine clock.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float volumeValue = 1f, pitchValue = 1f, spatialBlendValue;
        private bool playing;
        private float startTime;

        public AudioClip clip { get; set; }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }
        public bool isPlaying => playing && clip && isActiveAndEnabled && (loop || (Time.time - startTime) * Math.Abs(pitchValue) < clip.length);

        /// <summary>Stand-in state: the clip and volume scale of the last PlayOneShot, and how many were played.</summary>
        public AudioClip lastOneShotClip { get; private set; }
        public float lastOneShotVolumeScale { get; private set; }
        public int oneShotCount { get; private set; }

        public void Play()
        {
            if (!clip || !isActiveAndEnabled) return;
            playing = true;
            startTime = Time.time;
        }
        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip || !isActiveAndEnabled) return;
            lastOneShotClip = clip;
            lastOneShotVolumeScale = volumeScale;
            oneShotCount++;
        }
    }
}
