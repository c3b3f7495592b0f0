/*
 * Plays embedded sounds by key. Play folds the config volume into the caller's, Clip loads and
 * caches the decoded clip for each key, and Free hands out an idle AudioSource. The sources are
 * components on one hidden object that survives scene loads. A key is read from the assembly only
 * once: a failed load is cached as null and reported once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JJKCards.Util
{
    // The mod's sounds: embedded 16-bit PCM wavs (JJKCards.Sfx.<key>.wav) played on a small pool of
    // AudioSources, scaled by the Sound/Volume config. A missing sound is logged once and skipped.
    internal static class Sfx
    {
        /// <summary>
        /// Caps concurrent sounds; a thirteenth while twelve play is dropped.
        /// </summary>
        private const int MaxSources = 12;
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        private static readonly List<AudioSource> Sources = new List<AudioSource>();
        private static GameObject host;

        internal static void Play(string key, float volume = 1f, float pitch = 1f)
        {
            // With no config entry the caller's volume stands alone; for example 0.5 with config
            // 0.8 plays at 0.4.
            float v = volume * (Plugin.SoundVolume != null ? Plugin.SoundVolume.Value : 1f);
            if (v <= 0f || string.IsNullOrEmpty(key)) return;
            AudioClip clip = Clip(key);
            // No source is taken for a missing clip, so silent keys never use up the pool.
            AudioSource src = clip != null ? Free() : null;
            if (src == null) return;
            src.clip = clip;
            // The clamp matters when volume above 1 pushes the product past 1.
            src.volume = Mathf.Clamp01(v);
            src.pitch = pitch;
            src.Play();
        }

        // An idle source from the pool, a new one while the pool is small, else null (the sound is dropped).
        private static AudioSource Free()
        {
            // Also true after the host was destroyed, since a destroyed Unity object compares
            // equal to null.
            if (host == null)
            {
                host = new GameObject("JJK_Sfx");
                UnityEngine.Object.DontDestroyOnLoad(host);
                // Sources on the lost host went with it, so the list restarts empty.
                Sources.Clear();
            }
            foreach (AudioSource s in Sources)
                if (s != null && !s.isPlaying) return s;
            if (Sources.Count >= MaxSources) return null;
            AudioSource made = host.AddComponent<AudioSource>();
            Sources.Add(made);
            return made;
        }

        private static AudioClip Clip(string key)
        {
            // A cached null returns at once, so a missing sound is never reloaded.
            if (Clips.TryGetValue(key, out AudioClip cached)) return cached;
            AudioClip clip = null;
            string resource = "JJKCards.Sfx." + key + ".wav";
            try
            {
                using (Stream s = typeof(Sfx).Assembly.GetManifestResourceStream(resource))
                {
                    if (s != null)
                    {
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        clip = Decode(key, ms.ToArray());
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"Sound '{resource}' could not be read: {e.Message}"); }
            // Once.First keys the message by sound, so it logs at most one time per key.
            if (clip == null && Once.First("sfx_" + key))
                Plugin.Log?.LogInfo($"No sound '{resource}' in the DLL: '{key}' plays silent.");
            return Clips[key] = clip;
        }

        // RIFF/WAVE, PCM 16-bit: the "fmt " and "data" chunks become an AudioClip; anything else is null.
        private static AudioClip Decode(string key, byte[] b)
        {
            if (b.Length < 12 || BitConverter.ToUInt32(b, 0) != 0x46464952u || BitConverter.ToUInt32(b, 8) != 0x45564157u) return null;
            int channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                uint id = BitConverter.ToUInt32(b, at);
                int size = BitConverter.ToInt32(b, at + 4), body = at + 8;
                // A negative or overrunning chunk size is cut to the bytes that remain.
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                // A data chunk decodes only after a 16-bit PCM fmt chunk has been read before it.
                if (id == 0x20746d66u && size >= 16 && BitConverter.ToInt16(b, body) == 1)   // "fmt ", PCM
                {
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == 0x61746164u && bits == 16 && channels > 0 && rate > 0)       // "data"
                {
                    // Two bytes per sample: 8 data bytes give 4 samples, which is 2 frames for
                    // stereo.
                    var samples = new float[size / 2];
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(b, body + 2 * i) / 32768f;
                    if (samples.Length < channels) return null;
                    // The integer division drops a trailing partial frame.
                    AudioClip clip = AudioClip.Create("JJK_" + key, samples.Length / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                // Chunks are padded to even length: a 5-byte body puts the next chunk 6 bytes
                // after it.
                at = body + size + (size & 1);
            }
            return null;
        }
    }
}
