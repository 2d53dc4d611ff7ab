/*
 * Skins Unity's immediate-mode GUI and uGUI controls from named texture assets, builds a small 3D
 * portrait head from resource prefabs, and clips accessory meshes so they stay inside a helmet's
 * visor opening. CrewUiTheme resolves a texture name through a cache, trying the blue cartoon path
 * and then the Wenrexa path, and every style, sprite and skin it builds goes through that lookup.
 * Use() swaps in a lazily built GUISkin and must be disposed to put the previous skin back.
 * CuteMiniPortrait picks prefabs by clamped indices from an AvatarAppearance, places them under a
 * new root and can attach a HelmetAccessoryFit. That component replaces each accessory mesh with a
 * copy clipped against 18 planes and destroys those copies when it is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyneDex.Presentation
{
    // Central skin. Art loads from the blue cartoon set first and falls back to the Wenrexa set.
    internal static class CrewUiTheme
    {
        internal static readonly Color Ink = CrewBluePalette.Ink;
        internal static readonly Color Muted = CrewBluePalette.Muted;
        internal static readonly Color Accent = CrewBluePalette.Accent;
        internal static readonly Color Warning = new Color(1f, 0.66f, 0.36f);

        /// <summary>
        /// Cache keyed by the requested name, not the resolved path; a miss is stored as null.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        internal static Texture2D Texture(string name)
        {
            // A cached null, whether a miss or a destroyed texture, fails this test, so missing
            // art is looked up again on every call instead of staying cached as absent.
            if (!textures.TryGetValue(name, out var texture) || texture == null)
            {
                // When the palette gives no shape for the name, the blue cartoon folder is skipped
                // entirely.
                var blue = CrewBluePalette.Shape(name);
                texture = blue == null ? null : Resources.Load<Texture2D>("UI/BlueCartoon/" + blue);
                if (texture is null) texture = Resources.Load<Texture2D>("UI/Wenrexa/" + name);
                textures[name] = texture;
            }
            return texture;
        }

        /// <summary>
        /// Each call returns a fresh GUIStyle, so callers such as Button and Input can change it
        /// without affecting other styles.
        /// </summary>
        internal static GUIStyle Text(int size = 16, bool heading = false, Color? color = null) => new GUIStyle
        {
            font = heading ? HeadingFont : BodyFont,
            fontSize = size,
            fontStyle = heading ? FontStyle.Bold : FontStyle.Normal,
            wordWrap = true,
            richText = false,
            padding = new RectOffset(0, 0, 3, 3),
            normal = { textColor = color ?? Ink }
        };

        /// <summary>
        /// The 30-pixel border is the nine-slice margin left unstretched on each edge of the
        /// background texture.
        /// </summary>
        internal static GUIStyle Panel(string asset = "panel", int padding = 22) => new GUIStyle
        {
            border = new RectOffset(30, 30, 30, 30),
            padding = new RectOffset(padding, padding, padding, padding),
            normal = { background = Texture(asset) }
        };

        /// <summary>
        /// Starts from bold heading text and swaps the backgrounds; primary buttons get a narrower
        /// 13-pixel side border against 20 for plain ones.
        /// </summary>
        internal static GUIStyle Button(bool primary = false, int size = 17)
        {
            var style = Text(size, true);
            style.alignment = TextAnchor.MiddleCenter;
            style.wordWrap = false;
            style.border = new RectOffset(primary ? 13 : 20, primary ? 13 : 20, 14, 14);
            style.padding = new RectOffset(14, 14, 5, 5);
            style.margin = new RectOffset(2, 2, 3, 3);
            style.normal.background = Texture(primary ? "button-primary" : "button");
            style.hover.background = Texture(primary ? "button-primary-hover" : "button-hover");
            style.active.background = Texture(primary ? "button-primary-active" : "button-active");
            // Keyboard focus looks the same as hover.
            style.focused.background = style.hover.background;
            // The on-states, used when a toggle is on, share the plain pressed texture for both
            // kinds of button.
            style.onNormal.background = style.onHover.background = Texture("button-active");
            style.normal.textColor = primary ? CrewBluePalette.DeepInk : Ink;
            style.hover.textColor = style.active.textColor = style.focused.textColor =
                primary ? CrewBluePalette.DeepInk : Color.white;
            style.onNormal.textColor = style.onHover.textColor = Accent;
            return style;
        }

        /// <summary>
        /// Uses the default 16-point body text; the 13-pixel left padding matches the one in
        /// Placeholder so hint text lines up with typed text.
        /// </summary>
        internal static GUIStyle Input()
        {
            var style = Text();
            style.normal.background = Texture("input");
            style.focused.background = Texture("input-focused");
            style.border = new RectOffset(14, 14, 14, 14);
            style.padding = new RectOffset(13, 13, 9, 8);
            style.alignment = TextAnchor.MiddleLeft;
            return style;
        }

        internal static GUIStyle SliderTrack() => new GUIStyle
        {
            fixedHeight = 9,
            border = new RectOffset(8, 8, 4, 4),
            margin = new RectOffset(4, 4, 12, 12),
            normal = { background = Texture("progress-track") }
        };

        internal static GUIStyle SliderThumb()
        {
            var style = new GUIStyle
            {
                fixedWidth = 18,
                fixedHeight = 25,
                overflow = new RectOffset(0, 0, 8, 8)
            };
            // Overflow of 8 at top and bottom draws the 25-high thumb past its rect so it sits
            // centred over the 9-high track.
            style.normal.background = style.hover.background = style.active.background = Texture("slider-thumb");
            return style;
        }

        internal static void DrawPanel(Rect rect, string asset = "panel") =>
            GUI.Box(rect, GUIContent.none, Panel(asset));

        /// <summary>
        /// The fill is drawn at full width inside a group cut to the fraction, so it is cropped
        /// rather than squeezed: width 200 and fraction 0.25 give a 50-wide group showing the left
        /// quarter of the fill.
        /// </summary>
        internal static void Progress(Rect rect, float fraction, Color? tint = null)
        {
            GUI.DrawTexture(rect, Texture("progress-track"));
            // Zero or negative fractions show only the track; values above 1 are clamped to a full
            // bar.
            if (fraction <= 0) return;
            var previous = GUI.color;
            // GUI.color tints every later draw, so it is saved and restored around the fill.
            GUI.color = tint ?? Color.white;
            GUI.BeginGroup(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(fraction), rect.height));
            GUI.DrawTexture(new Rect(0, 0, rect.width, rect.height), Texture("progress-fill"));
            GUI.EndGroup();
            GUI.color = previous;
        }

        // Absent icons draw nothing.
        internal static void Icon(Rect rect, string name, Color? tint = null)
        {
            // Icon names are prefixed, so "save" looks up "icon-save".
            var icon = Texture("icon-" + name);
            if (icon == null) return;
            var previous = GUI.color;
            GUI.color = tint ?? Color.white;
            // ScaleToFit keeps the icon's aspect ratio inside the rect.
            GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit);
            GUI.color = previous;
        }

        // Muted hint text drawn over an empty field, aligned with the field's own text.
        internal static void Placeholder(Rect rect, string text)
        {
            // Drawn only during Repaint so the label takes no part in layout or input events; the
            // caller decides whether the field is empty.
            if (Event.current.type != EventType.Repaint) return;
            var style = Text(14, false, Muted);
            style.alignment = TextAnchor.MiddleLeft;
            style.padding = new RectOffset(13, 0, 0, 0);
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// Returned boxed as IDisposable by Use; disposing it puts back the skin that was active
        /// when Use was called.
        /// </summary>
        readonly struct SkinScope : System.IDisposable
        {
            readonly GUISkin previous;
            internal SkinScope(GUISkin previous) { this.previous = previous; }
            public void Dispose() { GUI.skin = previous; }
        }
        static GUISkin skin;
        static Font bodyFont;

        /// <summary>
        /// The built-in font is loaded once and kept.
        /// </summary>
        internal static Font BodyFont
        {
            get
            {
                if (bodyFont != null) return bodyFont;
                return bodyFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
        }
        /// <summary>
        /// Headings share the body font and differ only by the bold style set in Text.
        /// </summary>
        internal static Font HeadingFont => BodyFont;

        /// <summary>
        /// Call inside OnGUI and dispose the result, usually in a using block, so the old skin
        /// returns after drawing.
        /// </summary>
        internal static System.IDisposable Use()
        {
            var previous = GUI.skin;
            // The skin is built once from a copy of whatever skin is current on the first call;
            // later calls reuse it even if a different skin is active then.
            if (skin == null)
            {
                skin = Object.Instantiate(previous);
                skin.name = "Crew / Blue cartoon";
                skin.font = BodyFont;
                skin.label = Text();
                skin.box = Panel("surface", 12);
                skin.button = Button();
                skin.textField = Input();
                skin.textArea = Input();
                skin.horizontalSlider = SliderTrack();
                skin.horizontalSliderThumb = SliderThumb();
                skin.verticalScrollbar.normal.background = Texture("progress-track");
                skin.verticalScrollbarThumb.normal.background =
                    skin.verticalScrollbarThumb.hover.background = Texture("slider-thumb");
                skin.verticalScrollbarThumb.border = new RectOffset(6, 6, 8, 8);
                skin.verticalScrollbar.fixedWidth = 9;
                // Zero height hides the scrollbar's arrow buttons.
                skin.verticalScrollbarUpButton.fixedHeight = skin.verticalScrollbarDownButton.fixedHeight = 0;
                skin.settings.cursorColor = Accent;
                skin.settings.selectionColor = new Color(0.22f, 0.48f, 0.86f, 0.65f);
            }
            GUI.skin = skin;
            return new SkinScope(previous);
        }

        // Nine-slice border is a third of the smaller side, at most 14 pixels.
        internal static Sprite Sprite(string name)
        {
            // The implicit bool test treats a destroyed sprite as missing, so it is rebuilt.
            if (sprites.TryGetValue(name, out var cached) && cached) return cached;
            var texture = Texture(name);
            if (!texture) return null;
            // For example a 30 by 60 texture gives 30 / 3 = 10, while a 64 by 64 one gives 21,
            // capped to 14.
            int border = System.Math.Min(14, System.Math.Min(texture.width, texture.height) / 3);
            // FullRect with a border is what lets Image.Type.Sliced stretch only the centre.
            cached = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                Vector2.one * 0.5f, 100f, 0, SpriteMeshType.FullRect, Vector4.one * border);
            cached.name = "Wenrexa / " + name;
            sprites[name] = cached;
            return cached;
        }

        /// <summary>
        /// When the sprite cannot be built the image is left with no sprite; the white colour keeps
        /// the art untinted.
        /// </summary>
        internal static void Image(Image image, string name)
        {
            image.sprite = Sprite(name);
            image.type = UnityEngine.UI.Image.Type.Sliced;
            image.color = Color.white;
        }

        /// <summary>
        /// Expects an Image on the button's own GameObject; the selected state reuses the hover
        /// sprite.
        /// </summary>
        internal static void ApplyButton(Button button, bool primary = false)
        {
            Image(button.GetComponent<Image>(), primary ? "button-primary" : "button");
            button.transition = Selectable.Transition.SpriteSwap;
            button.spriteState = new SpriteState
            {
                highlightedSprite = Sprite(primary ? "button-primary-hover" : "button-hover"),
                pressedSprite = Sprite(primary ? "button-primary-active" : "button-active"),
                selectedSprite = Sprite(primary ? "button-primary-hover" : "button-hover"),
                disabledSprite = Sprite("button-disabled")
            };
        }
    }

    internal static class CuteMiniPortrait
    {
        const string Models = "CuteMini/Meshes/";
        /// <summary>
        /// Faces and FaceLabels line up by index, 20 entries each, so a label index is also a face
        /// index.
        /// </summary>
        readonly static string[] Faces = { "Usual_01", "Happy_01", "Surpriced_01", "Confuse_01", "Usual_02", "Neutral_01", "Neutral_02", "Happy_02", "Surpriced_02", "Sad_01", "Sad_02", "Cry_01", "Anger_01", "Angry_01", "Angry_02", "Evil_01", "Evil_02", "Love_01", "Shout_01", "Tongue_01" };
        internal readonly static string[] FaceLabels = { "Neutru", "Bucuros", "Surprins", "Confuz", "Relaxat", "Calm", "Serios", "Zâmbitor", "Uimit", "Trist", "Abătut", "Plânge", "Supărat", "Nervos", "Furios", "Șiret", "Poznaș", "Îndrăgostit", "Strigă", "Scoate limba" };
        /// <summary>
        /// A null entry means no accessory of that kind.
        /// </summary>
        readonly static string[] Glasses = { null, "05", "06", "14" };
        readonly static string[] Hair = { null, "Female_06", "Female_Single_008", "Male_12", "Male_13" };
        /// <summary>
        /// Indexed by the normalized hat value without a clamp, so that value must already lie
        /// between 0 and 5; index 0 and index 2 both mean no hat.
        /// </summary>
        readonly static string[] Hats = { null, "03", null, "25", "44", "48" };
        /// <summary>
        /// Index 0 is clear and is skipped in Create, leaving the hair's own texture.
        /// </summary>
        readonly static Color[] HairColors =
        {
            Color.clear,                              // Untinted
            new Color(0.052f, 0.039f, 0.036f),        // Near black
            new Color(0.290f, 0.130f, 0.068f),        // Dark brown
            new Color(0.830f, 0.580f, 0.250f),        // Blonde
            new Color(0.640f, 0.200f, 0.086f),        // Auburn
            new Color(0.660f, 0.680f, 0.720f),        // Silver
            new Color(0.610f, 0.270f, 0.490f),        // Rose
            new Color(0.190f, 0.530f, 0.710f)         // Blue
        };
        /// <summary>
        /// Set as _BaseColor on the head renderers, so white leaves the texture unchanged.
        /// </summary>
        readonly static Color[] SkinColors =
        {
            new Color(1.000f, 0.940f, 0.880f), Color.white,
            new Color(0.870f, 0.710f, 0.600f), new Color(0.690f, 0.490f, 0.380f), new Color(0.470f, 0.310f, 0.240f)
        };

        // Builds the head with its chosen face and accessories under the parent; accessories can be
        // trimmed to the helmet's visor opening. Returns null when a required model is missing.
        internal static GameObject Create(Transform parent, AvatarAppearance appearance, Bounds visorOpening, bool fitToHelmet = true)
        {
            // A head value of 1 selects the female face set and any other value the male one; each
            // index is clamped, so miniFace 25 gives Tongue_01 and -3 gives Usual_01.
            var head = Resources.Load<GameObject>(Models + "Heads/Head");
            var face = Resources.Load<GameObject>(Models + "Faces/" + (appearance.head == 1 ? "Female" : "Male") +
                                                  "_Emotion_" + Faces[Mathf.Clamp(appearance.miniFace, 0, Faces.Length - 1)]);
            int hatIndex = AvatarAppearance.NormalizeMiniHat(appearance.miniHat);
            // Hair is loaded only when the normalized hat index is 0.
            var hairToken = hatIndex == 0
                ? Hair[Mathf.Clamp(appearance.miniHair, 0, Hair.Length - 1)] : null;
            var hair = hairToken == null ? null :
                Resources.Load<GameObject>(Models + "Clothes/Hairstyle_" + hairToken);
            var glassesToken = Glasses[Mathf.Clamp(appearance.miniGlasses, 0, Glasses.Length - 1)];
            var glasses = glassesToken == null ? null : Resources.Load<GameObject>(Models + "Clothes/Glasses_" + glassesToken);
            var hatToken = Hats[hatIndex];
            var hat = hatToken == null ? null : Resources.Load<GameObject>(Models + "Clothes/Hat_" + hatToken);
            bool mask = appearance.miniMask == 1;
            var oxygenMask = mask ? Resources.Load<GameObject>(Models + "Clothes/Mask_02") : null;

            // All or nothing: if any requested part failed to load, nothing has been instantiated
            // yet, so no half-built head is left behind.
            if (head == null || face == null ||
                hairToken != null && hair == null || glassesToken != null && glasses == null ||
                hatToken != null && hat == null ||
                mask && oxygenMask == null)
            {
                return null;
            }
            var root = new GameObject("Cute Mini portrait");
            var headInstance = Object.Instantiate(head, root.transform, false);
            Object.Instantiate(face, root.transform, false);
            var hairInstance = hair ? Object.Instantiate(hair, root.transform, false) : null;
            var glassesInstance = glasses ? Object.Instantiate(glasses, root.transform, false) : null;
            var hatInstance = hat ? Object.Instantiate(hat, root.transform, false) : null;
            var oxygenInstance = oxygenMask ? Object.Instantiate(oxygenMask, root.transform, false) : null;

            var skin = new MaterialPropertyBlock();
            skin.SetColor("_BaseColor", SkinColors[Mathf.Clamp(appearance.miniSkin, 0, SkinColors.Length - 1)]);
            // Placed under the parent with a fixed local pose and scale before fitting, because
            // Fit reads the world matrices of the parts and the parent.
            root.transform.SetParent(parent, false);
            root.transform.SetLocalPositionAndRotation(new Vector3(-0.2f, -17.2f, -2.9f), Quaternion.Euler(8.129f, -18.629f, -2.783f));
            root.transform.localScale = new Vector3(27.64447f, 30.77106f, 27.4173f);

            if (fitToHelmet)
            {
                // The fit component sits on the root, so the clipped meshes are destroyed along
                // with the portrait.
                var fit = root.AddComponent<HelmetAccessoryFit>();
                fit.Fit(hairInstance, parent, visorOpening);
                fit.Fit(glassesInstance, parent, visorOpening);
                fit.Fit(hatInstance, parent, visorOpening);
                fit.Fit(oxygenInstance, parent, visorOpening);
            }

            int hairColor = Mathf.Clamp(appearance.miniHairColor, 0, HairColors.Length - 1);
            if (hairInstance && hairColor != 0)
            {   // A white base map lets the tint give the exact preset colour.
                var tint = new MaterialPropertyBlock();
                tint.SetColor("_BaseColor", HairColors[hairColor]);
                tint.SetTexture("_BaseMap", Texture2D.whiteTexture);
                foreach (var renderer in hairInstance.GetComponentsInChildren<Renderer>(true))
                    renderer.SetPropertyBlock(tint);
            }
            // The skin block goes only on the head's renderers, not on the face or accessories.
            foreach (var renderer in headInstance.GetComponentsInChildren<Renderer>(true))
                renderer.SetPropertyBlock(skin);
            return root;
        }
    }

    // Clips accessory meshes to the visor opening, an ellipse in helmet space, so they don't poke
    // through the helmet shell. The clipped meshes are owned and destroyed with this component.
    internal sealed class HelmetAccessoryFit : MonoBehaviour
    {
        /// <summary>
        /// Carries the mesh-space position written to the output mesh alongside the helmet-space
        /// position used for clipping, so both are interpolated together at cut points.
        /// </summary>
        struct Vertex
        {
            public Vector3 Position, Normal;
            // Position in helmet space, used for the clipping tests.
            public Vector3 HelmetPosition;
            public Vector2 Uv;
            public static Vertex Interpolate(Vertex a, Vertex b, float t) => new Vertex
            {
                Position = Vector3.LerpUnclamped(a.Position, b.Position, t),
                Normal = Vector3.LerpUnclamped(a.Normal, b.Normal, t),
                HelmetPosition = Vector3.LerpUnclamped(a.HelmetPosition, b.HelmetPosition, t),
                Uv = Vector2.LerpUnclamped(a.Uv, b.Uv, t)
            };
        }

        /// <summary>
        /// Meshes made by Fit; also used to stop the second loop from clipping the fitted children
        /// made for skinned parts.
        /// </summary>
        readonly List<Mesh> ownedMeshes = new List<Mesh>();

        internal void Fit(GameObject accessory, Transform helmet, Bounds visor)
        {
            // Call once per accessory; a null accessory, such as one not requested, is ignored.
            if (accessory == null) return;

            // Skinned parts are baked in their current pose and replaced by a static fitted child.
            foreach (var renderer in accessory.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var posed = new Mesh();
                renderer.BakeMesh(posed);
                // The matrix takes points from the renderer's space into the parent's local space,
                // where the visor bounds are expressed.
                var local = Clip(posed, helmet.worldToLocalMatrix * renderer.transform.localToWorldMatrix, visor);
                Object.Destroy(posed);
                var part = new GameObject(renderer.name + " · fitted");
                part.transform.SetParent(renderer.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = local;
                var fitted = part.AddComponent<MeshRenderer>();
                fitted.sharedMaterials = renderer.sharedMaterials;
                fitted.shadowCastingMode = renderer.shadowCastingMode;
                fitted.receiveShadows = renderer.receiveShadows;
                // The original renderer is only disabled, so its GameObject and skinning stay in
                // place while the fitted child draws instead.
                renderer.enabled = false;
                ownedMeshes.Add(local);
            }
            // This search also finds the MeshFilters just added for skinned parts, which are
            // skipped because their meshes are already in ownedMeshes.
            foreach (var filter in accessory.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || ownedMeshes.Contains(filter.sharedMesh)) continue;
                var clipped = Clip(filter.sharedMesh, helmet.worldToLocalMatrix * filter.transform.localToWorldMatrix, visor);
                // Only this filter gets the clipped copy; the shared source mesh itself is left
                // unchanged.
                filter.sharedMesh = clipped;
                ownedMeshes.Add(clipped);
            }
        }

        // Keeps the part of each triangle inside a 16-sided ellipse slightly smaller than the visor,
        // between a plane a little behind the visor and its front face. Kept polygons are fanned.
        static Mesh Clip(Mesh source, Matrix4x4 toHelmet, Bounds visor)
        {
            // Radii are floored at 0.001 so a flat visor cannot cause a divide by zero below.
            float radiusX = Mathf.Max(0.001f, visor.extents.x * 0.98f);
            float radiusY = Mathf.Max(0.001f, visor.extents.y * 0.98f);
            var planes = new List<Plane>(18);
            // Each of the 16 planes is tangent to the ellipse at a point 22.5 degrees apart, with
            // its normal pointing inward, so together they bound a polygon around the ellipse:
            // angle 0 gives a plane through center plus (radiusX, 0) with normal (-1, 0, 0).
            for (int i = 0; i < 16; i++)
            {
                float angle = i * (Mathf.PI / 8f);
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                var inward = new Vector3(-cos / radiusX, -sin / radiusY, 0f).normalized;
                planes.Add(new Plane(inward, visor.center + new Vector3(cos * radiusX, sin * radiusY, 0f)));
            }
            // Keeps z between a plane 0.8 visor depths behind the visor and its front face; a
            // visor spanning z 1 to 2 keeps z from 0.2 to 2.
            planes.Add(new Plane(Vector3.forward, new Vector3(0f, 0f, visor.min.z - visor.size.z * 0.8f)));
            planes.Add(new Plane(Vector3.back, new Vector3(0f, 0f, visor.max.z)));

            // Missing or mismatched normals and UVs fall back to up and zero rather than failing.
            var sourceVertices = source.vertices;
            var sourceNormals = source.normals;
            var sourceUvs = source.uv;
            var vertices = new Vertex[sourceVertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vertex
                {
                    Position = sourceVertices[i],
                    Normal = sourceNormals.Length == sourceVertices.Length ? sourceNormals[i] : Vector3.up,
                    HelmetPosition = toHelmet.MultiplyPoint3x4(sourceVertices[i]),
                    Uv = sourceUvs.Length == sourceVertices.Length ? sourceUvs[i] : Vector2.zero
                };
            }

            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            // One triangle list per submesh keeps material slots aligned with sharedMaterials.
            var triangles = new List<int>[source.subMeshCount];
            var polygon = new List<Vertex>(12);
            var scratch = new List<Vertex>(12);
            for (int subMesh = 0; subMesh < source.subMeshCount; subMesh++)
            {
                var kept = triangles[subMesh] = new List<int>();
                var indices = source.GetTriangles(subMesh);
                for (int t = 0; t < indices.Length; t += 3)
                {
                    polygon.Clear();
                    // Each triangle is clipped on its own and its vertices are copied out, so no
                    // vertices are shared and the vertex count grows.
                    for (int corner = 0; corner < 3; corner++) polygon.Add(vertices[indices[t + corner]]);
                    // ClipPolygon writes into scratch and the two lists are swapped, so polygon
                    // always holds the latest result; a polygon that drops below three vertices is
                    // fully outside and stops early.
                    foreach (var plane in planes)
                    {
                        if (polygon.Count < 3) break;
                        ClipPolygon(polygon, scratch, plane);
                        var swap = scratch;
                        scratch = polygon;
                        polygon = swap;
                    }
                    if (polygon.Count < 3) continue;
                    int start = positions.Count;
                    foreach (var vertex in polygon)
                    {
                        positions.Add(vertex.Position);
                        // Interpolated normals come out shorter than unit length, so they are
                        // renormalized.
                        normals.Add(vertex.Normal.normalized);
                        uvs.Add(vertex.Uv);
                    }
                    // Clipping a triangle by planes keeps it convex, so a fan from the first
                    // vertex is enough: five vertices give three triangles (s, s+1, s+2), (s, s+2,
                    // s+3), (s, s+3, s+4).
                    for (int i = 1; i < polygon.Count - 1; i++)
                    {
                        kept.Add(start);
                        kept.Add(start + i);
                        kept.Add(start + i + 1);
                    }
                }
            }

            // 32-bit indices because the duplicated vertices can exceed the 16-bit limit of 65535.
            var mesh = new Mesh
            {
                name = source.name + " inside helmet",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = triangles.Length;
            // Bounds are skipped per submesh and computed once after all are set.
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i, false);
            mesh.RecalculateBounds();
            return mesh;
        }

        // Keeps the part of the polygon on the plane's positive side.
        static void ClipPolygon(List<Vertex> input, List<Vertex> output, Plane plane)
        {
            output.Clear();
            var previous = input[input.Count - 1];
            float previousDistance = plane.GetDistanceToPoint(previous.HelmetPosition);
            foreach (var current in input)
            {
                float distance = plane.GetDistanceToPoint(current.HelmetPosition);
                // The signs differ, so the denominator below cannot be zero; with previousDistance
                // 2 and distance -1, t is 2/3, two thirds of the way toward current.
                if (distance >= 0f != previousDistance >= 0f)
                    output.Add(Vertex.Interpolate(previous, current, previousDistance / (previousDistance - distance)));
                if (distance >= 0f) output.Add(current);
                previous = current;
                previousDistance = distance;
            }
        }

        /// <summary>
        /// Destroys only the meshes this component made; asset meshes are never touched.
        /// </summary>
        void OnDestroy()
        {
            foreach (var mesh in ownedMeshes) Object.Destroy(mesh);
        }
    }
}
