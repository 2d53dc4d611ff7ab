// Stand-in of the Unity UI package (uGUI): canvases, rect transforms, graphics, selectables, events and the event system, as data holders with working events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { WorldSpace = 2 }
    public enum HorizontalWrapMode { Wrap = 0 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        // Nothing is laid out or batched, so there is no pending canvas update to force.
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float alphaValue = 1f;
        public float alpha { get => alphaValue; set => alphaValue = Mathf.Clamp01(value); }
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += new Vector2(change.x * (1f - pivot.x), change.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += new Vector2(change.x * pivot.x, change.y * pivot.y);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call?.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        /// <summary>
        /// Invoke is internal here, where Unity's is public, so code outside this library cannot
        /// raise these events directly.
        /// </summary>
        internal void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call?.Invoke(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public abstract class AbstractEventData { }

    public class BaseEventData : AbstractEventData
    {
        internal BaseEventData() { }
    }

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1 }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;
        internal override void StandInEnable() => systems.Add(this);
        internal override void StandInDisable() => systems.Remove(this);
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; } = new List<Entry>();
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        // A graphic lives on a RectTransform (Unity requires it); a plain transform is replaced on first use.
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
        // Nothing is drawn, so there is no vertex or material data to rebuild.
        public void SetAllDirty() { }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Sliced = 1 }
        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;
        // The height the text needs at the rect's width, wrapped when the horizontal overflow wraps.
        public float preferredHeight =>
            StandInText.Measure(value, fontSize, horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.sizeDelta.x : 0f).y;
    }

    public struct Navigation
    {
        public enum Mode { None = 0 }
        public Mode mode { get; set; }
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { SpriteSwap = 2 }
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = (Navigation.Mode)3 };
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = (Transition)1;

        // Takes pointer and keyboard input: active and enabled, interactable, on an enabled canvas, and no parent
        // canvas group turns interaction or raycasts off.
        internal bool Reachable()
        {
            if (!isActiveAndEnabled || !interactable || EventSystem.current == null) return false;
            bool onCanvas = false;
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && (!group.interactable || !group.blocksRaycasts)) return false;
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled) return false;
                onCanvas |= canvas != null;
            }
            return onCanvas;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum LineType { MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        string value = "";
        int limit;
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public OnValidateInput onValidateInput { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f);
        public bool customCaretColor { get; set; }
        public bool isFocused => StandInUi.Focused == this;

        public string text { get => value; set => Set(value, true); }
        public int characterLimit { get => limit; set { limit = Math.Max(0, value); Set(this.value, true); } }
        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string input, bool notify)
        {
            input ??= "";
            if (limit > 0 && input.Length > limit) input = input.Substring(0, limit);
            if (textComponent != null) textComponent.text = input;
            if (placeholder != null) placeholder.enabled = input.Length == 0;
            if (input == value) return;
            value = input;
            if (notify) onValueChanged.Invoke(value);
        }

        public void ActivateInputField()
        {
            // Focus is taken at once here, while Unity's field only becomes focused on its next
            // update.
            if (!Reachable() || isFocused) return;
            StandInUi.Deselect();
            StandInUi.Focused = this;
        }

        // Editing ends: focus leaves and onEndEdit gets the text.
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            StandInUi.Focused = null;
            onEndEdit.Invoke(value);
        }

        // Enter adds a newline to a MultiLineNewline field, through onValidateInput ('\0' drops it), and editing
        // goes on; in any other line type Enter ends editing.
        internal void StandInEnter()
        {
            if (lineType != LineType.MultiLineNewline) { DeactivateInputField(); return; }
            char added = onValidateInput != null ? onValidateInput(value, value.Length, '\n') : '\n';
            if (added != '\0') text = value + added;
        }

        internal override void StandInDisable() => DeactivateInputField();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float current;
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        public float value => current;
        public void SetValueWithoutNotify(float input) => Set(input, false);

        internal void Set(float input, bool notify)
        {
            // The range is fixed at 0 to 1 here; Unity's slider clamps to its own minValue and
            // maxValue, and whole numbers when set to use them.
            input = Mathf.Clamp01(input);
            if (input == current) return;
            current = input;
            if (notify) onValueChanged.Invoke(current);
        }
    }

    public class Dropdown : Selectable
    {
        int current;
        public int value => current;
        /// <summary>
        /// The value is only kept from going below zero; Unity's dropdown also caps it at the index
        /// of its last option.
        /// </summary>
        public void SetValueWithoutNotify(int input) => current = Math.Max(0, input);
        // The caption is not kept apart from the value, so there is nothing to refresh.
        public void RefreshShownValue() { }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped = 2 }
        public enum ScrollbarVisibility { AutoHide = 1 }
        float normalized = 1f;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public bool inertia { get; set; } = true;
        public MovementType movementType { get; set; } = (MovementType)1;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        /// <summary>
        /// The position is a plain clamped number here: setting it moves no content, where Unity
        /// derives it from the content's place in the viewport and moves the content to match.
        /// </summary>
        public float verticalNormalizedPosition { get => normalized; set => normalized = Mathf.Clamp01(value); }
        // Content never moves by itself here (no drag, no inertia), so there is no velocity to stop.
        public void StopMovement() { }
    }

    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }

    // The console's UI input: clicks and typing it queues, the focused input field, Enter and Escape.
    // Processed at each frame start, after the devices advance (the event system's update).
    internal static class StandInUi
    {
        internal static InputField Focused;
        internal static Button PendingClick;
        internal static InputField PendingField;
        internal static string PendingText;
        internal static bool ClickTaken, TextTaken;

        internal static void Deselect() { if (Focused != null) Focused.DeactivateInputField(); }

        internal static void Process()
        {
            if (Focused != null && !Focused) Focused = null;
            Run(() =>
            {
                var button = PendingClick;
                PendingClick = null;
                if (button == null || !button.Reachable()) return;
                ClickTaken = true;
                Deselect();
                button.onClick.Invoke();
            });
            Run(() =>
            {
                var field = PendingField;
                PendingField = null;
                if (field == null || !field.Reachable()) return;
                TextTaken = true;
                GUI.FocusControl(null);
                field.ActivateInputField();
                field.text = PendingText;
            });
            var keyboard = Keyboard.current;
            if (Focused != null && keyboard.escapeKey.wasPressedThisFrame) Run(Deselect);
            else if (Focused != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
                Run(Focused.StandInEnter);
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
