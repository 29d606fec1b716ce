/*
 * Stand-in for the parts of Unity's UnityEngine that the plug-in calls. The engine and its
 * renderer are not rebuilt: GameObject calls its components' methods by name for the host, and
 * the immediate-mode GUI is drawn as text (GUI.Text) that the host clears before OnGUI and can
 * print. The host presses keys (Input.Pressed), clicks a button by its label (GUI.Clicked) and
 * types into the text field (GUI.Typed) for one frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public abstract class MonoBehaviour { }

    public sealed class GameObject
    {
        private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name) { }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour component in components) Call(component, methodName);
        }

        private static void Call(MonoBehaviour component, string methodName) => component.GetType()
            .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(component, null);
    }

    public static class Time
    {
        private static readonly DateTime started = Process.GetCurrentProcess().StartTime;
        public static double realtimeSinceStartupAsDouble => (DateTime.Now - started).TotalSeconds;
    }

    public enum KeyCode { Escape, F6 }

    public static class Input
    {
        /// <summary>Keys that the host pressed for the current frame.</summary>
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    public enum TextAnchor { MiddleCenter }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool richText;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; richText = other.richText; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static readonly StringBuilder Text = new StringBuilder();
        public static string Clicked, Typed;
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled = true;

        public static void Box(Rect position, string text) => Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
        public static void DragWindow(Rect position) { }

        internal static void Draw(string text)
        {
            if (text != "") Text.AppendLine(text);
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text)
        {
            GUI.Draw("== " + text + " ==");
            func(id);
            return rect;
        }

        public static void Label(string text) => GUI.Draw(text);
        public static void Space(float pixels) { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }

        public static bool Button(string text)
        {
            GUI.Draw("[" + text + "]" + (GUI.enabled ? "" : " (off)"));
            return GUI.enabled && GUI.Clicked == text;
        }

        public static string TextField(string text, int maxLength)
        {
            if (GUI.Typed != null) text = GUI.Typed.Length > maxLength ? GUI.Typed.Substring(0, maxLength) : GUI.Typed;
            GUI.Draw("> " + text);
            return text;
        }
    }
}
