// Stand-in for Unity's UnityEngine: the plain objects, components and input that the plug-in and its host call.
// No engine runs here: there is no frame loop, renderer or keyboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Unity defers this to the end of the frame; here it happens at once.
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.SendMessage("OnDestroy");
                return;
            }
            var gameObject = (GameObject)obj;
            gameObject.transform.SetParent(null);
            foreach (var child in gameObject.transform.children.ToList())
                Destroy(child.gameObject);
            foreach (var each in gameObject.components)
                each.SendMessage("OnDestroy");
            lock (GameObject.all)
                GameObject.all.Remove(gameObject);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            lock (all)
                all.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public static GameObject Find(string name)
        {
            lock (all)
                return all.Find(gameObject => gameObject.name == name);
        }

        // As Unity does, the new component gets its Awake message at once.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        /// <summary>
        /// Calls the method only on this component, whereas Unity's SendMessage reaches every
        /// MonoBehaviour on the GameObject.
        /// </summary>
        internal void SendMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Starts at 0 in this stub, whereas a new Unity particle system has a maxParticles of
        /// 1000.
        /// </summary>
        private int maxParticles;
        private float gravityModifier;

        public MainModule main => new(this);

        // A view of its particle system, as in Unity: what is set on a copy reaches the system.
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public float gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value; }
        }
    }

    public class Texture2D : Object { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Prints the full float values, such as (2, 2, 2), whereas Unity rounds each to two
        /// decimals, as in (2.00, 2.00, 2.00).
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public enum KeyCode
    {
        None = 0,
        F = 102,
        LeftControl = 306,
    }

    // There is no keyboard here: the caller sets which keys are held and which went down this frame.
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysHeld = new();
        public static readonly HashSet<KeyCode> KeysDown = new();

        public static bool GetKey(KeyCode key) => KeysHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }
}
