// Stand-in for UnityEngine's audio sources and clips (the real engine can't be had here; clips hold samples, nothing is played).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public static class AudioSettings
    {
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }

    public class AudioClip : Object
    {
        float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[Math.Max(0, lengthSamples * channels)] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < m_data.Length; i++) m_data[start + i] = data[i];
            return true;
        }
        internal override void AfterClone() => m_data = (float[])m_data.Clone();
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only sets isPlaying when a clip is assigned; nothing is heard and, unlike Unity,
        /// isPlaying stays true after the clip would end.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        /// <summary>
        /// Ignores the scheduled time and starts at once, unlike Unity, which waits for that
        /// dspTime.
        /// </summary>
        public void PlayScheduled(double time) => Play();
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
    }

    public static class Random
    {
        static readonly System.Random s_rng = new System.Random();
        public static float value { get { lock (s_rng) return (float)s_rng.NextDouble(); } }
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) { lock (s_rng) return maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive); }
        public static Vector2 insideUnitCircle
        {
            get { float a = value * 2f * Mathf.PI, r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }
}
