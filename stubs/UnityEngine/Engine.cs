// Stand-in for the Unity player loop: object registry, component messages (Awake/OnEnable/Start/Update/
// LateUpdate/OnGUI/OnDisable/OnDestroy), deferred Destroy, Instantiate, coroutines and frame time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        /// <summary>
        /// Each RunFrame passes this fixed step to Time.Advance and broadcasts FixedUpdate exactly
        /// once. Unity instead measures real frame time and runs FixedUpdate zero or more times per
        /// frame on its own fixed timestep.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;
        private static readonly List<WeakReference<Object>> _all = new();
        private static readonly List<Object> _strong = new();
        private static readonly HashSet<MonoBehaviour> _awake = new();
        private static readonly HashSet<MonoBehaviour> _started = new();
        private static readonly List<(Object obj, float at)> _destroyQueue = new();
        private static readonly List<Routine> _routines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> _messageCache = new();

        public static Scene ActiveScene = new Scene("Init", 0);
        public static readonly Scene DontDestroyScene = new Scene("DontDestroyOnLoad", -1);
        public static int Frame { get; private set; }

        /// <summary>Loader hooks, called each frame after the components' own Update/LateUpdate.</summary>
        public static event Action Updated, LateUpdated, FixedUpdated;
        /// <summary>Extra OnGUI callbacks (a loader's melons), called in each IMGUI pass after the components'.</summary>
        public static event Action GuiCallbacks;
        /// <summary>Runs the frame's IMGUI passes; the IMGUI part sets it. Default: one pass.</summary>
        public static Action<Action> GuiFrame = pass => pass();
        /// <summary>Called before each OnGUI call of a pass (a component's, then the callbacks'); the IMGUI part resets per-call state.</summary>
        public static Action GuiCallStarting;
        /// <summary>Called at the start of each frame before Update (input bookkeeping).</summary>
        public static event Action FrameStarting;
        /// <summary>Called at the end of each frame.</summary>
        public static event Action FrameEnded;

        internal static void Register(Object o)
        {
            lock (_strong) _strong.Add(o);
        }

        internal static object CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            ConstructorInfo ptr = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (ptr != null) return ptr.Invoke(new object[] { IntPtr.Zero });
            throw new MissingMethodException("No usable constructor on " + type.FullName);
        }

        public static IEnumerable<Object> AllObjects()
        {
            List<Object> copy;
            lock (_strong) { _strong.RemoveAll(o => o._destroyed); copy = _strong.ToList(); }
            return copy;
        }
        public static IEnumerable<GameObject> AllGameObjects() => AllObjects().OfType<GameObject>();

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (Object o in AllObjects())
            {
                if (!type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                    if (o is Behaviour b && !b.enabled) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        internal static bool IsAwake(MonoBehaviour mb) => _awake.Contains(mb);

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (_messageCache)
            {
                if (_messageCache.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
                    if (m != null) break;
                }
                _messageCache[(type, name)] = m;
                return m;
            }
        }

        public static void InvokeMessage(Object target, string name, object arg)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Any message whose method returns an IEnumerator is started as a coroutine here,
                // Awake and Update included. Unity does this only for Start and certain event
                // messages.
                if (result is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(e, mb);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) AwakeAndEnable(mb);
        }

        private static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!_awake.Contains(mb))
            {
                _awake.Add(mb);
                InvokeMessage(mb, "Awake", null);
            }
            if (mb.IsAlive && mb.enabled && mb.gameObject.activeInHierarchy) InvokeMessage(mb, "OnEnable", null);
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (Transform t in go.transform.SelfAndDescendants(true).ToList())
            {
                if (!t.gameObject._activeSelf && t != go.transform) continue;
                foreach (Component c in t.gameObject._components.ToList())
                {
                    if (c is not MonoBehaviour mb || !mb.IsAlive) continue;
                    if (now && t.gameObject.activeInHierarchy) AwakeAndEnable(mb);
                    else if (!now && _awake.Contains(mb) && mb.enabled) InvokeMessage(mb, "OnDisable", null);
                }
            }
        }

        internal static void QueueDestroy(Object o, float delay) { lock (_destroyQueue) _destroyQueue.Add((o, Time.time + delay)); }

        internal static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToList()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (Component c in go._components.ToList())
                {
                    if (c is MonoBehaviour mb && _awake.Contains(mb))
                    {
                        if (active && mb.enabled) InvokeMessage(mb, "OnDisable", null);
                        InvokeMessage(mb, "OnDestroy", null);
                    }
                    StopCoroutines(c as MonoBehaviour);
                    c._destroyed = true;
                }
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
                go._destroyed = true;
            }
            else if (o is Transform t) { DestroyNow(t.gameObject); }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb && _awake.Contains(mb))
                {
                    if (mb.isActiveAndEnabled) InvokeMessage(mb, "OnDisable", null);
                    InvokeMessage(mb, "OnDestroy", null);
                }
                StopCoroutines(c as MonoBehaviour);
                c._destroyed = true;
                c.gameObject?._components.Remove(c);
            }
            else o._destroyed = true;
            o.OnDestroyedByEngine();
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (original is GameObject go) return CloneGameObject(go, parent, worldStays);
            if (original is Component comp)
            {
                GameObject g = CloneGameObject(comp.gameObject, parent, worldStays);
                int idx = comp.gameObject._components.IndexOf(comp);
                return g._components[idx];
            }
            // Objects that are neither GameObjects nor components are shallow copies, so their
            // reference fields stay shared with the original, whereas Unity's Instantiate
            // duplicates an asset's serialized data.
            Object copy = original.ShallowCopy();
            copy.Reidentify();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneGameObject(GameObject source, Transform parent, bool worldStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToList()) if (pair.Value is Component c && c is not Transform) Remap(c, map);
            Vector3 pos = source.transform.position; Quaternion rot = source.transform.rotation;
            root.transform.SetParent(parent, false);
            if (parent == null || worldStays) { root.transform.SetPositionRaw(pos); root.transform.rotation = rot; }
            root.SetSceneRecursive(parent != null ? parent.gameObject.scene : ActiveScene);
            if (root.activeInHierarchy)
                foreach (Transform t in root.transform.SelfAndDescendants(false).ToList())
                    foreach (Component c in t.gameObject._components.ToList())
                        if (c is MonoBehaviour mb) AwakeAndEnable(mb);
            return root;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            clone._activeSelf = source._activeSelf;
            map[source] = clone;
            Transform st = source.transform;
            if (st.GetType() != typeof(Transform)) clone.AddComponent(st.GetType());
            Transform ct = clone.transform;
            CopyFields(st, ct, typeof(Transform));
            map[st] = ct;
            foreach (Component c in source._components)
            {
                if (c is Transform || !c.IsAlive) continue;
                // ShallowCopy carries every field, private non-serialized ones too, and shares
                // lists and arrays with the source; Remap then repoints only references into the
                // cloned hierarchy and ICloneOnInstantiate values. Unity's Instantiate copies only
                // serialized fields, duplicating serialized collections and leaving other fields
                // at their defaults.
                Component copy = (Component)c.ShallowCopy();
                copy.Reidentify();
                copy._gameObject = clone;
                clone._components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st._children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform._parent = ct;
                ct._children.Add(cc.transform);
            }
            return clone;
        }

        private static void CopyFields(Transform from, Transform to, Type stop)
        {
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            for (Type t = from.GetType(); t != null && t != stop && t != typeof(Transform); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, f.GetValue(from));
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "_gameObject") continue;
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (v is ICloneOnInstantiate k) f.SetValue(c, k.CloneForInstantiate());
                }
        }

        // ---- Coroutines ----
        private sealed class Routine
        {
            public Coroutine Handle;
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new();
            public object Waiting;
            public float WaitUntil;
            public bool Realtime;
        }

        public static Coroutine StartCoroutine(IEnumerator routine, MonoBehaviour owner)
        {
            if (routine == null) return null;
            var r = new Routine { Owner = owner, Handle = new Coroutine() };
            r.Stack.Push(routine);
            r.Handle.Routine = routine;
            Step(r);
            if (!r.Handle.Finished) lock (_routines) _routines.Add(r);
            return r.Handle;
        }

        public static void StopCoroutine(Coroutine c) { if (c != null) { c.Finished = true; lock (_routines) _routines.RemoveAll(r => r.Handle == c); } }
        public static void StopCoroutine(IEnumerator e) { lock (_routines) _routines.RemoveAll(r => { bool hit = r.Handle.Routine == e; if (hit) r.Handle.Finished = true; return hit; }); }
        internal static void StopCoroutines(MonoBehaviour owner) { if (owner != null) lock (_routines) _routines.RemoveAll(r => r.Owner == owner); }
        internal static bool HasCoroutines(MonoBehaviour owner) { lock (_routines) return _routines.Any(r => r.Owner == owner); }

        internal static IEnumerator InvokeLater(MonoBehaviour mb, string method, float delay, float repeat)
        {
            yield return new WaitForSeconds(delay);
            do
            {
                InvokeMessage(mb, method, null);
                if (repeat < 0) yield break;
                yield return new WaitForSeconds(repeat);
            } while (true);
        }

        private static bool Ready(Routine r, bool endOfFrame)
        {
            switch (r.Waiting)
            {
                case null: return !endOfFrame;
                case WaitForEndOfFrame: return endOfFrame;
                case WaitForSeconds: return !endOfFrame && Time.time >= r.WaitUntil;
                case WaitForSecondsRealtime: return !endOfFrame && Time.unscaledTime >= r.WaitUntil;
                case Coroutine c: return !endOfFrame && c.Finished;
                case CustomYieldInstruction cy: return !endOfFrame && !cy.keepWaiting;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame;
            }
        }

        private static void Step(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                IEnumerator top = r.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); r.Stack.Clear(); break; }
                if (!moved) { r.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { r.Stack.Push(nested); continue; }
                r.Waiting = y;
                if (y is WaitForSeconds ws) r.WaitUntil = Time.time + ws.Seconds;
                if (y is WaitForSecondsRealtime wr) r.WaitUntil = Time.unscaledTime + wr.waitTime;
                return;
            }
            r.Handle.Finished = true;
        }

        private static void RunRoutines(bool endOfFrame)
        {
            List<Routine> snapshot;
            lock (_routines) snapshot = _routines.ToList();
            foreach (Routine r in snapshot)
            {
                if (r.Handle.Finished) continue;
                if (r.Owner is not null && (r.Owner._destroyed || !r.Owner.gameObject.activeInHierarchy)) { r.Handle.Finished = true; continue; }
                if (!Ready(r, endOfFrame)) continue;
                Step(r);
            }
            lock (_routines) _routines.RemoveAll(r => r.Handle.Finished);
        }

        // ---- The frame ----
        private static IEnumerable<MonoBehaviour> LiveBehaviours() =>
            AllObjects().OfType<MonoBehaviour>().Where(mb => mb.isActiveAndEnabled).ToList();

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (mb.isActiveAndEnabled) InvokeMessage(mb, message, null);
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void RunFrame()
        {
            Frame++;
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            FrameStarting?.Invoke();
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (!_started.Contains(mb) && mb.isActiveAndEnabled) { _started.Add(mb); InvokeMessage(mb, "Start", null); }
            Broadcast("FixedUpdate");
            FixedUpdated?.Invoke();
            Broadcast("Update");
            Safe(Updated);
            RunRoutines(false);
            Broadcast("LateUpdate");
            Safe(LateUpdated);
            ProcessDestroyQueue();
            GuiFrame(() =>
            {
                foreach (MonoBehaviour mb in LiveBehaviours())
                    if (mb.isActiveAndEnabled && FindMessage(mb.GetType(), "OnGUI") != null) { GuiCallStarting?.Invoke(); InvokeMessage(mb, "OnGUI", null); }
                GuiCallStarting?.Invoke();
                Safe(GuiCallbacks);
            });
            RunRoutines(true);
            ProcessDestroyQueue();
            FrameEnded?.Invoke();
        }

        private static void Safe(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList())
            {
                try { d(); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        private static void ProcessDestroyQueue()
        {
            List<Object> due;
            lock (_destroyQueue)
            {
                due = _destroyQueue.Where(d => d.at <= Time.time).Select(d => d.obj).ToList();
                _destroyQueue.RemoveAll(d => d.at <= Time.time);
            }
            foreach (Object o in due) DestroyNow(o);
        }

        // ---- Scenes ----
        internal static void ReplaceScene(Scene next)
        {
            foreach (GameObject g in AllGameObjects().Where(g => g.transform.parent == null && g.scene != DontDestroyScene).ToList())
                DestroyNow(g);
            ActiveScene = next;
        }
    }

    /// <summary>A field value that Instantiate copies instead of sharing (UnityEvents keep their persistent calls only).</summary>
    public interface ICloneOnInstantiate { object CloneForInstantiate(); }
}
