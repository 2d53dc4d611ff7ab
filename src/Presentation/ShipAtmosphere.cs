/*
 * Three presentation helpers live here: an audio director, an off-screen emergency stage, and an
 * avatar portrait studio. The audio director loads its clips from Resources in Awake and restores
 * saved volumes from PlayerPrefs. It then recomputes source volumes every frame so the reveal
 * ducking fade takes effect; callers switch between menu and match music and trigger sounds
 * through its public methods. The stage builds a lit room from primitives in its own scene; Show
 * saves the render settings and suspended lights that Hide restores. The portrait studio is built
 * on the first Refresh, renders for two frames, then disables its camera so the texture keeps that
 * image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CyneDex.Presentation
{
    public sealed class ShipAudioDirector : MonoBehaviour
    {
        public bool ShowQuickControls { get; set; } = true;

        /// <summary>
        /// All three sources are added to this GameObject in Awake; matchTrack indexes matchMusic
        /// and only advances while inMatch is true.
        /// </summary>
        AudioSource music, ambience, effects; AudioClip menuMusic; AudioClip[] matchMusic; int matchTrack; bool inMatch;
        AudioClip ready, sent, vote, reveal, down, up;
        AudioClip menuClick, gameClick, matchFound, aiHappy, aiSad;
        /// <summary>
        /// duck scales only the music volume and moves between 1 and 0.25 in Update; suspense is a
        /// separate source so it can be stopped without cutting other effects.
        /// </summary>
        AudioSource suspense; AudioClip[] femaleWin, femaleLoss, maleWin, maleLoss; float duck = 1;
        /// <summary>
        /// revealFocus drives both the music ducking and the suspense loop; settingsOpen toggles
        /// the volume panel in OnGUI.
        /// </summary>
        float musicVolume, ambientVolume, effectsVolume; bool revealFocus; bool settingsOpen;
        public float MusicVolume => musicVolume;
        public float AmbientVolume => ambientVolume;
        public float EffectsVolume => effectsVolume;

        /// <summary>
        /// Each level is clamped to 0..1 (1.3 becomes 1, -0.2 becomes 0), stored under the keys
        /// Awake reads, and applied to the sources at once; PlayerPrefs.Save is called in
        /// OnDisable.
        /// </summary>
        public void SetVolumes(float musicLevel, float ambientLevel, float effectsLevel)
        {
            musicVolume = Mathf.Clamp01(musicLevel);
            ambientVolume = Mathf.Clamp01(ambientLevel);
            effectsVolume = Mathf.Clamp01(effectsLevel);
            PlayerPrefs.SetFloat("ShipAudio.Music", musicVolume);
            PlayerPrefs.SetFloat("ShipAudio.Ambient", ambientVolume);
            PlayerPrefs.SetFloat("ShipAudio.Effects", effectsVolume);
            ApplyVolumes();
        }

        void Awake()
        {
            // The defaults apply only when nothing has been saved under a key.
            musicVolume = PlayerPrefs.GetFloat("ShipAudio.Music", 0.55f);
            ambientVolume = PlayerPrefs.GetFloat("ShipAudio.Ambient", 0.28f);
            effectsVolume = PlayerPrefs.GetFloat("ShipAudio.Effects", 0.65f);
            // Music and effects get no clip here: the music clip is chosen below, and effects only
            // plays one-shots.
            music = Source(null, true); ambience = Source("CabinAir", true); effects = Source(null, false);
            AudioClip[] all = Resources.LoadAll<AudioClip>("ShipAudio/ScifiLoops");
            // An ordinal sort by name fixes the match playlist order independently of LoadAll's
            // return order, so track 0 is the first name.
            Array.Sort(all, (AudioClip left, AudioClip right) =>
                StringComparer.Ordinal.Compare(left.name, right.name));
            // The menu track falls back to LoungeMusic, and it is removed from the match list by
            // reference comparison.
            menuMusic = Load("ScifiLoops/02_Event_Horizon") ?? Load("LoungeMusic");
            matchMusic = Array.FindAll(all, (AudioClip clip) => clip != menuMusic);
            // If no loop besides the menu track exists, the lounge clip becomes the single match
            // track; if that is missing too, matchMusic stays empty and SetMatchMusic keeps
            // menuMusic.
            if (matchMusic.Length == 0)
            {
                AudioClip fallback = Load("LoungeMusic");
                if (fallback != null) matchMusic = new[] { fallback };
            }
            music.clip = menuMusic;
            ready = Load("TerminalReady"); sent = Load("MessageSent"); vote = Load("VoteLocked");
            // reveal is shared by RevealComplete and ProfileSaved.
            reveal = Load("UX/complete") ?? Load("Reveal");
            down = Load("PowerDown"); up = Load("PowerUp");
            menuClick = Load("UX/click"); gameClick = Load("UX/click-in-game");
            matchFound = Load("UX/match-found"); aiHappy = Load("UX/ai-happy"); aiSad = Load("UX/ai-sad");
            suspense = Source("UX/heart-cinematic", false);
            // The count is the number of numbered files per group: MaleLoss loads MaleLoss-1
            // through MaleLoss-4, and a missing file leaves a null entry.
            femaleWin = LoadReactions("FemaleWin", 3); femaleLoss = LoadReactions("FemaleLoss", 3);
            maleWin = LoadReactions("MaleWin", 2); maleLoss = LoadReactions("MaleLoss", 4);
            // Volumes are applied before playback starts so the first frame uses the saved levels.
            ApplyVolumes();
            if (music.clip != null) music.Play();
            if (ambience.clip != null) ambience.Play();
        }

        static AudioClip Load(string name) { return Resources.Load<AudioClip>("ShipAudio/" + name); }
        static AudioClip[] LoadReactions(string group, int count)
        {
            AudioClip[] result = new AudioClip[count];
            for (int index = 0; index < count; index++) result[index] = Load(string.Format("Reactions/{0}-{1}", group, index + 1));
            return result;
        }

        /// <summary>
        /// Each call adds a new AudioSource component; a spatialBlend of 0 makes it play in 2D.
        /// </summary>
        AudioSource Source(string clip, bool loop)
        {
            AudioSource result = gameObject.AddComponent<AudioSource>();
            result.playOnAwake = false; result.loop = loop; result.spatialBlend = 0;
            if (clip != null) result.clip = Load(clip);
            return result;
        }

        /// <summary>
        /// Repeating the current mode returns early, so the playing track is not restarted. A
        /// switch always resets to track 0. Looping is set only for the menu or a single-track
        /// playlist; with several match tracks the source stops at the end of each clip, so Update
        /// can detect that and advance.
        /// </summary>
        public void SetMatchMusic(bool value)
        {
            if (inMatch == value) return;
            inMatch = value; matchTrack = 0; music.Stop();
            music.loop = !inMatch || matchMusic.Length <= 1;
            music.clip = inMatch && matchMusic.Length > 0 ? matchMusic[0] : menuMusic;
            // Playback is skipped while the component is disabled; OnEnable starts the clip later.
            if (music.clip != null && isActiveAndEnabled) music.Play();
        }

        void Update()
        {
            // When the current track ends, playback moves to the next one and wraps: with three
            // tracks the index goes 0, 1, 2, 0.
            if (inMatch && matchMusic.Length > 1 && !music.isPlaying)
            {
                matchTrack = (matchTrack + 1) % matchMusic.Length;
                music.clip = matchMusic[matchTrack]; music.Play();
            }
            // Unscaled time keeps the fade running when timeScale is 0; at 0.8 per second, going
            // from 1 to 0.25 takes about 0.94 seconds.
            duck = Mathf.MoveTowards(duck, revealFocus ? 0.25f : 1f, Time.unscaledDeltaTime * 0.8f);
            // Running every frame carries both slider changes and the duck value to the sources.
            ApplyVolumes();
        }

        void ApplyVolumes()
        {
            // Only music is ducked; the suspense loop follows the effects level.
            music.volume = musicVolume * duck;
            ambience.volume = ambientVolume;
            effects.volume = effectsVolume; suspense.volume = effectsVolume;
        }
        /// <summary>
        /// A repeated value does nothing, so the suspense clip is not restarted. Turning focus on
        /// also makes Update fade the music to a quarter of its level.
        /// </summary>
        public void SetRevealFocus(bool value)
        {
            if (revealFocus == value) return; revealFocus = value;
            if (!value) suspense.Stop();
            else if (suspense.clip != null && isActiveAndEnabled) suspense.Play();
        }

        public void MenuClick() { Play(menuClick); }
        public void GameClick() { Play(gameClick); }
        public void MatchFound() { Play(matchFound); }
        /// <summary>
        /// The pool is chosen from female and won. A human respondent gets a random clip from that
        /// pool, and the int overload of Random.Range excludes the upper bound. Otherwise the AI
        /// happy or sad clip plays. The clip length in seconds is returned so callers can wait, or
        /// 0 when nothing is heard: no clip, a disabled component or muted effects.
        /// </summary>
        public float RespondentReaction(bool human, bool female, bool won)
        {
            AudioClip[] pool = female ? (won ? femaleWin : femaleLoss) : (won ? maleWin : maleLoss);
            AudioClip clip = human ? pool[UnityEngine.Random.Range(0, pool.Length)] : (won ? aiHappy : aiSad);
            Play(clip);
            return clip != null && isActiveAndEnabled && effectsVolume > 0f ? clip.length : 0f;
        }
        /// <summary>
        /// PlayOneShot lets effects overlap on the single effects source.
        /// </summary>
        void Play(AudioClip clip) { if (clip != null && isActiveAndEnabled) effects.PlayOneShot(clip); }
        public void TerminalReady() { Play(ready); }
        public void MessageSent() { Play(sent); }
        public void VoteLocked() { Play(vote); }
        public void RevealComplete() { Play(reveal); }
        public void ProfileSaved() { Play(reveal); }
        public void PowerDown() { Play(down); }
        public void PowerUp() { Play(up); }

        void OnGUI()
        {
            // The theme scope is entered before the early returns, so the using block disposes it
            // on every path.
            using (CrewUiTheme.Use())
            {
                if (!ShowQuickControls) return;
                // The 215-pixel panel is pinned 230 pixels from the right edge, but never left of
                // x = 8: at a width of 1920, x is 1690.
                float x = Mathf.Max(8, Screen.width - 230);
                if (GUI.Button(new Rect(x, 15, 215, 28), settingsOpen ? "Închide audio" : "Audio / volum", CrewUiTheme.Button(false, 14)))
                {
                    MenuClick();
                    settingsOpen = !settingsOpen;
                }
                if (!settingsOpen) return;
                GUI.Box(new Rect(x, 48, 215, 176), GUIContent.none);
                GUI.Label(new Rect(x + 12, 58, 190, 20), "Sunetele navei", CrewUiTheme.Text(14, true));
                float newMusic = Slider(x, 78, "Muzica", musicVolume);
                float newAmbient = Slider(x, 120, "Ambient", ambientVolume);
                float newEffects = Slider(x, 162, "Efecte", effectsVolume);
                // Volumes are persisted only when a slider actually moved, not on every GUI event.
                if (musicVolume != newMusic || ambientVolume != newAmbient || effectsVolume != newEffects) SetVolumes(newMusic, newAmbient, newEffects);
            }
        }

        /// <summary>
        /// The label shows the value as a rounded percent (0.555 shows 56%), and the 0..1 slider is
        /// drawn 27 pixels below it. The theme styles are copied into new GUIStyle instances before
        /// their sizes and offsets are overridden.
        /// </summary>
        float Slider(float x, float y, string label, float value)
        {
            GUI.Label(new Rect(x + 12, y, 190, 20), label + "  " + Mathf.RoundToInt(value * 100) + "%", CrewUiTheme.Text(14));
            GUIStyle track = new GUIStyle(CrewUiTheme.SliderTrack()) { fixedHeight = 6, margin = new RectOffset(), overflow = new RectOffset(), padding = new RectOffset(0, 0, -5, -5) };
            GUIStyle thumb = new GUIStyle(CrewUiTheme.SliderThumb()) { fixedWidth = 12, fixedHeight = 16, overflow = new RectOffset(), margin = new RectOffset() };
            return GUI.HorizontalSlider(new Rect(x + 12, y + 27, 190, 6), value, 0f, 1f, track, thumb);
        }

        /// <summary>
        /// Every existing source is stopped and reveal focus is cleared directly. When the
        /// component is enabled again, Update raises duck back toward 1.
        /// </summary>
        void OnDisable()
        {
            if (music != null) music.Stop();
            if (ambience != null) ambience.Stop();
            if (effects != null) effects.Stop();
            if (suspense != null) suspense.Stop();
            revealFocus = false;
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Only music and ambience restart, from the beginning of their clips; effects and suspense
        /// are not resumed.
        /// </summary>
        void OnEnable()
        {
            if (music != null && music.clip != null) music.Play();
            if (ambience != null && ambience.clip != null) ambience.Play();
        }
    }

    /// <summary>
    /// The room is built far along z in a dedicated scene. Its owner must call Dispose to destroy
    /// the materials and unload that scene.
    /// </summary>
    sealed class ShipEmergencyStage
    {
        public static readonly Vector3 Origin = new Vector3(0, 0, 2048);
        /// <summary>
        /// Deck is the world position of the raised stage centre: Origin plus the platform's local
        /// offset, at its top surface height.
        /// </summary>
        public static readonly Vector3 Deck = Origin + new Vector3(.65f, .34f, 0);
        public Transform Root { get; }
        /// <summary>
        /// materials records every material created, so Dispose can destroy them.
        /// </summary>
        Scene scene; List<Material> materials = new List<Material>();
        Light spot, faceFill, rim; Material lens; List<Light> suspendedLights = new List<Light>();
        /// <summary>
        /// These render settings are captured in Show for Hide to restore; visible ensures they are
        /// captured and restored once per showing.
        /// </summary>
        AmbientMode previousAmbientMode; Color previousAmbientLight; float previousReflectionIntensity; bool visible;
        public ShipEmergencyStage()
        {
            scene = SceneManager.CreateScene("Emergency stage · menu"); var stageRoot = new GameObject("Emergency stage");
            SceneManager.MoveGameObjectToScene(stageRoot, scene); Root = stageRoot.transform; Root.position = Origin;
            var floor = Material(new Color(.033f, .038f, .046f), .24f); var wall = Material(new Color(.012f,.015f,.019f), .08f);
            // The emission keyword is enabled so the _EmissionColor set later shows on the lens.
            var trim = Material(new Color(.1f,.077f,.066f), .28f); lens = Material(new Color(.32f,.33f,.34f), .15f); lens.EnableKeyword("_EMISSION");
            Part("Floor", PrimitiveType.Cube, new Vector3(0,-.12f,-.6f), new Vector3(11,.24f,9), floor);
            Part("Back bulkhead", PrimitiveType.Cube, new Vector3(0,2.4f,2.6f), new Vector3(11,4.8f,.24f), wall);
            Part("Left bulkhead", PrimitiveType.Cube, new Vector3(-5.4f,2.4f,-.6f), new Vector3(.24f,4.8f,9), wall);
            Part("Right bulkhead", PrimitiveType.Cube, new Vector3(5.4f,2.4f,-.6f), new Vector3(.24f,4.8f,9), wall);
            Part("Ceiling", PrimitiveType.Cube, new Vector3(0,4.75f,-.6f), new Vector3(11,.2f,9), wall);
            // Five ribs at x = -4.16, -2.08, 0, 2.08 and 4.16 stand just in front of the back wall
            // (z 2.39 against 2.6).
            for (int i = -2; i <= 2; i++) Part("Bulkhead rib", PrimitiveType.Cube, new Vector3(i*2.08f,2.4f,2.39f), new Vector3(.16f,4.7f,.28f), floor);
            // The cylinder primitive is 2 units tall, so a y scale of 0.17 centred at 0.17 gives a
            // platform whose top at 0.34 matches Deck's height.
            Part("Raised stage", PrimitiveType.Cylinder, new Vector3(.65f,.17f,0), new Vector3(2.55f,.17f,2.35f), floor);
            Part("Stage lip", PrimitiveType.Cylinder, new Vector3(.65f,.278f,0), new Vector3(2.59f,.025f,2.39f), trim);
            Part("Lamp suspension", PrimitiveType.Cylinder, new Vector3(.65f,3.99f,0), new Vector3(.09f,.77f,.09f), floor);
            Part("Emergency lamp housing", PrimitiveType.Cylinder, new Vector3(.65f,3.18f,0), new Vector3(.64f,.13f,.64f), floor);
            Part("Lamp lens", PrimitiveType.Sphere, new Vector3(.65f,3.07f,0), new Vector3(.53f,.17f,.53f), lens);
            spot = AddLight("Emergency spotlight", LightType.Spot, new Vector3(.65f,2.96f,0), new Color(.84f,.89f,1), 4f);
            // A 90-degree rotation about x points the spot straight down onto the stage.
            spot.transform.localRotation = Quaternion.Euler(90,0,0); spot.spotAngle = 46; spot.innerSpotAngle = 33; spot.shadows = LightShadows.Soft;
            // The rim keeps 0.075 until PhotoLighting raises it; Illuminate never changes it.
            rim = AddLight("Faint silhouette light", LightType.Point, new Vector3(1.85f,1.85f,1.28f), new Color(.35f,.41f,.56f), 4f); rim.intensity = .075f;
            faceFill = AddLight("Stage bounce", LightType.Spot, new Vector3(1.2f,1.35f,-1.62f), new Color(.73f,.82f,1), 3f);
            // The fill is aimed about 1.05 units above the deck surface.
            faceFill.transform.LookAt(Deck + Vector3.up * 1.05f); faceFill.spotAngle = 43f;
        }
        /// <summary>
        /// Ambient light becomes a dim flat colour, and every enabled directional light outside
        /// this scene is disabled and remembered for Hide. Lighting then starts at elapsed 0.
        /// </summary>
        public void Show()
        {
            if (visible) return; visible = true; Root.gameObject.SetActive(true);
            previousAmbientMode = RenderSettings.ambientMode; previousAmbientLight = RenderSettings.ambientLight;
            previousReflectionIntensity = RenderSettings.reflectionIntensity;
            RenderSettings.ambientMode = AmbientMode.Flat; RenderSettings.ambientLight = new Color(.045f,.045f,.045f); RenderSettings.reflectionIntensity = .08f;
            foreach (var light in UnityEngine.Object.FindObjectsByType<Light>())
                if (light.type == LightType.Directional && light.enabled && light.gameObject.scene != scene)
                { suspendedLights.Add(light); light.enabled = false; }
            Illuminate(0f);
        }
        /// <summary>
        /// fade is 0 until 0.65 s and reaches 1 at 1.95 s along a smoothstep. swing is a cosine
        /// with a 4.8 s period, ranging 0.08..1 and peaking at 1.95 s. At elapsed 0 brightness is
        /// 0.09, so the spot is 0.765; at 1.95 s brightness is 1, giving spot 8.5 and fill 1.9.
        /// </summary>
        public void Illuminate(float elapsed)
        {
            float fade = Mathf.SmoothStep(0, 1, Mathf.Clamp01((elapsed - .65f) / 1.3f));
            float swing = .54f + .46f * Mathf.Cos((elapsed - 1.95f) * Mathf.PI * 2f / 4.8f);
            float brightness = Mathf.Lerp(.09f, .42f + .58f * swing, fade);
            spot.intensity = 8.5f * brightness; faceFill.intensity = 1.9f * brightness; lens.SetColor("_EmissionColor", new Color(.78f,.85f,.95f) * brightness);
        }
        /// <summary>
        /// A new stage's root is active after construction, so Hide also hides a fresh stage.
        /// Settings and lights are restored only after a matching Show.
        /// </summary>
        public void Hide()
        {
            Root.gameObject.SetActive(false);
            if (!visible) return; visible = false;
            RenderSettings.ambientMode = previousAmbientMode; RenderSettings.ambientLight = previousAmbientLight;
            RenderSettings.reflectionIntensity = previousReflectionIntensity;
            // Lights destroyed while suspended compare equal to null and are skipped.
            foreach (var light in suspendedLights) if (light != null) light.enabled = true;
            suspendedLights.Clear();
        }
        /// <summary>
        /// look 1 gives a red glow with a stronger spot (13) and a dim blue fill, look 2 gives
        /// amber, and any other value gives cyan. pulse ranges 0.76..1 with a period near 9 s.
        /// Illuminate later resets only the spot and fill intensities and the lens emission, not
        /// the colours, spot angle or rim.
        /// </summary>
        public void PhotoLighting(int look, float time)
        {
            Color glow = look == 1 ? new Color(1, .12f, .07f) : look == 2 ? new Color(1f,.73f,.44f) : new Color(.48f,.83f,1f);
            float pulse = .88f + .12f * Mathf.Sin(time * .7f);
            spot.color = glow; spot.intensity = (look == 1? 13:10) * pulse; spot.spotAngle = 54f;
            faceFill.color = look == 1 ? new Color(.34f,.52f,1) : new Color(.73f,.84f,1); faceFill.intensity = look == 1 ? 1.3f : 2.8f;
            rim.color = look == 2 ? new Color(.15f,.65f,1) : new Color(.13f,.52f,1); rim.intensity = 2.2f;
            lens.SetColor("_EmissionColor", glow * 1.8f);
        }
        public void Dispose()
        {
            // Hide runs first so the render settings and lights are back before the materials go;
            // the scene unload runs only in play mode.
            if (Root != null) Hide();
            foreach (var material in materials) UnityEngine.Object.Destroy(material);
            if (Application.isPlaying && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
        }
        Material Material(Color color, float metallic)
        {
            // Every stage material uses the URP Lit shader with a smoothness of 0.38; only colour
            // and metallic vary.
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.SetColor("_BaseColor", color); material.SetFloat("_Metallic", metallic); material.SetFloat("_Smoothness", .38f);
            materials.Add(material); return material;
        }
        void Part(string name, PrimitiveType shape, Vector3 position, Vector3 size, Material material)
        {
            // Passing false keeps the local values, so part positions are relative to Origin.
            var part = GameObject.CreatePrimitive(shape); part.name = name; part.transform.SetParent(Root, false);
            part.transform.localPosition = position; part.transform.localScale = size; part.GetComponent<Renderer>().sharedMaterial = material;
            // The collider is destroyed so the parts are visual only; Destroy takes effect at the
            // end of the frame.
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
        }
        Light AddLight(string name, LightType type, Vector3 position, Color color, float range)
        {
            var light = new GameObject(name).AddComponent<Light>(); light.transform.SetParent(Root, false); light.transform.localPosition = position;
            light.type = type; light.color = color; light.range = range; return light;
        }
    }

    /// <summary>
    /// An avatar is rendered into a 256x304 texture by an orthographic camera in its own scene. The
    /// camera and lights cull to layer 31 only.
    /// </summary>
    sealed class MenuProfilePortrait : MonoBehaviour
    {
        Scene scene; GameObject root, subject;
        Camera camera; Light keyLight, fillLight;
        /// <summary>
        /// applied holds the JSON of the last appearance framed successfully; capture is the
        /// coroutine still rendering, if any.
        /// </summary>
        RenderTexture target; Coroutine capture; string applied;
        /// <summary>
        /// The texture is null until the first Refresh creates the studio.
        /// </summary>
        internal Texture Texture => target;

        internal void Refresh(AvatarAppearance appearance)
        {
            string snapshot = JsonUtility.ToJson(appearance);
            // Comparing JSON means any change to a serialized field triggers a rebuild, while an
            // identical appearance does nothing.
            if (snapshot == applied) return;
            EnsureStudio();
            if (capture != null) StopCoroutine(capture);
            // The old face is deactivated first because Destroy waits until the end of the frame,
            // and it must not appear in the new capture.
            if (subject != null) { subject.SetActive(false); Destroy(subject); }
            root.SetActive(true);
            subject = new GameObject("Static saved face");
            subject.transform.SetParent(root.transform, false);
            GameObject made = CuteMiniPortrait.Create(subject.transform, appearance, new Bounds(), false);
            // applied is left unchanged on failure, so a later Refresh with the same appearance
            // tries again.
            if (made == null)
            {
                Debug.LogWarning("Profile portrait could not load Cute Mini assets.", this);
                camera.enabled = false;
                return;
            }
            // The offset from the first child's bounds centre to the second child's, flattened
            // onto the horizontal plane, sets the viewing direction; a near-zero result falls back
            // to forward.
            Vector3 headOffset = BoundsOf(made.transform.GetChild(1).gameObject).center - BoundsOf(made.transform.GetChild(0).gameObject).center;
            Vector3 direction = Vector3.ProjectOnPlane(headOffset, Vector3.up).normalized;
            if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
            // Layer 31 matches the culling mask int.MinValue, which has only bit 31 set.
            SetLayer(subject.transform);
            // Renderer bounds are in world space, so they are recomputed after each change. The
            // model is first scaled to 1.5 units tall (a 3-unit model gets 0.5), then its centre
            // is moved onto the studio root.
            Bounds bounds = BoundsOf(subject);
            subject.transform.localScale = Vector3.one * (1.5f / Mathf.Max(.001f, bounds.size.y));
            bounds = BoundsOf(subject);
            subject.transform.position += root.transform.position - bounds.center;
            bounds = BoundsOf(subject);
            // The camera sits 4 units out along the view direction, within the 12-unit far plane.
            camera.transform.position = bounds.center + direction * 4f;
            camera.transform.LookAt(bounds.center, Vector3.up);
            // right is perpendicular to the view; the key light goes left and high, the fill right
            // and low.
            Vector3 right = Vector3.Cross(Vector3.up, -direction).normalized;
            keyLight.transform.position = bounds.center + direction * 2f - right * 1.3f + Vector3.up * 1.4f;
            fillLight.transform.position = bounds.center + direction * 2f + right * 1.4f + Vector3.up * .35f;
            keyLight.transform.LookAt(bounds.center);
            fillLight.transform.LookAt(bounds.center);
            // orthographicSize is half the visible height. It covers the larger of half the height
            // or half the width divided by aspect, plus 12 percent. For extents of 0.75 and 0.5
            // with aspect 0.842, that is max(0.75, 0.594) × 1.12 = 0.84.
            camera.orthographicSize = Mathf.Max(bounds.extents.y, bounds.extents.x / camera.aspect) * 1.12f;
            camera.enabled = true;
            applied = snapshot;
            capture = StartCoroutine(CaptureStill());
        }

        /// <summary>
        /// The studio is built once; later calls return as soon as root exists.
        /// </summary>
        void EnsureStudio()
        {
            if (root != null) return;
            scene = SceneManager.CreateScene("Static profile portrait");
            root = new GameObject("Profile portrait studio"); SceneManager.MoveGameObjectToScene(root, scene);
            root.transform.position = new Vector3(-8192, 0, 0);
            target = new RenderTexture(256, 304, 24, RenderTextureFormat.ARGB32) { name = "Saved face portrait - static", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            target.Create();
            camera = new GameObject("Portrait capture camera").AddComponent<Camera>();
            camera.transform.SetParent(root.transform, false);
            camera.orthographic = true; camera.aspect = 256f / 304f; camera.clearFlags = CameraClearFlags.SolidColor;
            // The clear background keeps transparent alpha around the face in the ARGB32 target.
            camera.backgroundColor = Color.clear; camera.cullingMask = int.MinValue; camera.nearClipPlane = .05f; camera.farClipPlane = 12f;
            camera.targetTexture = target; camera.allowHDR = false; camera.allowMSAA = false; camera.enabled = false;
            keyLight = Light("Portrait key", new Vector3(-1.5f,1.5f,-2f), 2.4f);
            fillLight = Light("Portrait fill", new Vector3(1.5f,.4f,-2), 1.3f);
        }

        /// <summary>
        /// Each light is a spot aimed at the studio root and culled to layer 31, so it lights only
        /// the portrait.
        /// </summary>
        Light Light(string name, Vector3 position, float intensity)
        {
            Light made = new GameObject(name).AddComponent<Light>();
            made.transform.SetParent(root.transform, false);
            made.transform.localPosition = position; made.transform.LookAt(root.transform.position);
            made.type = LightType.Spot; made.spotAngle = 65f; made.range = 7f; made.intensity = intensity; made.cullingMask = int.MinValue;
            return made;
        }

        /// <summary>
        /// After two frames the camera has rendered into the texture. The camera and root are then
        /// disabled so nothing redraws, and the texture keeps that image.
        /// </summary>
        IEnumerator CaptureStill()
        {
            yield return null; yield return null;
            camera.enabled = false;
            root.SetActive(false);
            capture = null;
        }

        /// <summary>
        /// At least one renderer must exist under subject; the world bounds of all renderers are
        /// merged into one box.
        /// </summary>
        static Bounds BoundsOf(GameObject subject)
        {
            Renderer[] renderers = subject.GetComponentsInChildren<Renderer>();
            Bounds result = renderers[0].bounds;
            for (int index = 1; index < renderers.Length; index++) result.Encapsulate(renderers[index].bounds);
            return result;
        }
        /// <summary>
        /// Every descendant is moved to layer 31 recursively, so the whole model falls within the
        /// camera's mask.
        /// </summary>
        static void SetLayer(Transform node)
        {
            node.gameObject.layer = 31;
            foreach (Transform child in node) SetLayer(child);
        }

        void OnDestroy()
        {
            // The coroutine is stopped first. The texture is then detached from the camera before
            // it is released and destroyed, and finally the studio scene is unloaded.
            if (capture != null) StopCoroutine(capture);
            if (root != null) root.SetActive(false);
            if (camera != null) camera.targetTexture = null;
            if (target != null) { target.Release(); Destroy(target); }
            if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
        }
    }
}
