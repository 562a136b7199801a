// Stand-in for the Unity engine's audio: a clip keeps its samples, channels and frequency; what is
// played is logged.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool GetData(float[] buffer, int offsetSamples)
        {
            System.Array.Copy(data, offsetSamples * channels, buffer, 0, System.Math.Min(buffer.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool SetData(float[] buffer, int offsetSamples)
        {
            System.Array.Copy(buffer, 0, data, offsetSamples * channels, System.Math.Min(buffer.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// This stub only logs the clip and the point; Unity spawns a temporary AudioSource object
        /// that plays the clip there.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) =>
            Debug.Log($"AudioSource.PlayClipAtPoint {clip?.name} at {position}");
    }
}
