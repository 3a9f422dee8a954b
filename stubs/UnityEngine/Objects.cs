// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour and Transform,
// with a live world of GameObjects, the component lifecycle and the transform hierarchy.
//
// Lifecycle, as Unity runs it: a component added to a GameObject that is active in the hierarchy gets
// Awake and then OnEnable at once (a component added to an inactive GameObject gets them when the
// GameObject is first activated); Start runs in the next Engine.Step before the component's first
// FixedUpdate/Update; SetActive and enabled run OnEnable/OnDisable; Destroy runs OnDisable and
// OnDestroy at once and the object compares equal to null from then on. Lifecycle methods are found
// by name, at any visibility, on the component's type or its bases. Exceptions they throw are logged
// through Debug.LogException and the frame goes on, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model with two static lists: every Object made is kept for Loaded
    /// until ForgetLoaded clears it, and registered GameObjects form the world that Find,
    /// FindObjectsOfType and DestroyAll walk. A GameObject keeps its components in a list that
    /// starts with its Transform, and that Transform holds the parent and child links. SetActive,
    /// SetParent, AddComponent, the enabled setter and Instantiate all end in RefreshState on the
    /// affected components. RefreshState decides from activeInHierarchy and SelfEnabled which
    /// virtual OnEngine hooks to run, and MonoBehaviour maps those hooks onto methods that
    /// Lifecycle finds by name.
    /// </summary>
    public class Object
    {
        private static int _nextInstanceId = 1;
        private static readonly List<Object> _loaded = new List<Object>();

        private int _instanceId = _nextInstanceId++;
        private string _name = string.Empty;
        internal bool _destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value;

        protected Object() => _loaded.Add(this);

        /// <summary>Every object made since the last Engine.Reset that is not destroyed, assets included.</summary>
        internal static IEnumerable<Object> Loaded() => _loaded.FindAll(o => !o._destroyed);

        internal static void ForgetLoaded() => _loaded.Clear();

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) =>
            other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => _instanceId;

        public int GetInstanceID() => _instanceId;

        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Destroys the object at once: OnDisable/OnDestroy run, it leaves the world and then
        /// compares equal to null. A GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // Destruction happens at once here, so the object reads as null on the very next line,
            // unlike Unity, which carries out Destroy after the current Update loop.
            obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>Nothing to do here: the stand-in has one scene, and only Engine.Reset clears it.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyNow() => _destroyed = true;

        /// <summary>Every live component (or GameObject) of type T on GameObjects active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (GameObject go in GameObject.Snapshot())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (go is T self) result.Add(self);
                foreach (Component c in go._components)
                {
                    if (c is T t && !c._destroyed) result.Add(t);
                }
            }
            return result.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>As Instantiate(original, parent); with instantiateInWorldSpace the copy keeps the
        /// original's world position and rotation instead of its local ones.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject sourceGo = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            T copy = Instantiate(original, parent);
            if (instantiateInWorldSpace && sourceGo != null)
            {
                GameObject copyGo = copy is GameObject cg ? cg : ((Component)(Object)copy).gameObject;
                copyGo.transform.position = sourceGo.transform.position;
                copyGo.transform.rotation = sourceGo.transform.rotation;
            }
            return copy;
        }

        /// <summary>Copies the object. A GameObject (or a component's GameObject) is copied with its whole
        /// hierarchy and components; component fields are copied shallowly, with references to objects
        /// inside the copied hierarchy pointing to their copies. The copy of the root is named
        /// "&lt;name&gt;(Clone)" and keeps its local position under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (sourceGo == null)
            {
                Object copy = original.CloneObject();
                copy._name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject cloneRoot = CloneHierarchy(sourceGo, parent, map);
            cloneRoot.name = sourceGo.name + "(Clone)";
            foreach (Object clone in map.Values)
            {
                if (clone is Component comp && !(comp is Transform)) RemapFields(comp, map);
            }
            cloneRoot.RefreshSubtree();
            return (T)map[original];
        }

        /// <summary>Instantiate(original, parent), with the copy placed at a world position and rotation.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent);
            Transform t = copy is GameObject go ? go.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        private static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType(), false);
            clone._activeSelf = source._activeSelf;
            clone.tag = source.tag;
            map[source] = clone;
            Transform st = source.transform;
            Transform ct = clone.transform;
            map[st] = ct;
            ct._localPosition = st._localPosition;
            ct._localRotation = st._localRotation;
            ct._localScale = st._localScale;
            if (parent != null) ct.AttachTo(parent);
            foreach (Component comp in source._components)
            {
                if (comp is Transform || comp._destroyed) continue;
                var copy = (Component)comp.CloneObject();
                copy._gameObject = clone;
                clone._components.Add(copy);
                map[comp] = copy;
            }
            foreach (Transform child in st._children.ToArray())
            {
                CloneHierarchy(child.gameObject, ct, map);
            }
            GameObject.Register(clone);
            return clone;
        }

        private static void RemapFields(Component comp, Dictionary<Object, Object> map)
        {
            for (Type type = comp.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                if (type.Assembly == typeof(Object).Assembly) continue;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                       BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(comp);
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                    {
                        f.SetValue(comp, mapped);
                    }
                    else if (value is Object[] array && f.FieldType.IsArray)
                    {
                        var copy = (Object[])Array.CreateInstance(f.FieldType.GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++)
                        {
                            copy[i] = array[i] != null && map.TryGetValue(array[i], out Object m) ? m : array[i];
                        }
                        f.SetValue(comp, copy);
                    }
                }
            }
        }

        /// <summary>A shallow copy, alive and with a fresh identity.</summary>
        internal virtual Object CloneObject()
        {
            // MemberwiseClone copies every field, serialized or not, and leaves reference-type
            // fields such as lists shared with the original. Unity's Instantiate copies through
            // its serializer instead, which gives serialized lists their own copies and does not
            // carry over non-serialized fields.
            var copy = (Object)MemberwiseClone();
            copy._destroyed = false;
            copy._instanceId = _nextInstanceId++;
            _loaded.Add(copy);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> _world = new List<GameObject>();

        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, typeof(Transform), true)
        {
        }

        /// <summary>A GameObject with the given components; a RectTransform among them becomes its transform.</summary>
        public GameObject(string name, params Type[] components)
            : this(name, Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), true)
        {
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        internal GameObject(string name, Type transformType, bool register)
        {
            this.name = name;
            var transform = (Transform)Activator.CreateInstance(transformType, true);
            transform._gameObject = this;
            _components.Add(transform);
            if (register) Register(this);
        }

        internal static void Register(GameObject go) => _world.Add(go);

        internal static GameObject[] Snapshot() => _world.ToArray();

        public Transform transform => (Transform)_components[0];

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        /// <summary>
        /// Any string is accepted in this stub, unlike Unity, whose tag setter throws for a tag
        /// that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t._parent)
                {
                    if (!t.gameObject._activeSelf) return false;
                }
                return !_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshSubtree();
        }

        /// <summary>Brings every component below this GameObject in line with whether it is live now
        /// (Awake on first activation, OnEnable/OnDisable on changes).</summary>
        internal void RefreshSubtree()
        {
            if (_destroyed) return;
            foreach (Component c in _components.ToArray()) c.RefreshState();
            foreach (Transform child in transform._children.ToArray()) child.gameObject.RefreshSubtree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c is MonoBehaviour) EmptySerializedCollections(c);
            c._gameObject = this;
            _components.Add(c);
            c.RefreshState();
            return c;
        }

        /// <summary>As Unity's serializer does, gives a behaviour's serialized arrays and lists that are null an empty value.</summary>
        private static void EmptySerializedCollections(Component c)
        {
            foreach (var field in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.GetValue(c) != null || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false))) continue;
                if (field.FieldType.IsArray)
                {
                    field.SetValue(c, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                }
                else if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    field.SetValue(c, Activator.CreateInstance(field.FieldType));
                }
            }
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>() => Collect<T>(false, false, true);

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject go in Descendants(this))
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => Collect<T>(true, false, false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(true, false, includeInactive);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => Collect<T>(false, true, includeInactive);

        private T[] Collect<T>(bool children, bool parents, bool includeInactive)
        {
            var result = new List<T>();
            IEnumerable<GameObject> gos = children ? Descendants(this) : parents ? Ancestors(this) : new[] { this };
            foreach (GameObject go in gos)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go._components)
                {
                    if (!c._destroyed && c is T t) result.Add(t);
                }
            }
            return result.ToArray();
        }

        private static IEnumerable<GameObject> Descendants(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform._children.ToArray())
            {
                foreach (GameObject go in Descendants(child.gameObject)) yield return go;
            }
        }

        private static IEnumerable<GameObject> Ancestors(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t._parent) yield return t.gameObject;
        }

        /// <summary>The first live GameObject active in the hierarchy with this name.</summary>
        public static GameObject Find(string name)
        {
            // Only a whole name matches in this stub: unlike Unity, a name containing '/' is not
            // treated as a path through the hierarchy, so such a name finds nothing unless a
            // GameObject is literally named that way.
            foreach (GameObject go in _world)
            {
                if (!go._destroyed && go.activeInHierarchy && go.name == name) return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (Component c in _components.ToArray())
            {
                if (!(c is Transform)) c.DestroyNow();
            }
            foreach (Transform child in transform._children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            transform.Detach();
            transform._destroyed = true;
            _destroyed = true;
            _world.Remove(this);
        }

        /// <summary>Destroys every GameObject in the world (Engine.Reset).</summary>
        internal static void DestroyAll()
        {
            foreach (GameObject go in _world.ToArray())
            {
                try
                {
                    go.DestroyNow();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            _world.Clear();
        }

        internal override Object CloneObject() => throw new InvalidOperationException();
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;
        internal bool _live;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public bool CompareTag(string tag) => _gameObject.tag == tag;

        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (_gameObject != null) _gameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => _gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => _gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);

        /// <summary>Whether the component itself is switched on (Behaviour.enabled; always for others).</summary>
        internal virtual bool SelfEnabled => true;

        /// <summary>Runs the lifecycle steps owed now: Awake on first activation, then OnEnable/OnDisable.</summary>
        internal void RefreshState()
        {
            if (_destroyed || _gameObject == null) return;
            bool goActive = _gameObject.activeInHierarchy;
            if (goActive && !_awoken)
            {
                _awoken = true;
                OnEngineAwake();
                if (_destroyed) return;
                goActive = _gameObject.activeInHierarchy;
            }
            bool shouldLive = goActive && SelfEnabled;
            if (shouldLive && !_live)
            {
                _live = true;
                OnEngineEnable();
            }
            else if (!shouldLive && _live)
            {
                _live = false;
                OnEngineDisable();
            }
        }

        internal virtual void OnEngineAwake() { }
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
        internal virtual void OnEngineDestroy() { }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (_live)
            {
                _live = false;
                OnEngineDisable();
            }
            if (_awoken) OnEngineDestroy();
            _destroyed = true;
            _gameObject?._components.Remove(this);
            Engine.Forget(this);
        }

        internal override Object CloneObject()
        {
            var copy = (Component)base.CloneObject();
            copy._awoken = false;
            copy._live = false;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                RefreshState();
            }
        }

        public bool isActiveAndEnabled => _live;

        internal override bool SelfEnabled => _enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        internal override void OnEngineAwake() => Lifecycle.Call(this, "Awake");

        internal override void OnEngineEnable() => Lifecycle.Call(this, "OnEnable");

        internal override void OnEngineDisable()
        {
            Lifecycle.Call(this, "OnDisable");
            // Deactivating the GameObject (not just disabling the behaviour) stops its coroutines.
            if (!_gameObject.activeInHierarchy) Engine.StopCoroutines(this, null);
        }

        internal override void OnEngineDestroy() => Lifecycle.Call(this, "OnDestroy");

        internal override Object CloneObject()
        {
            var copy = (MonoBehaviour)base.CloneObject();
            copy._started = false;
            return copy;
        }

        /// <summary>Starts a coroutine and runs it up to its first yield at once.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(this, routine);

        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(this, routine);

        public void StopAllCoroutines() => Engine.StopCoroutines(this, null);

        /// <summary>Calls the method of that name (any visibility, no parameters) after time seconds.</summary>
        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Engine.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);

        public bool IsInvoking() => Engine.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
    }

    /// <summary>Finds and calls lifecycle methods by name, cached per type.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (_cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                      BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            _cache[(type, name)] = m;
            return m;
        }

        internal static bool Has(MonoBehaviour b, string name) => Find(b.GetType(), name) != null;

        /// <summary>Calls a message method on any object (used for ScriptableObject's Awake/OnEnable).</summary>
        internal static void CallOn(object target, string name)
        {
            MethodInfo m = null;
            for (Type t = target.GetType(); t != null && m == null && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                      BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            try
            {
                m?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Calls the method if the type has it; exceptions are logged, as Unity does.</summary>
        internal static object Call(MonoBehaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }
    }

    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition = Vector3.zero;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        protected Transform()
        {
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Moves under parent; with worldPositionStays the world position and rotation are kept.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Detach();
            if (parent != null) AttachTo(parent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            gameObject.RefreshSubtree();
        }

        internal void AttachTo(Transform parent)
        {
            _parent = parent;
            parent._children.Add(this);
        }

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        /// <summary>The descendant at a "child/grandchild" path of names, or null.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(_localPosition) : _localPosition;
            set => _localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => _localRotation = Quaternion.Normalize(_parent != null ? Quaternion.Inverse(_parent.rotation) * value : value);
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        /// <summary>Local point to world point.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return _parent != null ? _parent.TransformPoint(p) : p;
        }

        /// <summary>Local direction to world direction, rotated and scaled but not moved.</summary>
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = _localRotation * Vector3.Scale(_localScale, vector);
            return _parent != null ? _parent.TransformVector(v) : v;
        }

        /// <summary>World point to local point.</summary>
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = _parent != null ? _parent.InverseTransformPoint(point) : point;
            p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(p.x, _localScale.x), Div(p.y, _localScale.y), Div(p.z, _localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        /// <summary>Rotates by Euler angles in degrees about the local axes.</summary>
        public void Rotate(Vector3 eulers) => localRotation = _localRotation * Quaternion.Euler(eulers);

        /// <summary>Rotates by angle degrees about axis, taken in this transform's own frame (Self) or the world's.</summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        /// <summary>World direction to local direction (rotation only).</summary>
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        internal override Object CloneObject() => throw new InvalidOperationException();
    }
}
