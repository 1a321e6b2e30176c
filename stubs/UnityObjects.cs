// Stand-in for the host: UnityEngine's objects (Object, GameObject, Component, Transform, meshes,
// renderers, materials, Animator, Time). It keeps a true scene graph and destroys for real; it
// neither renders nor steps physics. Not Unity itself.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Cube, Cylinder }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = --_nextId;
        private string _name;
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a is not null && !a.Destroyed, bLive = b is not null && !b.Destroyed;
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => _name;

        // Unity waits for the end of the frame; the stand-in removes at once.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroy();
            obj.Destroyed = true;
        }

        internal virtual void OnDestroy() { }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (var go in GameObject.All.ToArray())
                if (go.activeInHierarchy) found.AddRange(go.Components<T>());
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Parts = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => !Destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours when its active state changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        // Everything in the scene, for a reset between runs.
        public static void DestroyAll() { foreach (var go in All.ToArray()) DestroyImmediate(go); }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity's cylinder is 1 across and 2 tall; the cube is 1 on every side.
            Vector3 size = type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
            go.AddComponent<MeshRenderer>();
            // Both shapes get a BoxCollider and an eight-corner mesh in this stub; in Unity the
            // cylinder primitive carries a CapsuleCollider, and both primitives carry full meshes.
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        private T Attach<T>(T c) where T : Component
        {
            c.Owner = this;
            Parts.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in Parts) if (c is T t && !c.Destroyed) return t;
            return null;
        }

        public T GetComponentInParent<T>() where T : Component => transform.GetComponentInParent<T>();

        internal IEnumerable<T> Components<T>() where T : Component
        {
            foreach (var c in Parts.ToArray()) if (c is T t && !c.Destroyed) yield return t;
        }

        internal override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            transform.SetParent(null, true);
            foreach (var c in Parts.ToArray()) DestroyImmediate(c);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner?.name; set { if (Owner != null && value != null) Owner.name = value; } }

        public T GetComponent<T>() where T : Component => Owner.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() where T : Component
        {
            var all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>
        /// Inactive objects are searched here too; Unity's GetComponentInParent without
        /// includeInactive skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }

        internal override void OnDestroy() => Owner?.Parts.Remove(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        // A shader the game has loaded, which Find then returns by name.
        public Shader(string name) { this.name = name; Loaded[name] = this; }

        /// <summary>
        /// Only shaders constructed in this run are found; Unity searches the shaders available to
        /// the build and likewise returns null when the name matches none.
        /// </summary>
        public static Shader Find(string name) => Loaded.TryGetValue(name, out var s) && s != null ? s : null;
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value.Copy(); }
        public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = value.Copy(); }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = value.Copy(); }
        /// <summary>
        /// Assigning triangles here leaves bounds as they were until RecalculateBounds is called;
        /// Unity recalculates the bounding volume whenever a triangle array is assigned.
        /// </summary>
        public Il2CppStructArray<int> triangles { get => _triangles; set => _triangles = value.Copy(); }
        public Bounds bounds { get; private set; }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // The eight corners of a box, enough for bounds.
        internal static Mesh Box(Vector3 size)
        {
            var h = size * 0.5f;
            var verts = new Vector3[8];
            for (int i = 0; i < 8; i++) verts[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            var mesh = new Mesh { vertices = verts };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // The world box around the mesh's bounds.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mesh.bounds;
                Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var w = transform.TransformPoint(corner);
                    min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
                    max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum HumanBodyBones { Hips, Spine, Chest, UpperChest, Neck, Head, LeftUpperArm, RightUpperArm }

    public class Animator : Behaviour
    {
        // The skeleton the host gave the avatar.
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();

        public Transform GetBoneTransform(HumanBodyBones bone) => Bones.TryGetValue(bone, out var t) ? t : null;
    }

    // The host advances the clock each frame.
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
