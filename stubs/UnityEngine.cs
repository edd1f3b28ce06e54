// Stand-in for the Unity engine: objects, components and asset bundles kept in memory, with no
// rendering, sound or input device. It holds only what PriteTix, its example and its tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object obj) => obj is { m_destroyed: false };

        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            // Only a GameObject can be copied here; Unity also accepts a component, copies its
            // whole object and returns the copy's component.
            GameObject copy = Copy(original as GameObject, parent);
            copy.name = original.name + "(Clone)";
            return copy as T;
        }

        private static GameObject Copy(GameObject source, Transform parent)
        {
            GameObject copy = new(source.name, (Transform)source.transform.Copy()) { m_active = source.m_active };
            copy.transform.SetParent(parent);
            foreach (Component component in source.m_components.Skip(1)) copy.Attach(component.Copy());
            foreach (Transform child in source.transform.m_children) Copy(child.gameObject, copy.transform);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Unity destroys at the end of the frame and takes the object's children with it; here
            // the object is marked at once and its children stay unmarked.
            obj.m_destroyed = true;
            if (obj is GameObject gameObject) gameObject.transform.SetParent(null);
            if (obj is Component component) component.gameObject.m_components.Remove(component);
        }

        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        internal bool m_active = true;

        public GameObject(string name = "") : this(name, new Transform()) { }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
            s_all.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;

        /// <summary>
        /// Unity finds only objects that are active in the hierarchy, with every parent active too;
        /// this checks only the object's own flag.
        /// </summary>
        public static GameObject Find(string name) => s_all.FirstOrDefault(go => go && go.m_active && go.name == name);

        public void SetActive(bool value)
        {
            m_active = value;
            // Unity also wakes the children that activating this object brings into the hierarchy;
            // this wakes only the object's own components.
            foreach (Component component in m_components.ToArray()) component.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            component.Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Unity skips inactive children by default; this includes them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => m_components.OfType<T>()
            .Concat(transform.m_children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();

        public void SendMessage(string methodName)
        {
            foreach (Component component in m_components.ToArray()) component.Call(methodName);
        }
    }

    public class Component : Object
    {
        private bool m_awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Awake runs once, the first time the component sits on an active object.</summary>
        internal void Wake()
        {
            if (m_awake || !gameObject.m_active) return;
            m_awake = true;
            Call("Awake");
        }

        internal void Call(string methodName) => GetType()
            .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        internal virtual Component Copy()
        {
            // Fields are copied as they stand, so a copy still refers to the source's objects and
            // lists, where Unity remaps references inside the copied hierarchy to the copy.
            Component copy = (Component)MemberwiseClone();
            copy.m_awake = false;
            return copy;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> m_children = new();
        public Vector3 localPosition;
        public Transform parent { get; private set; }
        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
                at = at?.m_children.Find(child => child.gameObject.name == part);
            return at;
        }

        internal override Component Copy()
        {
            Transform copy = (Transform)base.Copy();
            copy.m_children = new();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public static Color white => new(1, 1, 1);
        public static Color green => new(0, 1, 0);
    }

    public class Sprite : Object { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public void Play() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class ParticleSystem : Component { }

    /// <summary>
    /// Read from a text file, one object a line: "path: Component Component", the first path part
    /// naming the asset. A line naming Sprite or AudioClip is an asset of that type. An object's
    /// line comes before its children's.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new();
            using StreamReader reader = new(stream);
            for (string line; (line = reader.ReadLine()) != null;)
            {
                if (!line.Contains(':')) continue;
                string[] path = line[..line.IndexOf(':')].Split('/');
                string[] types = line[(line.IndexOf(':') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (types is ["Sprite"] or ["AudioClip"])
                {
                    bundle.m_assets[path[0]] = types[0] == "Sprite" ? new Sprite { name = path[0] } : new AudioClip { name = path[0] };
                    continue;
                }

                Transform at = null;
                for (int i = 0; i < path.Length; i++)
                {
                    Transform next = i == 0 ? (bundle.m_assets.GetValueOrDefault(path[0]) as GameObject)?.transform : at.Find(path[i]);
                    if (next == null)
                    {
                        bool rect = i == path.Length - 1 && types.Contains("RectTransform");
                        next = new GameObject(path[i], rect ? new RectTransform() : new Transform()).transform;
                        next.SetParent(at);
                        if (i == 0) bundle.m_assets[path[0]] = next.gameObject;
                    }
                    at = next;
                }

                foreach (string type in types.Where(type => type != "RectTransform"))
                    at.gameObject.AddComponent(typeof(Object).Assembly.GetTypes()
                        .First(t => t.Name == type && t.IsSubclassOf(typeof(Component))));
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => m_assets.GetValueOrDefault(name) as T;
    }

    public enum KeyCode { Escape = 27 }

    public static class Input
    {
        /// <summary>The keys the host marks pressed for the frame it runs.</summary>
        public static readonly HashSet<KeyCode> keysDown = new();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This property can be set here and starts as Vulkan; Unity's is read-only and reports the
        /// device in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Text : Behaviour
    {
        public string text = "";
    }

    public class Button : Behaviour
    {
        public ButtonClickedEvent onClick = new();

        internal override Component Copy()
        {
            Button copy = (Button)base.Copy();
            copy.onClick = new();
            return copy;
        }

        public class ButtonClickedEvent
        {
            private UnityAction m_calls;
            public void AddListener(UnityAction call) => m_calls += call;
            public void Invoke() => m_calls?.Invoke();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
