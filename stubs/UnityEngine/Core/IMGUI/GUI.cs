// A stand-in for the Unity engine's API: immediate-mode GUI (GUI, GUIUtility, Event). Nothing is drawn; the
// controls that take input (Button, TextField, BeginScrollView) hit-test the current event against their rect,
// and Event.mousePosition is given in the space GUI.matrix and the clips set up, as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Used = 12
    }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public sealed class Event
    {
        internal Vector2 _screen;

        public static Event current { get; set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        /// <summary>The pointer in the current GUI space (GUI.matrix and clips applied), y downwards.</summary>
        public Vector2 mousePosition { get { return GUI.ToGuiSpace(_screen); } }

        public void Use() { type = EventType.Used; }

        internal static Event Make(EventType type, char character = '\0', int button = 0, KeyCode key = KeyCode.None)
        {
            return new Event { type = type, character = character, button = button, keyCode = key, _screen = Input.MouseGui };
        }

        internal Event AsLayout() { return new Event { type = EventType.Layout, _screen = _screen }; }
    }

    public class GUI
    {
        static GUISkin _skin;
        internal static readonly List<Vector2> Clips = new List<Vector2>();
        static int _callerId, _controlCount;
        internal static long _hot, _keyboard;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get { return _skin ?? (_skin = new GUISkin()); }
            set { _skin = value; }
        }

        /// <summary>Before each OnGUI call: the GUI state a script starts from.</summary>
        internal static void BeginCall(MonoBehaviour b)
        {
            color = Color.white;
            matrix = Matrix4x4.identity;
            enabled = true;
            depth = b._guiDepth;
            Clips.Clear();
            _callerId = b._id;
            _controlCount = 0;
        }

        internal static void Reset()
        {
            _skin = null;
            _hot = _keyboard = 0;
            Event.current = null;
        }

        static long NextControlId() { return ((long)_callerId << 24) + ++_controlCount; }

        static Vector2 ClipOffset()
        {
            var o = Vector2.zero;
            foreach (var c in Clips) o += c;
            return o;
        }

        /// <summary>Screen pixels (top-left origin) into the current GUI space: the inverse of GUI.matrix's 2-D part,
        /// less the open clips' offsets.</summary>
        internal static Vector2 ToGuiSpace(Vector2 screen)
        {
            var m = matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (det == 0f) return screen;
            float x = screen.x - m.m03, y = screen.y - m.m13;
            var p = new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det);
            return p - ClipOffset();
        }

        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, Vector4 borderWidths, float borderRadius) { }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void BeginClip(Rect position) { Clips.Add(new Vector2(position.x, position.y)); }

        public static void EndClip()
        {
            if (Clips.Count > 0) Clips.RemoveAt(Clips.Count - 1);
        }

        public static void SetNextControlName(string name) { }

        /// <summary>True when a mouse press that began on the button is released over it.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            long id = NextControlId();
            var e = Event.current;
            if (e == null || !enabled) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition)) { _hot = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (_hot == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (_hot != id) break;
                    _hot = 0;
                    e.Use();
                    return position.Contains(e.mousePosition);
            }
            return false;
        }

        /// <summary>A click in the field gives it the keyboard; typed characters and Backspace then edit the text.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            long id = NextControlId();
            text = text ?? "";
            var e = Event.current;
            if (e == null || !enabled) return text;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) { _keyboard = id; e.Use(); }
            else if (e.type == EventType.KeyDown && _keyboard == id)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ' && e.character != (char)127)
                {
                    if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return text;
        }

        /// <summary>The wheel over the view scrolls it (20 pixels a line); the content is placed in view space until EndScrollView.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
            bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            var e = Event.current;
            if (e != null && enabled && e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scrollPosition = new Vector2(
                    Mathf.Clamp(scrollPosition.x + e.delta.x * 20f, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                    Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Mathf.Max(0f, viewRect.height - position.height)));
                e.Use();
            }
            BeginClip(new Rect(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y, 0f, 0f));
            return scrollPosition;
        }

        public static void EndScrollView() { EndClip(); }
    }

    public class GUIUtility
    {
        /// <summary>Turns what is drawn next about a point of the current GUI space.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 at = pivotPoint;
            foreach (var o in GUI.Clips) at += o;
            var p = new Vector3(at.x, at.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
