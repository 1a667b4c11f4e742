// Stand-in for Unity and TextMeshPro: game objects with components (woken with Awake and Start),
// parents, time, maths, the graphics device and text. No rendering.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            // Awake and Start both run at once on an active object here, unlike Unity, which runs
            // Start later, before the component's first frame update.
            if (m_active) Wake(c);
            return c;
        }

        // An inactive object's components wake when it is first set active.
        public void SetActive(bool value)
        {
            m_active = value;
            if (value) foreach (var c in m_components.ToArray()) Wake(c);
        }

        private static void Wake(Component c)
        {
            if (c.m_awake) return;
            c.m_awake = true;
            foreach (var method in new[] { "Awake", "Start" })
                c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
        }

        public T GetComponent<T>() where T : class { return m_components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>() where T : class
        {
            return GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
        }
    }

    public class Transform
    {
        public GameObject gameObject;
        public Transform parent;
    }

    public class Component : Object
    {
        internal bool m_awake;
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Mathf
    {
        /// <summary>
        /// This stub uses a fixed tolerance of 1e-5, unlike Unity, whose tolerance grows with the
        /// size of the operands.
        /// </summary>
        public static bool Approximately(float a, float b) { return Math.Abs(b - a) < 1e-5f; }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    // A dedicated server runs with -nographics and has no graphics device.
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; } = "";
    }
}
