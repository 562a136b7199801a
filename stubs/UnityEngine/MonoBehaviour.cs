// Stand-in for the Unity engine's scripting loop: MonoBehaviour, coroutines and the frame call
// (Engine.Frame, not a Unity API) that the host program and the tests use to run the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines() => coroutines.Clear();
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        private Func<bool> waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        private int steppedFrame = -1;

        internal bool done { get; private set; }

        internal void Step()
        {
            if (done || steppedFrame == Time.frameCount || (waiting != null && waiting())) return;
            steppedFrame = Time.frameCount;
            waiting = null;
            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                done = true;
                owner.coroutines.Remove(this);
                return;
            }
            switch (routine.Current)
            {
                case WaitForSeconds w:
                    float until = Time.time + w.seconds;
                    waiting = () => Time.time < until;
                    break;
                case Coroutine c:
                    waiting = () => !c.done;
                    break;
                case AsyncOperation op:
                    waiting = () => !op.isDone;
                    break;
                case IEnumerator nested:
                    Coroutine inner = owner.StartCoroutine(nested);
                    waiting = () => !inner.done;
                    break;
            }
        }
    }

    /// <summary>
    /// Not a Unity API: runs the engine's frames for the host program and the tests. Each Frame
    /// advances Time by Step seconds, starts new behaviours, then runs Update, the coroutines,
    /// LateUpdate and OnGUI of every live, enabled behaviour.
    /// </summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static float Step { get; set; } = 0.05f;

        public static void Frame()
        {
            Time.Advance(Step);
            Input.BeginFrame();
            foreach (MonoBehaviour b in Live()) if (!b.started && b.isActiveAndEnabled) Start(b);
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) Call(b, "Update");
            // Coroutines of a disabled behaviour, or of an inactive object, pause here and resume
            // when it is enabled again. In Unity, disabling a behaviour leaves its coroutines
            // running, and deactivating its object stops them for good.
            foreach (MonoBehaviour b in Live()) foreach (Coroutine c in b.coroutines.ToArray()) if (b.isActiveAndEnabled) c.Step();
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) Call(b, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame here, whereas Unity calls it once for each GUI event, at
            // least a layout pass and a repaint pass.
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled) Call(b, "OnGUI");
            GUI.EndFrame();
        }

        /// <summary>Runs frames until the given game time has passed.</summary>
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Frame();
        }

        private static MonoBehaviour[] Live() =>
            GameObject.all.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => !b.destroyed).ToArray();

        private static void Start(MonoBehaviour b)
        {
            b.started = true;
            if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
        }

        internal static void Awake(Component c)
        {
            if (c.awoken || !(c is MonoBehaviour)) return;
            c.awoken = true;
            Call(c, "Awake");
            Call(c, "OnEnable");
        }

        internal static object Call(Component target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null || target.destroyed && method != "OnDestroy") return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = m;
        }
    }
}
