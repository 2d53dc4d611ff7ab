/*
 * Drives the lounge preview camera and its offline demo panel. Update eases the camera toward
 * targetPosition and targetRotation every frame, while framing methods such as Overview,
 * FocusSeat, FocusTerminal and FrameCrewRow only set those targets. Coroutines such as
 * ApproachRespondent chain a fixed waypoint, a new target and WaitForCamera to sequence moves. A
 * right-mouse seated look adds clamped yaw and pitch on top of the target rotation and holds the
 * cursor lock until released. Reshuffle and Blackout ramp a shared darkness value that LateUpdate
 * passes to an overlay, and OnGUI's demo buttons start helmet reveal and reaction previews on the
 * seat held in artSeat.
 */
using System.Collections;
using CyneDex.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CyneDex.Presentation
{
    public sealed class ShipPreviewController : MonoBehaviour
    {
        /// <summary>
        /// While true, OnGUI greys out the demo camera buttons and hides the crew art controls.
        /// </summary>
        public bool IsTurnDemoActive { get; set; }
        public bool OnlineMode { get; set; }
        /// <summary>
        /// When set, OnGUI draws nothing at all, including the blackout fill.
        /// </summary>
        internal bool CleanCapture { get; set; }
        public Camera previewCamera;
        public Transform[] seats;
        bool offlineMode;
        /// <summary>
        /// showingOverview gates the slow drift in Update; cameraMotion is the demo panel's toggle
        /// for that drift.
        /// </summary>
        bool showingOverview = true, cameraMotion = true;
        /// <summary>
        /// The overview pose is captured once in Awake from the camera's starting transform; the
        /// target pose is what Update eases toward every frame.
        /// </summary>
        Vector3 overviewPosition, targetPosition;
        Quaternion overviewRotation, targetRotation;
        /// <summary>
        /// nextSeat only counts up; CloseUp reduces it modulo seats.Length.
        /// </summary>
        int nextSeat;
        /// <summary>
        /// Blackout opacity from 0 to 1, written by Reshuffle and Blackout and read by LateUpdate
        /// and OnGUI.
        /// </summary>
        float darkness;
        CrewBlackoutOverlay blackoutOverlay;
        /// <summary>
        /// blackingOut pauses the overview drift and disables demo buttons; showingMenuSet
        /// suppresses OnGUI until Overview clears it.
        /// </summary>
        bool blackingOut, showingMenuSet;
        float motionTime;
        bool artMode;
        /// <summary>
        /// -1 means the expression is chosen automatically; 0 and above index
        /// CuteMiniPortrait.FaceLabels.
        /// </summary>
        int previewFace = -1;
        Renderer tableCore;
        /// <summary>
        /// The enabled state seen at first lookup, so showing the hologram never turns on a
        /// renderer that started disabled.
        /// </summary>
        bool tableCoreWasEnabled;
        int artSeat;
        /// <summary>
        /// Handle of the running reveal or hide coroutine, null when idle; OnGUI disables the
        /// reveal buttons while it is set.
        /// </summary>
        Coroutine artReveal;
        /// <summary>
        /// Enabled is switched on only by FrameCrewTerminal, Blocked is an outside veto, and Active
        /// means the cursor is currently locked for looking.
        /// </summary>
        bool seatedLookEnabled, seatedLookActive, seatedLookBlocked;
        Vector2 seatedLookAngles;
        /// <summary>
        /// Cursor state saved when a look begins and restored when it ends.
        /// </summary>
        CursorLockMode previousCursorLock;
        bool previousCursorVisibility;
        /// <summary>
        /// previewCamera must be assigned before Awake, since its pose becomes both the overview
        /// and the first target. LocalTurnDemo is kept off here so it only runs once
        /// StartOfflineDemo turns it on.
        /// </summary>
        void Awake()
        {
            if (GetComponent<ShipAudioDirector>() == null) gameObject.AddComponent<ShipAudioDirector>();
            overviewPosition = targetPosition = previewCamera.transform.position;
            overviewRotation = targetRotation = previewCamera.transform.rotation;
            if (TryGetComponent(out LocalTurnDemo demo)) demo.enabled = false;
            gameObject.AddComponent<ShipOnlineController>();
            if (seats == null) return;
            foreach (Transform seat in seats)
                if (seat != null && seat.GetComponent<SpaceBuddySeatPreview>() == null) seat.gameObject.AddComponent<SpaceBuddySeatPreview>();
        }
        /// <summary>
        /// Runs at most once and never in online mode; it re-enables an existing LocalTurnDemo or
        /// adds a new one.
        /// </summary>
        public void StartOfflineDemo()
        {
            if (OnlineMode || offlineMode) return;
            offlineMode = true;
            GetComponent<ShipAudioDirector>()?.SetMatchMusic(true);
            if (TryGetComponent(out LocalTurnDemo demo)) demo.enabled = true;
            else gameObject.AddComponent<LocalTurnDemo>();
        }
        void Update()
        {
            // The arc advances 8 degrees per second, so one loop takes 45 s. At motionTime 11.25 s
            // the arc is π/2, giving an offset of x 0.32, y ≈ 0 and z 0.1 in the overview's local
            // axes.
            if (showingOverview && cameraMotion && !blackingOut)
            {
                motionTime += Time.deltaTime;
                float arc = motionTime * Mathf.Deg2Rad * 8f;
                targetPosition = overviewPosition + overviewRotation * new Vector3(
                    Mathf.Sin(arc) * 0.32f,
                    Mathf.Sin(arc * 2f) * 0.06f,
                    (1f - Mathf.Cos(arc)) * 0.1f);
                // The aim stays on a point 7.5 units ahead of the original overview, so the camera
                // swings around it instead of panning.
                Vector3 look = overviewPosition + overviewRotation * Vector3.forward * 7.5f;
                targetRotation = Quaternion.LookRotation(look - targetPosition);
            }
            UpdateSeatedLook();
            Quaternion aim = targetRotation;
            if (seatedLookActive)
                aim = Quaternion.AngleAxis(seatedLookAngles.x, Vector3.up) * aim * Quaternion.Euler(seatedLookAngles.y, 0f, 0f);
            // Frame-rate independent easing: at 60 fps blend is about 0.049, and after one second
            // about 95% of the gap is closed (1 − e^-3).
            float blend = 1f - Mathf.Exp(-3f * Time.deltaTime);
            previewCamera.transform.position = Vector3.Lerp(previewCamera.transform.position, targetPosition, blend);
            // Look input follows much faster than the eased travel.
            float rotationBlend = seatedLookActive ? 1f - Mathf.Exp(-16f * Time.deltaTime) : blend;
            previewCamera.transform.rotation = Quaternion.Slerp(previewCamera.transform.rotation, aim, rotationBlend);
        }
        /// <summary>
        /// Blocking also drops an active look at once, so the cursor is restored immediately.
        /// </summary>
        public void SetSeatedLookBlocked(bool blocked)
        {
            seatedLookBlocked = blocked;
            if (blocked) ReleaseSeatedLook();
        }
        /// <summary>
        /// Look stays off until FrameCrewTerminal enables it again.
        /// </summary>
        public void StopSeatedLook()
        {
            seatedLookEnabled = false;
            ReleaseSeatedLook();
        }
        /// <summary>
        /// Looking needs look enabled and unblocked, a focused window and the right button held.
        /// Activation happens only on the frame the button goes down, so a button already held when
        /// a terminal view opens does not grab the cursor; that frame returns before reading any
        /// delta.
        /// </summary>
        void UpdateSeatedLook()
        {
            Mouse mouse = Mouse.current;
            if (!seatedLookEnabled || seatedLookBlocked || !Application.isFocused || mouse == null || !mouse.rightButton.isPressed)
            {
                ReleaseSeatedLook();
                return;
            }
            if (!seatedLookActive)
            {
                if (!mouse.rightButton.wasPressedThisFrame) return;
                previousCursorLock = Cursor.lockState;
                previousCursorVisibility = Cursor.visible;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                seatedLookActive = true;
                return;
            }
            // Mouse pixels are scaled by 0.17 degrees, so 100 px to the right adds 17 degrees of
            // yaw. Yaw is clamped to ±68 and pitch to −38..26; subtracting y makes moving the
            // mouse up give negative Euler x, which tilts the view upward.
            Vector2 delta = mouse.delta.ReadValue() * 0.17f;
            seatedLookAngles.x = Mathf.Clamp(seatedLookAngles.x + delta.x, -68f, 68f);
            seatedLookAngles.y = Mathf.Clamp(seatedLookAngles.y - delta.y, -38f, 26f);
        }
        /// <summary>
        /// Does nothing unless a look is active, so the saved cursor state is restored once per
        /// grab and the angles reset for the next one.
        /// </summary>
        void ReleaseSeatedLook()
        {
            if (!seatedLookActive) return;
            seatedLookActive = false;
            seatedLookAngles = Vector2.zero;
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisibility;
        }
        void OnApplicationFocus(bool focused) { if (!focused) ReleaseSeatedLook(); }
        void OnDisable() { ReleaseSeatedLook(); }
        /// <summary>
        /// Returns to the pose captured in Awake, shows the hologram again and leaves the menu set
        /// so OnGUI draws once more.
        /// </summary>
        public void Overview()
        {
            SetTableHologramVisible(true);
            StopSeatedLook();
            showingOverview = true; showingMenuSet = false; targetPosition = overviewPosition; targetRotation = overviewRotation;
        }
        /// <summary>
        /// Sets showingMenuSet, which hides OnGUI; with cut the camera snaps to the target instead
        /// of easing.
        /// </summary>
        public void FrameMenu(Vector3 position, Vector3 lookAt, bool cut = false)
        {
            showingOverview = false;
            showingMenuSet = true;
            targetPosition = position;
            targetRotation = Quaternion.LookRotation(lookAt - position);
            if (cut) previewCamera.transform.SetPositionAndRotation(targetPosition, targetRotation);
        }
        /// <summary>
        /// Snaps straight to the overview pose with no easing.
        /// </summary>
        public void CutToOverview()
        {
            Overview();
            previewCamera.transform.SetPositionAndRotation(targetPosition, targetRotation);
        }
        void CloseUp()
        {
            if (seats == null || seats.Length == 0) return;
            // The visor is closed on the previous artSeat before artSeat changes, otherwise it
            // would stay open on the seat being left.
            CloseArtVisor();
            // Cycles through the seats, and nextSeat keeps counting up. artSeat remembers
            // which seat the visor and preview buttons act on.
            artSeat = nextSeat++ % seats.Length;
            FocusSeat(seats[artSeat]);
        }
        /// <summary>
        /// Stops any running reveal first, so it cannot keep acting on the seat after the close.
        /// </summary>
        void CloseArtVisor()
        {
            GetComponent<ShipAudioDirector>()?.SetRevealFocus(false);
            if (artReveal != null)
            {
                StopCoroutine(artReveal);
                artReveal = null;
            }
            // artSeat may be left over from a previous seat array, so it is bounds-checked before
            // use.
            if (seats != null && artSeat < seats.Length)
                seats[artSeat].GetComponent<HelmetRevealView>()?.Close();
        }
        /// <summary>
        /// Wraps GUI.Button so the click sound plays only when the button was pressed.
        /// </summary>
        bool PreviewButton(Rect rect, string label)
        {
            if (!GUI.Button(rect, label)) return false;
            GetComponent<ShipAudioDirector>()?.GameClick();
            return true;
        }
        void StartReactionPreview(bool human, bool female, bool won)
        {
            CloseArtVisor();
            artReveal = StartCoroutine(ShowArtReveal(human, female, won));
        }
        // Preview reuses the same camera approach and helmet reveal as a match reveal.
        IEnumerator ShowArtReveal(bool human, bool? female = null, bool? won = null)
        {
            Transform seat = seats[artSeat];
            HelmetRevealView view = seat.GetComponent<HelmetRevealView>();
            if (view == null) view = seat.gameObject.AddComponent<HelmetRevealView>();
            ShipAudioDirector audio = GetComponent<ShipAudioDirector>();
            audio?.SetRevealFocus(true);
            yield return ApproachRespondent(seat);
            audio?.SetRevealFocus(false);
            AvatarAppearance appearance = AvatarAppearance.Load();
            // Forcing a gender turns off useJalvaza and sets head 1 for female or 0 otherwise,
            // then renormalises hair for the new head.
            if (female.HasValue)
            {
                appearance.useJalvaza = false;
                appearance.head = female.Value ? 1 : 0;
                appearance.miniHair = AvatarAppearance.NormalizeMiniHair(appearance.head, appearance.miniHair);
            }
            if (human)
            {
                // A face chosen with the arrow buttons takes priority; otherwise the face is 7
                // when won and 9 when lost.
                if (previewFace >= 0) appearance.miniFace = previewFace;
                else if (won.HasValue) appearance.miniFace = won.Value ? 7 : 9;
                view.SetPortrait(appearance);
            }
            yield return view.Reveal(human);
            // Human name tags depend on whether head is 1; the AI tag is fixed.
            string label = human ? (appearance.head == 1 ? "Mara" : "Alex") : "Nova";
            view.ShowNameTag(previewCamera, label, human);
            SpaceBuddySeatPreview character = seat.GetComponent<SpaceBuddySeatPreview>();
            // Any won value other than true, including null, sets the Angry activity.
            character?.Idle?.SetActivity(won == true ? CrewActivity.Celebrate : CrewActivity.Angry);
            if (won.HasValue)
            {
                if (!human) character?.Helmet?.SetAiOutcome(!won.Value);
                // Waits for the reaction length returned by audio plus 0.12 s; without an audio
                // director the wait is just 0.12 s.
                float reactionDuration = audio?.RespondentReaction(human, appearance.head == 1, won.Value) ?? 0f;
                yield return new WaitForSeconds(reactionDuration + 0.12f);
                audio?.RevealComplete();
            }
            artReveal = null;
        }
        IEnumerator HideArtVisor()
        {
            // One frame first, so the caller has stored this handle before it is cleared below.
            yield return null;
            // Conceals on whichever seat artSeat points at when the frame resumes.
            HelmetRevealView view = seats[artSeat].GetComponent<HelmetRevealView>();
            if (view != null) yield return view.Conceal();
            artReveal = null;
        }
        /// <summary>
        /// The head point is the helmet FaceAnchor when the preview is active with a helmet, else
        /// the Head transform, else 1.9 above the seat. For a seat at the origin facing +z with no
        /// preview, the head is at (0, 1.9, 0) and the camera at (0, 2.15, 2.5).
        /// </summary>
        public void FocusSeat(Transform seat)
        {
            showingOverview = false;
            SpaceBuddySeatPreview buddy = seat.GetComponent<SpaceBuddySeatPreview>();
            Vector3 head = buddy != null && buddy.PreviewActive && buddy.Head != null ? (buddy.Helmet != null ? buddy.Helmet.FaceAnchor.position : buddy.Head.position) : seat.position + Vector3.up * 1.9f;
            targetPosition = head + seat.forward * 2.5f + Vector3.up * 0.25f;
            targetRotation = Quaternion.LookRotation(head - targetPosition);
        }
        /// <summary>
        /// fieldOfView is vertical, so the distance makes the 0.62-wide screen fill 72% of the
        /// visible height, with 0.72 as the minimum. At 60° this gives 0.62 / (2 × 0.577 × 0.72) ≈
        /// 0.746.
        /// </summary>
        public void FocusTerminal(Transform screen)
        {
            SetTableHologramVisible(true);
            showingOverview = false;
            float screenWidth = 0.62f;
            float distance = Mathf.Max(0.72f,
                screenWidth / (2f * Mathf.Tan(previewCamera.fieldOfView * Mathf.Deg2Rad / 2f) * 0.72f));
            targetPosition = screen.position + screen.forward * distance;
            // Passing screen.up keeps the camera's roll matched to the screen's.
            targetRotation = Quaternion.LookRotation(screen.position - targetPosition, screen.up);
        }
        public IEnumerator ApproachTerminal(Transform screen)
        {
            yield return ClearTableRoute();
            FocusTerminal(screen);
            yield return WaitForCamera();
        }
        // Frame a crew terminal from the player's side of the screen.
        public void FrameCrewTerminal(Transform screen, bool writing)
        {
            // The only framing that enables seated look.
            seatedLookEnabled = true;
            showingOverview = false;
            float distance = writing ? 1.02f : 1.15f;
            // The camera stands distance along the screen's flattened forward and 0.64 or 0.73 up,
            // while the look point lies on the opposite side, so the line of sight passes over the
            // screen. The writing view is closer and lower.
            Vector3 side = Vector3.ProjectOnPlane(-screen.forward, Vector3.up).normalized;
            targetPosition = screen.position - side * distance + Vector3.up * (writing ? 0.64f : 0.73f);
            // Look past the screen toward the crew side.
            Vector3 look = screen.position + side * (writing ? 0.42f : 0.85f);
            targetRotation = Quaternion.LookRotation(look - targetPosition);
        }
        public IEnumerator ApproachRespondent(Transform seat)
        {
            yield return ClearTableRoute();
            FocusSeat(seat);
            yield return WaitForCamera();
        }
        IEnumerator ClearTableRoute()
        {
            // A scripted move cancels free look so it cannot fight the new target.
            StopSeatedLook();
            showingOverview = false;
            // Move to a fixed high point beside the table first.
            targetPosition = new Vector3(4.1f, 3.15f, 0f);
            targetRotation = Quaternion.LookRotation(new Vector3(0f, 1.5f, 0f) - targetPosition);
            yield return WaitForCamera();
        }
        /// <summary>
        /// Finishes once within 0.07 units and 2 degrees of the target, or after 4 s of scaled time
        /// even if never reached, so callers cannot stall on an unreachable target.
        /// </summary>
        IEnumerator WaitForCamera()
        {
            float elapsed = 0f;
            while (elapsed < 4f)
            {
                if (Vector3.Distance(previewCamera.transform.position, targetPosition) < 0.07f
                    && Quaternion.Angle(previewCamera.transform.rotation, targetRotation) < 2f)
                    yield break;
                yield return null;
                elapsed += Time.deltaTime;
            }
        }
        /// <summary>
        /// Seats with z below 0 form team 0 and all others team 1; any other team value matches
        /// nothing and returns after hiding the hologram and stopping look.
        /// </summary>
        public void FrameCrewRow(int team)
        {
            SetTableHologramVisible(false);
            StopSeatedLook();
            showingOverview = showingMenuSet = false;
            Transform[] row = System.Array.FindAll(seats, seat => seat != null && (seat.position.z < 0f ? 0 : 1) == team);
            if (row.Length == 0) return;
            Vector3 center = Vector3.zero;
            foreach (Transform seat in row)
                // Use the portrait heads when present, otherwise a point above the chair.
                center += seat.GetComponent<SpaceBuddySeatPreview>()?.Head?.position
                    ?? seat.position + Vector3.up * 1.7f;
            center /= row.Length;

            // Measure the real row extent in world units, then fit it to the
            // camera's horizontal FOV.
            float width = 1.6f;
            // Width is at least 1.6, otherwise twice the farthest seat's x offset plus 1.8; seats
            // at x −1 and 1 with a centre x of 0 give 3.8.
            foreach (Transform seat in row)
                width = Mathf.Max(width, Mathf.Abs(seat.position.x - center.x) * 2f + 1.8f);
            // Converts vertical FOV to horizontal using the aspect ratio: 60° at 16:9 gives about
            // 91.5°. For the 3.8 width example the fit is about 1.85, so the 3.1 minimum applies.
            float hFov = 2f * Mathf.Atan(Mathf.Tan(previewCamera.fieldOfView * Mathf.Deg2Rad / 2f) * previewCamera.aspect);
            float distance = Mathf.Max(3.1f, width / (2f * Mathf.Tan(hFov / 2f)));
            // Only row[0].forward sets the direction the camera is offset along for the whole row.
            targetPosition = center + row[0].forward * distance + Vector3.up * 0.55f;
            targetRotation = Quaternion.LookRotation(center - targetPosition);
        }

        public void FrameCrewVotingRow(int team)
        {
            // Keeps FrameCrewRow's position and bends its forward to 6 units ahead plus 0.7 up,
            // about 6.7 degrees upward from a level forward.
            FrameCrewRow(team);
            // Tilt the row view upward.
            targetRotation = Quaternion.LookRotation(targetRotation * Vector3.forward * 6f + Vector3.up * 0.7f);
        }

        /// <summary>
        /// Finds the renderer named "Hologram core" by a scene scan and caches it; until one is
        /// found, every call scans again. Showing it only restores the enabled state seen at first
        /// lookup.
        /// </summary>
        public void SetTableHologramVisible(bool visible)
        {
            if (tableCore == null)
                foreach (Renderer renderer in FindObjectsByType<Renderer>())
                    if (renderer.name == "Hologram core")
                    {
                        tableCore = renderer;
                        tableCoreWasEnabled = renderer.enabled;
                        break;
                    }
            if (tableCore != null) tableCore.enabled = visible && tableCoreWasEnabled;
        }

        /// <summary>
        /// Fades to black over 0.3 s of real time, runs remap while fully dark, snaps the camera,
        /// holds 0.25 s, then fades in over 0.4 s. At elapsed 0.15 s during the fade out, darkness
        /// is 0.5.
        /// </summary>
        internal IEnumerator Reshuffle(System.Action remap)
        {
            blackingOut = true;
            StopSeatedLook();
            GetComponent<ShipAudioDirector>()?.PowerDown();
            try
            {
                float elapsed = 0f;
                while (elapsed < 0.3f)
                {
                    darkness = Mathf.Clamp01(elapsed / 0.3f);
                    yield return null;
                    elapsed += Time.unscaledDeltaTime; // Survives a paused match simulation.
                }
                darkness = 1f;
                remap.Invoke();
                // The camera snaps to the targets as they stand after remap, so any framing set
                // inside remap appears without easing.
                previewCamera.transform.SetPositionAndRotation(targetPosition, targetRotation);
                yield return new WaitForSecondsRealtime(0.25f);
                GetComponent<ShipAudioDirector>()?.PowerUp();
                elapsed = 0f;
                while (elapsed < 0.4f)
                {
                    darkness = 1f - Mathf.Clamp01(elapsed / 0.4f);
                    yield return null;
                    elapsed += Time.unscaledDeltaTime;
                }
            }
            finally
            {
                // Never leave the screen dark if the coroutine is stopped.
                darkness = 0f;
                blackingOut = false;
            }
        }

        /// <summary>
        /// The overlay is added on first use, and its opacity mirrors darkness every frame.
        /// </summary>
        void LateUpdate()
        {
            if (blackoutOverlay == null) blackoutOverlay = gameObject.AddComponent<CrewBlackoutOverlay>();
            blackoutOverlay.Opacity = darkness;
        }
        /// <summary>
        /// Demo-only blackout on scaled time: fade out over 0.45 s, hold 0.6 s, reset to the
        /// overview pose while dark, then fade in over 0.7 s.
        /// </summary>
        IEnumerator Blackout()
        {
            blackingOut = true;
            GetComponent<ShipAudioDirector>()?.PowerDown();
            float elapsed = 0f;
            while (elapsed < 0.45f)
            {
                darkness = Mathf.Clamp01(elapsed / 0.45f);
                yield return null;
                elapsed += Time.deltaTime;
            }
            darkness = 1f;
            yield return new WaitForSeconds(0.6f);
            GetComponent<ShipAudioDirector>()?.PowerUp();
            Overview();
            previewCamera.transform.SetPositionAndRotation(targetPosition, targetRotation);
            elapsed = 0f;
            while (elapsed < 0.7f)
            {
                darkness = 1f - Mathf.Clamp01(elapsed / 0.7f);
                yield return null;
                elapsed += Time.deltaTime;
            }
            darkness = 0f;
            blackingOut = false;
        }

        void OnGUI()
        {
            // The theme scope opens before the early returns, so it is disposed on every path.
            using var crewUi = CrewUiTheme.Use();
            if (CleanCapture) return;
            if (showingMenuSet) return;
            // The UI scales by screen width / 1440, clamped to 0.65..1.6; a 1920 px wide screen
            // gives 1.333.
            float uiScale = Mathf.Clamp(Screen.width / 1440f, 0.65f, 1.6f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            var title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold };
            var meta = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            GUI.Label(new Rect(30, 22, 700, 50), "I'M HUMAN", title);
            GUI.Label(new Rect(32, 71, 850, 30), "OBSERVATION LOUNGE  /  VISUAL PROTOTYPE 01", meta);
            bool showDemoControls = offlineMode;
            if (showDemoControls)
            {
                // panelY is in scaled units so the panel sits at the bottom: 1080 px tall at 1.333
                // scale gives 810 − 92 = 718.
                float panelY = Screen.height / uiScale - 92f;
                GUI.Box(new Rect(24, panelY, 610, 74), GUIContent.none);
                GUI.enabled = !blackingOut && !IsTurnDemoActive;
                if (PreviewButton(new Rect(38, panelY + 13, 170, 32), "Cadru general")) Overview();
                if (PreviewButton(new Rect(220, panelY + 13, 190, 32), "Urmatorul astronaut")) CloseUp();
                if (PreviewButton(new Rect(422, panelY + 13, 198, 32), "Blackout demo")) StartCoroutine(Blackout());
                GUI.enabled = true;
                GUI.Label(new Rect(39, panelY + 48, 580, 22), "Cosmonauti / lounge preview / fara multiplayer");
                if (PreviewButton(new Rect(24, panelY - 37, 190, 29), cameraMotion ? "Camera lenta: ON" : "Camera lenta: OFF"))
                {
                    cameraMotion = !cameraMotion;
                    // Re-issuing Overview resets the target to the still pose, so turning motion
                    // off parks the camera there.
                    if (showingOverview) Overview();
                }
                if (PreviewButton(new Rect(226, panelY - 37, 190, 29), "Prezentare echipaj"))
                {
                    GetComponent<LocalTurnDemo>()?.StopForArtPreview();
                    CloseArtVisor();
                    artMode = true;
                    artSeat = 0;
                    // Art mode starts at seat 0 with nextSeat 1, so the next "Urmatorul astronaut"
                    // press moves to seat 1.
                    nextSeat = 1;
                    if (seats != null && seats.Length > 0) FocusSeat(seats[0]);
                }
                if (artMode && !IsTurnDemoActive && seats != null && seats.Length > 0)
                {
                    GUI.enabled = artReveal == null;
                    if (PreviewButton(new Rect(24, panelY - 75, 190, 29), "Viziera: HUMAN")) artReveal = StartCoroutine(ShowArtReveal(true));
                    if (PreviewButton(new Rect(226, panelY - 75, 190, 29), "Viziera: AI")) artReveal = StartCoroutine(ShowArtReveal(false));
                    if (PreviewButton(new Rect(428, panelY - 75, 190, 29), "Inchide viziera")) artReveal = StartCoroutine(HideArtVisor());
                    GUI.enabled = true;
                    string[] labels = { "Nervos", "Mainile sus", "Salut" };
                    CrewActivity[] emotes = { CrewActivity.Angry, CrewActivity.HandsUp, CrewActivity.Wave };
                    // Emotes play on the seat artSeat points at, independent of any reveal in
                    // progress.
                    for (int i = 0; i < labels.Length; i++)
                        if (PreviewButton(new Rect(24 + i * 122, panelY - 113, 116, 29), labels[i]))
                            seats[artSeat].GetComponent<SpaceBuddySeatPreview>()?.Idle?.PlayEmote(emotes[i]);
                    GUI.enabled = artReveal == null;
                    // Reaction previews for each outcome.
                    if (PreviewButton(new Rect(24, panelY - 189, 190, 29), "AI: i-a pacalit")) StartReactionPreview(false, false, true);
                    if (PreviewButton(new Rect(226, panelY - 189, 190, 29), "Masculin: a castigat")) StartReactionPreview(true, false, true);
                    if (PreviewButton(new Rect(428, panelY - 189, 190, 29), "Feminin: a castigat")) StartReactionPreview(true, true, true);
                    if (PreviewButton(new Rect(24, panelY - 151, 190, 29), "AI: a fost prins")) StartReactionPreview(false, false, false);
                    if (PreviewButton(new Rect(226, panelY - 151, 190, 29), "Masculin: a pierdut")) StartReactionPreview(true, false, false);
                    if (PreviewButton(new Rect(428, panelY - 151, 190, 29), "Feminin: a pierdut")) StartReactionPreview(true, true, false);
                    string[] faceLabels = CuteMiniPortrait.FaceLabels;
                    int faceStateCount = faceLabels.Length + 1;
                    // previewFace cycles through −1 (auto) and 0..n−1. With 3 labels,
                    // faceStateCount is 4: "<" from −1 gives 3 % 4 − 1 = 2, and ">" from 2 gives 4
                    // % 4 − 1 = −1.
                    if (PreviewButton(new Rect(24, panelY - 227, 38, 29), "<")) previewFace = (previewFace + faceStateCount) % faceStateCount - 1;
                    if (PreviewButton(new Rect(226, panelY - 227, 38, 29), ">")) previewFace = (previewFace + 2) % faceStateCount - 1;
                    GUI.Label(new Rect(71, panelY - 223, 154, 25), previewFace < 0 ? "Expresie: Auto" : faceLabels[previewFace]);
                    GUI.enabled = true;
                }
            }
            else
            {
                // Outside offline mode, the matrix is reset and drawing stops before the blackout
                // fill.
                GUI.matrix = Matrix4x4.identity;
                return;
            }
            GUI.matrix = Matrix4x4.identity;
            // Darkness is drawn here as a full-screen black quad, in unscaled screen pixels.
            if (darkness > 0f)
            {
                GUI.color = new Color(0f, 0f, 0f, darkness);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }
        }
    }
}
