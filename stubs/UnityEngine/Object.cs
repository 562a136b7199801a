// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component): plain
// C# objects with Unity's null semantics, written from how the plugins call them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().Name + ")";

        public int GetInstanceID() => base.GetHashCode();

        /// <summary>
        /// The delay argument is ignored and the object is destroyed at once. Unity defers
        /// destruction until the end of the frame, or until t seconds have passed.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyObject();
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Clone(original, parent);
            Transform transform = (copy as GameObject ?? (copy as Component)?.gameObject).transform;
            transform.position = position;
            transform.rotation = rotation;
            return copy;
        }

        /// <summary>Copies a whole hierarchy, pointing references inside it at the copies, as the engine does.</summary>
        private static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object plain = (Object)original.MemberwiseClone();
                plain.name = original.name + "(Clone)";
                return plain;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in map.Values.OfType<Component>())
            {
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    // Every field is copied by MemberwiseClone and then remapped, but only fields
                    // whose own type is an Object are pointed at the copies. Lists or arrays of
                    // objects still refer to the originals, and fields Unity would not serialize
                    // keep their values rather than being reset.
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped))
                            f.SetValue(c, mapped);
                    }
                }
            }
            copy.AwakeTree();
            return original is Component oc ? map[oc] : copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => Find(type, false);

        internal static Object[] Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }

        internal Object CloneShallow() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            AddComponent(typeof(Transform));
            foreach (Type t in components) AddComponent(t);
        }

        private GameObject(string name, bool active)
        {
            this.name = name;
            _active = active;
            all.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        /// <summary>
        /// Activation only runs Awake and OnEnable for components that have never awoken, and
        /// deactivation calls nothing. Unity calls OnEnable on every activation and OnDisable on
        /// every deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool wasActive = activeInHierarchy;
            _active = value;
            if (!wasActive && activeInHierarchy) AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                Transform old = transform;
                if (old != null)
                {
                    if (old.GetType() == type) return old;
                    t.TakeOver(old);
                    components.Remove(old);
                }
                transform = t;
                components.Insert(0, t);
                return t;
            }
            components.Add(c);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);

        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !c.Equals(null)) return c;
            }
            return default;
        }

        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, _active) { tag = tag, layer = layer };
            map[this] = copy;
            foreach (Component c in components)
            {
                if (c.destroyed) continue;
                Component cc = (Component)c.CloneShallow();
                cc.gameObject = copy;
                cc.started = false;
                map[c] = cc;
                if (cc is Transform ct)
                {
                    ct.ResetHierarchy();
                    copy.transform = ct;
                }
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) Engine.Awake(c);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void DestroyObject()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyObject();
            transform.SetParent(null);
            foreach (Component c in components.ToArray()) c.DestroyComponent();
            destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool started;
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            if (destroyed) return;
            // Only OnDestroy is called on a component being removed, whereas Unity calls OnDisable
            // before OnDestroy.
            if (this is MonoBehaviour && awoken) Engine.Call(this, "OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the value and calls neither OnEnable nor OnDisable,
        /// unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
    }
}
