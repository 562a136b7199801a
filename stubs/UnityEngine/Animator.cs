// Stand-in for the Unity engine's animator: the state each layer plays, at the normalized time it
// was put at, and the playback speed.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        private readonly Dictionary<int, AnimatorStateInfo> layers = new Dictionary<int, AnimatorStateInfo>();

        /// <summary>A stable hash of a state's name (FNV-1a), by which Play can find the state again.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                names[(int)h] = name ?? "";
                return (int)h;
            }
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Play(names.TryGetValue(stateNameHash, out string n) ? n : "", layer, normalizedTime);

        public float speed { get; set; } = 1f;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            int index = layer < 0 ? 0 : layer;
            layers[index] = new AnimatorStateInfo(stateName, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            layers.TryGetValue(layerIndex, out AnimatorStateInfo info) ? info : new AnimatorStateInfo("", 0f);
    }

    public readonly struct AnimatorStateInfo
    {
        private readonly string stateName;

        internal AnimatorStateInfo(string stateName, float normalizedTime)
        {
            this.stateName = stateName;
            this.normalizedTime = normalizedTime;
        }

        public float normalizedTime { get; }

        public int shortNameHash => Animator.StringToHash(stateName ?? "");

        public bool IsName(string name) => stateName == name;
    }
}
