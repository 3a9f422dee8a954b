// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, ...). Nothing is
// drawn on a screen; every control is recorded in GUIRecorder instead, and a caller can queue clicks and
// values that the next drawing of the matching control hands back to the mod's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// What the IMGUI calls drew, and the input queued for them (not part of Unity: the stand-in's own).
    /// <para>Each control drawn adds a <see cref="GUIEntry"/> to <see cref="Drawn"/>.
    /// Engine.DrawGUI clears the list at the start of its pass; a caller running OnGUI code
    /// itself can call <see cref="BeginPass"/> first.</para>
    /// <para><see cref="Click"/> queues a click for a button, repeat button, toolbar or selection grid
    /// by its text: the next such control drawn with that text is clicked (a button returns true
    /// once; a toolbar/selection grid returns the index of that text). <see cref="SetValue"/> queues
    /// a new value by label: a toggle (bool) or text field (string) by its own text; a horizontal
    /// slider (float), which has no label of its own, by the text of the last label drawn before it
    /// in the same pass. Each queued item is used once, by the first matching control drawn while
    /// GUI.enabled is true (a disabled control leaves it queued).</para>
    /// </summary>
    public static class GUIRecorder
    {
        private static readonly List<GUIEntry> _drawn = new List<GUIEntry>();
        private static readonly List<string> _clicks = new List<string>();
        private static readonly List<KeyValuePair<string, object>> _values = new List<KeyValuePair<string, object>>();
        private static string _lastLabel;
        private static string _window;

        /// <summary>The controls drawn since the pass began, in drawing order.</summary>
        public static IReadOnlyList<GUIEntry> Drawn => _drawn;

        /// <summary>Queues a click on the next button/toolbar/selection grid drawn with this text.</summary>
        public static void Click(string text) => _clicks.Add(text);

        /// <summary>Queues a value for the next toggle/text field with this text, or slider after a label with this text.</summary>
        public static void SetValue(string label, object value) => _values.Add(new KeyValuePair<string, object>(label, value));

        /// <summary>The first entry drawn with this text, or null.</summary>
        public static GUIEntry Find(string text) => _drawn.Find(e => e.Text == text);

        /// <summary>Whether a pass is running, from BeginPass to the end of Engine.DrawGUI's pass;
        /// outside one GUI.skin throws, as Unity's GUI does outside OnGUI.</summary>
        internal static bool InPass { get; private set; }

        /// <summary>Starts a new pass: forgets what was drawn (queued clicks and values stay).</summary>
        public static void BeginPass()
        {
            _drawn.Clear();
            _lastLabel = null;
            _window = null;
            InPass = true;
        }

        internal static void EndPass()
        {
            _window = null;
            InPass = false;
        }

        /// <summary>Forgets what was drawn and everything queued.</summary>
        public static void Clear()
        {
            BeginPass();
            InPass = false;
            _clicks.Clear();
            _values.Clear();
        }

        internal static GUIEntry Record(string kind, string text, object value, GUIStyle style)
        {
            var entry = new GUIEntry
            {
                Kind = kind,
                Text = text,
                Value = value,
                Style = style,
                Enabled = GUI.enabled,
                Color = GUI.color,
                BackgroundColor = GUI.backgroundColor,
                InWindow = _window
            };
            _drawn.Add(entry);
            if (kind == GUIEntry.Label) _lastLabel = text;
            return entry;
        }

        internal static string LastLabel => _lastLabel;

        internal static string EnterWindow(string title)
        {
            string outer = _window;
            _window = title;
            return outer;
        }

        internal static void LeaveWindow(string outer) => _window = outer;

        internal static bool TakeClick(string text)
        {
            if (text == null || !GUI.enabled) return false;
            int i = _clicks.IndexOf(text);
            if (i < 0) return false;
            _clicks.RemoveAt(i);
            return true;
        }

        internal static bool TakeValue(string label, out object value)
        {
            value = null;
            if (label == null || !GUI.enabled) return false;
            int i = _values.FindIndex(v => v.Key == label);
            if (i < 0) return false;
            value = _values[i].Value;
            _values.RemoveAt(i);
            return true;
        }
    }

    /// <summary>One control drawn by an IMGUI call (the stand-in's record, not part of Unity).</summary>
    public sealed class GUIEntry
    {
        public const string Label = "label";
        public const string Button = "button";
        public const string RepeatButton = "repeatbutton";
        public const string Toggle = "toggle";
        public const string Slider = "slider";
        public const string Box = "box";
        public const string Window = "window";
        public const string Toolbar = "toolbar";
        public const string SelectionGrid = "selectiongrid";

        /// <summary>One of the constants above.</summary>
        public string Kind;
        /// <summary>The control's text; for a slider, the text of the label drawn just before it.</summary>
        public string Text;
        /// <summary>The value the control returned (bool, float, int, string; whether a button was clicked).</summary>
        public object Value;
        /// <summary>The choices of a toolbar or selection grid.</summary>
        public string[] Options;
        public GUIStyle Style;
        /// <summary>GUI.enabled, GUI.color and GUI.backgroundColor when it was drawn.</summary>
        public bool Enabled;
        public Color Color;
        public Color BackgroundColor;
        /// <summary>Title of the window it was drawn in, or null.</summary>
        public string InWindow;

        public override string ToString() => $"{Kind} \"{Text}\" = {Value}";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin _skin = new GUISkin();

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get => GUIRecorder.InPass ? _skin : throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            set => _skin = value ?? new GUISkin();
        }

        public static void DragWindow()
        {
        }

        public static void Label(Rect position, string text) => GUIRecorder.Record(GUIEntry.Label, text, null, skin.label);

        internal static void ResetState()
        {
            color = Color.white;
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
            _skin = new GUISkin();
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRecorder.Record(GUIEntry.Label, text, null, style);

        public static void Box(string text, params GUILayoutOption[] options) => Box(text, GUI.skin.box, options);

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIRecorder.Record(GUIEntry.Box, text, null, style);

        /// <summary>True once for a click queued with GUIRecorder.Click(text).</summary>
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            bool clicked = GUIRecorder.TakeClick(text);
            GUIRecorder.Record(GUIEntry.Button, text, clicked, style);
            return clicked;
        }

        /// <summary>True for each pass a click is queued with GUIRecorder.Click(text) (one per click).</summary>
        public static bool RepeatButton(string text, params GUILayoutOption[] options)
        {
            bool held = GUIRecorder.TakeClick(text);
            GUIRecorder.Record(GUIEntry.RepeatButton, text, held, GUI.skin.button);
            return held;
        }

        /// <summary>The value queued with GUIRecorder.SetValue(text, bool), else value.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            Toggle(value, text, GUI.skin.toggle, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (GUIRecorder.TakeValue(text, out object queued)) value = Convert.ToBoolean(queued);
            GUIRecorder.Record(GUIEntry.Toggle, text, value, style);
            return value;
        }

        /// <summary>The value queued with GUIRecorder.SetValue(label drawn just before, float), clamped
        /// to the slider's range; else value.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            string label = GUIRecorder.LastLabel;
            if (GUIRecorder.TakeValue(label, out object queued))
            {
                value = Convert.ToSingle(queued);
                value = Mathf.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
            }
            GUIRecorder.Record(GUIEntry.Slider, label, value, GUI.skin.horizontalSlider);
            return value;
        }

        /// <summary>The index of an option clicked with GUIRecorder.Click(option text), else selected.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) =>
            Choose(GUIEntry.Toolbar, selected, texts, GUI.skin.button);

        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) =>
            Choose(GUIEntry.SelectionGrid, selected, texts, style);

        private static int Choose(string kind, int selected, string[] texts, GUIStyle style)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                if (GUIRecorder.TakeClick(texts[i]))
                {
                    selected = i;
                    break;
                }
            }
            GUIEntry entry = GUIRecorder.Record(kind, selected >= 0 && selected < texts.Length ? texts[selected] : null, selected, style);
            entry.Options = (string[])texts.Clone();
            return selected;
        }

        /// <summary>Records a window with its title, then draws its content by calling func(id).</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUIRecorder.Record(GUIEntry.Window, text, id, GUI.skin.window);
            string outer = GUIRecorder.EnterWindow(text);
            try
            {
                func(id);
            }
            finally
            {
                GUIRecorder.LeaveWindow(outer);
            }
            return screenRect;
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(string style, params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(string style, params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly object Value;

        internal GUILayoutOption(string kind, object value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyle
    {
        public string name = string.Empty;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset margin = new RectOffset();

        public GUIStyle()
        {
        }

        /// <summary>A copy of other, with its own states and offsets.</summary>
        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label", richText = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle window = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
    }
}
