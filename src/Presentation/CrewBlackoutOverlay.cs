/*
 * Draws a full-screen black wash through OnGUI, and Opacity from 0 to 1 sets how dark it is.
 */
using UnityEngine;

namespace CyneDex.Presentation
{
    /// <summary>
    /// Screen-space wash that still renders when seated first-person culling hides the
    /// room rig.
    /// </summary>
    internal sealed class CrewBlackoutOverlay : MonoBehaviour
    {
        internal float Opacity;

        private void OnGUI()
        {
            if (Opacity <= 0f) return;
            var previousColor = GUI.color;
            var previousMatrix = GUI.matrix;
            var previousDepth = GUI.depth;
            // A very low depth draws it above other OnGUI output, and the identity matrix makes it
            // cover the real screen; all three GUI settings are restored afterwards.
            GUI.depth = -10000;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(0f, 0f, 0f, Opacity);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = previousColor;
            GUI.matrix = previousMatrix;
            GUI.depth = previousDepth;
        }
    }
}
