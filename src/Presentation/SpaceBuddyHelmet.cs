/*
 * Drives a crew figure's helmet: a visor that swings open on a hinge, what shows behind it (a
 * human portrait, a dark inner bowl or an AI monitor), the visor's glass materials and a
 * synthesized motor sound. Configure must run once before anything else. It records the visor's
 * rest rotation and opaque materials, measures the visor opening in head space, builds the bowl
 * mesh and face anchor, gathers the portrait parts, adds the monitor and audio source, and then
 * sets IsReady. SetOpen maps an openness value to hinge angle, materials and visibility; Reveal
 * and Conceal animate it, and Close resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CyneDex.Presentation
{
    public sealed class SpaceBuddyHelmet : MonoBehaviour
    {
        Transform head, hinge, seat;
        /// <summary>
        /// closed is the hinge's local rotation at Configure; visorOpening is the visor mesh's
        /// bounds expressed in head space.
        /// </summary>
        Quaternion closed; Bounds visorOpening;
        Vector3 hingeAxis;
        GameObject portrait, customPortrait, interior;
        AiHelmetMonitor monitor;
        SpaceBuddySeatedIdle idle;
        Mesh liner;
        AudioSource motor;
        AudioClip motorClip;
        const float MotorVolume = 0.16f;
        /// <summary>
        /// The last values given to SetOpen, which Conceal animates back from.
        /// </summary>
        float openness;
        bool shownHuman;
        readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Once ShowMenuHumanThroughGlass sets this, SetOpen stops swapping visor materials, so the
        /// menu glass stays in place.
        /// </summary>
        bool menuGlass;
        Renderer[] visorRenderers;
        /// <summary>
        /// Per-renderer copies of the visor's shared material arrays and shadow modes as found at
        /// Configure, restored when the visor closes.
        /// </summary>
        Material[][] opaqueVisorMaterials;
        UnityEngine.Rendering.ShadowCastingMode[] opaqueVisorShadows;
        Material raisedGlass;
        /// <summary>
        /// Records which material set the visor currently wears, so SetOpen swaps only when the
        /// raised state changes.
        /// </summary>
        bool raisedGlassVisible;
        public bool IsReady { get; private set; }
        public bool IsOpen { get; private set; }
        public Transform FaceAnchor { get; private set; }
        /// <summary>
        /// Passes the negated flag as the first argument and the flag itself as the second; before
        /// Configure, monitor is null and nothing happens.
        /// </summary>
        public void SetAiOutcome(bool identified) { monitor?.SetExpression(!identified, identified); }
        /// <summary>Attach one rendered portrait, then hide the original human portrait.</summary>
        public bool ApplyAppearance(AvatarAppearance appearance)
        {
            // Returns false before touching the current portrait if the helmet is not configured
            // or the new portrait cannot be built. Jalvaza appearances go through AvatarPortrait;
            // others go through CuteMiniPortrait, fitted to the visor opening.
            if (!IsReady) return false;
            GameObject custom;
            if (appearance.useJalvaza)
            {
                if (!AvatarPortrait.TryCreate(portrait.transform, appearance, out AvatarPortrait avatarPortrait))
                    return false;
                custom = avatarPortrait.gameObject;
            }
            else
            {
                custom = CuteMiniPortrait.Create(portrait.transform, appearance, visorOpening, true);
                if (custom == null)
                    return false;
            }
            // Restoring first destroys the previous custom portrait and re-enables the four
            // original parts; the loop below then hides them again, along with every child except
            // the new portrait.
            RestoreOriginalAppearance();
            customPortrait = custom;
            // Keep only the rendered portrait active.
            foreach (Transform child in portrait.transform)
                child.gameObject.SetActive(child == custom.transform);
            return true;
        }

        public void RestoreOriginalAppearance()
        {
            if (customPortrait == null) return;
            // Deactivated first because Destroy only takes effect at the end of the frame.
            customPortrait.SetActive(false);
            UnityEngine.Object.Destroy(customPortrait); customPortrait = null;
            foreach (Transform child in portrait.transform)
            {
                string name = child.name;
                // Only the four parts gathered by BindOriginalPortrait are brought back; other
                // children keep their state.
                bool original = name == "OriginalHumanFace" || name == "OriginalHumanPadding" || name == "EyeL" || name == "EyeR";
                if (original) child.gameObject.SetActive(true);
            }
        }

        /// <summary>Show the human portrait through the closed visor,
        /// rendered as transparent glass.</summary>
        internal void ShowMenuHumanThroughGlass()
        {
            if (!IsReady) return;
            // SetOpen keeps the portrait hidden behind a closed visor, so the next line turns the
            // portrait on and the inner bowl off explicitly.
            SetOpen(0f, true);
            portrait.SetActive(true); interior.SetActive(false);
            monitor?.SetVisible(false);
            // The transparent materials are made once per helmet, one per visor renderer. SrcBlend
            // 5 and DstBlend 10 are SrcAlpha and OneMinusSrcAlpha, queue 3000 is the transparent
            // queue, and depth writes and shadows are off.
            if (!menuGlass)
            {
                menuGlass = true;
                foreach (var renderer in hinge.GetComponentsInChildren<Renderer>())
                {
                    Material material = Material("Menu-only transparent visor", new Color(0.70f, 0.89f, 0.96f, 0.055f), 0f, 0.62f);
                    material.SetFloat("_Surface", 1f); material.SetFloat("_Blend", 0f);
                    material.SetFloat("_ZWrite", 0f); material.SetFloat("_SrcBlend", 5f); material.SetFloat("_DstBlend", 10f);
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.renderQueue = 3000;
                    material.SetShaderPassEnabled("ShadowCaster", false);
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }

        public void Configure(Transform headBone, Transform visorHinge, Transform seatRoot, SpaceBuddySeatedIdle motion)
        {
            // A second call is ignored, so the rig is bound only once.
            if (IsReady) return;
            head = headBone; hinge = visorHinge; seat = seatRoot; idle = motion; closed = hinge.localRotation;
            // The opaque materials are saved before any swap, so SetOpen can put them back when
            // the visor closes.
            visorRenderers = hinge.GetComponentsInChildren<Renderer>();
            opaqueVisorMaterials = new Material[visorRenderers.Length][];
            opaqueVisorShadows = new UnityEngine.Rendering.ShadowCastingMode[visorRenderers.Length];
            for (int i = 0; i < visorRenderers.Length; i++)
            {
                opaqueVisorMaterials[i] = visorRenderers[i].sharedMaterials;
                opaqueVisorShadows[i] = visorRenderers[i].shadowCastingMode;
            }
            raisedGlass = Material("Raised visor blue glass", new Color(0.58f, 0.79f, 0.95f, 0.10f), 0f, 0.70f);
            raisedGlass.SetFloat("_Surface", 1f); raisedGlass.SetFloat("_Blend", 0f);
            raisedGlass.SetFloat("_ZWrite", 0f); raisedGlass.SetFloat("_SrcBlend", 5f);
            // _Cull 0 is CullMode.Off, which draws both faces so the raised glass shows from
            // either side.
            raisedGlass.SetFloat("_DstBlend", 10f); raisedGlass.SetFloat("_Cull", 0f);
            raisedGlass.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); raisedGlass.renderQueue = 3000;
            raisedGlass.SetShaderPassEnabled("ShadowCaster", false);
            // The hinge turns about the seat's right direction, taken in head space at setup time.
            hingeAxis = head.InverseTransformDirection(seat.right).normalized;
            MeshFilter visor = hinge.GetComponentInChildren<MeshFilter>();
            if (visor == null) throw new InvalidOperationException("Prepared model has no rigid visor mesh.");
            // The opening starts as a zero-size box at the visor mesh center in head space, then
            // grows to enclose all eight corners of the mesh bounds, each carried from visor-local
            // to world to head-local space.
            Bounds local = visor.sharedMesh.bounds, opening = new Bounds(head.InverseTransformPoint(visor.transform.TransformPoint(local.center)), Vector3.zero);
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    opening.Encapsulate(head.InverseTransformPoint(visor.transform.TransformPoint(
                        local.center + Vector3.Scale(local.extents, new Vector3(x, y, z)))));
            visorOpening = opening;
            // The liner is in the helmet's open mouth, deliberately not against
            // the concealed front lens. Do not backface-cull it: the visible side
            // is the concave interior seen from inside the helmet.
            Material inner = Material("Helmet interior", new Color(0.018f, 0.027f, 0.037f), 0f, 0.20f);
            // The face anchor sits at the opening's center in x and y, 30% of the way from its min
            // z to its max z.
            FaceAnchor = new GameObject("Face camera focus").transform;
            FaceAnchor.SetParent(head, false);
            FaceAnchor.localPosition = new Vector3(opening.center.x,
                opening.center.y, opening.min.z + opening.size.z * 0.30f);
            inner.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            liner = BuildLiner(opening);
            interior = new GameObject("Empty helmet interior", typeof(MeshFilter), typeof(MeshRenderer));
            interior.transform.SetParent(head, false);
            interior.GetComponent<MeshFilter>().sharedMesh = liner;
            interior.GetComponent<MeshRenderer>().sharedMaterial = inner;
            interior.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Moves the named face parts under a hidden portrait object attached to the head.
            BindOriginalPortrait();
            monitor = gameObject.AddComponent<AiHelmetMonitor>();
            monitor.Configure(head);
            // spatialBlend 0.45 mixes 2D and 3D panning; the clip is synthesized once here and
            // reused.
            motor = gameObject.AddComponent<AudioSource>(); motor.spatialBlend = 0.45f; motor.volume = MotorVolume; motor.playOnAwake = false; motorClip = MotorSound();
            // IsReady must be set before SetOpen, which otherwise returns early; this first call
            // shows the closed opaque visor and the inner bowl.
            IsReady = true; SetOpen(0f, false);
        }

        public IEnumerator Reveal(bool human)
        {
            if (!IsReady) yield break;
            idle.SetActivity(CrewActivity.Reveal);
            monitor?.SetExpression(false, false);
            // Uses the loaded visor cue when present, otherwise the synthesized motor clip.
            AudioClip visorCue = Resources.Load<AudioClip>("ShipAudio/UX/deschide-viziera") ?? motorClip;
            if (Application.isPlaying) motor.PlayOneShot(visorCue);
            const float duration = 1.25f;
            // Openness eases from 0 to 1 over 1.25 s with SmoothStep; the final SetOpen(1) covers
            // a last frame that lands past the end.
            for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
            {
                SetOpen(Mathf.SmoothStep(0, 1, elapsed / duration), human);
                yield return null;
            }
            SetOpen(1, human);
            // In edit mode no sound was started, so there is nothing to fade.
            if (!Application.isPlaying) yield break;
            float loudness = motor.volume;
            const float fade = 0.12f;  // brief and unobtrusive after the movement
            // Fades the volume linearly to zero over 0.12 s, stopping early if the clip has
            // already ended; the original volume is then restored for the next cue.
            for (float elapsed = 0f; elapsed < fade && motor.isPlaying; elapsed += Time.deltaTime)
            {
                motor.volume = loudness * (1f - elapsed / fade); yield return null;
            }
            motor.Stop(); motor.volume = loudness;
        }

        public void SetOpen(float amount, bool human)
        {
            if (!IsReady) return;
            amount = Mathf.Clamp01(amount); openness = amount; shownHuman = human;
            // The rotation about hingeAxis is applied on top of the closed rotation; fully open is
            // -112°, so an amount of 0.5 gives -56°.
            hinge.localRotation = Quaternion.AngleAxis(-112f * amount, hingeAxis) * closed;
            // Above 3% open, the visor renders as raised glass; at or below that, its saved opaque
            // materials and shadows return.
            bool visorRaised = amount > 0.03f;
            if (!menuGlass && visorRaised != raisedGlassVisible)
            {
                raisedGlassVisible = visorRaised;
                for (int i = 0; i < visorRenderers.Length; i++)
                {
                    Renderer renderer = visorRenderers[i];
                    if (visorRaised)
                    {
                        // Every slot of the renderer gets the same glass material, which keeps the
                        // slot count unchanged.
                        var slotMaterials = new Material[opaqueVisorMaterials[i].Length];
                        for (int p = 0; p < slotMaterials.Length; p++) slotMaterials[p] = raisedGlass;
                        renderer.sharedMaterials = slotMaterials; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    else { renderer.sharedMaterials = opaqueVisorMaterials[i]; renderer.shadowCastingMode = opaqueVisorShadows[i]; }
                }
            }
            // A human shows its portrait as soon as the visor lifts; otherwise the dark bowl fills
            // the opening. For non-humans the monitor appears only past 65% open, so at 0.5 a
            // non-human shows the bowl and no monitor.
            bool showHuman = human && amount > 0.03f;
            portrait.SetActive(showHuman); interior.SetActive(!showHuman);
            monitor?.SetVisible(!human && amount > 0.65f);
            // IsOpen uses a lower 1% threshold than the 3% used for the visuals.
            IsOpen = amount > 0.01f;
        }

        public IEnumerator Conceal()
        {
            if (!IsReady) yield break;
            // Starts from the last SetOpen values, so it closes from wherever the visor currently
            // is and keeps showing whatever was behind it.
            float start = openness; bool human = shownHuman;
            idle.SetActivity(CrewActivity.Reveal);
            // The motor sound plays only if there is a visor movement to hear.
            if (Application.isPlaying && start > 0.01f) motor.PlayOneShot(motorClip);
            const float duration = 0.8f;
            for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
            {
                SetOpen(Mathf.Lerp(start, 0, Mathf.SmoothStep(0, 1, elapsed / duration)), human); yield return null;
            }
            // Close ends in the fully shut, non-human state and returns the idle activity to Idle.
            Close();
        }

        public void Close()
        {
            // The audio stop and volume reset happen before the IsReady check, which also undoes
            // any lowered volume left by a Reveal fade that was cut short.
            if (motor != null) { motor.Stop(); motor.volume = MotorVolume; }
            if (!IsReady) return;
            SetOpen(0, false); idle.SetActivity(CrewActivity.Idle);
        }

        Mesh BuildLiner(Bounds bounds)
        {
            // Builds a half-ellipsoid bowl from 15 rings of 49 vertices (735 in all), with the
            // last column repeating the first so the seam closes; the 14 × 48 quads become 1,344
            // triangles.
            const int rings = 14, sectors = 48;
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            // The rim radii are 49% of the opening's width and height, the rim sits 0.15 units in
            // from its min z, and the bowl reaches 85% of the opening's depth toward lower z.
            float rx = bounds.size.x * 0.49f, ry = bounds.size.y * 0.49f, front = bounds.min.z + 0.15f, depth = bounds.size.z * 0.85f;
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= sectors; s++)
                {
                    // lat falls from π/2 at the rim ring (full radii, z = front) to 0 at the last
                    // ring, where every vertex meets at the bottom point z = front - depth.
                    float lat = (1f - r / (float)rings) * Mathf.PI / 2f, lon = s * Mathf.PI * 2f / sectors;
                    vertices.Add(new Vector3(
                        bounds.center.x + rx * Mathf.Sin(lat) * Mathf.Cos(lon),
                        bounds.center.y + ry * Mathf.Sin(lat) * Mathf.Sin(lon),
                        front - depth * Mathf.Cos(lat)));
                }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < sectors; s++)
                {
                    // a and b are matching vertices on adjacent rings, and each quad between them
                    // is split into two triangles.
                    int a = r * (sectors + 1) + s, b = a + sectors + 1;
                    triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            var mesh = new Mesh { name = "Space Buddy inner helmet bowl" };
            // Normals are recalculated from the grid; the interior material disables culling, so
            // either face can show.
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        void BindOriginalPortrait()
        {
            // The portrait container starts hidden, and SetOpen decides when it shows.
            portrait = new GameObject("Human portrait - reveal only"); portrait.transform.SetParent(head, false); portrait.SetActive(false);
            foreach (string name in new[] { "OriginalHumanFace", "OriginalHumanPadding", "EyeL", "EyeR" })
            {
                Transform part = head.Find(name);
                // A missing part is logged and skipped, so the portrait may hold fewer than four
                // parts.
                if (part == null) { Debug.LogWarning("Space Buddy portrait part missing: " + name, this); continue; }
                part.SetParent(portrait.transform, false); part.gameObject.SetActive(true);
            }
        }

        Material Material(string name, Color color, float metallic, float smoothness)
        {
            // Every material made here is tracked and destroyed in OnDestroy.
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            material.SetColor("_BaseColor", color); material.SetFloat("_Metallic", metallic); material.SetFloat("_Smoothness", smoothness);
            materials.Add(material); return material;
        }

        static AudioClip MotorSound()
        {
            // 7,200 samples at 16 kHz give a 0.45 s clip, and the fixed seed makes the noise
            // identical on every run.
            const int rate = 16000, count = 7200; var data = new float[count]; var random = new System.Random(71);
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)rate;
                // The half-sine envelope rises from zero and returns to it, so the clip starts and
                // ends silently.
                float envelope = Mathf.Sin(Mathf.PI * i / count);
                // The phase 150t + 80t² gives a frequency of 150 + 160t Hz, sweeping from 150 Hz
                // to about 222 Hz at 0.45 s, at amplitude 0.16 plus noise of ±0.0125.
                data[i] = envelope * (MotorVolume * Mathf.Sin(2f * Mathf.PI * (150f * t + 80f * t * t)) +
                    ((float)random.NextDouble() - 0.5f) * 0.025f);
            }
            var clip = AudioClip.Create("Soft visor mechanism", count, 1, rate, false);
            clip.SetData(data, 0); return clip;
        }

        void OnDestroy()
        {
            // The tracked materials include the raised glass, the menu glass and the bowl
            // material.
            foreach (var material in materials) Release(material);
            Release(liner); Release(motorClip);
        }

        static void Release(UnityEngine.Object value)
        {
            if (value == null) return;
            // Destroy cannot be used outside play mode, so DestroyImmediate is used there instead.
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
