// Stand-in for the Unity engine (UnityEngine.dll), which is not to be had: a plain stand-in with
// only the members that the game's scripts call (../shared/PLAYER.md). This file: objects,
// components, messages, assets and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("player")]

namespace UnityEngine
{
    public class Object
    {
        internal string name;

        internal bool destroyed;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// The rotation argument is ignored here, and any original that is not a GameObject makes
        /// the cast throw, whereas Unity sets the copy's rotation and also clones components and
        /// assets.
        /// </summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = ((GameObject)original).Copy();
            copy.transform.position = position;
            return copy;
        }

        /// <summary>
        /// The object is marked destroyed and, for a GameObject, leaves the scene at once; Unity
        /// waits until after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj) => obj.Destroyed();

        public static void DestroyImmediate(Object obj) => obj.Destroyed();

        internal virtual void Destroyed() => destroyed = true;

        internal void Check()
        {
            if (destroyed)
            {
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
            }
        }

        internal Object Clone() => (Object)MemberwiseClone();

        // A script's exception is printed and the loop goes on, as the engine does.
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine("exception: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();

        public string tag;

        internal GameObject(string name, string tag)
        {
            this.name = name;
            this.tag = tag;
            AddComponent<Transform>();
            scene.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public Rigidbody rigidbody => (Rigidbody)GetComponent("Rigidbody");

        public Collider collider => (Collider)GetComponent("Collider");

        /// <summary>
        /// An undefined tag simply gives an empty array here, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => scene.Where(o => o.tag == tag).ToArray();

        public Component GetComponent(string type)
        {
            Check();
            return components.FirstOrDefault(c => c.GetType().Name == type);
        }

        /// <summary>
        /// If no script has the method, nothing happens here, whereas Unity's default option logs
        /// an error that the message has no receiver.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            Check();
            Call(methodName, value);
        }

        internal T AddComponent<T>() where T : Component, new()
        {
            T component = new T { owner = this };
            components.Add(component);
            return component;
        }

        // Calls the method of that name on each script, with as many of the arguments as it takes.
        internal void Call(string methodName, params object[] args)
        {
            foreach (MonoBehaviour script in components.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo method = script.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (method != null && !destroyed)
                {
                    Guard(() => method.Invoke(script, BindingFlags.DoNotWrapExceptions, null, args.Take(method.GetParameters().Length).ToArray(), null));
                }
            }
        }

        internal static void Broadcast(string methodName, params object[] args)
        {
            foreach (GameObject o in scene.ToArray())
            {
                o.Call(methodName, args);
            }
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name, tag);
            copy.components.Clear();
            foreach (Component component in components)
            {
                Component clone = (Component)component.Clone();
                clone.owner = copy;
                copy.components.Add(clone);
            }
            return copy;
        }

        internal override void Destroyed()
        {
            base.Destroyed();
            scene.Remove(this);
            components.ForEach(c => c.destroyed = true);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get
            {
                Check();
                return owner;
            }
        }

        public Transform transform => gameObject.transform;

        public string tag => gameObject.tag;

        public Renderer renderer => (Renderer)GetComponent("Renderer");

        public Rigidbody rigidbody => gameObject.rigidbody;

        public AudioSource audio => (AudioSource)GetComponent("AudioSource");

        public NetworkView networkView => (NetworkView)GetComponent("NetworkView");

        public Component GetComponent(string type) => gameObject.GetComponent(type);

        public void SendMessage(string methodName, object value) => gameObject.SendMessage(methodName, value);
    }

    public class Transform : Component
    {
        private Vector3 place;

        public Vector3 position
        {
            get
            {
                Check();
                return place;
            }
            set
            {
                Check();
                place = value;
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    // Nothing is drawn: a renderer only carries its material.
    public class Renderer : Component
    {
        public Material material = new Material();
    }

    public class Material
    {
        /// <summary>
        /// The colour is discarded here; Unity sets the named property on the material.
        /// </summary>
        public void SetColor(string propertyName, Color color)
        {
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class GUISkin : Object
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public AudioClip clip;

        /// <summary>
        /// No sound is played here; the clip's name is printed instead.
        /// </summary>
        public void Play() => Console.WriteLine("sound: " + clip.name);
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // A prefab of the scene, or a placeholder texture or sound from the Resources folder beside the build.
        public static Object Load(string path)
        {
            if (prefabs.TryGetValue(path, out GameObject prefab))
            {
                return prefab;
            }
            string file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources"), path + ".*").FirstOrDefault();
            if (file == null)
            {
                return null;
            }
            Object asset = file.EndsWith(".wav") ? new AudioClip() : new Texture2D();
            asset.name = path;
            return asset;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("log: " + message);

        /// <summary>
        /// Errors are printed with the same prefix as ordinary messages here, unlike Unity, which
        /// logs them at error level.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine("log: " + message);

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
    }
}
