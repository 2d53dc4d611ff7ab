/*
 * Draws two immediate-mode GUI overlays: a pulsing translucent red wash over the whole screen, and
 * a centred banner with a phase title, a countdown, a progress bar and a moving dot. Both methods
 * save GUI.color and restore it when they finish.
 */
using UnityEngine;

namespace CyneDex.Presentation
{
    internal static class CrewPhaseTimer
    {
        internal static void DrawScreenAlert()
        {
            var old = GUI.color;
            // Time.unscaledTime keeps the pulse running when the time scale is changed. The pulse
            // moves between 0 and 1 about every 1.26 s, so the alpha ranges from 0.035 to 0.135.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            GUI.color = new Color(1f, 0.06f, 0.1f, 0.035f + 0.1f * pulse);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        internal static void Draw(string phase, double seconds, float fraction, bool available)
        {
            // Any phase value other than "QUESTION" gets the answer title.
            string title = phase == "QUESTION" ? "Pune întrebarea" : "Răspunde";
            float width = Mathf.Min(520, Screen.width - 36); var rect = new Rect((Screen.width - width) / 2, 22, width, 88);
            var oldColor = GUI.color; CrewUiTheme.DrawPanel(rect, "banner");
            var color = seconds <= 5 && available ? CrewUiTheme.Warning : CrewUiTheme.Accent;
            var label = CrewUiTheme.Text(26, true, color); label.alignment = TextAnchor.MiddleCenter; GUI.color = Color.white;
            // The countdown is rounded up, so 4.2 s shows as "05s". When the phase is unavailable
            // or time has run out, the banner shows the waiting text instead.
            GUI.Label(new Rect(rect.x + 8, rect.y + 8, width - 16, 40), available && seconds > 0 ? $"{title}  ·  {Mathf.Ceil((float)seconds):00}s" : "Așteptăm confirmarea serverului…", label);
            // The colour override is passed only in the last 5 seconds. Otherwise null is passed.
            CrewUiTheme.Progress(new Rect(rect.x + 24, rect.yMax - 23, width - 48, 9), fraction, seconds <= 5 ? color : null);
            // The dot sweeps once across the bar every 1/0.6 ≈ 1.67 s.
            GUI.color = color; float dot = Mathf.Repeat(Time.unscaledTime * .6f, 1);
            GUI.DrawTexture(new Rect(rect.x + 15 + (width - 34) * dot, rect.yMax - 29, 4, 4), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }
    }
}
