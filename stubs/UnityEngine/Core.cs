/*
 * Stand-in for the game engine's core (UnityEngine), not the engine itself: only the members
 * that the parts call, kept plain so that their code runs in a console program or a test.
 * Objects, components and the transform tree hold their state in fields; EngineHost is the
 * host's side (the engine's frame loop and audio thread), called by the examples and tests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Copies the object with its components and children. Like the engine, only state is
        // copied: delegate fields (event subscribers) are left empty in the copy.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = Clone(original);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        private static GameObject Clone(GameObject src)
        {
            var go = new GameObject(src.name, src.transform);
            go.SetActive(src.activeSelf);
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.MemberwiseClone();
                for (Type t = copy.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(copy, null);
                copy.gameObject = go;
                go.components.Add(copy);
            }
            foreach (Transform child in src.transform.children)
                Clone(child.gameObject).transform.SetParent(go.transform, false);
            return go;
        }

        public static void Destroy(Object obj)
        {
            if (obj is Component c) c.gameObject.components.Remove(c);
            else if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                GameObject.live.Remove(go);
            }
        }

        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) : this(name, (Transform)null) { }

        // A RectTransform among the types makes the object a UI object.
        public GameObject(string name, params Type[] components)
            : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : null)
        {
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Transform like)
        {
            this.name = name;
            Transform tr = like == null ? new Transform() : like.CopyAlone();
            tr.gameObject = this;
            transform = tr;
            this.components.Add(tr);
            live.Add(this);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public void SetActive(bool value) { activeSelf = value; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        // A direct child by name.
        public Transform Find(string n)
        {
            foreach (Transform c in children) if (c.gameObject.name == n) return c;
            return null;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }

        internal Transform CopyAlone()
        {
            var t = (Transform)MemberwiseClone();
            t.children = new List<Transform>();
            t.parent = null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Vector2 anchoredPosition;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        // Set by the host before the game's code runs.
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath = "";
    }

    // The host's side of the engine: what the engine itself does each frame and on its audio
    // thread, by calling the behaviours' messages by name.
    public static class EngineHost
    {
        // One frame: Update on every enabled behaviour of every active object, then LateUpdate.
        public static void Frame()
        {
            Send("Update", null);
            Send("LateUpdate", null);
        }

        // One audio block: OnAudioFilterRead on the behaviours beside a playing AudioSource.
        public static void AudioFilter(float[] data, int channels)
        {
            foreach (GameObject go in GameObject.live.ToArray())
            {
                AudioSource src = go.GetComponent<AudioSource>();
                if (src == null || !src.isPlaying) continue;
                foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                    Call(b, "OnAudioFilterRead", new object[] { data, channels });
            }
        }

        private static void Send(string message, object[] args)
        {
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (!go.activeSelf) continue;
                foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                    if (b.enabled) Call(b, message, args);
            }
        }

        private static void Call(MonoBehaviour b, string message, object[] args)
        {
            MethodInfo m = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(b, args);
        }
    }
}
