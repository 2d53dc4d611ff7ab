// Stand-in of the Unity engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event, Cursor); each OnGUI pass records what it draws.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    // Enum values are Unity's; only the names the game uses are declared.
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7 }
    public enum KeyCode { Return = 13, Escape = 27, KeypadEnter = 271 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerCenter = 7 }
    public enum TextClipping { Clip = 1 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum CursorLockMode { Locked = 1 }

    public static class Cursor
    {
        /// <summary>
        /// Both cursor properties only store their values and change nothing, where Unity really
        /// locks or hides the system cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public sealed class Event
    {
        internal EventType eventType, raw;
        internal Vector2 screenPosition;
        public EventType type => eventType;
        public EventType rawType => raw;
        public int button { get; internal set; }
        public Vector2 delta { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        // In the coordinates of the current GUI matrix and group.
        public Vector2 mousePosition
        {
            get
            {
                var p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(screenPosition.x, screenPosition.y, 0f));
                return new Vector2(p.x, p.y) - StandInGui.Origin;
            }
        }
        public static Event current { get; internal set; }

        // A used event has Unity's type Used (12), which no control reacts to.
        public void Use() { if (eventType != EventType.Repaint) eventType = (EventType)12; }
    }

    public sealed class GUIContent
    {
        internal readonly string text, tooltip;
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public sealed class RectOffset
    {
        internal int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        GUIStyleState normalState = new GUIStyleState();
        RectOffset borderValue = new RectOffset(), marginValue = new RectOffset(), paddingValue = new RectOffset(), overflowValue = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normalState = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy();
            border = other.border; margin = other.margin; padding = other.padding; overflow = other.overflow;
            alignment = other.alignment; clipping = other.clipping; fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
        }

        public GUIStyleState normal { get => normalState; set => normalState = value ?? new GUIStyleState(); }
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
        public GUIStyleState onHover { get; private set; } = new GUIStyleState();
        public RectOffset border { get => borderValue; set => borderValue = (value ?? new RectOffset()).Copy(); }
        public RectOffset margin { get => marginValue; set => marginValue = (value ?? new RectOffset()).Copy(); }
        public RectOffset padding { get => paddingValue; set => paddingValue = (value ?? new RectOffset()).Copy(); }
        public RectOffset overflow { get => overflowValue; set => overflowValue = (value ?? new RectOffset()).Copy(); }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }

        /// <summary>
        /// A fontSize of 0 measures as 13 here, whatever the font, where Unity takes the font's own
        /// size. All sizes come from StandInText's fixed metrics rather than real glyphs.
        /// </summary>
        int Size => fontSize > 0 ? fontSize : 13;

        public Vector2 CalcSize(GUIContent content)
        {
            var size = StandInText.Measure(content?.text, Size, 0f);
            return new Vector2(fixedWidth > 0 ? fixedWidth : size.x + padding.left + padding.right,
                fixedHeight > 0 ? fixedHeight : size.y + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            var size = StandInText.Measure(content?.text, Size, wordWrap ? width - padding.left - padding.right : 0f);
            return size.y + padding.top + padding.bottom;
        }
    }

    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 0.65f);
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { alignment = (TextAnchor)1, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 3, 3) };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { fixedHeight = 12 };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { fixedWidth = 12, fixedHeight = 12 };
        public GUIStyle verticalScrollbar { get; private set; } = new GUIStyle { fixedWidth = 15 };
        public GUIStyle verticalScrollbarThumb { get; private set; } = new GUIStyle { fixedWidth = 15 };
        public GUIStyle verticalScrollbarUpButton { get; private set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; private set; } = new GUIStyle();
        public GUISettings settings { get; private set; } = new GUISettings();

        internal GUISkin() { name = "Default skin"; }

        // Instantiate copies the styles, as Unity's serialized copy does.
        internal override Object StandInClone()
        {
            var copy = (GUISkin)base.StandInClone();
            copy.box = new GUIStyle(box); copy.button = new GUIStyle(button); copy.label = new GUIStyle(label);
            copy.textField = new GUIStyle(textField); copy.textArea = new GUIStyle(textArea);
            copy.horizontalSlider = new GUIStyle(horizontalSlider); copy.horizontalSliderThumb = new GUIStyle(horizontalSliderThumb);
            copy.verticalScrollbar = new GUIStyle(verticalScrollbar); copy.verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
            copy.verticalScrollbarUpButton = new GUIStyle(verticalScrollbarUpButton);
            copy.verticalScrollbarDownButton = new GUIStyle(verticalScrollbarDownButton);
            copy.settings = new GUISettings { cursorColor = settings.cursorColor, selectionColor = settings.selectionColor };
            return copy;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly int kind;
        internal readonly float value;
        internal GUILayoutOption(int kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        static GUISkin skinValue, defaultSkin;
        public static GUISkin skin
        {
            get => skinValue ? skinValue : skinValue = defaultSkin ? defaultSkin : defaultSkin = new GUISkin();
            set => skinValue = value;
        }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// depth is stored but never read, so it doesn't order the OnGUI passes as it does in
        /// Unity.
        /// </summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        /// <summary>
        /// The rect and style are ignored: the label only records its text for the console, and
        /// nothing is drawn.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => StandInGui.Text(text);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => StandInGui.Text(content?.text);
        public static void Box(Rect position, string text, GUIStyle style) => StandInGui.Text(text);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        /// <summary>
        /// Returns true only when the console queued a click on a button with this caption, never
        /// from mouse events. Unity's button returns true when the mouse is released over its rect.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => StandInGui.Button(text);
        /// <summary>
        /// Both DrawTexture overloads draw nothing and record nothing.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        /// <summary>
        /// The rect and both styles are ignored. The value changes only through a console slide,
        /// not by dragging with the mouse as in Unity.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) =>
            StandInGui.Slider(value, leftValue, rightValue);

        public static void BeginGroup(Rect position) => StandInGui.PushClip(new Vector2(position.x, position.y));
        public static void EndGroup() => StandInGui.PopClip();
        /// <summary>
        /// No scrollbars are drawn and mouse wheel events are not handled, so the position changes
        /// only as the caller sets it. The offset only shifts the clip origin of the controls drawn
        /// after it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var scroll = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            StandInGui.PushClip(new Vector2(position.x - scroll.x, position.y - scroll.y));
            return scroll;
        }
        public static void EndScrollView() => StandInGui.PopClip();

        public static void SetNextControlName(string name) => StandInGui.NextName = name;
        public static string GetNameOfFocusedControl() => StandInGui.FocusedName;
        public static void FocusControl(string name) => StandInGui.FocusedName = name ?? "";
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => StandInGui.LastRect;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(2, maxHeight);
        /// <summary>
        /// ExpandWidth and ExpandHeight options are ignored by the layout code here, where Unity
        /// honours them.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(3, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(4, expand ? 1 : 0);

        public static void BeginArea(Rect screenRect) => BeginArea(screenRect, null);
        public static void BeginArea(Rect screenRect, GUIStyle style) => StandInGui.BeginArea(screenRect, style);
        public static void EndArea() => StandInGui.End(3);
        public static void BeginHorizontal(params GUILayoutOption[] options) => StandInGui.BeginGroup(true, null, options);
        public static void EndHorizontal() => StandInGui.End(1);
        public static void BeginVertical(params GUILayoutOption[] options) => StandInGui.BeginGroup(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => StandInGui.BeginGroup(false, style, options);
        public static void EndVertical() => StandInGui.End(0);
        /// <summary>
        /// Draws no scrollbars and ignores the mouse wheel. The scroll is clamped with the content
        /// height measured in the previous frame, so on the first frame any scroll clamps to 0.
        /// Unity measures the content in the Layout event of the same frame.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => StandInGui.BeginScroll(scrollPosition, options);
        public static void EndScrollView() => StandInGui.End(2);
        public static void Space(float pixels) => StandInGui.Place(pixels, pixels, true);

        /// <summary>
        /// The image takes layout space but is neither drawn nor recorded.
        /// </summary>
        public static void Label(Texture image, params GUILayoutOption[] options) => StandInGui.Place(null, GUI.skin.label, options);
        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            StandInGui.Place(content, style, options);
            StandInGui.Text(content?.text);
        }
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            StandInGui.Place(new GUIContent(text), style, options);
            return StandInGui.Button(text);
        }
        /// <summary>
        /// The text changes only when the console types into this field's number. Keystrokes and
        /// clicks neither edit nor focus it, as they do in Unity.
        /// </summary>
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            StandInGui.Place(new GUIContent(text), style, options);
            return StandInGui.Field(text, maxLength, '\0');
        }
        public static string PasswordField(string password, char maskChar, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            StandInGui.Place(new GUIContent(password), style, options);
            return StandInGui.Field(password, maxLength, maskChar);
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            StandInGui.Place(null, slider, options);
            return StandInGui.Slider(value, leftValue, rightValue);
        }
    }

    // Text metrics of the stand-in's fonts: a glyph is half the font size wide, a line 1.15 times its height.
    internal static class StandInText
    {
        internal static Vector2 Measure(string text, int fontSize, float wrapWidth)
        {
            float glyph = fontSize * 0.5f, widest = 0f;
            int lines = 0;
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                float width = paragraph.Length * glyph;
                widest = Mathf.Max(widest, width);
                lines += wrapWidth > glyph ? Math.Max(1, (int)Math.Ceiling(width / wrapWidth)) : 1;
            }
            if (wrapWidth > glyph) widest = Mathf.Min(widest, wrapWidth);
            return new Vector2(widest, Mathf.Ceil(lines * fontSize * 1.15f));
        }
    }

    // What the frame's OnGUI pass draws (for the console's screen), the clicks and typing the console queues
    // for the next pass, keyboard focus, and the layout groups, which only keep balance and plausible rects.
    internal static class StandInGui
    {
        internal sealed class Entry
        {
            internal string Kind, Text;
            internal bool Enabled = true;
            internal int Field;
            internal object Target;
        }

        internal sealed class Group
        {
            internal int Kind, Index;
            internal Rect Area;
            internal bool Horizontal;
            internal float Used, Extent, Fixed = -1f;
            internal RectOffset Padding = new RectOffset();
        }

        internal static List<Entry> Drawn = new List<Entry>(), Shown = new List<Entry>();
        internal static string PendingClick, PendingText, NextName, FocusedName = "";
        internal static int PendingField, PendingOrdinal, PendingSlider;
        internal static float? PendingValue;
        internal static bool ClickTaken, TextTaken;
        internal static Rect LastRect;
        static int fields, sliders, scrollIndex;
        static bool focusDrawn;
        static readonly Stack<Group> layout = new Stack<Group>();
        static readonly Stack<Vector2> clips = new Stack<Vector2>();
        static List<float> scrollHeights = new List<float>(), nextScrollHeights = new List<float>();

        internal static Vector2 Origin => clips.Count == 0 ? Vector2.zero : clips.Peek();

        internal static void Begin()
        {
            Drawn = new List<Entry>();
            fields = sliders = scrollIndex = 0;
            focusDrawn = false;
            layout.Clear(); clips.Clear();
            layout.Push(new Group { Kind = -1, Area = new Rect(0f, 0f, Screen.width, Screen.height) });
            NextName = null;
            GUI.enabled = true; GUI.color = GUI.contentColor = Color.white; GUI.matrix = Matrix4x4.identity; GUI.depth = 0; GUI.skin = null;
            Event.current = MakeEvent();
        }

        internal static void End()
        {
            if (layout.Count > 1 || clips.Count > 0)
                Debug.LogWarning("GUI Error: You are pushing more GUIClips than you are popping. Make sure they are balanced.");
            if (FocusedName != "" && !focusDrawn) FocusedName = "";
            (scrollHeights, nextScrollHeights) = (nextScrollHeights, scrollHeights);
            nextScrollHeights.Clear();
            Shown = Drawn;
            PendingClick = PendingText = null;
            PendingValue = null;
            Event.current = null;
        }

        // One event a frame, from what the console's devices did at this frame's start.
        static Event MakeEvent()
        {
            // Unity runs OnGUI more than once a frame, with a Layout event before each event and a
            // separate Repaint. Here each pass sees only this single event, and a key press in the
            // same frame hides any mouse event.
            var mouse = Mouse.current;
            var e = new Event { eventType = EventType.Repaint, screenPosition = mouse.position };
            foreach (var key in Keyboard.current.buttons)
                if (key.wasPressedThisFrame) { e.eventType = EventType.KeyDown; e.keyCode = (KeyCode)key.keyCode; break; }
            if (e.eventType == EventType.Repaint)
            {
                var buttons = new[] { mouse.leftButton, mouse.rightButton };
                for (int i = 0; i < 2 && e.eventType == EventType.Repaint; i++)
                {
                    e.button = i;
                    if (buttons[i].wasPressedThisFrame) e.eventType = EventType.MouseDown;
                    else if (buttons[i].wasReleasedThisFrame) e.eventType = EventType.MouseUp;
                    else if (buttons[i].isPressed && (mouse.delta.value.x != 0f || mouse.delta.value.y != 0f)) e.eventType = EventType.MouseDrag;
                }
                if (e.eventType == EventType.Repaint) e.button = 0;
                e.delta = new Vector2(mouse.delta.value.x, -mouse.delta.value.y);
            }
            e.raw = e.eventType;
            return e;
        }

        internal static void Text(string text)
        {
            if (!string.IsNullOrEmpty(text) && GUI.color.a > 0f) Drawn.Add(new Entry { Kind = "text", Text = text });
        }

        static string Control()
        {
            var name = NextName ?? "";
            NextName = null;
            if (name != "" && name == FocusedName) focusDrawn = true;
            return name;
        }

        internal static bool Button(string caption)
        {
            Control();
            bool on = GUI.enabled;
            Drawn.Add(new Entry { Kind = "button", Text = caption ?? "", Enabled = on });
            if (!on || PendingClick == null || (caption ?? "").Trim() != PendingClick || --PendingOrdinal > 0) return false;
            PendingClick = null;
            return ClickTaken = true;
        }

        internal static string Field(string text, int maxLength, char mask)
        {
            var name = Control();
            int number = ++fields;
            bool on = GUI.enabled;
            text ??= "";
            if (on && PendingText != null && PendingField == number)
            {
                text = maxLength > 0 && PendingText.Length > maxLength ? PendingText.Substring(0, maxLength) : PendingText;
                PendingText = null;
                TextTaken = focusDrawn = true;
                FocusedName = name;
                UI.StandInUi.Deselect();
            }
            Drawn.Add(new Entry { Kind = "field", Field = number, Text = mask == '\0' ? text : new string(mask, text.Length), Enabled = on });
            return text;
        }

        // A slide from the console drags the thumb to that value (clamped between the slider's ends).
        internal static float Slider(float value, float left, float right)
        {
            Control();
            int number = ++sliders;
            if (GUI.enabled && PendingValue.HasValue && PendingSlider == number)
            {
                value = Mathf.Clamp(PendingValue.Value, Mathf.Min(left, right), Mathf.Max(left, right));
                PendingValue = null;
                TextTaken = true;
            }
            Drawn.Add(new Entry { Kind = "slider", Field = number, Text = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), Enabled = GUI.enabled });
            return value;
        }

        internal static void PushClip(Vector2 offset) => clips.Push(Origin + offset);
        internal static void PopClip()
        {
            if (clips.Count == 0) Debug.LogWarning("GUI Error: You are popping more GUIClips than you pushed. Make sure they are balanced.");
            else clips.Pop();
        }

        static void Options(GUILayoutOption[] options, ref float width, ref float height, ref bool fixedWidth)
        {
            foreach (var option in options ?? Array.Empty<GUILayoutOption>())
            {
                if (option.kind == 0) { width = option.value; fixedWidth = true; }
                else if (option.kind == 1) height = option.value;
                else if (option.kind == 2) height = height > 0f ? Mathf.Min(height, option.value) : option.value;
            }
        }

        internal static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var group = layout.Peek();
            style ??= new GUIStyle();
            content ??= GUIContent.none;
            bool fixedWidth = style.fixedWidth > 0 || group.Horizontal;
            float width = style.fixedWidth > 0 ? style.fixedWidth : group.Horizontal ? style.CalcSize(content).x : group.Area.width, height = 0f;
            Options(options, ref width, ref height, ref fixedWidth);
            return Place(width, height > 0f ? height : style.CalcHeight(content, width), fixedWidth);
        }

        internal static Rect Place(float width, float height, bool fixedWidth)
        {
            var group = layout.Peek();
            var rect = group.Horizontal
                ? new Rect(group.Area.x + group.Used, group.Area.y, width, height)
                : new Rect(group.Area.x, group.Area.y + group.Used, fixedWidth ? width : group.Area.width, height);
            group.Used += group.Horizontal ? rect.width : rect.height;
            group.Extent = Mathf.Max(group.Extent, group.Horizontal ? rect.height : rect.width);
            return LastRect = rect;
        }

        static Group Push(int kind, Rect area, bool horizontal, GUIStyle style)
        {
            var padding = style?.padding ?? new RectOffset();
            var group = new Group
            {
                Kind = kind, Horizontal = horizontal, Padding = padding,
                Area = new Rect(area.x + padding.left, area.y + padding.top, area.width - padding.left - padding.right, area.height - padding.top - padding.bottom)
            };
            layout.Push(group);
            return group;
        }

        internal static void BeginArea(Rect rect, GUIStyle style)
        {
            PushClip(new Vector2(rect.x, rect.y));
            Push(3, new Rect(0f, 0f, rect.width, rect.height), false, style);
        }

        static Rect Next(GUILayoutOption[] options, out float height)
        {
            var parent = layout.Peek();
            var at = parent.Horizontal ? new Rect(parent.Area.x + parent.Used, parent.Area.y, parent.Area.width - parent.Used, parent.Area.height)
                : new Rect(parent.Area.x, parent.Area.y + parent.Used, parent.Area.width, parent.Area.height - parent.Used);
            float width = at.width; height = -1f;
            bool fixedWidth = false;
            Options(options, ref width, ref height, ref fixedWidth);
            return new Rect(at.x, at.y, width, height > 0f ? height : at.height);
        }

        internal static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var area = Next(options, out float height);
            Push(horizontal ? 1 : 0, area, horizontal, style).Fixed = height;
        }

        internal static Vector2 BeginScroll(Vector2 scroll, GUILayoutOption[] options)
        {
            var area = Next(options, out float height);
            var group = Push(2, area, false, null);
            group.Fixed = height > 0f ? height : area.height;
            int index = scrollIndex++;
            float content = index < scrollHeights.Count ? scrollHeights[index] : 0f;
            var clamped = new Vector2(Mathf.Max(0f, scroll.x), Mathf.Clamp(scroll.y, 0f, Mathf.Max(0f, content - group.Fixed)));
            group.Area = new Rect(group.Area.x, group.Area.y - clamped.y, group.Area.width, group.Area.height);
            group.Index = index;
            return clamped;
        }

        internal static void End(int kind)
        {
            if (layout.Count == 0 || layout.Peek().Kind != kind)
            {
                Debug.LogWarning("EndLayoutGroup: BeginLayoutGroup must be called first.");
                return;
            }
            var group = layout.Pop();
            if (kind == 3) { PopClip(); return; }
            float inner = group.Horizontal ? group.Extent : group.Used;
            if (kind == 2)
            {
                int index = group.Index;
                while (nextScrollHeights.Count <= index) nextScrollHeights.Add(0f);
                nextScrollHeights[index] = group.Used;
            }
            float height = group.Fixed > 0f ? group.Fixed : inner + group.Padding.top + group.Padding.bottom;
            float width = group.Horizontal ? group.Used + group.Padding.left + group.Padding.right : group.Area.width + group.Padding.left + group.Padding.right;
            Place(width, height, group.Horizontal);
        }
    }
}
