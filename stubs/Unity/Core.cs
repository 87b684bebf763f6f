// Stand-in for Unity's core object model (UnityEngine): Object with Unity's null, Destroy, Instantiate and the finds,
// GameObject, Component, Behaviour, MonoBehaviour (life by reflection), ScriptableObject and Resources, over one
// registry of live objects.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every constructed Object, and every shallow clone, in one registry in creation order.
    /// The finds, Resources and the destroy-all walk that registry through snapshots, and a
    /// destroyed object compares equal to null. Instantiate copies a GameObject tree, points fields
    /// and arrays that refer into the tree at the copies, then attaches and awakes the copy. Awake
    /// and OnDestroy are found and called by reflection, with the exceptions they throw printed to
    /// the error stream.
    /// </summary>
    public class Object
    {
        internal int _id;
        internal bool _destroyed;
        private string _name = "";

        public Object()
        {
            World.Register(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public int GetInstanceID() => _id;

        internal bool Alive => !_destroyed;

        // A destroyed object equals null, as in Unity.
        private static bool IsNull(Object o) => o is null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => (other is null || other is Object) && this == (Object)other;

        public override int GetHashCode() => _id;

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>Immediate: OnDestroy runs on the behaviours, then the object is dead and detached.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub, unlike Unity, where Destroy waits until
            // after the current Update loop, so a destroyed object reads as null earlier here than
            // it would there.
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Transform t:
                    Console.Error.WriteLine($"Destroying the transform component of {t.gameObject.name} is not permitted; destroy the GameObject instead.");
                    break;
                case Component c:
                    c.DestroyComponent();
                    break;
                default:
                    if (obj is ScriptableObject) Lifecycle.Call(obj, "OnDestroy");
                    obj._destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>Deep copy; with a GameObject or component, the whole object with its components and children.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                copy.OnCloned(null);
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = source.CopyTree(map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map) Remap(pair.Value, map);
            foreach (KeyValuePair<Object, Object> pair in map) pair.Value.OnCloned(map);
            clone.transform.AttachCopy(parent);
            clone.AwakeTree();
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        // Fields pointing into the copied hierarchy are pointed at the copies; arrays of objects are copied.
        private static void Remap(Object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(target);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped)) f.SetValue(target, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(target, copy);
                    }
                }
            }
        }

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy._destroyed = false;
            World.Register(copy);
            return copy;
        }

        /// <summary>Fixes a fresh copy's own state (map is null for a lone asset copy).</summary>
        internal virtual void OnCloned(Dictionary<Object, Object> map) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in World.Snapshot())
                if (o is T t && o.Alive && (includeInactive || World.IsActive(o))) found.Add(t);
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in World.Snapshot())
                if (o is T t && o.Alive && World.IsActive(o)) return t;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _keepOnLoad;
        internal bool _destroying;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            foreach (Type type in components) AddComponent(type);
        }

        // Used by copies, which bring their own components.
        private GameObject(GameObject source, bool copy)
        {
            name = source.name;
            layer = source.layer;
            tag = source.tag;
            _activeSelf = source._activeSelf;
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            // Only Awake runs on activation in this stub, unlike Unity, which also calls OnEnable
            // on each enabled behaviour; nothing runs on deactivation either, where Unity calls
            // OnDisable.
            if (value && activeInHierarchy) AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (_destroyed) throw new InvalidOperationException("The object has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A GameObject has one transform; asking for a RectTransform turns a plain one into one.
                if (type == typeof(RectTransform) && !(_transform is RectTransform)) UseRectTransform();
                return type.IsInstanceOfType(_transform) ? _transform : null;
            }
            // UI components require a RectTransform, as their RequireComponent attributes say in Unity.
            if ((typeof(UI.Graphic).IsAssignableFrom(type) || type == typeof(Canvas)) && !(_transform is RectTransform))
                UseRectTransform();
            var component = (Component)Activator.CreateInstance(type, true);
            component._gameObject = this;
            _components.Add(component);
            // A new behaviour gets Awake but no OnEnable in this stub, unlike Unity, which calls
            // both when the object is active.
            if (component is MonoBehaviour mb && activeInHierarchy) Lifecycle.Awake(mb);
            return component;
        }

        private void UseRectTransform()
        {
            Transform old = _transform;
            var rt = new RectTransform { _gameObject = this };
            rt._localPosition = old._localPosition;
            rt._localRotation = old._localRotation;
            rt._localScale = old._localScale;
            rt._children.AddRange(old._children);
            foreach (Transform c in rt._children) c._parent = rt;
            rt._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            rt.localPosition = old._localPosition;
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            old._destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (c.Alive && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go._components)
            {
                if (c.Alive && c is T t)
                {
                    found.Add(t);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in go._transform._children.ToArray())
                if (Collect(child.gameObject, includeInactive, found, firstOnly) && firstOnly) return true;
            return false;
        }

        /// <summary>An active object by name, or by a path of names ("GAME/GUIManager"; a leading '/' means a root).</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (Object o in World.Snapshot())
            {
                if (!(o is GameObject go) || !go.Alive || !go.activeInHierarchy) continue;
                Transform t = go._transform;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.gameObject.name == parts[i])
                {
                    t = t._parent;
                    i--;
                }
                if (i < 0 && (!rooted || t == null)) return go;
            }
            return null;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour mb && mb.Alive && !mb._awoken) Lifecycle.Awake(mb);
            foreach (Transform child in _transform._children.ToArray())
                child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            if (_destroying) return;
            var tree = new List<GameObject>();
            Gather(tree);
            foreach (GameObject go in tree) go._destroying = true;
            foreach (GameObject go in tree)
                foreach (Component c in go._components.ToArray())
                    if (c is MonoBehaviour mb && mb._awoken && mb.Alive) Lifecycle.Call(mb, "OnDestroy");
            _transform.Detach();
            foreach (GameObject go in tree)
            {
                foreach (Component c in go._components) c._destroyed = true;
                go._destroyed = true;
            }
        }

        private void Gather(List<GameObject> tree)
        {
            tree.Add(this);
            foreach (Transform child in _transform._children) child.gameObject.Gather(tree);
        }

        // Copies this object and its subtree; map records every original object and component with its copy.
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(this, true);
            map[this] = copy;
            foreach (Component c in _components)
            {
                if (!c.Alive) continue;
                var cc = (Component)c.CloneShallow();
                cc._gameObject = copy;
                copy._components.Add(cc);
                map[c] = cc;
                if (c == _transform) copy._transform = (Transform)cc;
            }
            copy._transform._parent = null;
            copy._transform._children = new List<Transform>();
            foreach (Transform child in _transform._children)
            {
                GameObject childCopy = child.gameObject.CopyTree(map);
                childCopy._transform._parent = copy._transform;
                copy._transform._children.Add(childCopy._transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null) _gameObject.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        /// <summary>
        /// This stub does a plain string comparison, unlike Unity, which reports an error for a tag
        /// that is not defined.
        /// </summary>
        public bool CompareTag(string t) => _gameObject.tag == t;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal void DestroyComponent()
        {
            // Already going with its whole object, whose destruction calls OnDestroy once.
            if (_gameObject != null && _gameObject._destroying) return;
            if (this is MonoBehaviour mb && mb._awoken) Lifecycle.Call(mb, "OnDestroy");
            _gameObject?._components.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag in this stub, unlike Unity, which calls OnEnable or
        /// OnDisable when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => Alive && enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        internal override void OnCloned(Dictionary<Object, Object> map)
        {
            _awoken = false;
            _started = false;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake runs in this stub, unlike Unity, which also calls OnEnable on a newly
            // created ScriptableObject.
            Lifecycle.Call(so, "Awake");
            return so;
        }
    }

    public static class Resources
    {
        /// <summary>A live object of type T with that name (the first made).</summary>
        public static T Load<T>(string path) where T : Object
        {
            // This stub matches a live object by name, unlike Unity, which loads an asset from a
            // Resources folder by its path and can return one that is not yet in memory.
            foreach (Object o in World.Snapshot())
                if (o is T t && o.Alive && o.name == path) return t;
            return null;
        }

        /// <summary>Every live object of type T: assets and inactive objects included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in World.Snapshot())
                if (o is T t && o.Alive) found.Add(t);
            return found.ToArray();
        }
    }

    /// <summary>The registry of live objects, in creation order.</summary>
    internal static class World
    {
        private static readonly List<Object> _objects = new List<Object>();
        private static int _nextId;
        private static int _deadSinceCompact;

        public static void Register(Object o)
        {
            o._id = ++_nextId;
            _objects.Add(o);
        }

        /// <summary>A copy of the live list, safe against objects made or destroyed while it is walked.</summary>
        public static List<Object> Snapshot()
        {
            if (++_deadSinceCompact > 64)
            {
                _objects.RemoveAll(o => o._destroyed);
                _deadSinceCompact = 0;
            }
            var list = new List<Object>(_objects.Count);
            foreach (Object o in _objects)
                if (!o._destroyed) list.Add(o);
            return list;
        }

        public static bool IsActive(Object o) => o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        /// <summary>Destroys every object (behaviours get OnDestroy) and forgets them all.</summary>
        public static void DestroyAll()
        {
            foreach (Object o in Snapshot())
                if (o is GameObject go && go.transform._parent == null) Object.Destroy(go);
            foreach (Object o in Snapshot()) Object.Destroy(o);
            // Anything an OnDestroy made on the way dies with the rest.
            foreach (Object o in _objects) o._destroyed = true;
            _objects.Clear();
        }
    }

    /// <summary>Finds and calls a behaviour's message methods by reflection, printing their exceptions like Unity's console.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string message)
        {
            if (_methods.TryGetValue((type, message), out MethodInfo m)) return m;
            // The most derived declaration wins; private methods of base types count too.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            _methods[(type, message)] = m;
            return m;
        }

        public static void Awake(MonoBehaviour mb)
        {
            mb._awoken = true;
            Call(mb, "Awake");
        }

        /// <summary>Calls through MethodInfo.Invoke so Harmony patches on the method take.</summary>
        public static void Call(Object target, string message)
        {
            MethodInfo m = Find(target.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Console.Error.WriteLine(e.InnerException.ToString());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.ToString());
            }
        }
    }
}
