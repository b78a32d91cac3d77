// Stand-in for UnityEngine's object model: Object (equals null once destroyed; Destroy takes effect at the
// end of the frame, when the host calls Object.EndFrame), GameObject, Component, Behaviour, MonoBehaviour
// and Transform with its hierarchy. Instantiate copies a hierarchy with its components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> PendingDestroy = new List<Object>();
        internal bool Destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }


        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroyed at the end of the frame (see EndFrame).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        /// <summary>
        /// The delay t is ignored and the object goes at the next EndFrame like any other Destroy,
        /// whereas Unity waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);

        public static void DestroyImmediate(Object obj) => obj?.DestroyNow();

        /// <summary>The host calls this at the end of every frame: what Destroy marked goes away.</summary>
        public static void EndFrame()
        {
            var list = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (var o in list) o.DestroyNow();
        }

        internal virtual void DestroyNow() => Destroyed = true;

        /// <summary>
        /// Empty here, as there are no scenes; Unity moves the root object into a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt; gives an empty
        /// array here, while Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.ToList()
                .Where(g => !g.Destroyed && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.Components)
                .OfType<T>()
                .ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Copy(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Copy(original, null, false);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        private static Object Copy(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            // Objects outside a hierarchy are cloned with MemberwiseClone, so their list and array
            // fields stay shared with the original; Unity's Instantiate copies serialized fields
            // into new collections.
            if (root == null) return (Object)original.CloneObject();
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(root, map);
            foreach (var o in map.Values) Remap(o, map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.name = root.name + "(Clone)";
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = (GameObject)src.CloneObject();
            go.Components = new List<Component>();
            map[src] = go;
            GameObject.Live.Add(go);
            foreach (var c in src.Components)
            {
                var cc = (Component)c.CloneObject();
                cc.gameObject = go;
                go.Components.Add(cc);
                map[c] = cc;
            }
            go.transform.Children = new List<Transform>();
            go.transform.ParentField = null;
            foreach (var child in src.transform.Children)
            {
                var cg = CopyTree(child.gameObject, map);
                cg.transform.ParentField = go.transform;
                go.transform.Children.Add(cg.transform);
            }
            return go;
        }

        // References inside the copied hierarchy point at the copies; events are fresh (runtime listeners are not
        // copied); a RectOffset is copied by value, as Unity serializes it.
        private static void Remap(object o, Dictionary<object, object> map)
        {
            for (var type = o.GetType(); type != null && type != typeof(Il2CppSystem.Object); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(o);
                    if (v == null || f.FieldType.IsValueType) continue;
                    // Other reference fields keep the shallow clone's value, so collections stay
                    // shared with the original and private non-serialized fields are copied too;
                    // Unity builds new collections from the serialized data and leaves
                    // non-serialized fields at their defaults.
                    if (map.TryGetValue(v, out var copy)) f.SetValue(o, copy);
                    else if (v is Events.UnityEventBase) f.SetValue(o, Activator.CreateInstance(v.GetType()));
                    else if (v is RectOffset r) f.SetValue(o, new RectOffset(r.left, r.right, r.top, r.bottom));
                }
            }
        }

        internal Object CloneObject()
        {
            var c = (Object)MemberwiseClone();
            c.RenewPointer();
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            Components.Add(new Transform { gameObject = this });
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and compared as is; Unity throws when a tag not defined in the
        /// Tag Manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !Destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent to the scripts, as Unity would
        /// send.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // The new component gets no Awake or OnEnable call, unlike Unity's AddComponent, which
            // runs them at once on an active GameObject.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // A RectTransform takes the place of the plain Transform, keeping the hierarchy.
            if (c is Transform t)
            {
                var old = transform;
                t.ParentField = old.ParentField;
                t.Children.AddRange(old.Children);
                foreach (var ch in t.Children) ch.ParentField = t;
                t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
                if (old.ParentField != null) old.ParentField.Children[old.ParentField.Children.IndexOf(old)] = t;
                Components[0] = t;
                return t;
            }
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// The name is compared whole, so a '/'-separated path matches nothing unless an object has
        /// that literal name; Unity's Find treats '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Live.FirstOrDefault(g => !g.Destroyed && g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in Components) c.Destroyed = true;
            transform.ParentField?.Children.Remove(transform);
            Live.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (this is Transform) return;   // a Transform goes with its GameObject
            gameObject?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform ParentField;
        internal List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => ParentField; set => SetParent(value, true); }
        public Transform root => ParentField == null ? this : ParentField.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            ParentField?.Children.Remove(this);
            ParentField = p;
            p?.Children.Add(this);
            // Only position and rotation are kept and localScale is left as it was, whereas Unity
            // also adjusts the local scale to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public int GetSiblingIndex() => ParentField?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (ParentField == null) return;
            ParentField.Children.Remove(this);
            ParentField.Children.Insert(Math.Clamp(index, 0, ParentField.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) => this == p || (ParentField != null && ParentField.IsChildOf(p));

        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => ParentField == null ? localPosition : ParentField.TransformPoint(localPosition);
            set => localPosition = ParentField == null ? value : ParentField.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ParentField == null ? localRotation : ParentField.rotation * localRotation;
            set => localRotation = ParentField == null ? value : Quaternion.Inverse(ParentField.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => ParentField == null ? localScale : Vector3.Scale(ParentField.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return ParentField == null ? local : ParentField.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = ParentField == null ? p : ParentField.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }


        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }
}
