// Stand-in for Unity's audio and animation components. No sound is made: an AudioSource counts as playing for the
// clip's length in engine time and keeps what it played for the host to read. The Animator keeps its controller's
// layer weights (layer 0 weighs 1, the others 0) and the states it was asked to play.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public class AudioSource : Behaviour
    {
        float playingUntil = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        /// <summary>Host side: every clip this source started, in order.</summary>
        public readonly List<AudioClip> played = new List<AudioClip>();

        public bool isPlaying => Time.time < playingUntil;

        public void Play()
        {
            if (clip == null) return;
            played.Add(clip);
            playingUntil = Time.time + clip.length;
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot == null) return;
            played.Add(oneShot);
            playingUntil = Mathf.Max(playingUntil, Time.time + oneShot.length);
        }

        public void Stop() => playingUntil = float.NegativeInfinity;
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>Host side: the controller's layer names, layer 0 first.</summary>
        public string[] layers = { "Base Layer" };
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        float[] weights = new float[0];
        /// <summary>Host side: the states Play was asked for, in order.</summary>
        public readonly List<string> playedStates = new List<string>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                controller = value;
                weights = value == null ? new float[0] : value.layers.Select((_, i) => i == 0 ? 1f : 0f).ToArray();
            }
        }

        public int GetLayerIndex(string layerName) => controller == null ? -1 : System.Array.IndexOf(controller.layers, layerName);
        public float GetLayerWeight(int layerIndex) => layerIndex >= 0 && layerIndex < weights.Length ? weights[layerIndex] : 0f;
        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex > 0 && layerIndex < weights.Length) weights[layerIndex] = weight;
        }

        public void Play(string stateName)
        {
            if (controller != null) playedStates.Add(stateName);
        }
    }
}
