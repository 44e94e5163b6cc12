// Stand-in for the Unity engine: plain objects in one world, no renderer or physics engine.
// The host plays the engine's frame with Engine.Frame.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.live.SelectMany(o => o.components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            transform = AddComponent<Transform>();
        }

        /// <summary>As in Unity, the new component's Awake runs before this returns.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() =>
            transform.children.Select(c => c.gameObject.GetComponentInChildren<T>())
                .Prepend(GetComponent<T>()).FirstOrDefault(c => c != null);

        public T GetComponentInParent<T>()
        {
            T component = GetComponent<T>();
            return component != null || transform.parent == null ? component : transform.parent.gameObject.GetComponentInParent<T>();
        }

        /// <summary>Takes this object and its children out of the world.</summary>
        internal void Leave()
        {
            live.Remove(this);
            foreach (Transform child in transform.children) child.gameObject.Leave();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Engine
    {
        /// <summary>One frame: sets Time.deltaTime, then runs the Update of each live MonoBehaviour.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // Only Update is sent. Unlike Unity, no Start runs before a behaviour's first Update.
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                behaviour.Send("Update");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform root => parent == null ? this : parent.root;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing here moves an object by its velocity, unlike Unity's physics, so positions
        /// change only when code sets them.
        /// </summary>
        public Vector3 linearVelocity;
    }

    public class Collider : Component { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float magnitude => (float)System.Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z).magnitude;
    }

    public static class Physics
    {
        /// <summary>
        /// Unity tests each collider's shape against the sphere, but this counts a collider when
        /// its object's position is within radius, inclusive.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    public static class Time
    {
        public static float deltaTime;
    }
}
