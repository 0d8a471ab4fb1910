// Stand-in for the Unity engine (UnityEngine.dll), which is not to be had: a plain stand-in with
// only the members that the game's scripts call (../shared/PLAYER.md). This file: the immediate
// mode GUI, which draws by writing down what it shows, input, time, the screen and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // What the repaint pass drew, in drawing order.
        internal static readonly List<string> drawn = new List<string>();

        internal static bool modal;

        internal static bool modalBefore;

        internal static string typed;

        private static readonly List<(int id, Rect rect, WindowFunction func, string title)> windows = new List<(int, Rect, WindowFunction, string)>();

        private static Rect window;

        public static GUISkin skin { get; set; }

        public static void DrawTexture(Rect position, Texture image) => Draw(image.name);

        public static void Box(Rect position, string text) => Draw("box \"" + Flat(text) + "\"");

        /// <summary>
        /// True on any MouseUp inside the rect, even when the press did not start there, which
        /// Unity's button requires.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            Draw("[" + Flat(text) + "]");
            return Event.current.type == EventType.MouseUp && Hit(position);
        }

        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue)
        {
            if ((Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag) && Hit(position))
            {
                value = topValue + (bottomValue - topValue) * (Event.current.mousePosition.y - window.y - position.y) / position.height;
            }
            value = Math.Clamp(value, Math.Min(topValue, bottomValue), Math.Max(topValue, bottomValue));
            Draw("slider " + value.ToString("0"));
            return value;
        }

        /// <summary>
        /// The text changes only through a whole string set by the type command, cut to maxLength
        /// and used once, where Unity's TextField edits the text key by key from keyboard input.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength)
        {
            if (typed != null)
            {
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                typed = null;
            }
            Draw("field \"" + text + "\"");
            return text;
        }

        // The window is drawn after the pass's other controls; while it shows, they take no click.
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            modal = true;
            windows.Add((id, clientRect, func, text));
            return clientRect;
        }

        internal static void EndPass()
        {
            foreach (var (id, rect, func, title) in windows.ToArray())
            {
                window = rect;
                Draw("window \"" + title + "\"");
                Object.Guard(() => func(id));
            }
            windows.Clear();
            window = new Rect();
        }

        private static bool Hit(Rect position)
        {
            bool inWindow = window.width > 0;
            Vector2 mouse = Event.current.mousePosition;
            return (inWindow || !(modal || modalBefore)) && position.Contains(new Vector2(mouse.x - window.x, mouse.y - window.y));
        }

        private static void Draw(string item)
        {
            if (Event.current.type == EventType.Repaint)
            {
                drawn.Add(item);
            }
        }

        private static string Flat(string text) => text.Replace('\n', ' ').Trim();
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseDrag,
        KeyDown,
        KeyUp,
        Repaint
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }

        public KeyCode keyCode { get; internal set; }

        internal Vector2 mousePosition;
    }

    public enum KeyCode
    {
        Escape,
        C,
        Alpha1,
        Alpha2,
        Alpha3
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Ended
    }

    public struct Touch
    {
        public int fingerId { get; internal set; }

        public Vector2 position { get; internal set; }

        public TouchPhase phase { get; internal set; }
    }

    public static class Input
    {
        internal static KeyCode? keyDown;

        public static Vector3 acceleration { get; internal set; }

        public static Touch[] touches { get; internal set; } = new Touch[0];

        public static Vector3 mousePosition { get; internal set; }

        public static bool multiTouchEnabled { get; internal set; } = true;

        public static bool GetKeyDown(KeyCode key) => keyDown == key;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;

        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class Application
    {
        internal static bool quitting;

        public static void Quit() => quitting = true;
    }

    // Kept in a file, so that they last from one start to the next.
    public static class PlayerPrefs
    {
        private static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CandyBattle", "PlayerPrefs");

        private static readonly Dictionary<string, string> prefs = File.Exists(file) ? File.ReadAllLines(file).Select(line => line.Split('\t', 2)).ToDictionary(pair => pair[0], pair => pair[1]) : new Dictionary<string, string>();

        public static bool HasKey(string key) => prefs.ContainsKey(key);

        /// <summary>
        /// A missing key throws KeyNotFoundException here, where Unity's PlayerPrefs.GetString
        /// returns a default value.
        /// </summary>
        public static string GetString(string key) => prefs[key];

        public static void SetString(string key, string value) => prefs[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, prefs.Select(pair => pair.Key + "\t" + pair.Value));
        }
    }
}
