// Stand-in for the Unity engine's player loop and its keyboard and mouse input: the host runs each
// frame here, queues a user's input for the next frame, and reads what the last OnGUI pass showed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum ShownKind { Label, Button, TextField }

    /// <summary>
    /// A label, button or text field shown by the last recorded OnGUI pass. Name is the control name
    /// of a text field (GUI.SetNextControlName), else empty.
    /// </summary>
    public sealed class ShownControl
    {
        internal ShownControl(ShownKind kind, string text, string name, bool enabled)
        {
            Kind = kind; Text = text; Name = name; Enabled = enabled;
        }

        public ShownKind Kind { get; }
        public string Text { get; }
        public string Name { get; }
        public bool Enabled { get; }

        public override string ToString() => Kind + (Name.Length > 0 ? " " + Name : "") + (Enabled ? "" : " (disabled)") + ": " + Text;
    }

    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static KeyCode queuedKey;
        private static string queuedClick, queuedTypeControl, queuedText;
        private static string click, typeControl, typed;
        private static List<ShownControl> recording;

        internal static KeyCode FrameKey { get; private set; }
        internal static string FocusedControl { get; private set; } = "";

        /// <summary>
        /// What the last Repaint pass showed, in drawing order.
        /// </summary>
        public static IReadOnlyList<ShownControl> Shown { get; private set; } = Array.Empty<ShownControl>();

        /// <summary>
        /// Set once Application.Quit is called.
        /// </summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// Presses the key in the next frame: Input.GetKeyDown is true for that frame, and OnGUI gets
        /// a KeyDown event for it (Return then reaches the focused control).
        /// </summary>
        public static void PressKey(KeyCode key) { queuedKey = key; }

        /// <summary>
        /// Clicks, in the next frame, the first enabled button with this text. False when the last
        /// pass showed no such button; nothing is queued then.
        /// </summary>
        public static bool Click(string text)
        {
            if (!Shown.Any(item => item.Kind == ShownKind.Button && item.Enabled && item.Text == text)) return false;
            queuedClick = text;
            return true;
        }

        /// <summary>
        /// Focuses the text field named controlName in the next frame and replaces its text with
        /// text. False when the last pass showed no enabled field of that name; nothing is queued
        /// then.
        /// </summary>
        public static bool TypeInto(string controlName, string text)
        {
            if (!Shown.Any(item => item.Kind == ShownKind.TextField && item.Enabled && item.Name == controlName)) return false;
            queuedTypeControl = controlName;
            queuedText = text ?? "";
            return true;
        }

        /// <summary>
        /// Makes the named scene active and raises SceneManager.activeSceneChanged.
        /// </summary>
        public static void SwitchScene(string name) { SceneManagement.SceneManager.SetActive(name); }

        /// <summary>
        /// Runs one frame: Update on every live, enabled MonoBehaviour, the running coroutines,
        /// LateUpdate on every live, enabled MonoBehaviour, then OnGUI
        /// once per queued input event (KeyDown for a key, MouseUp for a click) and once for
        /// Repaint, which is recorded into Shown.
        /// </summary>
        public static void Frame()
        {
            FrameKey = queuedKey; queuedKey = KeyCode.None;
            click = queuedClick; queuedClick = null;
            typeControl = queuedTypeControl; typed = queuedText; queuedTypeControl = queuedText = null;
            if (typeControl != null) FocusedControl = typeControl;
            try
            {
                Send("Update");
                Coroutine.StepAll();
                Send("LateUpdate");
                if (FrameKey != KeyCode.None) Pass(EventType.KeyDown, FrameKey);
                if (click != null) Pass(EventType.MouseUp, KeyCode.None);
                recording = new List<ShownControl>();
                Pass(EventType.Repaint, KeyCode.None);
                Shown = recording.AsReadOnly();
            }
            finally
            {
                recording = null;
                FrameKey = KeyCode.None;
                click = typeControl = typed = null;
            }
        }

        private static void Pass(EventType type, KeyCode key)
        {
            var current = new Event(type, key);
            foreach (var behaviour in Behaviours())
            {
                if (!behaviour || !behaviour.enabled) continue;
                Event.current = current;
                GUI.BeginPass();
                try { SendMessage(behaviour, "OnGUI"); }
                finally { Event.current = null; }
            }
        }

        private static void Send(string message)
        {
            foreach (var behaviour in Behaviours())
            {
                if (behaviour && behaviour.enabled) SendMessage(behaviour, message);
            }
        }

        private static MonoBehaviour[] Behaviours() => Object.Live().OfType<MonoBehaviour>().Where(b => b.gameObject != null).ToArray();

        internal static bool TakeClick(string text)
        {
            if (click == null || text != click || Event.current?.type != EventType.MouseUp) return false;
            click = null;
            return true;
        }

        internal static string TakeTyped(string controlName)
        {
            if (typeControl == null || controlName != typeControl) return null;
            string text = typed;
            typeControl = typed = null;
            return text;
        }

        internal static void Show(ShownKind kind, string text, string name)
        {
            recording?.Add(new ShownControl(kind, text ?? "", name, GUI.enabled));
        }

        /// <summary>
        /// Calls the behaviour's parameterless message method of that name, if it has one. An
        /// exception is logged and the frame goes on, as in the engine.
        /// </summary>
        internal static void SendMessage(Object target, string message)
        {
            var type = target.GetType();
            MethodInfo method;
            lock (messages)
            {
                if (!messages.TryGetValue((type, message), out method))
                {
                    for (var search = type; search != null && method == null; search = search.BaseType)
                        method = search.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(type, message)] = method;
                }
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
        }
    }
}
