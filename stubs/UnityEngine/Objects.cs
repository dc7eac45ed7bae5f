// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and
// Transform, with parent/child hierarchy, local<->world position, rotation and scale, AddComponent running Awake,
// Destroy running OnDestroy and destroyed objects comparing equal to null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        private static int nextId = 1;
        private int id = nextId++;
        internal void SetNewId() => id = nextId++;
        internal bool destroyed;
        private string nameValue = "";
        public virtual string name { get => nameValue; set => nameValue = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) { EngineLoop.Later(t, () => Destroy(obj)); return; }
            // Destruction happens at once in this stub, so the object reads as null straight after
            // the call, unlike Unity, which delays the actual destruction until the end of the
            // current frame.
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Any object is accepted here and the root of its hierarchy is marked, unlike Unity,
            // which works only on root objects and logs a warning for a child.
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)CloneObject(original, null);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)CloneObject(original, parent);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        private static Object CloneObject(Object original, Transform parent)
        {
            if (original is GameObject go) return go.Clone(parent);
            if (original is Component c)
            {
                GameObject copy = c.gameObject.Clone(parent);
                int index = Array.IndexOf(c.gameObject.components.ToArray(), c);
                return copy.components[index];
            }
            var clone = (Object)original.MemberwiseClone();
            clone.SetNewId();
            return clone;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<Object> all = EngineLoop.AllGameObjects().SelectMany(g => g.components.Cast<Object>().Prepend(g));
            // Only destroyed objects are filtered out, so objects on inactive GameObjects are
            // returned, unlike Unity, whose FindObjectsByType leaves inactive objects out by
            // default.
            T[] found = all.OfType<T>().Where(o => o).ToArray();
            return sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()).ToArray() : found;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool dontDestroyOnLoad;
        private bool activeSelfValue = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.Register(this);
            Add(new Transform());
            foreach (Type t in components) AddComponent(t);
        }
        private GameObject(string name, bool bare) { this.name = name; }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            // Every behaviour below gets the message here, including disabled ones and those under
            // an inactive child, unlike Unity, which sends OnEnable or OnDisable only to enabled
            // behaviours whose activeInHierarchy actually changes.
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true))
            {
                // An object that was never active runs its pending Awake when it first becomes active.
                if (value && b is MonoBehaviour mb && !mb.awoken && b.gameObject.activeInHierarchy) b.SendMessageByName("Awake");
                b.SendMessageByName(value ? "OnEnable" : "OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in Attribute.GetCustomAttributes(type, typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            // DisallowMultipleComponent is not checked in this stub, so a second copy is added,
            // unlike Unity, which refuses and returns null.
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, keeping its place in the hierarchy.
                t.CopyFrom(transform);
                c.owner = this;
                components[0] = c;
                return c;
            }
            Add(c);
            if (c is Behaviour b && activeInHierarchy) { b.SendMessageByName("Awake"); b.SendMessageByName("OnEnable"); }
            return c;
        }
        private void Add(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            // Only OnDestroy is sent, and it goes to every behaviour, unlike Unity, which first
            // sends OnDisable to enabled behaviours on active objects and sends OnDestroy only
            // where the object was once active.
            foreach (Component c in components.ToArray()) if (c is Behaviour b) b.SendMessageByName("OnDestroy");
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            transform.parent?.children.Remove(transform);
            EngineLoop.Unregister(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)", bare: true) { layer = layer, tag = tag, hideFlags = hideFlags, activeSelfValue = activeSelfValue };
            EngineLoop.Register(copy);
            var map = new Dictionary<object, object>();
            CloneInto(copy, map);
            copy.transform.SetParent(parent, false);
            if (parent == null) { copy.transform.localPosition = transform.position; copy.transform.localRotation = transform.rotation; }
            // Only Awake is sent to the copies, unlike Unity, which also sends OnEnable to enabled
            // behaviours on active objects during Instantiate.
            foreach (Behaviour b in copy.GetComponentsInChildren<Behaviour>(true))
                if (b.gameObject.activeInHierarchy) b.SendMessageByName("Awake");
            return copy;
        }
        private void CloneInto(GameObject copy, Dictionary<object, object> map)
        {
            map[this] = copy;
            foreach (Component c in components)
            {
                var cc = c is Transform ? (Component)Activator.CreateInstance(c.GetType(), true) : (Component)c.MemberwiseCloneComponent();
                if (cc is RectTransform rt) rt.CopyRectFrom((RectTransform)c);
                map[c] = cc;
                copy.Add(cc);
            }
            var t = (Transform)copy.components[0];
            t.localPositionValue = transform.localPositionValue;
            t.localRotationValue = transform.localRotationValue;
            t.localScaleValue = transform.localScaleValue;
            foreach (Transform child in transform.children)
            {
                var childCopy = new GameObject(child.gameObject.name, bare: true) { layer = child.gameObject.layer, tag = child.gameObject.tag, activeSelfValue = child.gameObject.activeSelfValue };
                EngineLoop.Register(childCopy);
                child.gameObject.CloneInto(childCopy, map);
                childCopy.transform.parentValue = t;
                t.children.Add(childCopy.transform);
            }
            // References between the copied parts point at the copies, as the engine does.
            for (int i = 1; i < components.Count; i++) copy.components[i].RemapReferences(map);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public Transform transform => owner?.transform;
        public string tag => owner.tag;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInParent<T>() => transform.GetComponentInParentImpl<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children) Collect(child, includeInactive, list);
        }

        internal override void DestroyNow()
        {
            if (destroyed || this is Transform) return;
            // OnDisable is not sent first, and OnDestroy goes out even if the behaviour never
            // awoke, unlike Unity.
            if (this is Behaviour b) b.SendMessageByName("OnDestroy");
            destroyed = true;
            owner?.components.Remove(this);
        }

        internal object MemberwiseCloneComponent()
        {
            var c = (Component)MemberwiseClone();
            c.destroyed = false;
            c.SetNewId();
            return c;
        }
        internal void RemapReferences(Dictionary<object, object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    if (v != null && map.TryGetValue(v, out object mapped)) f.SetValue(this, mapped);
                    else if (v is Array arr && arr.Rank == 1 && !f.FieldType.GetElementType().IsValueType)
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is object e && map.TryGetValue(e, out object m)) copy.SetValue(m, i);
                        f.SetValue(this, copy);
                    }
                }
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy) SendMessageByName(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledValue && !destroyed && gameObject != null && gameObject.activeInHierarchy;
        internal void SendMessageByName(string method)
        {
            if (this is MonoBehaviour mb) mb.Invoke(method);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), System.Reflection.MethodInfo> Messages = new();
        internal bool started;
        internal bool awoken;
        internal void Invoke(string method)
        {
            if (method == "Awake") awoken = true;
            System.Reflection.MethodInfo m = Find(GetType(), method);
            if (m == null) return;
            try { m.Invoke(this, m.GetParameters().Length == 0 ? null : new object[m.GetParameters().Length]); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        internal static System.Reflection.MethodInfo Find(Type type, string method)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, method), out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Messages[(type, method)] = m;
            }
        }
        internal int ExecutionOrder => ((DefaultExecutionOrder)Attribute.GetCustomAttribute(GetType(), typeof(DefaultExecutionOrder)))?.order ?? 0;
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new();
        internal Vector3 localPositionValue;
        internal Quaternion localRotationValue = Quaternion.identity;
        internal Vector3 localScaleValue = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public System.Collections.IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScaleValue = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (parentValue == null) return; parentValue.children.Remove(this); parentValue.children.Insert(Math.Clamp(index, 0, parentValue.children.Count), this); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentValue) if (t == p) return true; return false; }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value.normalized; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = (parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value).normalized;
        }
        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue);
            set => localPositionValue = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = Quaternion.Inverse(rotation) * v, s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        internal void CopyFrom(Transform old)
        {
            localPositionValue = old.localPositionValue; localRotationValue = old.localRotationValue; localScaleValue = old.localScaleValue;
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children) child.parentValue = this;
        }
        internal T GetComponentInParentImpl<T>()
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                // Active state is not checked here, unlike Unity's GetComponentInParent without
                // includeInactive, which skips inactive GameObjects.
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }
}
