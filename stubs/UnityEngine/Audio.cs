// Stand-in for Unity's audio: an AudioClip knows its length, an AudioSource "plays" for the clip's
// length in game time. No sound is produced. Mp3 reads the MPEG frame headers to validate a file and
// measure its length.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2 }
    public enum AudioRolloffMode { Logarithmic = 0 }
    public enum AudioType { MPEG = 13 }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        internal AudioClip(string name, float length) { this.name = name; this.length = length; }

        /// <summary>
        /// Only marks the clip as loaded and always succeeds; Unity decodes the data and can fail.
        /// </summary>
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }

        /// <summary>Decodes MPEG audio: null when the bytes are not an MP3.</summary>
        internal static AudioClip FromMp3(string name, byte[] data)
        {
            float seconds = Mp3.Length(data);
            return seconds > 0f ? new AudioClip(name, seconds) : null;
        }
    }

    public class AudioSource : Component
    {
        private float _startedAt = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        /// <summary>
        /// No playback starts from this flag in this stub; in Unity it starts the clip when the
        /// component wakes.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying => clip != null && _startedAt >= 0f && (loop || Time.time < _startedAt + clip.length);

        public void Play() { if (clip != null) _startedAt = Time.time; }
        public void Stop() => _startedAt = -1f;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = volume;
            src.Play();
            Object.Destroy(go, clip.length);
        }
    }

    internal static class Mp3
    {
        private static readonly int[] Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
        private static readonly int[] Rates = { 44100, 48000, 32000, 0 };

        /// <summary>Seconds of MPEG-1 Layer III audio, or 0 when the data is not such a stream.</summary>
        internal static float Length(byte[] d)
        {
            if (d == null) return 0f;
            int i = 0;
            if (d.Length >= 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3')
                i = 10 + ((d[6] & 0x7F) << 21 | (d[7] & 0x7F) << 14 | (d[8] & 0x7F) << 7 | (d[9] & 0x7F));
            int frames = 0, rate = 0;
            while (i + 4 <= d.Length)
            {
                if (d[i] != 0xFF || (d[i + 1] & 0xFE) != 0xFA) break;
                int br = Bitrates[d[i + 2] >> 4], sr = Rates[(d[i + 2] >> 2) & 3], pad = (d[i + 2] >> 1) & 1;
                if (br == 0 || sr == 0) break;
                int size = 144000 * br / sr + pad;
                if (i + size > d.Length) break;
                rate = sr;
                frames++;
                i += size;
            }
            return frames == 0 ? 0f : frames * 1152f / rate;
        }
    }
}
