// Stand-in of the devices: the console is the screen, keyboard and mouse; it runs the player loop from commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class StandInConsole
    {
#pragma warning disable CA2255 // the devices are wired to the player loop when the engine assembly loads
        [ModuleInitializer]
        internal static void Install()
        {
            PlayerLoop.FrameStart += () => { StandInInput.Advance(); StandInUi.Process(); };
            PlayerLoop.GuiStart += StandInGui.Begin;
            PlayerLoop.GuiEnd += StandInGui.End;
        }
#pragma warning restore CA2255

        // One command a line; each runs at least one frame and prints "> COMMAND: RESULT", or for "screen" the
        // block between "--- screen ---" and "--- end ---". The run ends with "--- quit ---".
        public static void Run(TextReader input)
        {
            string line;
            while (!PlayerLoop.Quitting && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                string result = Execute(line);
                if (result != null) Print("> " + line + ": " + result);
            }
            PlayerLoop.Quitting = true;
            PlayerPrefs.Save();
            Print("--- quit ---");
        }

        static void Print(string text)
        {
            lock (typeof(Debug))
            {
                System.Console.Out.WriteLine(text);
                System.Console.Out.Flush();
            }
        }

        static string Execute(string line)
        {
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var culture = CultureInfo.InvariantCulture;
            switch (verb)
            {
                case "frames":
                    if (!int.TryParse(rest, out int count) || count < 1) return Fail("expected a frame count");
                    Frames(count);
                    return "ok";
                case "wait":
                    if (!double.TryParse(rest, NumberStyles.Float, culture, out double seconds) || seconds < 0) return Fail("expected seconds");
                    double until = PlayerLoop.RealTime + seconds;
                    do Frames(1); while (!PlayerLoop.Quitting && PlayerLoop.RealTime < until);
                    return "ok";
                case "screen":
                    Frames(1);
                    Print(ScreenDump());
                    return null;
                case "click":
                    return Click(rest);
                case "type":
                    if (words.Length == 0 || !int.TryParse(words[0], out int number)) return Fail("expected a field number");
                    return Type(number, rest.Substring(words[0].Length).TrimStart());
                case "slide":
                    if (words.Length != 2 || !int.TryParse(words[0], out int slider)
                        || !float.TryParse(words[1], NumberStyles.Float, culture, out float value)) return Fail("expected a slider number and a value");
                    return Slide(slider, value);
                case "press":
                case "hold":
                case "release":
                    var control = StandInInput.Control(rest);
                    if (control == null) return Fail("unknown key");
                    if (verb == "press") StandInInput.Press(control);
                    else if (verb == "hold") StandInInput.Hold(control);
                    else StandInInput.Release(control);
                    Frames(2);
                    return "ok";
                case "move":
                    if (words.Length != 2 || !float.TryParse(words[0], NumberStyles.Float, culture, out float dx)
                        || !float.TryParse(words[1], NumberStyles.Float, culture, out float dy)) return Fail("expected DX DY");
                    StandInInput.Move(dx, dy);
                    Frames(2);
                    return "ok";
                case "quit":
                    PlayerLoop.Quitting = true;
                    return "ok";
                default:
                    return Fail("unknown command");
            }
        }

        static string Fail(string message)
        {
            Frames(1);
            return message;
        }

        static void Frames(int count)
        {
            for (int i = 0; i < count && !PlayerLoop.Quitting; i++) PlayerLoop.RunFrame();
        }

        // The first enabled button with that caption (or with "CAPTION #K" the K-th) takes the click in the next
        // frame; a second frame shows the result.
        static string Click(string caption)
        {
            int ordinal = 1, mark = caption.LastIndexOf(" #", StringComparison.Ordinal);
            if (mark > 0 && int.TryParse(caption.Substring(mark + 2), out int k) && k > 0) { ordinal = k; caption = caption.Substring(0, mark).TrimEnd(); }
            var matches = Snapshot().Where(e => e.Kind == "button" && e.Enabled && e.Text.Trim() == caption).ToList();
            if (matches.Count < ordinal) return Fail("no button");
            var target = matches[ordinal - 1];
            bool taken;
            if (target.Target is Button button)
            {
                StandInUi.ClickTaken = false;
                StandInUi.PendingClick = button;
                Frames(1);
                taken = StandInUi.ClickTaken;
            }
            else
            {
                StandInGui.ClickTaken = false;
                StandInGui.PendingClick = caption;
                StandInGui.PendingOrdinal = matches.Take(ordinal).Count(e => e.Target == null);
                Frames(1);
                taken = StandInGui.ClickTaken;
            }
            Frames(1);
            return taken ? "clicked" : "not taken";
        }

        // The text replaces the field's content (up to its character limit) and the field takes keyboard focus.
        static string Type(int number, string text)
        {
            var target = Snapshot().FirstOrDefault(e => e.Kind == "field" && e.Field == number);
            if (target == null) return Fail("no field");
            if (!target.Enabled) return Fail("field off");
            bool taken;
            if (target.Target is InputField field)
            {
                StandInUi.TextTaken = false;
                StandInUi.PendingField = field;
                StandInUi.PendingText = text;
                Frames(1);
                taken = StandInUi.TextTaken;
            }
            else
            {
                StandInGui.TextTaken = false;
                StandInGui.PendingField = number;
                StandInGui.PendingText = text;
                Frames(1);
                taken = StandInGui.TextTaken;
            }
            Frames(1);
            return taken ? "typed" : "not taken";
        }

        // Drags IMGUI slider #N of the last screen to the value, as a mouse drag on its thumb would.
        static string Slide(int number, float value)
        {
            var target = Snapshot().FirstOrDefault(e => e.Kind == "slider" && e.Target == null && e.Field == number);
            if (target == null) return Fail("no slider");
            if (!target.Enabled) return Fail("slider off");
            StandInGui.TextTaken = false;
            StandInGui.PendingSlider = number;
            StandInGui.PendingValue = value;
            Frames(2);
            return StandInGui.TextTaken ? "moved" : "not taken";
        }

        static string ScreenDump()
        {
            var text = new StringBuilder("--- screen ---\n");
            foreach (var entry in Snapshot())
            {
                string shown = entry.Text.Replace("\r", "").Replace("\n", "\\n");
                string line = entry.Kind == "button" ? "[button] " + shown
                    : entry.Kind == "field" ? "{#" + entry.Field + " " + shown + "}"
                    : entry.Kind == "slider" ? (entry.Field > 0 ? "[slider #" + entry.Field + " " : "[slider ") + shown + "]" : shown;
                text.Append(line).Append(entry.Enabled ? "" : " (off)").Append('\n');
            }
            return text.Append("--- end ---").ToString();
        }

        // What the last frame showed (before any frame, a first one runs): its IMGUI pass, then the uGUI of each enabled root canvas in hierarchy order.
        static List<StandInGui.Entry> Snapshot()
        {
            if (PlayerLoop.frameCount == 0) Frames(1);
            var entries = new List<StandInGui.Entry>(StandInGui.Shown);
            int fields = entries.Count(e => e.Kind == "field");
            foreach (var canvas in Object.FindObjectsByType<Canvas>())
                if (!UnderCanvas(canvas.transform)) Walk(canvas.transform, entries, ref fields);
            return entries;
        }

        static bool UnderCanvas(Transform t)
        {
            for (t = t.parent; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() != null) return true;
            return false;
        }

        static void Walk(Transform t, List<StandInGui.Entry> entries, ref int fields)
        {
            if (!t.gameObject.activeSelf) return;
            var canvas = t.GetComponent<Canvas>();
            var group = t.GetComponent<CanvasGroup>();
            if (canvas != null && !canvas.enabled || group != null && group.enabled && group.alpha <= 0f) return;
            if (t.GetComponent<Button>() is Button button)
            {
                var caption = string.Join(" ", button.GetComponentsInChildren<Text>().Where(c => c.enabled && c.text.Length > 0).Select(c => c.text));
                entries.Add(new StandInGui.Entry { Kind = "button", Text = caption, Enabled = button.Reachable(), Target = button });
                return;
            }
            if (t.GetComponent<InputField>() is InputField field)
            {
                entries.Add(new StandInGui.Entry { Kind = "field", Field = ++fields, Text = field.text, Enabled = field.Reachable(), Target = field });
                return;
            }
            if (t.GetComponent<Slider>() is Slider slider)
            {
                entries.Add(new StandInGui.Entry { Kind = "slider", Text = slider.value.ToString("0.###", CultureInfo.InvariantCulture), Enabled = slider.Reachable() });
                return;
            }
            if (t.GetComponent<Text>() is Text label && label.enabled && label.text.Length > 0)
                entries.Add(new StandInGui.Entry { Kind = "text", Text = label.text });
            foreach (Transform child in t) Walk(child, entries, ref fields);
        }
    }
}
