// Stand-in for UnityEngine's object model, written for this project: Object, GameObject,
// Component, Behaviour, MonoBehaviour and coroutines, with the life cycle that Unity runs
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy), deferred Destroy,
// Instantiate and the object searches. Nothing is rendered; EngineLoop runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public partial class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        private string _name = string.Empty;
        internal bool _destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? string.Empty; }
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(other, null) || other is Object)
                return this == (Object)other;
            return false;
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o._destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
                return;
            EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj))
                return;
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c)
                go = c.gameObject;
            if (go == null)
                return;
            // Called on a child object, this marks that child's whole root hierarchy as surviving
            // scene loads. Unity applies DontDestroyOnLoad only to root objects, or to components
            // on root objects, and for anything else it logs a warning.
            go.transform.root.gameObject._sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        /// <summary>
        /// Stand-in extra: turns an object into a prefab asset. It leaves the scene, gets no
        /// life-cycle calls, survives scene loads and is not found by FindObjectsByType;
        /// Instantiate of it gives a live scene object.
        /// </summary>
        public static void MarkAsPrefab(GameObject go)
        {
            if (go == null)
                return;
            go.transform.SetParent(null, false);
            foreach (Transform t in go.transform.Subtree())
            {
                t.gameObject._isPrefab = true;
                foreach (Component c in t.gameObject._components)
                {
                    if (c is Behaviour b)
                        EngineLoop.Behaviours.Remove(b);
                }
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiator.Clone(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiator.Clone(original, parent, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return Instantiator.Clone(original, parent, worldPositionStays, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiator.Clone(original, null, false, new Pose(position, rotation));
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // The sort mode is ignored: results come in the order the game objects were created,
            // with each object's components in the order they were added. Unity sorts by instance
            // ID when InstanceID is asked for.
            return FindAll<T>(false, false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object
        {
            // The sort mode is ignored here too, so InstanceID gives creation order rather than
            // Unity's sort by instance ID.
            return FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, false).ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            List<T> all = FindAll<T>(false, false);
            return all.Count > 0 ? all[0] : null;
        }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> all = FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, false);
            return all.Count > 0 ? all[0] : null;
        }

        internal static List<T> FindAll<T>(bool includeInactive, bool includePrefabs) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go._destroyed || (go._isPrefab && !includePrefabs))
                    continue;
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                if (go is T asGo)
                {
                    found.Add(asGo);
                    continue;
                }
                foreach (Component c in go._components)
                {
                    if (c is T match)
                        found.Add(match);
                }
            }
            return found;
        }
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _isPrefab;
        internal int _sceneHandle;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _sceneHandle = SceneManager.GetActiveScene().handle;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            All.Add(this);
            foreach (Type t in components)
            {
                if (t != typeof(RectTransform) && t != typeof(Transform))
                    AddComponent(t);
            }
        }

        public Transform transform
        {
            get { return _transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || _isPrefab || !_activeSelf)
                    return false;
                Transform parent = _transform._parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public Scene scene
        {
            get { return SceneManager.GetSceneByHandle(_transform.root.gameObject._sceneHandle); }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed)
                return;
            List<Transform> nodes = _transform.Subtree();
            bool[] before = EngineLoop.ActiveStates(nodes);
            _activeSelf = value;
            EngineLoop.ApplyActivation(nodes, before);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (componentType == typeof(RectTransform) && !(_transform is RectTransform))
                    _transform.ReplaceWithRect();
                return _transform;
            }
            // No RequireComponent or DisallowMultipleComponent attribute is checked, so required
            // components are not added and duplicate components are accepted. Unity's AddComponent
            // honours both attributes.
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is Behaviour b && !_isPrefab)
            {
                EngineLoop.Behaviours.Add(b);
                if (activeInHierarchy)
                    EngineLoop.Activate(b);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T match && !c._destroyed)
                    return match;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c) && !c._destroyed)
                    return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in _components)
            {
                if (c is T match && !c._destroyed)
                    found.Add(match);
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            foreach (Transform t in _transform.Subtree())
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy && !go._isPrefab)
                    continue;
                if (!includeInactive && go._isPrefab && !go._activeSelf)
                    continue;
                foreach (Component c in go._components)
                {
                    if (c is T match && !c._destroyed)
                        found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !t.gameObject._isPrefab)
                    continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;
        internal bool _started;
        internal bool _enableCalled;

        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        public Transform transform
        {
            get { return _gameObject != null ? _gameObject._transform : null; }
        }

        public override string name
        {
            get { return _gameObject != null ? _gameObject.name : base.name; }
            set
            {
                if (_gameObject != null)
                    _gameObject.name = value;
                else
                    base.name = value;
            }
        }

        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return _gameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return _gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return _gameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return _gameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return _gameObject.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return _gameObject.GetComponentInParent<T>(includeInactive);
        }
    }

    public partial class Behaviour : Component
    {
        [SerializeField]
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                if (_gameObject == null || !_gameObject.activeInHierarchy)
                    return;
                if (value)
                    EngineLoop.Activate(this);
                else
                    EngineLoop.Deactivate(this, false);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return _enabled && _gameObject != null && _gameObject.activeInHierarchy; }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal bool Done;
        internal float WaitUntilTime;
        internal int ResumeFrame;
        internal Coroutine WaitFor;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine is started and stepped at once whatever the owner's state. Unity refuses
            // to start a coroutine on an inactive game object, logs an error and returns null.
            Coroutine c = new Coroutine { Owner = this };
            c.Routines.Push(routine);
            EngineLoop.Coroutines.Add(c);
            EngineLoop.Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.Done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.Coroutines)
            {
                if (c.Owner == (object)this)
                    c.Done = true;
            }
        }
    }

    internal struct Pose
    {
        public Vector3 Position;
        public Quaternion Rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            Position = position;
            Rotation = rotation;
        }
    }

    /// <summary>
    /// Stand-in extra: the player loop. The host program and the tests call RunFrame; each frame
    /// runs Start for new behaviours, Update, the coroutines, LateUpdate, then the deferred
    /// destroys.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            foreach (Behaviour b in Behaviours.ToArray())
            {
                if (!b._started && b.isActiveAndEnabled && !b._destroyed)
                {
                    b._started = true;
                    object result = Invoke(b, "Start");
                    if (result is IEnumerator routine && b is MonoBehaviour mb)
                        mb.StartCoroutine(routine);
                }
            }
            // Only Start, Update, the coroutines and LateUpdate run in a frame. Unity's player
            // loop also calls FixedUpdate in its physics steps, and no FixedUpdate message is ever
            // sent here.
            RunPhase("Update");
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (c.Done || c.ResumeFrame > Time.frameCount || Time.time < c.WaitUntilTime)
                    continue;
                if (c.WaitFor != null && !c.WaitFor.Done)
                    continue;
                Step(c);
            }
            Coroutines.RemoveAll(c => c.Done);
            RunPhase("LateUpdate");
            Input.EndFrame();
            FlushDestroys();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
                RunFrame();
        }

        /// <summary>Quits as Unity does: OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (Behaviour b in Behaviours.ToArray())
            {
                if (b.isActiveAndEnabled)
                    Invoke(b, "OnApplicationQuit");
            }
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go._destroyed && !go._isPrefab && go.transform.parent == null)
                    DestroyNow(go);
            }
            _pendingDestroy.Clear();
        }

        private static void RunPhase(string method)
        {
            foreach (Behaviour b in Behaviours.ToArray())
            {
                if (b._started && b.isActiveAndEnabled && !b._destroyed)
                    Invoke(b, method);
            }
        }

        internal static void Step(Coroutine c)
        {
            try
            {
                while (c.Routines.Count > 0)
                {
                    IEnumerator top = c.Routines.Peek();
                    if (!top.MoveNext())
                    {
                        c.Routines.Pop();
                        continue;
                    }
                    object current = top.Current;
                    c.WaitFor = null;
                    c.WaitUntilTime = 0f;
                    c.ResumeFrame = Time.frameCount + 1;
                    if (current is WaitForSeconds wait)
                        c.WaitUntilTime = Time.time + wait.Seconds;
                    else if (current is Coroutine other)
                        c.WaitFor = other;
                    else if (current is IEnumerator nested)
                    {
                        c.Routines.Push(nested);
                        continue;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            c.Done = true;
        }

        internal static object Invoke(Component c, string method)
        {
            MethodInfo m = FindMethod(c.GetType(), method);
            if (m == null)
                return null;
            try
            {
                return m.Invoke(c, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
                return null;
            }
        }

        private static MethodInfo FindMethod(Type type, string method)
        {
            (Type, string) key = (type, method);
            MethodInfo found;
            if (_methods.TryGetValue(key, out found))
                return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            _methods[key] = found;
            return found;
        }

        internal static bool[] ActiveStates(List<Transform> nodes)
        {
            bool[] states = new bool[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
                states[i] = nodes[i].gameObject.activeInHierarchy;
            return states;
        }

        internal static void ApplyActivation(List<Transform> nodes, bool[] before)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                GameObject go = nodes[i].gameObject;
                if (go._destroyed || before[i] == go.activeInHierarchy)
                    continue;
                bool nowActive = go.activeInHierarchy;
                foreach (Component c in go._components.ToArray())
                {
                    if (!(c is Behaviour b) || b._destroyed)
                        continue;
                    if (nowActive)
                        Activate(b);
                    else
                        Deactivate(b, true);
                }
            }
        }

        internal static void Activate(Behaviour b)
        {
            if (!b._awoken)
            {
                b._awoken = true;
                Invoke(b, "Awake");
            }
            if (b.enabled && !b._enableCalled && !b._destroyed && b.gameObject.activeInHierarchy)
            {
                b._enableCalled = true;
                Invoke(b, "OnEnable");
            }
        }

        internal static void Deactivate(Behaviour b, bool stopCoroutines)
        {
            if (b._enableCalled)
            {
                b._enableCalled = false;
                Invoke(b, "OnDisable");
            }
            if (stopCoroutines && b is MonoBehaviour mb)
                mb.StopAllCoroutines();
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!_pendingDestroy.Contains(obj))
                _pendingDestroy.Add(obj);
        }

        private static void FlushDestroys()
        {
            while (_pendingDestroy.Count > 0)
            {
                Object[] batch = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
                foreach (Object o in batch)
                    DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                List<Transform> nodes = go.transform.Subtree();
                foreach (Transform t in nodes)
                {
                    foreach (Component c in t.gameObject._components.ToArray())
                    {
                        if (c is Behaviour b)
                            Deactivate(b, true);
                    }
                }
                foreach (Transform t in nodes)
                {
                    foreach (Component c in t.gameObject._components.ToArray())
                        FinishComponent(c);
                    GameObject.All.Remove(t.gameObject);
                    t.gameObject._destroyed = true;
                }
                if (go.transform._parent != null)
                    go.transform._parent._children.RemoveAll(c => ReferenceEquals(c, go.transform));
                return;
            }
            if (obj is Component comp && !(comp is Transform))
            {
                if (comp is Behaviour b)
                    Deactivate(b, true);
                FinishComponent(comp);
                if (comp.gameObject != null)
                    comp.gameObject._components.RemoveAll(c => ReferenceEquals(c, comp));
                return;
            }
            // A Transform passed to Destroy or DestroyImmediate ends up here and is only flagged.
            // From then on it compares equal to null, while its game object and children stay
            // alive. Unity refuses to destroy a Transform component and logs an error instead.
            obj._destroyed = true;
        }

        private static void FinishComponent(Component c)
        {
            if (c._destroyed)
                return;
            if (c is Behaviour b)
            {
                if (b._awoken)
                    Invoke(b, "OnDestroy");
                Behaviours.Remove(b);
            }
            c._destroyed = true;
        }
    }

    /// <summary>
    /// Copies a hierarchy for Instantiate: every object and component, with serialized fields
    /// copied and references into the copied hierarchy pointed at the copies. Runtime event
    /// listeners are not copied.
    /// </summary>
    internal static class Instantiator
    {
        public static T Clone<T>(T original, Transform parent, bool worldPositionStays, Pose? pose) where T : Object
        {
            GameObject sourceRoot = original as GameObject;
            if (sourceRoot == null && original is Component oc)
                sourceRoot = oc.gameObject;
            if (sourceRoot == null)
                throw new ArgumentException("Only game objects and components can be instantiated here.");

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            List<Transform> sourceNodes = sourceRoot.transform.Subtree();
            List<GameObject> copies = new List<GameObject>();
            foreach (Transform st in sourceNodes)
            {
                GameObject sgo = st.gameObject;
                GameObject cgo = st is RectTransform
                    ? new GameObject(sgo.name, typeof(RectTransform))
                    : new GameObject(sgo.name);
                cgo._activeSelf = sgo._activeSelf;
                cgo._transform.CopyLocalFrom(st);
                map[sgo] = cgo;
                map[st] = cgo._transform;
                copies.Add(cgo);
                if (st._parent != null && st != sourceRoot.transform)
                {
                    Transform copyParent = (Transform)map[st._parent];
                    cgo._transform._parent = copyParent;
                    copyParent._children.Add(cgo._transform);
                }
                foreach (Component sc in sgo._components)
                {
                    if (sc is Transform || sc._destroyed)
                        continue;
                    Component cc = (Component)Activator.CreateInstance(sc.GetType(), true);
                    cc._gameObject = cgo;
                    cgo._components.Add(cc);
                    map[sc] = cc;
                }
            }
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component sc && !(sc is Transform))
                    CopyFields(sc, (Component)pair.Value, map);
            }

            GameObject root = copies[0];
            root.name = sourceRoot.name + "(Clone)";
            if (parent != null)
                root.transform.SetParent(parent, worldPositionStays);
            if (pose.HasValue)
            {
                root.transform.position = pose.Value.Position;
                root.transform.rotation = pose.Value.Rotation;
            }

            List<Transform> nodes = root.transform.Subtree();
            foreach (Transform t in nodes)
            {
                foreach (Component c in t.gameObject._components)
                {
                    if (c is Behaviour b)
                        EngineLoop.Behaviours.Add(b);
                }
            }
            EngineLoop.ApplyActivation(nodes, new bool[nodes.Count]);
            return (T)map[original];
        }

        private static void CopyFields(Component source, Component copy, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour))
                    continue;
                bool engineType = t.Namespace != null
                    && (t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal)
                        || t.Namespace.StartsWith("TMPro", StringComparison.Ordinal));
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly);
                foreach (FieldInfo f in fields)
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly && !engineType)
                        continue;
                    if (!f.IsPublic && !engineType && f.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    object value = f.GetValue(source);
                    if (value is UnityEventBase)
                    {
                        f.SetValue(copy, Activator.CreateInstance(value.GetType()));
                        continue;
                    }
                    f.SetValue(copy, Remap(value, map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
            {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : o;
            }
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType
                && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    copy.Add(Remap(item, map));
                return copy;
            }
            // Values that are not engine objects are returned as the same instance. These include
            // arrays and lists of other element types and instances of serializable classes, so
            // the original and the copy share them. Unity's Instantiate gives the copy its own
            // copies of such serialized values.
            return value;
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(Object a, Object b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(Object o)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only game objects, their components and objects marked as prefabs are searched,
            // including inactive ones. Unity's FindObjectsOfTypeAll also returns loaded assets
            // such as materials, meshes and textures.
            return Object.FindAll<T>(true, true).ToArray();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            _listeners.Remove(call);
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
                call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            _listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            _listeners.Remove(call);
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _listeners.ToArray())
                call(arg0);
        }
    }
}
