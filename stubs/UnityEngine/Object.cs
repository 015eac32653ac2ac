// Stand-in for UnityEngine's object model: Object (fake-null after Destroy, instance ids, registry),
// GameObject, Component, Transform (parents, world/local placement, siblings), Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using StandIn;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }

    public partial class Object : Il2CppSystem.Object
    {
        private static int _nextId = 1000;
        internal int _instanceId;
        internal bool _destroyed;
        private string _name = "";

        public Object() { _instanceId = (_nextId += 2); Engine.Register(this); }
        public Object(IntPtr pointer) : base(pointer) { _instanceId = (_nextId += 2); Engine.Register(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;
        internal bool IsAlive => !_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj is not null && !obj._destroyed) Engine.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, unlike Unity, which refuses to destroy assets
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj is not null && !obj._destroyed) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.SetSceneRecursive(Engine.DontDestroyScene);
        }

        internal virtual void OnDestroyedByEngine() { }

        public static T FindObjectOfType<T>() where T : Object => Engine.Find(typeof(T), false).OfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Engine.Find(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => Engine.Find(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).OfType<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).OfType<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Engine.Find(type, includeInactive).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Engine.Clone(original, parent, instantiateInWorldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)Engine.Clone(original, null, false);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = (T)Engine.Clone(original, parent, true);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false);

        internal Object ShallowCopy() => (Object)MemberwiseClone();
        internal void Reidentify() { _instanceId = (_nextId += 2); _destroyed = false; Engine.Register(this); }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal SceneManagement.Scene _scene;
        private Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _scene = Engine.ActiveScene;
            _transform = new Transform();
            AttachComponent(_transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        public GameObject(IntPtr pointer) : this("New Game Object") { }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public SceneManagement.Scene scene => _scene;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            Engine.ActiveChanged(this, before);
        }

        internal void SetSceneRecursive(SceneManagement.Scene s)
        {
            _scene = s;
            for (int i = 0; i < _transform.childCount; i++) _transform.GetChild(i).gameObject.SetSceneRecursive(s);
        }

        internal void AttachComponent(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(_transform)) return _transform;
                // A RectTransform replaces the plain Transform and keeps its place in the hierarchy.
                Transform rt = (Transform)Engine.CreateInstance(type);
                rt.name = name;
                _transform.ReplaceWith(rt);
                _components[_components.IndexOf(_transform)] = rt;
                rt._gameObject = this;
                _transform._destroyed = true;
                _transform = rt;
                return rt;
            }
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            // DisallowMultipleComponent is not checked, so a second instance of such a type is
            // added here; Unity refuses it with an error and returns null.
            Component c = (Component)Engine.CreateInstance(type);
            c.name = name;
            AttachComponent(c);
            Engine.ComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => c.IsAlive && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => _components.FirstOrDefault(c => c.IsAlive && (c.GetType().Name == type || c.GetType().FullName == type));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component as Object) != null; }
        public T[] GetComponents<T>() => _components.Where(c => c.IsAlive && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(c => c.IsAlive && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => _transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => _transform.GetComponentInChildren(type, includeInactive);
        public Component GetComponentInChildren(Type type) => _transform.GetComponentInChildren(type, false);
        public T[] GetComponentsInChildren<T>() => _transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _transform.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => _transform.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _transform.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _transform.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => _transform.GetComponentInParent(type);

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                string[] parts = name.TrimStart('/').Split('/', 2);
                foreach (GameObject root in Engine.AllGameObjects().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]))
                {
                    Transform t = parts.Length > 1 ? root.transform.Find(parts[1]) : root.transform;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public void SendMessage(string methodName) => SendMessage(methodName, null);
        public void SendMessage(string methodName, object value)
        {
            foreach (var c in _components.ToArray()) Engine.InvokeMessage(c, methodName, value);
        }

        internal override void OnDestroyedByEngine() { }
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => transform.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => transform.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => transform.GetComponentsInChildren(type, includeInactive);
        public Component[] GetComponentsInChildren(Type type) => transform.GetComponentsInChildren(type, false);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => transform.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => transform.GetComponentsInParent<T>();
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform() { }
        public Transform(IntPtr pointer) : base(pointer) { }

        internal void ReplaceWith(Transform other)
        {
            other._parent = _parent;
            other._localPosition = _localPosition; other._localRotation = _localRotation; other._localScale = _localScale;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = other;
            foreach (Transform c in _children) { c._parent = other; other._children.Add(c); }
            _children.Clear();
            _parent = null;
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 wp = position; Quaternion wr = rotation;
            bool before = gameObject != null && gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (p != null && gameObject != null) gameObject.SetSceneRecursive(p.gameObject.scene);
            // Only world position and rotation are kept; localScale is left unchanged, unlike
            // Unity, which also adjusts localScale to hold the world scale.
            if (worldPositionStays) { SetPositionRaw(wp); rotation = wr; }
            if (gameObject != null) Engine.ActiveChanged(gameObject, before);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// A root transform gives 0 here, unlike Unity, which gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent?._children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i)
        {
            // Root transforms are left in place here, while Unity reorders them among the scene's
            // root objects.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(i, 0, _parent._children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                cur = cur._children.FirstOrDefault(c => c.IsAlive && c.gameObject.name == part);
                if (cur == null) return null;
            }
            return cur;
        }
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Vector3 localPosition
        {
            get => _localPosition;
            set { if (this is RectTransform rt) rt.MoveAnchored(value - _localPosition); _localPosition = value; }
        }
        internal void SetLocalPositionRaw(Vector3 value) => _localPosition = value;
        internal void SetPositionRaw(Vector3 world) => _localPosition = _parent == null ? world : _parent.InverseTransformPoint(world);
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        /// <summary>
        /// Setting right builds a rotation that keeps world up, unlike Unity, which uses
        /// FromToRotation from Vector3.right, so the results differ when the value is not level.
        /// </summary>
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.LookRotation(Vector3.Cross(value, Vector3.up)); }
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void Translate(Vector3 d) => Translate(d, Space.Self);
        public void Translate(Vector3 d, Space space) => position += space == Space.Self ? TransformDirection(d) : d;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space space)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (space == Space.Self) _localRotation = _localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (space == Space.Self) _localRotation = _localRotation * q; else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Transform target) => LookAt(target.position);

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!IsAlive || (!includeInactive && !gameObject.activeInHierarchy)) yield break;
            yield return this;
            foreach (Transform c in _children.ToList())
                foreach (Transform d in c.SelfAndDescendants(includeInactive)) yield return d;
        }
        public new T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (Transform t in SelfAndDescendants(includeInactive))
                foreach (Component c in t.gameObject._components)
                    if (c.IsAlive && c is T r) return r;
            return default;
        }
        public new Component GetComponentInChildren(Type type, bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject._components).FirstOrDefault(c => c.IsAlive && type.IsInstanceOfType(c));
        public new T[] GetComponentsInChildren<T>(bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject._components.ToList()).Where(c => c.IsAlive && c is T).Cast<T>().ToArray();
        public new Component[] GetComponentsInChildren(Type type, bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject._components.ToList()).Where(c => c.IsAlive && type.IsInstanceOfType(c)).ToArray();
        /// <summary>
        /// These parent walks never check activity, so inactive ancestors are always searched and
        /// the includeInactive overloads that call them ignore their argument; Unity skips inactive
        /// GameObjects unless includeInactive is true.
        /// </summary>
        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t._parent)
                foreach (Component c in t.gameObject._components)
                    if (c.IsAlive && c is T r) return r;
            return default;
        }
        public new Component GetComponentInParent(Type type)
        {
            for (Transform t = this; t != null; t = t._parent)
                foreach (Component c in t.gameObject._components)
                    if (c.IsAlive && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public new T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (Transform t = this; t != null; t = t._parent)
                foreach (Component c in t.gameObject._components)
                    if (c.IsAlive && c is T r) list.Add(r);
            return list.ToArray();
        }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && this is MonoBehaviour mb && Engine.IsAwake(mb))
                    Engine.InvokeMessage(this, value ? "OnEnable" : "OnDisable", null);
            }
        }
        public bool isActiveAndEnabled => IsAlive && _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(routine, this);
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // An unknown method name leaves m null and throws here, unlike Unity, which logs an
            // error and starts no coroutine.
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
        public void Invoke(string methodName, float time) => Engine.StartCoroutine(Engine.InvokeLater(this, methodName, time, -1f), this);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Only one- and two-type constructors exist, so m_Type2 always stays null; Unity also has
        /// a three-type constructor.
        /// </summary>
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// These attributes drop their arguments, unlike Unity's, which keep the tooltip text, header
    /// text and range limits as fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string t) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float a, float b) { } }
}
