/*
 * Swaps a seat's primitive astronaut pieces for a skinned crew model loaded from Resources, then
 * poses and animates that model by hand. SpaceBuddySeatPreview.Apply creates the model under the
 * seat and switches off its animators. It rebuilds the bind pose, scales the model and turns it to
 * face the seat, and poses it seated or standing. It then recolors the materials and adds the
 * idle, emote and helmet components before hiding the old pieces. SpaceBuddySeatedIdle then turns
 * chest, neck and head in LateUpdate and calls back into the preview's two-bone arm solver, so the
 * hands follow its gesture offsets. The preview owns the materials it creates and destroys them
 * with itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyneDex.Presentation
{
    /// <summary>
    /// Builds the crew model under this seat transform once, and tears down the materials it made
    /// when the component is destroyed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpaceBuddySeatPreview : MonoBehaviour
    {
        /// <summary>
        /// Direct children of the seat that Apply hid. The failure path in Apply turns them back
        /// on.
        /// </summary>
        private readonly List<GameObject> originals = new List<GameObject>();
        /// <summary>
        /// Every material created by OpaqueVisor or DyeSuit. OnDestroy destroys them, because
        /// renderers only hold them as shared materials.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        private GameObject model;
        /// <summary>
        /// Must be set before Start runs Apply: PoseAndFit reads it to choose the standing branch,
        /// and Apply copies it onto the idle component.
        /// </summary>
        internal bool StandingPreview { private get; set; }
        public bool PreviewActive { get; private set; }
        public Transform Head { get; private set; }
        public SpaceBuddySeatedIdle Idle { get; private set; }
        public SpaceBuddyHelmet Helmet { get; private set; }
        /// <summary>
        /// A seat with a negative world z is blue and anything else is coral, so a seat at exactly
        /// z = 0 counts as coral.
        /// </summary>
        public bool BlueTeam => transform.position.z < 0f;

        private void Start() { Apply(); }

        public void Apply()
        {
            // A successful Apply makes later calls no-ops. A failed one leaves PreviewActive
            // false, so Apply can be called again.
            if (PreviewActive) return;
            var prefab = Resources.Load<GameObject>("SpaceBuddy/SpaceBuddyPrepared");
            // Without the prefab the seat keeps its original pieces and nothing else is created.
            if (prefab == null)
            {
                Debug.LogWarning("Space Buddy is not imported yet. Wait for glTFast/package import, then restart Play. Original astronaut retained.", this);
                return;
            }

            try
            {
                model = Instantiate(prefab, transform, false);
                model.name = BlueTeam ? "Space Buddy - Vintage Blue" : "Space Buddy - Dusty Coral";
                // The imported model may contain an Animator/clip that moves
                // the shared rig. Disable it; every pose below is set by hand.
                foreach (var animator in model.GetComponentsInChildren<Animator>()) animator.enabled = false;
                foreach (var animation in model.GetComponentsInChildren<Animation>()) animation.enabled = false;
                // The bind pose must be rebuilt before PoseAndFit, because every pose step
                // measures bone positions from it.
                RestoreBindPose();

                // Order matters here. PoseAndFit looks up EyeL among active transforms only, and
                // OpaqueVisor deactivates the eyes, so reversing them loses the facing reference.
                // OpaqueVisor must also precede DyeSuit so the dye pass sees the replaced visor by
                // name and skips it.
                PoseAndFit();
                OpaqueVisor();
                DyeSuit();
                Idle = model.AddComponent<SpaceBuddySeatedIdle>();
                // Configure records the current chest, neck and head rotations as rest, so it has
                // to come after posing. MaintainHands becomes the idle's hand callback, and a
                // per-instance seed keeps seats from moving in lockstep.
                Idle.Configure(Bone("Spine1"), Bone("Neck"), Head, MaintainHands, Guid.NewGuid().GetHashCode());
                Idle.SetSeat(transform);
                Idle.StandingPreview = StandingPreview;
                model.AddComponent<CrewEmoteView>().Configure(Head, Idle);
                Helmet = model.AddComponent<SpaceBuddyHelmet>();
                var hinge = Bone("VisorHinge");
                // The helmet receives the seat transform and the idle component, so it is
                // configured last, after both exist.
                Helmet.Configure(Head, hinge, transform, Idle);

                // Only exact names among direct, currently active children are hidden and
                // recorded. Children that were already inactive are never touched or restored.
                var prefixes = new[] { "Torso", "Helmet rim", "Visor", "Chest panel", "Status light", "Arm", "Glove", "Thigh", "Shin", "Boot" };
                foreach (Transform child in transform)
                    if (prefixes.Contains(child.name) && child.gameObject.activeSelf)
                    {
                        originals.Add(child.gameObject);
                        child.gameObject.SetActive(false);
                    }
                // Set only after everything succeeded, so a throw anywhere above leaves the
                // component retryable.
                PreviewActive = true;
                Debug.Log("Space Buddy crew member ready: " + name + (BlueTeam ? " / Vintage Blue" : " / Dusty Coral"), this);
            }
            catch (Exception error)
            {
                // On failure the half-built model is removed, using DestroyImmediate outside play
                // mode where Destroy is not allowed. Any pieces hidden so far are shown again.
                if (model)
                {
                    model.SetActive(false);
                    if (Application.isPlaying) Destroy(model); else DestroyImmediate(model);
                }
                foreach (var child in originals) if (child) child.SetActive(true);
                Debug.LogException(error, this);
            }
        }

        /// <summary>
        /// Counts ancestors up to the scene root, so a root transform has depth 0. Sorting bones by
        /// this puts every parent before its children.
        /// </summary>
        private static int Depth(Transform bone)
        {
            var depth = 0;
            while (bone.parent != null) { bone = bone.parent; depth++; }
            return depth;
        }

        // An exporter can store bind poses and weighted skins that disagree.
        // Rebuild each joint from its inverse bind matrix, parents first.
        private void RestoreBindPose()
        {
            // Keyed by bone, so a bone shared by several skinned meshes takes the matrix from
            // whichever renderer is visited last.
            var restored = new Dictionary<Transform, Matrix4x4>();
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var bindPoses = renderer.sharedMesh.bindposes;
                var bones = renderer.bones;
                for (var i = 0; i < Mathf.Min(bindPoses.Length, bones.Length); i++)
                    if (bones[i]) restored[bones[i]] = renderer.transform.localToWorldMatrix * bindPoses[i].inverse;
                // Keeps the renderer's bounds following the bones, because the model is re-posed
                // by hand every frame.
                renderer.updateWhenOffscreen = true;
            }
            if (restored.Count == 0) throw new InvalidOperationException("Space Buddy has no usable skin/bind pose.");
            // Parents are written first because writing a parent moves its children in world
            // space. A child converted before its parent would end up in the wrong place.
            foreach (var bone in restored.Keys.OrderBy(Depth))
            {
                // The world matrix is turned into a local one through the parent, then split into
                // position (column 3), rotation and scale.
                var local = bone.parent.worldToLocalMatrix * restored[bone];
                bone.localPosition = local.GetColumn(3);
                bone.localRotation = local.rotation;
                bone.localScale = local.lossyScale;
            }
        }

        /// <summary>
        /// Strips every non-letter, non-digit character before matching the end of the name,
        /// ignoring case. For example "Rig_Left-Arm" becomes "RigLeftArm" and matches "LeftArm",
        /// while "LeftForeArm" does not. Inactive transforms are searched too. The first match in
        /// hierarchy order wins, and no match throws, which sends Apply into its cleanup path.
        /// </summary>
        private Transform Bone(string suffix)
        {
            return model.GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(t => new string(t.name.Where(char.IsLetterOrDigit).ToArray()).EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException("Space Buddy bone missing: " + suffix);
        }

        /// <summary>
        /// Turns the bone in world space so the line from it to the child points along target,
        /// keeping any twist it already has. A child sitting on the bone gives no direction, so the
        /// bone is left unchanged.
        /// </summary>
        private static void Aim(Transform bone, Transform child, Vector3 target)
        {
            var current = child.position - bone.position;
            if (current.sqrMagnitude > 0.000001f) bone.rotation = Quaternion.FromToRotation(current, target) * bone.rotation;
        }

        private void PoseAndFit()
        {
            // Scale/facing first; every pose end relationship below is measured
            // after this normalization.
            Bounds before = default; var seen = false;
            // Measures the rest-pose size in world space from all eight corners of each skinned
            // mesh's local bounds, before any scaling.
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var local = renderer.sharedMesh.bounds;
                for (var x = -1; x <= 1; x += 2)
                for (var y = -1; y <= 1; y += 2)
                for (var z = -1; z <= 1; z += 2)
                {
                    var point = renderer.transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z)));
                    if (!seen) { before = new Bounds(point, Vector3.zero); seen = true; }
                    else before.Encapsulate(point);
                }
            }
            var height = before.size.y;
            if (height < 0.001f) throw new InvalidOperationException("Space Buddy bounds are invalid.");
            // Scales the model to a height of 2.15 units. For example, a measured height of 0.86
            // multiplies localScale by 2.5.
            model.transform.localScale *= 2.15f / height;
            Head = Bone("Head");
            var eye = model.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "EyeL");
            // The head-to-left-eye direction is taken as the way the body faces, with the model's
            // backward axis as a fallback. It is flattened onto the seat's horizontal plane and
            // turned onto the seat's forward.
            var bodyForward = eye != null ? eye.position - Head.position : -model.transform.forward;
            bodyForward = Vector3.ProjectOnPlane(bodyForward, transform.up);
            if (bodyForward.sqrMagnitude > 0.000001f) model.transform.rotation = Quaternion.FromToRotation(bodyForward, transform.forward) * model.transform.rotation;

            // The standing branch returns before arms is assigned. MaintainHands, and so the
            // idle's hand callback, therefore does nothing for a standing preview.
            if (StandingPreview)
            {
                PoseStanding(before.min.y, height);
                return;
            }

            // Straightens hips, the spine links and the neck along the seat's up axis, each
            // measured to the next bone down the chain.
            var hips = Bone("Hips"); Aim(hips, Bone("Spine"), transform.up);
            Aim(Bone("Spine"), Bone("Spine1"), transform.up);
            Aim(Bone("Spine1"), Bone("Spine2"), transform.up);
            Aim(Bone("Neck"), Head, transform.up);
            // Moves the whole model so the hips land 0.70 up and 0.06 back in seat space.
            model.transform.position += transform.TransformPoint(new Vector3(0f, 0.70f, -0.06f)) - hips.position;
            var armPoses = new List<ArmPose>();
            foreach (var side in new[] { "Left", "Right" })
            {
                var upperLeg = Bone(side + "UpLeg"); var lower = Bone(side + "Leg"); var ankle = Bone(side + "Foot"); var toe = Bone(side + "ToeBase");
                // The thigh points forward and slightly down (0.18 of up), the shin straight down
                // and the foot forward, which gives a sitting leg.
                Aim(upperLeg, lower, transform.forward - transform.up * 0.18f);
                Aim(lower, ankle, -transform.up);
                Aim(ankle, toe, transform.forward);

                var pose = new ArmPose
                {
                    upper = Bone(side + "Arm"),
                    lower = Bone(side + "ForeArm"),
                    hand = Bone(side + "Hand")
                };
                // Side is the sign of the shoulder's x in seat space, so after the facing turn +1
                // means the seat's right. An exact 0 falls back to the bone name.
                pose.side = Mathf.Sign(transform.InverseTransformPoint(pose.upper.position).x);
                if (pose.side == 0f) pose.side = side == "Left" ? -1f : 1f;
                // These rest rotations are taken after the body is posed. MaintainHands resets to
                // them on every call so that repeated solves never build on each other.
                pose.upperRest = pose.upper.localRotation;
                pose.lowerRest = pose.lower.localRotation;
                pose.wristRest = pose.hand.localRotation;
                armPoses.Add(pose);
            }
            arms = armPoses.ToArray();
            // Places the hands once straight away, before the idle component starts driving them
            // each frame.
            MaintainHands();
        }

        private void PoseStanding(float originalFloor, float originalHeight)
        {
            foreach (var side in new[] { "Left", "Right" })
            {
                var upper = Bone(side + "Arm");
                var lower = Bone(side + "ForeArm");
                var hand = Bone(side + "Hand");
                // Elbows flare toward the arm's own side, and forearms angle forward by the same
                // 0.29 factor.
                var sign = Mathf.Sign(transform.InverseTransformPoint(upper.position).x);
                // Lower than the seated pose, with elbows softened outward.
                Aim(upper, lower, -transform.up + transform.right * (sign * 0.29f));
                Aim(lower, hand, -transform.up + transform.forward * 0.29f);
            }
            // Move the scaled model so its lowest bound rests on this transform.
            var finalFloor = transform.position.y + (originalFloor - transform.position.y) * (2.15f / originalHeight);
            model.transform.position += Vector3.up * (transform.position.y - finalFloor);
        }

        /// <summary>
        /// Stays null until the seated branch of PoseAndFit fills it.
        /// </summary>
        private ArmPose[] arms;
        private void MaintainHands()
        {
            // The comparison with null catches a destroyed component, because the idle can still
            // hold this callback after the preview is gone.
            if (arms == null || this == null) return;
            foreach (var arm in arms)
            {
                if (!arm.upper || !arm.lower || !arm.hand) continue;
                // Each solve starts from the recorded rest rotations, so the bone lengths and
                // results do not depend on the previous frame.
                arm.upper.localRotation = arm.upperRest;
                arm.lower.localRotation = arm.lowerRest;
                arm.hand.localRotation = arm.wristRest;
                var shoulder = arm.upper.position;
                var upperLength = Vector3.Distance(shoulder, arm.lower.position);
                var lowerLength = Vector3.Distance(arm.lower.position, arm.hand.position);
                if (upperLength < 0.0001f || lowerLength < 0.0001f) continue;
                var handOffset = Idle != null ? Idle.HandOffset(arm.side) : Vector3.zero;
                // The hand target sits at seat-space (±0.43, 0.84, 0.30) plus the idle's gesture
                // offset. The hint point outward and behind decides which way the elbow bends.
                var target = transform.TransformPoint(new Vector3(arm.side * 0.43f, 0.84f, 0.30f) + handOffset);
                var hint = transform.TransformPoint(new Vector3(arm.side * 0.68f, 0.99f, -0.14f));
                var direction = (target - shoulder).normalized;
                // The distance is clamped just inside the reach of the two bones, so the triangle
                // always exists and the cosine below stays valid.
                var distance = Mathf.Clamp(Vector3.Distance(shoulder, target), Mathf.Abs(upperLength - lowerLength) + 0.0001f, upperLength + lowerLength - 0.0001f);
                var toward = Vector3.ProjectOnPlane(hint - shoulder, direction).normalized;
                if (toward.sqrMagnitude < 0.001f) toward = transform.right * arm.side;
                // Law of cosines for the angle at the shoulder. For example, with upper and lower
                // both 0.3 and distance 0.3, the cosine is 0.09/0.18 = 0.5. The elbow then lies
                // 0.15 along the reach direction and about 0.26 toward the hint.
                var cosine = Mathf.Clamp((upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * upperLength * distance), -1f, 1f);
                var elbow = shoulder + direction * (upperLength * cosine) + toward * (upperLength * Mathf.Sqrt(1f - cosine * cosine));
                Aim(arm.upper, arm.lower, elbow - shoulder);
                // The forearm is aimed at the clamped reach point, not at the raw target, so an
                // unreachable target leaves the arm fully stretched toward it.
                Aim(arm.lower, arm.hand, shoulder + direction * distance - arm.lower.position);
                // The wrist is restored last so the hand keeps its rest angle relative to the
                // forearm after both aims.
                arm.hand.localRotation = arm.wristRest;
            }
        }

        // Replace every visor material with an opaque dark metallic one and
        // hide the eyes behind it.
        private void OpaqueVisor()
        {
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || materials[i].name.IndexOf("Visor", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Each matching slot gets its own new material. Every one is recorded so
                    // OnDestroy can free it.
                    var opaque = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Space Buddy opaque visor" };
                    opaque.SetColor("_BaseColor", new Color(0.025f, 0.1f, 0.16f, 1f));
                    opaque.SetFloat("_Metallic", 0.65f);
                    opaque.SetFloat("_Smoothness", 0.85f);
                    // A cull value of 0 turns off face culling, so both faces of the visor are
                    // drawn.
                    opaque.SetFloat("_Cull", 0f);
                    ownedMaterials.Add(opaque);
                    materials[i] = opaque;
                }
                // The sharedMaterials getter returns a copy of the array, so the edited array has
                // to be assigned back.
                renderer.sharedMaterials = materials;
            }
            foreach (var child in model.GetComponentsInChildren<Transform>())
                if (child.name == "EyeL" || child.name == "EyeR") child.gameObject.SetActive(false);
        }

        private void DyeSuit()
        {
            // Blue for seats with negative z, coral otherwise, decided by the same BlueTeam test
            // as the model's name.
            var suitColor = BlueTeam ? new Color(0.16f, 0.48f, 0.9f) : new Color(0.9f, 0.22f, 0.2f);
            // One dyed copy per source material, shared by every renderer and slot that used that
            // source.
            var duplicates = new Dictionary<Material, Material>();
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                var slots = renderer.sharedMaterials;
                for (var i = 0; i < slots.Length; i++)
                {
                    var source = slots[i];
                    // Skips visor, padding and portrait materials. The opaque visor made earlier
                    // is named with "visor", so it is skipped as well.
                    if (source == null || source.name.IndexOf("Visor", StringComparison.OrdinalIgnoreCase) >= 0 || source.name.IndexOf("Padding", StringComparison.OrdinalIgnoreCase) >= 0 || source.name.IndexOf("OriginalPortrait", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!duplicates.TryGetValue(source, out var dyed))
                    {
                        dyed = new Material(source) { name = BlueTeam ? "Vintage Blue suit" : "Dusty Coral suit" };
                        // Both glTF-style and Unity-style color and surface properties are set
                        // when present, so the dye works whichever shader the import used.
                        foreach (var property in new[] { "baseColorFactor", "_BaseColor", "_Color" })
                            if (dyed.HasProperty(property)) dyed.SetColor(property, suitColor);
                        if (dyed.HasProperty("metallicFactor")) dyed.SetFloat("metallicFactor", 0.18f);
                        if (dyed.HasProperty("roughnessFactor")) dyed.SetFloat("roughnessFactor", 0.65f);
                        if (dyed.HasProperty("_Metallic")) dyed.SetFloat("_Metallic", 0.18f);
                        if (dyed.HasProperty("_Smoothness")) dyed.SetFloat("_Smoothness", 0.35f);
                        duplicates[source] = dyed;
                        ownedMaterials.Add(dyed);
                    }
                    slots[i] = dyed;
                }
                renderer.sharedMaterials = slots;
            }
        }
        private void OnDestroy()
        {
            // Only materials this component created are destroyed. The prefab's own materials are
            // left alone.
            foreach (var material in ownedMaterials)
                if (material != null) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
        }

        /// <summary>
        /// The bones of one arm, their rest rotations after seated posing, and the side sign (+1 or
        /// -1) that mirrors targets and picks a gesture.
        /// </summary>
        private sealed class ArmPose
        {
            public Transform upper;
            public Transform lower;
            public Transform hand;
            public Quaternion upperRest;
            public Quaternion lowerRest;
            public Quaternion wristRest;
            public float side;
        }
    }

    /// <summary>
    /// Turns the chest, neck and head each LateUpdate from rest rotations recorded in Configure. It
    /// tracks an activity state with timed emotes and publishes per-side hand offsets for the
    /// seat's arm solver.
    /// </summary>
    public sealed class SpaceBuddySeatedIdle : MonoBehaviour
    {
        private Transform chest, neck, head, seat;
        private Quaternion chestRest, neckRest, headRest;
        private Action maintainHands;
        private System.Random random;
        /// <summary>
        /// The 18-second ambient default is replaced by a random value once Configure runs.
        /// </summary>
        private float time, phase, nextLook, nextAmbient = 18f;
        private float activityTime, emoteRemaining;
        private Vector3 look, targetLook, gesture, leftGesture;
        private CrewActivity activity;
        private CrewActivity returnActivity;
        /// <summary>
        /// Not serialized, so a copied or reloaded component stays idle until Configure is called
        /// again.
        /// </summary>
        [NonSerialized] private bool configured;
        internal bool StandingPreview { private get; set; }
        public CrewActivity Activity => activity;
        public Transform Attention { get; set; }

        public void SetSeat(Transform value) { seat = value; }

        /// <summary>
        /// Resets both timers and cancels any running emote without restoring returnActivity.
        /// </summary>
        public void SetActivity(CrewActivity value)
        {
            activity = value;
            activityTime = 0f;
            emoteRemaining = 0f;
            // Reveal recenters the random look target. LateUpdate also ignores look and attention
            // while Reveal is active.
            if (value == CrewActivity.Reveal) targetLook = Vector3.zero;
        }

        public void PlayEmote(CrewActivity value)
        {
            // Emotes are ignored during Reveal. Otherwise each one runs for 3.2 seconds and then
            // hands back to the saved state.
            if (activity == CrewActivity.Reveal) return;
            // Chained emotes still return to the state held before the first one.
            if (emoteRemaining <= 0f) returnActivity = activity;
            activity = value;
            activityTime = 0f;
            emoteRemaining = 3.2f;
        }

        /// <summary>
        /// A positive side (the seat's right) gets gesture. Any other value gets leftGesture.
        /// </summary>
        public Vector3 HandOffset(float side) { return side > 0f ? gesture : leftGesture; }

        public void Configure(Transform chestBone, Transform neckBone, Transform headBone, Action handConstraint, int seed)
        {
            chest = chestBone; neck = neckBone; head = headBone;
            // Whatever the bones' rotations are at this call become rest, and every frame's motion
            // is applied on top of them.
            chestRest = chest.localRotation; neckRest = neck.localRotation; headRest = head.localRotation;
            maintainHands = handConstraint; random = new System.Random(seed);
            // The random breathing phase keeps seats from breathing in sync. random must be set
            // before these Range calls.
            phase = Range(0f, Mathf.PI * 2f);
            nextLook = Range(1f, 4f);
            nextAmbient = Range(18f, 35f);
            configured = true;
        }

        // Unity's Animation system may update the transform after Update and
        // before rendering. If this ran in Update, that later pass would
        // erase the chest/head motion.
        private void LateUpdate()
        {
            // Does nothing until Configure has supplied the bones and the random source.
            if (!configured || random == null || chest == null || neck == null || head == null) return;
            time += Time.deltaTime;
            activityTime += Time.deltaTime;
            if (StandingPreview)
            {
                PoseWardrobeIdle();
                return;
            }
            // An ambient wave starts only from plain Idle with no emote running, and then
            // reschedules 22 to 40 seconds later.
            if (time >= nextAmbient && activity == CrewActivity.Idle && emoteRemaining <= 0f)
            {
                PlayEmote(CrewActivity.Wave);
                nextAmbient = time + Range(22f, 40f);
            }
            if (emoteRemaining > 0f)
            {
                emoteRemaining -= Time.deltaTime;
                // When the emote timer runs out the saved activity is restored through
                // SetActivity, which also zeroes activityTime.
                if (emoteRemaining <= 0f) SetActivity(returnActivity);
            }
            if (time >= nextLook && activity != CrewActivity.Reveal)
            {
                targetLook = new Vector3(Range(-3f, 3f), Range(-12f, 12f), Range(-2f, 2f));
                if (seat != null)
                {
                    // Every few seconds a random preview in the scene is picked. If the pick is
                    // this seat, or has no head yet, the small random look is kept.
                    var all = FindObjectsByType<SpaceBuddySeatPreview>();
                    if (all.Length > 1)
                    {
                        var peer = all[random.Next(all.Length)];
                        if (peer.transform != seat && peer.Head != null)
                        {
                            var local = seat.InverseTransformDirection(peer.Head.position - head.position);
                            // Yaw comes from the horizontal direction to the peer's head in seat
                            // space, clamped to ±38 degrees. For example, a peer 1 m right and 1 m
                            // ahead gives 45 degrees, clamped to 38. Pitch is clamped to ±8
                            // degrees.
                            targetLook.y = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -38f, 38f);
                            targetLook.x = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -8f, 8f);
                        }
                    }
                }
                nextLook = time + Range(3.5f, 7f);
            }
            var desiredLook = targetLook;
            // An attention target overrides the random or peer look on every frame it is set,
            // except during Reveal.
            if (Attention != null && seat != null && activity != CrewActivity.Reveal)
            {
                var local = seat.InverseTransformDirection(Attention.position - head.position);
                desiredLook = new Vector3(
                    Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -8f, 8f),
                    Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -38f, 38f), 0f);
            }
            // Smoothing of the form 1 - exp(-k·dt) does not depend on frame rate. At 1.4 per
            // second, about 75% of the gap closes in one second.
            look = Vector3.Lerp(look, desiredLook, 1f - Mathf.Exp(-1.4f * Time.deltaTime));
            var breath = Mathf.Sin(time * Mathf.PI * 2f / 4.8f + phase);
            // Reveal holds the head straight. Activity offsets below are added to the smoothed
            // look.
            var activityLook = activity == CrewActivity.Reveal ? Vector3.zero : look;
            var activityGesture = Vector3.zero;
            var activityLeftGesture = Vector3.zero;
            switch (activity)
            {
                case CrewActivity.Listening: activityLook.x += Mathf.Sin(activityTime * 1.3f) * 1.5f; break;
                case CrewActivity.Thinking: activityLook += new Vector3(3f, -5f, 3f); break;
                case CrewActivity.Speaking:
                    activityLook.x += Mathf.Sin(activityTime * 4f) * 2f;
                    activityGesture = new Vector3(0.015f, 0.10f, 0.08f) * (0.5f + 0.5f * Mathf.Sin(activityTime * 2.4f));
                    break;
                case CrewActivity.Celebrate:
                    activityLook.x -= Mathf.Sin(activityTime * 4f) * 3f;
                    activityGesture = new Vector3(0f, 0.25f, 0.04f);
                    activityLeftGesture = new Vector3(0f, 0.2f, 0.04f);
                    break;
                case CrewActivity.Puzzled: activityLook.z += Mathf.Sin(activityTime * 2f) * 5f; break;
                case CrewActivity.Angry:
                    activityLook.y = Mathf.Sin(activityTime * 8f) * 7f;
                    activityLook.x += 6f;
                    activityGesture = new Vector3(-0.10f, 0.3f, 0.16f);
                    activityLeftGesture = new Vector3(0.10f, 0.3f, 0.16f);
                    break;
                case CrewActivity.HandsUp:
                    // Raise both arms and gather the hands overhead.
                    activityGesture = new Vector3(0.12f, 1.1f, -0.18f);
                    activityLeftGesture = new Vector3(-0.12f, 1.1f, -0.18f);
                    activityLook.x = -6f;
                    break;
                case CrewActivity.Wave:
                    // Lift one hand above the helmet and wave it side to side.
                    activityGesture = new Vector3(0.02f + Mathf.Sin(activityTime * 9f) * 0.09f, 0.65f, 0.05f);
                    break;
            }
            const float gestureSpeed = 6f;
            gesture = Vector3.Lerp(gesture, activityGesture, 1f - Mathf.Exp(-gestureSpeed * Time.deltaTime));
            leftGesture = Vector3.Lerp(leftGesture, activityLeftGesture, 1f - Mathf.Exp(-gestureSpeed * Time.deltaTime));
            // During Reveal the chest breathing is cut to 20%, while the neck breath stays at full
            // strength.
            var idleScale = activity == CrewActivity.Reveal ? 0.2f : 1f;
            // The chest follows 12% of the head's yaw so the turn spreads down the torso.
            chest.localRotation = chestRest * Quaternion.Euler(0.8f * breath * idleScale, look.y * 0.12f, 0.35f * breath * idleScale);
            neck.localRotation = neckRest * Quaternion.Euler(-0.2f * breath, 0f, 0f);
            head.localRotation = headRest * Quaternion.Euler(activityLook);
            // Hands are solved after the chest moves, because turning the chest moves the
            // shoulders the arm solver starts from.
            maintainHands?.Invoke();
        }

        /// <summary>
        /// The standing variant: smaller random glances, a slower side-to-side sway, and no emotes,
        /// attention or hand solving.
        /// </summary>
        private void PoseWardrobeIdle()
        {
            if (time >= nextLook)
            {
                targetLook = new Vector3(Range(-2f, 2f), Range(-8f, 8f), Range(-2f, 2f));
                nextLook = time + Range(3f, 6f);
            }
            look = Vector3.Lerp(look, targetLook, 1f - Mathf.Exp(-1.5f * Time.deltaTime));
            var breath = Mathf.Sin(time * Mathf.PI * 2f / 4.3f + phase);
            var scan = Mathf.Sin(time * Mathf.PI * 2f / 7.5f + phase);
            chest.localRotation = chestRest * Quaternion.Euler(0.9f * breath, -0.18f * look.y, 0.6f * scan);
            neck.localRotation = neckRest * Quaternion.Euler(-0.4f * breath, 0f, 0f);
            head.localRotation = headRest * Quaternion.Euler(look);
        }

        /// <summary>
        /// Uniform value in [min, max) taken from the seeded random source, so each instance
        /// repeats its own sequence.
        /// </summary>
        private float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
        /// <summary>
        /// Puts the three bones back at rest and re-solves the hands so the arms match the restored
        /// chest.
        /// </summary>
        private void OnDisable()
        {
            if (!configured) return;
            if (chest) chest.localRotation = chestRest;
            if (neck) neck.localRotation = neckRest;
            if (head) head.localRotation = headRest;
            maintainHands?.Invoke();
        }
    }
}
