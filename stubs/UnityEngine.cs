// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events,
// UnityEngine.EventSystems): a plain object model with no rendering. The host part calls
// PlayerLoop.Step() once a frame; it runs Start/Update by name, as Unity does, and resumes
// coroutines. Input.Press holds a key down for the next frame only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_all = new List<Object>();
        internal bool m_destroyed;

        public string name { get; set; } = string.Empty;

        public Object() { s_all.Add(this); }

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here, so the object compares equal to null straight
        /// after the call; Unity defers Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is Component c && !(obj is Transform)) {
                c.gameObject.m_components.Remove(c);
                c.Kill();
                return;
            }
            // Passing a Transform here destroys its whole GameObject, while Unity refuses to
            // destroy a Transform component and logs an error.
            GameObject go = obj as GameObject ?? ((Component)obj).gameObject;
            go.transform.SetParent(null);
            go.Kill();
        }

        internal virtual void Kill()
        {
            m_destroyed = true;
            s_all.Remove(this);
        }

        /// <summary>First live component of the type on an active object.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            return s_all.OfType<T>().FirstOrDefault(o => !(o is Component c) || c.gameObject.activeInHierarchy);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation only runs Awake on components not yet awoken; no OnEnable or OnDisable is
        /// sent here, unlike Unity, which sends one on each change of state.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            Wake(this);
            return c;
        }

        private Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // The component keeps its own copy of the name, so renaming the GameObject later
            // leaves it unchanged; in Unity a component's name is always its GameObject's name.
            c.name = name;
            m_components.Add(c);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.m_children) {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Runs Awake on the components of a newly active hierarchy, once each.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToList()) {
                if (c is MonoBehaviour mb && !mb.m_awoken && !mb.m_destroyed) {
                    mb.m_awoken = true;
                    mb.Send("Awake");
                }
            }
            foreach (Transform child in go.transform.m_children.ToList()) Wake(child.gameObject);
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.Kill();
            foreach (Component c in m_components.ToList()) c.Kill();
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent { get; private set; }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
            GameObject.Wake(gameObject);
        }

        /// <summary>Finds a descendant by a path of child names such as "Panel/Row".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/')) {
                current = current.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public class MonoBehaviour : Component
    {
        internal bool m_awoken;
        internal bool m_started;

        /// <summary>
        /// A coroutine starts here even on an inactive object, while Unity refuses to start one on
        /// an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this, routine = routine };
            PlayerLoop.s_coroutines.Add(co);
            PlayerLoop.Resume(co);
            return co;
        }

        /// <summary>Calls a message method (Awake, Start, Update, OnDestroy) by name, as Unity does.</summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try {
                    m.Invoke(this, null);
                } catch (TargetInvocationException ex) {
                    Debug.LogError(ex.InnerException);
                }
                return;
            }
        }

        internal override void Kill()
        {
            if (m_awoken) Send("OnDestroy");
            base.Kill();
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal double resumeAt;
    }

    public sealed class WaitForSecondsRealtime
    {
        public readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>Stand-in for Unity's player loop: the host calls Step once a frame.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        internal static double Now => s_clock.Elapsed.TotalSeconds;

        public static void Step()
        {
            foreach (MonoBehaviour mb in Object.s_all.OfType<MonoBehaviour>().ToList()) {
                if (mb.m_destroyed || !mb.m_awoken || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.m_started) {
                    mb.m_started = true;
                    mb.Send("Start");
                }
                if (!mb.m_destroyed) mb.Send("Update");
            }
            foreach (Coroutine co in s_coroutines.ToList()) {
                // Deactivating the owner only pauses a coroutine here, and it goes on once the
                // object is active again; Unity stops a MonoBehaviour's coroutines when its
                // GameObject is deactivated.
                if (co.owner.m_destroyed) s_coroutines.Remove(co);
                else if (co.owner.gameObject.activeInHierarchy && Now >= co.resumeAt) Resume(co);
            }
            Input.s_pressed.Clear();
            Input.s_buttons.Clear();
        }

        internal static void Resume(Coroutine co)
        {
            bool more;
            try {
                more = co.routine.MoveNext();
            } catch (Exception ex) {
                Debug.LogError(ex);
                more = false;
            }
            if (!more) {
                s_coroutines.Remove(co);
                return;
            }
            // Only WaitForSecondsRealtime delays a coroutine here, and any other yielded value, a
            // nested IEnumerator or Coroutine included, resumes it on the next Step, whereas Unity
            // waits for a nested routine to finish.
            co.resumeAt = co.routine.Current is WaitForSecondsRealtime w ? Now + w.waitTime : 0;
        }
    }

    public enum KeyCode { None, Return, Escape, KeypadEnter, UpArrow, DownArrow }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<string> s_buttons = new HashSet<string>();

        /// <summary>Stand-in only: the key counts as pressed during the next frame.</summary>
        public static void Press(KeyCode key) => s_pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(text);
            logMessageReceived?.Invoke(text, string.Empty, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(message, LogType.Log);
        public static void LogError(object message) => Application.Raise(message, LogType.Error);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_all.OfType<T>().ToArray();
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in m_listeners.ToList()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Image : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f);
    }

    public class InputField : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() { current = this; }
    }
}
