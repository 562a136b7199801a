// Stand-in for the Unity engine's 2D contacts: what a behaviour's OnCollisionEnter2D is told. Not
// Unity: Collision2D.Touch, which the host program and the tests call to make two objects touch.
using System.Reflection;

namespace UnityEngine
{
    public class Collision2D
    {
        public Collision2D(GameObject other) => gameObject = other;

        /// <summary>The other object of the contact.</summary>
        public GameObject gameObject { get; }

        /// <summary>Not Unity: the two objects touch, and each one's behaviours hear of the other.</summary>
        public static void Touch(GameObject a, GameObject b)
        {
            Enter(a, b);
            Enter(b, a);
        }

        private static void Enter(GameObject self, GameObject other)
        {
            foreach (MonoBehaviour b in self.GetComponents<MonoBehaviour>())
            {
                if (!b.isActiveAndEnabled) continue;
                MethodInfo m = b.GetType().GetMethod("OnCollisionEnter2D", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collision2D) }, null);
                m?.Invoke(b, new object[] { new Collision2D(other) });
            }
        }
    }
}
