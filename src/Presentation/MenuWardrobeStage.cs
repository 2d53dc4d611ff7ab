/*
 * Builds a small lit compartment in a scene created at runtime, places a standing crew figure in
 * it, and aims the ship's preview camera at the figure for a menu wardrobe view. ShipWardrobeStage
 * creates the scene, geometry, lights and figure, then frames the camera through the ship
 * controller. When a lens shader loads and is supported, it also routes the camera through a
 * ShipWardrobeFeed, which renders into a screen-sized texture and draws that texture with the
 * shader. DrawPreview is called per GUI event to draw the feed, reframe after a resize and turn
 * the figure by mouse drag; Dispose tears down the feed, materials and scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyneDex.Presentation
{
    /// <summary>
    /// Redirects a camera into a RenderTexture that matches the screen and draws that texture
    /// full-screen through a material; the camera's earlier target is kept so it can be restored on
    /// release.
    /// </summary>
    sealed class ShipWardrobeFeed
    {
        readonly Camera camera;
        readonly RenderTexture previous;
        readonly Material material;
        readonly Camera displayCamera;
        /// <summary>
        /// Recreated by Resize whenever the screen size changes, and the wrapped camera is pointed
        /// at the current one.
        /// </summary>
        RenderTexture target;

        internal ShipWardrobeFeed(Camera camera, Shader shader)
        {
            this.camera = camera;
            // The display camera culls every layer and renders first at depth -100, so its only
            // effect is to clear the screen to black while the wrapped camera draws off-screen.
            displayCamera = new GameObject("Wardrobe feed display").AddComponent<Camera>();
            displayCamera.clearFlags = CameraClearFlags.SolidColor;
            displayCamera.backgroundColor = Color.black;
            displayCamera.cullingMask = 0;
            displayCamera.depth = -100;
            displayCamera.allowHDR = false;
            displayCamera.allowMSAA = false;
            // Captured before Resize replaces the target, so ReleaseTarget can hand the camera
            // back its former texture.
            previous = camera.targetTexture;
            material = new Material(shader);
            Resize();
        }

        internal void Draw()
        {
            // Only Repaint events draw; layout and input passes of the same GUI frame do nothing.
            if (Event.current.type != EventType.Repaint) return;
            // Resizing here as well catches a screen change before the texture is drawn at the new
            // size.
            Resize();
            Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), target, material);
        }

        void Resize()
        {
            // Clamped to 1 so a zero-sized screen still yields a valid texture; an unchanged size
            // keeps the current texture.
            int width = Mathf.Max(1, Screen.width), height = Mathf.Max(1, Screen.height);
            if (target != null && target.width == width && target.height == height) return;
            ReleaseTarget();
            // The 24-bit depth buffer lets the 3D scene depth-test while rendering into this
            // texture.
            target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Wardrobe camera", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            camera.targetTexture = target;
        }

        internal void Release()
        {
            if (displayCamera != null) Object.Destroy(displayCamera.gameObject);
            ReleaseTarget();
            Object.Destroy(material);
        }

        void ReleaseTarget()
        {
            if (target == null) return;
            // The previous target is restored only if the camera still points at this texture, so
            // a target set elsewhere in the meantime is left alone.
            if (camera != null && camera.targetTexture == target) camera.targetTexture = previous;
            target.Release();
            Object.Destroy(target);
        }
    }

    /// <summary>
    /// Owns the wardrobe scene and everything created for it: construct it once, call DrawPreview
    /// from GUI code on each event, and call Dispose to unload.
    /// </summary>
    internal sealed class ShipWardrobeStage
    {
        readonly Scene scene;
        readonly GameObject root;
        readonly Transform stand;
        readonly ShipPreviewController ship;
        readonly ShipWardrobeFeed feed;
        bool dragging;
        /// <summary>
        /// Figure turn in degrees, kept within ±160 while dragging.
        /// </summary>
        float yaw = 8f;
        /// <summary>
        /// Screen size at the last framing; DrawPreview compares against it to reframe after a
        /// resize.
        /// </summary>
        Vector2Int lastSize;
        internal SpaceBuddyHelmet Helmet { get; }
        internal bool CloseUp { get; private set; }
        /// <summary>
        /// Every material made by MakeMaterial, destroyed in Dispose.
        /// </summary>
        readonly List<Material> materials = new List<Material>();

        internal ShipWardrobeStage(ShipPreviewController ship)
        {
            this.ship = ship;
            scene = SceneManager.CreateScene("Ship Wardrobe");
            root = new GameObject("Wardrobe compartment");
            SceneManager.MoveGameObjectToScene(root, scene);
            // Part and AddSpot positions are local to this root, so the whole compartment sits
            // around z = -2048 in world space.
            root.transform.position = new Vector3(0, 0, -2048);
            Material deck = MakeMaterial(new Color(0.046f, 0.073f, 0.100f), 0.45f, new Color(0.026f, 0.044f, 0.059f)), wall = MakeMaterial(new Color(0.020f, 0.032f, 0.052f), 0.18f, new Color(0.010f, 0.016f, 0.026f)), cyan = MakeMaterial(new Color(0.12f, 0.44f, 0.52f), 0.2f, new Color(0.09f, 0.58f, 0.63f)), amber = MakeMaterial(new Color(0.38f, 0.20f, 0.11f), 0.2f, new Color(0.54f, 0.14f, 0.045f));
            Part("Deck", PrimitiveType.Cube, new Vector3(0, -0.15f, 0.25f), new Vector3(9, 0.30f, 9), deck);
            Part("Rear bulkhead", PrimitiveType.Cube, new Vector3(0, 2.0f, -2.35f), new Vector3(9, 4.0f, 0.24f), wall);
            Part("Port bulkhead", PrimitiveType.Cube, new Vector3(-4.45f, 2.0f, 0.25f), new Vector3(0.24f, 4.0f, 9), wall);
            Part("Starboard bulkhead", PrimitiveType.Cube, new Vector3(4.45f, 2.0f, 0.25f), new Vector3(0.24f, 4.0f, 9), wall);
            Part("Overhead panel", PrimitiveType.Cube, new Vector3(0, 3.85f, 0.25f), new Vector3(9, 0.25f, 9), wall);
            // Five lockers along the rear wall: x = i*1.7 - 0.25 gives -3.65, -1.95, -0.25, 1.45
            // and 3.15, and the one at i = 1 gets the amber status strip.
            for (int i = -2; i <= 2; i++)
            {
                float x = i * 1.7f - 0.25f;
                Part("Gear locker", PrimitiveType.Cube, new Vector3(x, 1.32f, -2.05f), new Vector3(1.48f, 2.45f, 0.53f), deck);
                Part("Locker recess", PrimitiveType.Cube, new Vector3(x, 1.32f, -1.77f), new Vector3(1.30f, 2.25f, 0.07f), wall);
                Part("Locker handle", PrimitiveType.Cube, new Vector3(x + 0.38f, 1.32f, -1.69f), new Vector3(0.07f, 0.27f, 0.08f), deck);
                Part("Locker status", PrimitiveType.Cube, new Vector3(x + 0.36f, 2.24f, -1.71f), new Vector3(0.20f, 0.032f, 0.06f), i == 1 ? amber : cyan);
                Part("Deck seam", PrimitiveType.Cube, new Vector3(x, 0.005f, 0.4f), new Vector3(0.022f, 0.012f, 5.6f), wall);
            }
            // The trim is slightly wider and lower than the dais, with its top at 0.068 + 0.064 =
            // 0.132, so it shows as a cyan ring around the dais edge.
            Part("Fitting dais trim", PrimitiveType.Cylinder, new Vector3(0, 0.068f, 0), new Vector3(1.66f, 0.064f, 1.44f), cyan);
            Part("Fitting dais", PrimitiveType.Cylinder, new Vector3(0, 0.105f, 0), new Vector3(1.61f, 0.060f, 1.39f), deck);
            Part("Overhead strip", PrimitiveType.Cube, new Vector3(0, 3.67f, -0.4f), new Vector3(3.0f, 0.04f, 0.07f), cyan);
            AddSpot("Face key", new Vector3(-1.1f, 2.7f, 2.3f), new Vector3(0, 1.5f, 0), new Color(0.91f, 0.96f, 1f), 5.0f);
            AddSpot("Soft fill", new Vector3(1.1f, 1.55f, 2.1f), new Vector3(0, 1.35f, 0), new Color(0.69f, 0.83f, 1f), 4.3f);
            AddSpot("Amber rim", new Vector3(0.9f, 2.9f, -1.15f), new Vector3(0, 1.1f, 0), new Color(1f, 0.61f, 0.34f), 4.2f);
            AddSpot("Locker wash", new Vector3(-1.7f, 3.25f, 0.25f), new Vector3(-0.8f, 1f, -2.05f), new Color(0.57f, 0.73f, 0.84f), 4.4f);

            stand = new GameObject("Standing Space Buddy").transform;
            stand.SetParent(root.transform, false);
            // 0.165 is the dais top: Unity's cylinder is two units tall, so the top is its 0.105
            // center plus its 0.060 y-scale.
            stand.localPosition = Vector3.up * 0.165f;
            var preview = stand.gameObject.AddComponent<SpaceBuddySeatPreview>();
            preview.StandingPreview = true;
            preview.Apply();
            Helmet = preview.Helmet;
            Shader shader = Resources.Load<Shader>("Presentation/WardrobeLens");
            // Without a camera, the shader or support for it, no feed is made and the camera
            // renders normally; feed then stays null, and every use of it is null-conditional.
            if (ship.previewCamera != null && shader != null && shader.isSupported)
                feed = new ShipWardrobeFeed(ship.previewCamera, shader);
            // The first framing cuts straight to the shot and applies the starting yaw.
            Frame(true);
        }

        internal void SetCloseUp(bool closeUp)
        {
            // Repeated calls with the same value do not reframe.
            if (CloseUp == closeUp) return;
            CloseUp = closeUp;
            Frame(false);
        }

        internal void DrawPreview(float panelEdge)
        {
            var size = new Vector2Int(Screen.width, Screen.height);
            // A resize changes the aspect, and with it the side offset computed in Frame.
            if (lastSize != size) Frame(false);
            feed?.Draw();
            Event inputEvent = Event.current;
            if (inputEvent == null) return;
            // A drag starts only from a left click at or right of panelEdge, leaving clicks
            // further left to other GUI controls; rawType is tested for the release, so a mouse-up
            // already used by another control still ends the drag.
            if (inputEvent.type == EventType.MouseDown && inputEvent.button == 0 && inputEvent.mousePosition.x >= panelEdge)
            {
                dragging = true;
                inputEvent.Use();
            }
            else if (inputEvent.type == EventType.MouseDrag && dragging)
            {
                // Each pixel of horizontal drag turns the figure 0.48 degrees the other way:
                // dragging 100 px right from the starting 8 gives 8 - 48 = -40.
                yaw = Mathf.Clamp(yaw - inputEvent.delta.x * 0.48f, -160f, 160f);
                stand.localRotation = Quaternion.Euler(0, yaw, 0);
                inputEvent.Use();
            }
            else if (inputEvent.rawType == EventType.MouseUp) dragging = false;
        }

        void Frame(bool cut)
        {
            if (ship.previewCamera == null) return;
            // Close-up aims at the helmet's face anchor; otherwise it aims at a point 1.46 units
            // above the stand.
            Vector3 focus = CloseUp && Helmet != null ? Helmet.FaceAnchor.position : stand.position + Vector3.up * 1.46f;
            float height = CloseUp ? 1.45f : 3.66f;
            // This is the distance at which a vertical span of height fills the vertical field of
            // view: with a 60° field, tan 30° ≈ 0.577, so the full shot gives 3.66 / 1.155 ≈ 3.17
            // units.
            float distance = height / (2f * Mathf.Tan(ship.previewCamera.fieldOfView * Mathf.Deg2Rad * 0.5f));
            lastSize = new Vector2Int(Screen.width, Screen.height);
            float aspect = Screen.width / (float)Mathf.Max(1, Screen.height);
            // The aim point moves sideways by a fifth of the visible width at that distance,
            // keeping the figure off-center; at 16:9 the full shot shifts 3.66 × 1.78 × 0.2 ≈ 1.30
            // units.
            float sideOffset = height * aspect * 0.20f;
            Vector3 offsetFocus = focus + Vector3.right * sideOffset;
            // The first argument lies distance units along +z from the aim point, and the second
            // is the aim point itself; cut is passed through unchanged.
            ship.FrameMenu(offsetFocus + Vector3.forward * distance, offsetFocus, cut);
            // On a cut the stand also takes the stored yaw, which DrawPreview otherwise applies
            // only during drags.
            if (cut) stand.localRotation = Quaternion.Euler(0, yaw, 0);
        }

        internal void Dispose()
        {
            feed?.Release();
            // The root is deactivated at once, so the compartment stops rendering before the
            // asynchronous unload finishes.
            if (root != null) root.SetActive(false);
            // These materials are created in code rather than loaded as assets, so they are
            // destroyed by hand.
            foreach (Material material in materials) Object.Destroy(material);
            if (scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
        }

        Material MakeMaterial(Color color, float metal, Color emission = default)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Metallic", metal);
            material.SetFloat("_Smoothness", 0.4f);
            // default is transparent black; every call in the constructor passes a non-zero
            // emission, so all four materials glow.
            if (emission != default)
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", emission);
            }
            materials.Add(material);
            return material;
        }

        void Part(string name, PrimitiveType shape, Vector3 position, Vector3 scale, Material material)
        {
            // CreatePrimitive puts the object in the active scene, and parenting it to root moves
            // it into the wardrobe scene.
            GameObject visual = GameObject.CreatePrimitive(shape);
            visual.name = name;
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = position;
            visual.transform.localScale = scale;
            visual.GetComponent<Renderer>().sharedMaterial = material;
            // Removing the collider makes each part visual only; Destroy takes effect at the end
            // of the frame.
            Object.Destroy(visual.GetComponent<Collider>());
        }

        void AddSpot(string name, Vector3 localPosition, Vector3 target, Color color, float intensity)
        {
            var lightSource = new GameObject(name).AddComponent<Light>();
            lightSource.transform.SetParent(root.transform, false);
            lightSource.transform.localPosition = localPosition;
            // target is given in root-local space like the position, so it is converted to world
            // space before LookAt.
            lightSource.transform.LookAt(root.transform.TransformPoint(target));
            lightSource.type = LightType.Spot;
            lightSource.range = 7.0f;
            lightSource.spotAngle = 81;
            lightSource.innerSpotAngle = 47;
            lightSource.intensity = intensity;
            lightSource.color = color;
        }
    }
}
