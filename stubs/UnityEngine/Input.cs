// Stand-in of the Unity Input System package: the console's keyboard and mouse as Keyboard.current and Mouse.current.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string controlName;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue() => Read();
        internal abstract TValue Read();
    }

    public class AxisControl : InputControl<float>
    {
        /// <summary>
        /// Every plain axis reads 0 in this stub, whereas an AxisControl in the Input System reads
        /// its value from the device's state.
        /// </summary>
        internal override float Read() => 0f;
    }

    public class ButtonControl : AxisControl
    {
        internal bool down, releaseNext;
        internal int pressedFrame = -1, releasedFrame = -1;
        internal int keyCode;

        public bool isPressed => down;
        public bool wasPressedThisFrame => down && pressedFrame == PlayerLoop.frameCount;
        /// <summary>
        /// wasReleasedThisFrame is internal here, while the Input System makes it public like
        /// wasPressedThisFrame.
        /// </summary>
        internal bool wasReleasedThisFrame => !down && releasedFrame == PlayerLoop.frameCount;
        internal override float Read() => down ? 1f : 0f;

        internal void Press()
        {
            if (down) return;
            down = true;
            pressedFrame = PlayerLoop.frameCount;
        }

        internal void Release()
        {
            releaseNext = false;
            if (!down) return;
            down = false;
            releasedFrame = PlayerLoop.frameCount;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        internal override Vector2 Read() => value;
    }

    public class DeltaControl : Vector2Control { }

    public class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> buttons = new List<ButtonControl>();

        internal T Add<T>(string name, int keyCode = 0) where T : ButtonControl, new()
        {
            var control = new T { controlName = name, keyCode = keyCode };
            buttons.Add(control);
            return control;
        }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Keyboard.current here is never null, unlike the Input System, which gives null when no
        /// keyboard is present; Mouse.current below is the same.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// This stub's keyboard has only the keys declared here; the Input System's Keyboard has a
        /// control for every key.
        /// </summary>
        public KeyControl digit1Key { get; }
        public KeyControl digit2Key { get; }
        public KeyControl digit3Key { get; }
        public KeyControl digit4Key { get; }
        public KeyControl digit5Key { get; }
        public KeyControl digit6Key { get; }
        public KeyControl digit7Key { get; }
        public KeyControl enterKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl f9Key { get; }
        public KeyControl fKey { get; }
        public KeyControl leftShiftKey { get; }
        public KeyControl numpadEnterKey { get; }
        public KeyControl rightShiftKey { get; }
        public KeyControl spaceKey { get; }

        // Key codes are those of UnityEngine.KeyCode, for the IMGUI KeyDown event of each key.
        Keyboard()
        {
            digit1Key = Add<KeyControl>("digit1", 49); digit2Key = Add<KeyControl>("digit2", 50);
            digit3Key = Add<KeyControl>("digit3", 51); digit4Key = Add<KeyControl>("digit4", 52);
            digit5Key = Add<KeyControl>("digit5", 53); digit6Key = Add<KeyControl>("digit6", 54);
            digit7Key = Add<KeyControl>("digit7", 55);
            enterKey = Add<KeyControl>("enter", 13); escapeKey = Add<KeyControl>("escape", 27);
            f9Key = Add<KeyControl>("f9", 290); fKey = Add<KeyControl>("f", 102);
            leftShiftKey = Add<KeyControl>("leftShift", 304); rightShiftKey = Add<KeyControl>("rightShift", 303);
            numpadEnterKey = Add<KeyControl>("numpadEnter", 271); spaceKey = Add<KeyControl>("space", 32);
        }
    }

    public class Pointer : InputDevice
    {
        public DeltaControl delta { get; } = new DeltaControl { controlName = "delta" };
        // Position in IMGUI screen coordinates (origin top left); the pointer starts at the centre.
        internal Vector2 position = new Vector2(Screen.width / 2f, Screen.height / 2f);
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        /// <summary>
        /// leftButton is an internal field in this stub, while the Input System exposes
        /// Mouse.leftButton as a public property.
        /// </summary>
        internal readonly ButtonControl leftButton;
        public ButtonControl rightButton { get; }

        Mouse()
        {
            leftButton = Add<ButtonControl>("leftButton");
            rightButton = Add<ButtonControl>("rightButton");
        }
    }

    // The devices' per-frame state. The console queues what the player does; each frame start applies it:
    // a press is down for one frame, a hold stays down until its release, a move is the delta of one frame.
    internal static class StandInInput
    {
        static readonly List<(ButtonControl control, bool down, bool once)> pending = new List<(ButtonControl, bool, bool)>();
        static Vector2 pendingDelta;

        internal static ButtonControl Control(string name)
        {
            foreach (var device in new InputDevice[] { Keyboard.current, Mouse.current })
                foreach (var control in device.buttons)
                    if (string.Equals(control.controlName, name, System.StringComparison.OrdinalIgnoreCase)) return control;
            return null;
        }

        internal static void Press(ButtonControl control) => pending.Add((control, true, true));
        internal static void Hold(ButtonControl control) => pending.Add((control, true, false));
        internal static void Release(ButtonControl control) => pending.Add((control, false, false));
        internal static void Move(float dx, float dy) => pendingDelta += new Vector2(dx, dy);

        internal static void Advance()
        {
            foreach (var device in new InputDevice[] { Keyboard.current, Mouse.current })
                foreach (var control in device.buttons)
                    if (control.releaseNext) control.Release();
            foreach (var (control, down, once) in pending)
            {
                if (!down) { control.Release(); continue; }
                control.Press();
                control.releaseNext = once;
            }
            pending.Clear();
            var mouse = Mouse.current;
            mouse.delta.value = pendingDelta;
            pendingDelta = Vector2.zero;
            // The Input System's y axis points up, IMGUI's down.
            mouse.position = new Vector2(Mathf.Clamp(mouse.position.x + mouse.delta.value.x, 0f, Screen.width),
                Mathf.Clamp(mouse.position.y - mouse.delta.value.y, 0f, Screen.height));
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        // The stand-in's UI reads the console's keyboard and mouse directly, so there are no action maps to bind.
        public void AssignDefaultActions() { }
    }
}
