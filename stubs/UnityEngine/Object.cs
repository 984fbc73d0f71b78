// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour: objects that hold their state; a destroyed one compares equal to null, as in Unity.
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        internal bool destroyed;
        public override bool WasCollected => destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        public static bool operator ==(Object? a, Object? b)
        {
            var aNull = a is null || a.destroyed;
            var bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => o is not null && !o.destroyed;
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name;

        public static void Destroy(Object? obj) => Destroy(obj, 0f);

        public static void Destroy(Object? obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            // A delay of zero or less destroys the object at once, so it reads as null on the very
            // next line; Unity defers even Destroy(obj) until the current frame's update has
            // finished.
            if (t <= 0f) StandIn.Engine.DestroyNow(obj);
            else StandIn.Engine.DestroyLater(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object? obj) => Destroy(obj, 0f);
        public static void DontDestroyOnLoad(Object obj) => StandIn.Engine.KeepAcrossLevels(obj);

        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => StandIn.Engine.Live<T>().ToArray();

        public static Object[] FindObjectsOfType(Il2CppSystem.Type type) => StandIn.Engine.Live<Object>().Where(type.Managed.IsInstanceOfType).ToArray();

        public static T Instantiate<T>(T original) where T : Object => StandIn.Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => StandIn.Engine.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = StandIn.Engine.Clone(original, null);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            StandIn.Engine.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            // Every MonoBehaviour on this object gets OnEnable or OnDisable, including disabled
            // ones, and children are not told; Unity calls only enabled behaviours, and also those
            // on children whose active-in-hierarchy state changes.
            foreach (var b in components.OfType<MonoBehaviour>().ToList())
                StandIn.Engine.Call(b, value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // The IL2CPP runtime only creates managed classes that were injected into it first.
            if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.IsTypeRegisteredInIl2Cpp(type))
                throw new NotSupportedException($"{type.FullName} was not registered with ClassInjector.RegisterTypeInIl2Cpp before AddComponent.");
            var component = StandIn.Engine.Create(type);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour mb) StandIn.Engine.Awaken(mb);
            return component;
        }

        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault(c => c is not Object o || o);
        public Component? GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T? component) where T : class => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public T? GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();
        public T? GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
            => transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T? GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        /// <summary>
        /// Only a whole-name match is tried, so a slash-separated path, which Unity's Find walks
        /// down the hierarchy, is compared as a plain name.
        /// </summary>
        public static GameObject? Find(string name) => StandIn.Engine.Live<GameObject>().FirstOrDefault(g => g.name == name);
        /// <summary>
        /// The result has only a Transform and is named after the enum value; Unity also adds a
        /// MeshFilter, a MeshRenderer and a matching collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        private GameObject? _gameObject;
        internal void Attach(GameObject owner) => _gameObject = owner;

        public GameObject gameObject => _gameObject!;
        public Transform transform => gameObject.transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Component? GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T? component) where T : class => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T? GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T? GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                // The callback fires even when the GameObject is inactive, whereas Unity calls
                // OnEnable and OnDisable only on behaviours of an active object.
                if (this is MonoBehaviour mb) StandIn.Engine.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        internal bool started;
        internal readonly List<Coroutine> coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step(); // runs to its first yield at once, as Unity does
            return c;
        }

        /// <summary>Stops the routine with this one's Pointer (a wrapper made from a kept pointer finds it too).</summary>
        public void StopCoroutine(Coroutine? routine)
        {
            if (routine == null) return;
            foreach (var c in coroutines.Where(c => c.Pointer == routine.Pointer).ToList())
            {
                c.done = true;
                coroutines.Remove(c);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.Runs(routine)).ToList()) StopCoroutine(c);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines.ToList()) StopCoroutine(c);
        }

        /// <summary>
        /// The delayed call runs as a coroutine, so StopAllCoroutines cancels it here; in Unity
        /// only CancelInvoke does.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));

        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            StandIn.Engine.Call(this, methodName);
        }
    }

    public class YieldInstruction : Il2CppObjectBase
    {
        public YieldInstruction() { }
        public YieldInstruction(IntPtr pointer) : base(pointer) { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) => Seconds = seconds;
        internal float Seconds { get; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float seconds) => Seconds = seconds;
        internal float Seconds { get; }
    }

    /// <summary>
    /// Yielding either of these resumes the coroutine on the next frame, not at the end of the
    /// current frame or after a physics step as in Unity.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A running routine, stepped once a frame after its owner's Update.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new();
        private float _resumeAt = float.MinValue;
        private bool _realtime;
        private Coroutine? _waitingOn;
        internal bool done;
        private int _steppedFrame = -1;

        public Coroutine(IntPtr pointer) : base(pointer) { _owner = null!; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => _stack.Contains(routine);
        public bool IsDone => done;

        internal void Step()
        {
            if (done || _steppedFrame == Time.frameCount) return;
            _steppedFrame = Time.frameCount;
            var now = _realtime ? Time.unscaledTime : Time.time;
            if (now < _resumeAt) return;
            if (_waitingOn != null && !_waitingOn.done) return;
            _waitingOn = null;
            _resumeAt = float.MinValue;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        _realtime = false;
                        _resumeAt = Time.time + w.Seconds;
                        return;
                    case WaitForSecondsRealtime w:
                        _realtime = true;
                        _resumeAt = Time.unscaledTime + w.Seconds;
                        return;
                    case Coroutine c:
                        _waitingOn = c;
                        return;
                    default:
                        return; // null and every other value: resume next frame
                }
            }
            done = true;
            _owner.coroutines.Remove(this);
        }
    }
}
