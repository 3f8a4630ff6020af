// Stand-in for the Unity engine: audio. Nothing is heard; clips are blank placeholders and sources keep
// their settings and a playing state. Written for this project from Unity's documented behaviour; it is
// not Unity's code.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        /// <summary>A silent clip of the given length (what an asset loader hands back for audio files).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        private int samples { get; set; }
        private int channels { get; set; }
        private int frequency { get; set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
    }

    public sealed class AudioSource : Behaviour
    {
        private bool m_Playing;
        private float m_StartTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;

        /// <summary>True from Play until Stop, or until a non-looping clip's length has passed.</summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null) return false;
                if (loop) return true;
                return Time.unscaledTime - m_StartTime < clip.length / System.Math.Max(0.01f, System.Math.Abs(pitch));
            }
        }

        public void Play()
        {
            m_Playing = clip != null;
            m_StartTime = Time.unscaledTime;
        }

        public void Stop() => m_Playing = false;

        internal override void EngineOnEnable()
        {
            if (playOnAwake && clip != null && !m_Playing) Play();
        }

        internal override void EngineOnDisable() => m_Playing = false;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
