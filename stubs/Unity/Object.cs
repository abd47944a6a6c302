// Stand-in for UnityEngine's object model: Object, Component, Behaviour, MonoBehaviour, GameObject and Transform.
// GameObjects hold a plain component list and a transform tree; destroyed objects compare equal to null as in Unity.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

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
        static int _nextId;
        int _id = ++_nextId;
        internal bool destroyed;

        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        internal virtual void OnDestroyed() { }

        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            copy.destroyed = false;
            copy.NewNative();
            return copy;
        }

        /// <summary>
        /// Destruction takes effect at once, so the object compares equal to null right after this
        /// call; Unity delays the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        /// <summary>
        /// The delay t is ignored and the object is destroyed at once, while Unity waits t seconds
        /// first.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// This works on any object and marks it and its children as in the DontDestroyOnLoad
        /// scene, while Unity only honours this for root GameObjects or components on them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => GameObject.Of(target)?.MarkDontDestroy();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        /// <summary>With instantiateInWorldSpace the copy keeps its world place under the parent, else its local values.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var copy = (T)Clone(original, null);
            GameObject.Of(copy)?.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null);
            var t = GameObject.Of(copy)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) return go.CloneTree(parent, true);
            if (original is Component c)
            {
                var goCopy = c.gameObject.CloneTree(parent, true);
                return goCopy.components[c.gameObject.components.IndexOf(c)];
            }
            var copy = original.CloneRaw();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.live)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components)
                    if (c is T t && (c is not Behaviour b || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            if (this is Transform) { _gameObject?.Destroyed(); return; }
            _gameObject?.components.Remove(this);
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

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool _active = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene { get; internal set; } = SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            live.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal static GameObject Of(Object o) => o as GameObject ?? (o as Component)?.gameObject;

        internal void MarkDontDestroy()
        {
            scene = SceneManager.DontDestroyOnLoadScene;
            foreach (var child in transform.children) child.gameObject.MarkDontDestroy();
        }

        void Attach(Component c)
        {
            c._gameObject = this;
            components.Add(c);
        }

        public void SetActive(bool value) => _active = value;
        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c is Transform t) { ReplaceTransform(t); return t; }
            Attach(c);
            return c;
        }

        /// <summary>A RectTransform added to an object takes the place of its plain Transform, as in Unity.</summary>
        void ReplaceTransform(Transform t)
        {
            var old = transform;
            t._gameObject = this;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            var parent = old.parent;
            int index = old.GetSiblingIndex();
            foreach (var child in old.children.ToArray()) child.SetParent(t, false);
            old.SetParent(null, false);
            if (parent != null) { t.SetParent(parent, false); t.SetSiblingIndex(index); }
            components[components.IndexOf(old)] = t;
            transform = t;
        }

        /// <summary>A new object with the primitive's mesh, a renderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var c in components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t) into.Add(t);
            foreach (var child in transform.children) child.gameObject.Collect(into, includeInactive);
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

        internal override void OnDestroyed() => Destroyed();

        internal void Destroyed()
        {
            destroyed = true;
            live.Remove(this);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var c in components) c.destroyed = true;
            transform.SetParent(null);
        }

        internal GameObject CloneTree(Transform parent, bool rename)
        {
            var copy = new GameObject(rename ? name + "(Clone)" : name) { tag = tag, layer = layer, hideFlags = hideFlags };
            copy._active = _active;
            if (transform is RectTransform rect) rect.CopyRectTo(copy.AddComponent<RectTransform>());
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies fields as they are, so a cloned component's references to
                // objects in the source hierarchy still point at the originals; Unity's
                // Instantiate redirects such references to the matching copies.
                var cc = (Component)c.CloneRaw();
                copy.Attach(cc);
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(copy.transform, false);
            if (parent != null) copy.transform.SetParent(parent, false);
            return copy;
        }
    }
}
