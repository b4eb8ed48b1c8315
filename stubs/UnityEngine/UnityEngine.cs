// Stand-in for the Unity engine: not Unity, only what the scripts, the example and the tests call.
// The host creates the objects and calls MonoBehaviour.RunFrame once a frame: Start once for new components,
// Update on each enabled component of an active object, then the coroutines that are due.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static T Instantiate<T>(T original) where T : Component
        {
            var copy = new GameObject(original.gameObject.name + "(Clone)");
            copy.SetActive(original.gameObject.activeSelf);
            foreach (Component component in original.gameObject.components)
            {
                copy.Add((Component)component.MemberwiseClone());
            }
            return copy.GetComponent<T>();
        }

        public static void Destroy(Object obj)
        {
            // Unlike Unity, which destroys at the end of the frame and accepts game objects too,
            // the component is removed at once and any other object fails the cast.
            var component = (Component)obj; // the scripts destroy components only
            component.gameObject.components.Remove(component);
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Add(new T());
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            if (component is Transform newTransform)
            {
                components.Remove(transform);
                transform = newTransform;
            }
            components.Add(component);
            // Awake is sent as soon as a component is added, even on an inactive object; Unity
            // waits until the object is active.
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal void Send(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator steps;
            public float due;
            public int frame;
        }

        static readonly List<Routine> routines = new List<Routine>();
        static int frameCount;
        bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            Step(new Routine { owner = this, steps = routine });
        }

        static void Step(Routine routine)
        {
            routines.Remove(routine);
            try
            {
                if (!routine.steps.MoveNext()) return;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return;
            }
            var wait = routine.steps.Current as WaitForSeconds;
            // Only WaitForSeconds delays, counted in unscaled time; any other yielded value
            // resumes next frame, whereas Unity's WaitForSeconds counts scaled time.
            routine.due = Time.unscaledTime + (wait == null ? 0 : wait.seconds);
            routine.frame = frameCount; // resumes in a later frame, as in Unity
            routines.Add(routine);
        }

        public static void RunFrame()
        {
            Time.Tick();
            frameCount++;
            var behaviours = GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.enabled).ToList())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
                behaviour.Send("Update");
            }
            // Coroutines of an inactive object are only paused here and go on when it is
            // reactivated; Unity stops them.
            foreach (Routine routine in routines.Where(r => r.due <= Time.unscaledTime && r.frame < frameCount && r.owner.gameObject.activeSelf).ToList())
            {
                Step(routine);
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Transform parent { get; private set; }
        public Transform root { get { return parent == null ? this : parent.root; } }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays) // the scripts keep the local position
        {
            parent = newParent;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Rect rect { get { return new Rect { width = sizeDelta.x }; } }
    }

    public struct Rect
    {
        public float width;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public static class Mathf
    {
        public static float Round(float f) { return (float)Math.Round(f); }
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// The clock is read at each call, so the time moves within a frame; Unity's unscaledTime
        /// stays fixed for the frame.
        /// </summary>
        public static float unscaledTime { get { return (float)clock.Elapsed.TotalSeconds; } }
        public static float deltaTime { get; private set; }
        static float lastFrame;

        internal static void Tick()
        {
            deltaTime = unscaledTime - lastFrame;
            lastFrame += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static string GetString(string key) { return values.TryGetValue(key, out object value) ? value as string : ""; }
        /// <summary>
        /// Values live only in memory and Save does nothing, unlike Unity, which keeps them between
        /// runs.
        /// </summary>
        public static void SetString(string key, string value) { values[key] = value; }
        public static void SetInt(string key, int value) { values[key] = value; }
        public static void Save() { }
    }

    public static class SystemInfo
    {
        public static string processorType = RuntimeInformation.ProcessArchitecture.ToString();
    }

    public static class Application
    {
        public static string streamingAssetsPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets"); } }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute { }
}
