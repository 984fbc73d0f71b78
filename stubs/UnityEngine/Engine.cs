// Stand-in for the Unity player loop: not a Unity type. The host steps frames here; each frame runs every live
// MonoBehaviour's Start/Update/LateUpdate and its coroutines, then the game's own per-frame updates.
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    public static class Engine
    {
        /// <summary>
        /// Every frame adds exactly this much time, so timings repeat the same way from run to run.
        /// In Unity, frame time follows the real clock and varies.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;

        private static readonly List<Object> Objects = new();
        private static readonly HashSet<Object> Kept = new();
        private static readonly List<(Object Target, float At)> Pending = new();
        private static readonly HashSet<KeyCode> PressedOnce = new();
        internal static readonly HashSet<KeyCode> Held = new();
        internal static HashSet<KeyCode> Down = new();
        internal static HashSet<KeyCode> Up = new();
        internal static float LevelLoadedAt;

        /// <summary>The game's own per-frame updates (those that are not MonoBehaviours), run after the behaviours' Update.</summary>
        public static event Action? FrameUpdates;

        internal static void Register(Object o) { lock (Objects) Objects.Add(o); }

        public static IEnumerable<T> Live<T>() where T : Object
        {
            lock (Objects)
                return Objects.Where(o => !o.destroyed).SelectMany(o => o is GameObject g ? g.components.Cast<Object>().Prepend(g) : new[] { o })
                    .OfType<T>().Where(o => o).Distinct().ToList();
        }

        internal static Component Create(Type type)
        {
            var withPointer = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(IntPtr) });
            return withPointer != null
                ? (Component)withPointer.Invoke(new object[] { Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer() })
                : (Component)Activator.CreateInstance(type, true)!;
        }

        internal static void Awaken(MonoBehaviour b)
        {
            Call(b, "Awake");
            if (b.isActiveAndEnabled) Call(b, "OnEnable");
        }

        /// <summary>Calls a Unity message (Update, OnDestroy...) the behaviour declares, at any access level.</summary>
        public static void Call(Object target, string message)
        {
            for (var t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m == null) continue;
                var result = m.Invoke(target, null);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
                return;
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject g)
            {
                foreach (var child in g.transform.SelfAndDescendants().Skip(1).Select(t => t.gameObject).ToList()) DestroyNow(child);
                foreach (var c in g.components.ToList()) DestroyNow(c);
                g.transform.Unlink();
            }
            else if (obj is Component c && c is not Transform)
            {
                if (c is MonoBehaviour mb)
                {
                    mb.StopAllCoroutines();
                    if (mb.isActiveAndEnabled) Call(mb, "OnDisable");
                    Call(mb, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            lock (Objects) { Objects.Remove(obj); Kept.Remove(obj); }
        }

        internal static void DestroyLater(Object obj, float at) { lock (Pending) Pending.Add((obj, at)); }

        internal static void KeepAcrossLevels(Object obj)
        {
            var root = obj is Component c ? c.transform.root.gameObject : obj;
            lock (Objects) Kept.Add(root);
        }

        /// <summary>
        /// Unlike Unity's Instantiate, the copy gets new components of the same types but none of
        /// their field values, and a GameObject's children are not copied. Any other object comes
        /// back as a new default instance, not a copy.
        /// </summary>
        internal static T Clone<T>(T original, Transform? parent) where T : Object
        {
            if (original is GameObject g)
            {
                var copy = new GameObject(g.name + "(Clone)") { layer = g.layer, tag = g.tag };
                copy.transform.localScale = g.transform.localScale;
                copy.transform.SetPositionAndRotation(g.transform.position, g.transform.rotation);
                if (parent != null) copy.transform.SetParent(parent, true);
                foreach (var c in g.components.Where(c => c is not Transform)) copy.AddComponent(c.GetType());
                return (T)(Object)copy;
            }
            if (original is Component comp) return (T)(Object)Clone(comp.gameObject, parent).GetComponent(comp.GetType())!;
            return (T)Activator.CreateInstance(original.GetType(), true)!;
        }

        /// <summary>One frame: behaviours' Start and Update, coroutines, LateUpdate, the game's updates, timed destroys, then the key edges clear.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;

            var behaviours = Live<MonoBehaviour>();
            foreach (var b in behaviours.Where(Runs))
                if (!b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours.Where(Runs)) Call(b, "Update");
            foreach (var b in behaviours.Where(Runs))
                foreach (var c in b.coroutines.ToList()) c.Step();
            FrameUpdates?.Invoke();
            foreach (var b in behaviours.Where(Runs)) Call(b, "LateUpdate");

            List<(Object Target, float At)> due;
            lock (Pending) { due = Pending.Where(p => p.At <= Time.time).ToList(); Pending.RemoveAll(due.Contains); }
            foreach (var (target, _) in due) DestroyNow(target);

            Down = new HashSet<KeyCode>();
            Up = new HashSet<KeyCode>();
            foreach (var k in PressedOnce) { Held.Remove(k); Up.Add(k); }
            PressedOnce.Clear();
        }

        private static bool Runs(MonoBehaviour b) => b && b.isActiveAndEnabled;

        public static void Frames(float seconds)
        {
            for (var n = (int)Math.Round(seconds / FrameSeconds); n > 0; n--) Frame();
        }

        /// <summary>Down for the next frame only, up the frame after.</summary>
        public static void Press(KeyCode key) { Hold(key); PressedOnce.Add(key); }
        public static void Hold(KeyCode key) { if (Held.Add(key)) Down.Add(key); }
        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }

        /// <summary>A new scene: every object not kept across levels is destroyed.</summary>
        public static void UnloadLevel()
        {
            List<Object> gone;
            lock (Objects) gone = Objects.Where(o => o is GameObject g && g.transform.parent == null && !Kept.Contains(o)).ToList();
            foreach (var o in gone) DestroyNow(o);
            LevelLoadedAt = Time.time;
        }
    }
}
