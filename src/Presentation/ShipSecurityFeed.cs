/*
 * Redirects a given camera into a 512-wide render texture whose height follows the screen aspect,
 * then draws it full screen through a material built from the supplied shader, with an optional
 * camera label and blinking REC timer. The constructor creates a black, nothing-culling,
 * lowest-depth display camera and remembers the camera's previous target. Resize rebuilds the
 * texture only when the height changes, Sample and Draw pass the elapsed time to the shader, and
 * Release restores the target and destroys what the class created.
 */
using UnityEngine;

namespace CyneDex.Presentation
{
    // A fixed low-resolution observation camera for the menu screen.
    internal sealed class ShipSecurityFeed
    {
        internal void Sample(float elapsed)
        {
            Resize();
            filter.SetFloat("_FeedTime", elapsed);
        }

        internal void UseCanvasOutput()
        {
            filter.SetFloat("_CanvasOutput", 1f);
        }

        internal Texture Texture => feed;
        internal Material Filter => filter;
        const int FeedWidth = 512;
        readonly Camera camera;
        readonly RenderTexture previousTarget;
        RenderTexture feed;
        readonly Material filter;
        readonly GUIStyle label;
        readonly Camera displayCamera;

        internal ShipSecurityFeed(Camera camera, Shader shader)
        {
            this.camera = camera;
            displayCamera = new GameObject("Menu feed display").AddComponent<Camera>();
            displayCamera.clearFlags = CameraClearFlags.SolidColor;
            displayCamera.backgroundColor = Color.black;
            displayCamera.cullingMask = 0;
            displayCamera.depth = -100;
            displayCamera.allowHDR = false;
            displayCamera.allowMSAA = false;
            previousTarget = camera.targetTexture;
            filter = new Material(shader);
            label = new GUIStyle { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold, fontSize = 14, richText = false };
            label.normal.textColor = new Color(0.81f, 0.84f, 0.86f);
            Resize();
        }

        internal void Resize()
        {
            // The height is 512 × height / width, clamped to 144..512; 1920×1080 gives 288, and
            // Max(1, width) avoids division by zero.
            int height = Mathf.Clamp(Mathf.RoundToInt(FeedWidth * (float)Screen.height / Mathf.Max(1, Screen.width)), 144, FeedWidth);
            if (feed != null && feed.height == height) return;
            if (feed != null)
            {
                // The camera target is restored before the old texture is released.
                camera.targetTexture = previousTarget;
                feed.Release();
                Object.Destroy(feed);
            }
            feed = new RenderTexture(FeedWidth, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Menu security camera",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            camera.targetTexture = feed;
        }

        internal void Draw(float elapsed, bool showLabels = true)
        {
            // Draws only during Repaint events, so other GUI events do not draw the feed again.
            if (feed == null || Event.current.type != EventType.Repaint) return;
            filter.SetFloat("_CanvasOutput", 0f);
            filter.SetFloat("_FeedTime", elapsed);
            Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), feed, filter);
            if (!showLabels) return;
            float x = Mathf.Max(8f, Screen.width - 282f);
            GUI.Label(new Rect(x, 77f, 256f, 24f), "CAM 03  /  OBSERVAȚIE", label);
            int seconds = Mathf.FloorToInt(elapsed);
            // The dot alternates each whole second; elapsed 124.7 shows a filled dot and 02:04.
            string rec = (seconds % 2 == 0 ? "● REC" : "○ REC") + $"    {seconds / 60:00}:{seconds % 60:00}";
            GUI.Label(new Rect(x, Screen.height - 82f, 256f, 24f), rec, label);
        }

        internal void Release()
        {
            if (displayCamera != null) Object.Destroy(displayCamera.gameObject);
            // The target is restored only if the camera still renders into this feed.
            if (camera != null && camera.targetTexture == feed) camera.targetTexture = previousTarget;
            if (feed != null) { feed.Release(); Object.Destroy(feed); }
            Object.Destroy(filter);
        }
    }
}
