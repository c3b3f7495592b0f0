// Stand-in for UnityEngine (Unity): audio — AudioClip holds samples; AudioSource "plays" for the clip's length in simulated time (no sound).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n <= 0) return false;
            Array.Copy(data, 0, this.data, at, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        double endsAt = -1;
        public AudioClip clip { get; set; }
        /// <summary>
        /// volume and pitch are stored without Unity's clamping (0 to 1 for volume), and volume
        /// changes nothing here; only the absolute pitch matters, to stretch or shorten the
        /// simulated play time.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying => endsAt > Time.unscaled;
        public void Play() { endsAt = clip == null || !isActiveAndEnabled ? -1 : Time.unscaled + clip.length / Math.Max(1e-3f, Math.Abs(pitch)); }
    }
}
