// Stand-in for the game engine: scene objects, components and box physics, as the scripts use them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Copies a GameObject with its components, their field values and its children.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            return original.Clone(null);
        }

        /// <summary>A copy as a child of parent, its local position kept.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return original.Clone(parent);
        }

        public static void DestroyImmediate(GameObject obj)
        {
            obj.Destroy();
        }
    }

    public class GameObject : Object
    {
        /// <summary>Set by the host on a prefab: it stays out of the scene and is only copied.</summary>
        public bool isPrefab;
        public string tag = "Untagged";
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Host.objects.Add(this);
        }

        public GameObject gameObject => this;

        internal bool inScene => !destroyed && (transform.parent != null ? transform.parent.gameObject.inScene : !isPrefab);

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Host.objects.Where(o => o.tag == tag && o.inScene).ToArray();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Add(c, false);
            return c;
        }

        void Add(Component c, bool copy)
        {
            c.gameObject = this;
            components.Add(c);
            // The engine leaves no public List or array field null, and gives a copy its own lists.
            foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var t = f.FieldType;
                if (!t.IsArray && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                    continue;
                var v = f.GetValue(c);
                if (v == null)
                    f.SetValue(c, t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : Activator.CreateInstance(t));
                else if (copy)
                    f.SetValue(c, t.IsArray ? ((Array)v).Clone() : Activator.CreateInstance(t, v));
            }
            if (c is MonoBehaviour b)
            {
                b.awoken = false;
                Host.behaviours.Add(b);
            }
            if (c is Collider col)
            {
                (col.touching, col.ignored, col.moved) = (new HashSet<Collider>(), new HashSet<Collider>(), true);
                Physics.colliders.Add(col);
                Host.moved.Add(transform);
            }
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { tag = tag };
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components)
                copy.Add(c.Copy(), true);
            foreach (var child in transform.children)
                child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal void Destroy()
        {
            destroyed = true;
            Host.objects.Remove(this);
            foreach (var c in components)
            {
                if (c is MonoBehaviour b)
                    Host.behaviours.Remove(b);
                if (c is Collider col)
                {
                    Physics.colliders.Remove(col);
                    foreach (var other in col.touching)
                        other.touching.Remove(col);
                }
            }
            foreach (var child in transform.children.ToArray())
                child.gameObject.Destroy();
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal Component Copy()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
    }

    public class Transform : Component
    {
        Vector3 m_LocalPosition;
        Vector3 m_LocalScale = new Vector3(1, 1, 1);
        Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => m_Parent;
            set
            {
                m_Parent?.children.Remove(this);
                m_Parent = value;
                m_Parent?.children.Add(this);
                Moved();
            }
        }

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; Moved(); }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; Moved(); }
        }

        /// <summary>The parent's position plus localPosition (no rotation or parent scale).</summary>
        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.position + m_LocalPosition;
            set => localPosition = m_Parent == null ? value : value - m_Parent.position;
        }

        /// <summary>The direct child with this name, or null.</summary>
        public Transform Find(string name)
        {
            return children.FirstOrDefault(c => c.gameObject.name == name);
        }

        void Moved()
        {
            Host.moved.Add(this);
            foreach (var c in gameObject.components.OfType<Collider>())
                c.moved = true;
            foreach (var c in children)
                c.Moved();
        }
    }

    public struct Material
    {
        public Color color;
    }

    /// <summary>Per-renderer shader values that override its material's.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Renderer : Component
    {
        public Material material;
        internal MaterialPropertyBlock properties;

        public void SetPropertyBlock(MaterialPropertyBlock block) => properties = block;
    }

    /// <summary>A box at its object's position, of size scaled by localScale.</summary>
    public class Collider : Component
    {
        public Vector3 size = new Vector3(1, 1, 1);
        internal HashSet<Collider> touching, ignored;
        internal bool moved;
        (Vector3, Vector3) m_Box;

        internal (Vector3 centre, Vector3 half) box
        {
            get
            {
                if (moved)
                {
                    var s = transform.localScale;
                    m_Box = (transform.position, new Vector3(Math.Abs(size.x * s.x) / 2, Math.Abs(size.y * s.y) / 2, Math.Abs(size.z * s.z) / 2));
                    moved = false;
                }
                return m_Box;
            }
        }
    }

    public class Collision
    {
        internal Collision(Collider other)
        {
            collider = other;
        }

        public Collider collider { get; }
        public GameObject gameObject => collider.gameObject;
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();

        /// <summary>The scene's colliders whose boxes overlap the given box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
        {
            return colliders.Where(c => c.gameObject.inScene && Overlap((center, halfExtents), c.box)).ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2)
        {
            collider1.ignored.Add(collider2);
            collider2.ignored.Add(collider1);
        }

        static bool Overlap((Vector3 c, Vector3 h) a, (Vector3 c, Vector3 h) b)
        {
            return Math.Abs(a.c.x - b.c.x) < a.h.x + b.h.x && Math.Abs(a.c.y - b.c.y) < a.h.y + b.h.y && Math.Abs(a.c.z - b.c.z) < a.h.z + b.h.z;
        }

        /// <summary>
        /// Checks each moved collider against the rest; a pair that starts to touch gets
        /// OnCollisionEnter on both objects. Pairs where neither object has OnCollisionEnter are skipped.
        /// </summary>
        internal static void Step()
        {
            var moved = Host.moved.SelectMany(t => t.gameObject.components.OfType<Collider>()).Where(c => c.gameObject.inScene).ToArray();
            Host.moved.Clear();
            if (moved.Length == 0)
                return;
            var all = colliders.Where(c => c.gameObject.inScene).ToArray();
            var listening = all.Where(c => Host.Listens(c.gameObject)).ToArray();
            foreach (var m in moved)
            {
                var mb = m.box;
                foreach (var c in Host.Listens(m.gameObject) ? all : listening)
                {
                    if (c.gameObject == m.gameObject)
                        continue;
                    if (!Overlap(mb, c.box))
                    {
                        if (m.touching.Remove(c))
                            c.touching.Remove(m);
                    }
                    else if (!m.ignored.Contains(c) && m.touching.Add(c))
                    {
                        c.touching.Add(m);
                        Host.Send(m.gameObject, "OnCollisionEnter", new Collision(c));
                        Host.Send(c.gameObject, "OnCollisionEnter", new Collision(m));
                    }
                }
            }
        }
    }
}
