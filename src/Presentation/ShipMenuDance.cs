/*
 * Loads a rigged model and its first non-legacy, non-empty clip, stands it on the deck, and plays
 * the clip through a manually stepped PlayableGraph. Show or ShowPhoto builds the dancer on first
 * use; Update then advances the clip time, limits how far the hips wander sideways, rests the
 * baked mesh on the deck and frames a camera. The camera is either the menu camera, steered
 * through the ship controller with a slow sway, or a photo camera placed at a fixed look.
 * PreparePhotoLoop needs the graph that Build creates and reroutes its output through a two-input
 * mixer, so that SamplePhotoLoop can drive a seamless loop from a given time.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;

namespace CyneDex.Presentation {
  /// <summary>The menu's Space Buddy salsa on the bridge's lower deck.</summary>
  public sealed class ShipMenuDance : MonoBehaviour {
    const string ModelPath = "SpaceBuddy/SpaceBuddyPrepared";
    static readonly Vector3 Stage = ShipEmergencyStage.Deck;
    static readonly Vector3 CameraOrigin = ShipEmergencyStage.Origin + new Vector3(1.49f, 1.55f, -3.05f);
    MenuCrewFace menuFace;
    MenuProfilePortrait profilePortrait;
    ShipPreviewController ship;
    GameObject dancer;
    Transform hips;
    SkinnedMeshRenderer dancerSkin;
    Mesh groundMesh;
    /// <summary>
    /// World position and hips position after Build has grounded the dancer; Update measures each
    /// frame's corrections from these.
    /// </summary>
    Vector3 stageOrigin;
    Vector3 hipsOrigin;
    ShipEmergencyStage emergencyStage;
    ShipSecurityFeed securityFeed;
    PlayableGraph graph;
    AnimationClipPlayable motion;
    float duration, elapsed;
    Camera photoCamera;
    int photoLook;
    internal bool PhotoPaused;
    internal Texture ProfilePortrait => profilePortrait != null ? profilePortrait.Texture : null;
    public bool PhotoHero { get; set; }
    internal bool CenteredMenu { get; set; }
    AnimationMixerPlayable photoMixer;
    AnimationClipPlayable photoRestart;
    float photoLoopLength;

    /// <summary>
    /// Needs Build to have succeeded, because it reuses graph and motion. The loop length is the
    /// smaller of 10 and the clip length minus 0.5; a 6 s clip gives 5.5. A second playable of the
    /// same clip feeds mixer input 1 so the end of the loop can crossfade into its start.
    /// </summary>
    public float PreparePhotoLoop() {
      PhotoPaused = true;
      PhotoHero = true;
      photoLoopLength = Mathf.Min(10f, duration - .5f);
      photoRestart = AnimationClipPlayable.Create(graph, motion.GetAnimationClip());
      photoMixer = AnimationMixerPlayable.Create(graph, 2);
      graph.Connect(motion, 0, photoMixer, 0);
      graph.Connect(photoRestart, 0, photoMixer, 1);
      ((AnimationPlayableOutput)graph.GetOutput(0)).SetSourcePlayable(photoMixer);
      return photoLoopLength;
    }

    /// <summary>
    /// PhotoPaused stops Update from adding frame time, so the pose matches exactly the time passed
    /// in.
    /// </summary>
    public void SamplePhotoLoop(float time) {
      elapsed = time;
      Update();
    }

    /// <summary>
    /// Sets photoCamera before framing, so FrameStage takes the photo branch and never touches the
    /// ship controller.
    /// </summary>
    internal void ShowPhoto(Camera camera, int look) {
      photoCamera = camera;
      photoLook = look;
      if (dancer == null && !Build()) return;
      emergencyStage.Show();
      dancer.SetActive(true);
      enabled = true;
      FrameStage(true);
    }
    internal void SetPhotoLook(int look) { photoLook = look; FrameStage(true); }

    /// <summary>
    /// Resets the clip to its start, refreshes the face and portrait from the saved appearance with
    /// two fields overridden, and creates the feed only once and only if its shader loads and is
    /// supported. With no feed, every feed call below does nothing.
    /// </summary>
    public void Show(ShipPreviewController controller) {
      ship = controller;
      if (dancer == null && !Build()) return;
      elapsed = 0;
      if (menuFace == null) menuFace = dancer.AddComponent<MenuCrewFace>();
      if (profilePortrait == null) profilePortrait = gameObject.AddComponent<MenuProfilePortrait>();
      var appearance = AvatarAppearance.Load();
      appearance.miniFace = 0;
      appearance.useJalvaza = false;
      menuFace.Refresh(appearance);
      profilePortrait.Refresh(appearance);
      emergencyStage.Show();
      var feedShader = Resources.Load<Shader>("Presentation/SecurityFeed");
      securityFeed ??= feedShader != null && feedShader.isSupported
        ? new ShipSecurityFeed(ship.previewCamera, feedShader)
        : null;
      dancer.SetActive(true);
      enabled = true;
      FrameStage(true);
    }

    /// <summary>
    /// Releases the feed, so the next Show builds a new one.
    /// </summary>
    public void Hide() {
      securityFeed?.Release();
      securityFeed = null;
      if (dancer != null) dancer.SetActive(false);
      emergencyStage?.Hide();
      enabled = false;
      if (ship != null) ship.CutToOverview();
    }

    /// <summary>
    /// Returns false, leaving dancer null, when the assets or the animator, skin or hips bone are
    /// missing, so callers can retry later.
    /// </summary>
    bool Build() {
      var source = Resources.Load<GameObject>(ModelPath);
      var motionClip = Resources.LoadAll<AnimationClip>(ModelPath).FirstOrDefault(asset => !asset.legacy && asset.length > 0);
      if (source == null || motionClip == null) {
        Debug.LogWarning("Ship menu could not load the Space Buddy dance.", this);
        return false;
      }

      emergencyStage ??= new ShipEmergencyStage();
      dancer = Instantiate(source, emergencyStage.Root);
      dancer.name = "Menu mascot · Space Buddy salsa";
      var animator = dancer.GetComponentInChildren<Animator>();
      dancerSkin = dancer.GetComponentInChildren<SkinnedMeshRenderer>();
      hips = dancer.GetComponentsInChildren<Transform>().FirstOrDefault(bone => bone.name.EndsWith("Hips", System.StringComparison.Ordinal));
      if (animator == null || dancerSkin == null || hips == null) {
        Destroy(dancer);
        dancer = null;
        emergencyStage.Hide();
        return false;
      }
      animator.applyRootMotion = false;
      animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
      graph = PlayableGraph.Create("Ship menu salsa");
      // In manual mode time moves only through SetTime and Evaluate in Update; the first Evaluate
      // poses the model before the bake below.
      graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
      motion = AnimationClipPlayable.Create(graph, motionClip);
      var output = AnimationPlayableOutput.Create(graph, "Space Buddy", animator);
      output.SetSourcePlayable(motion);
      duration = motionClip.length;
      graph.Play();
      graph.Evaluate();

      groundMesh = new() { name = "Menu dance grounding" };
      dancerSkin.BakeMesh(groundMesh);
      var bounds = groundMesh.bounds;
      float currentHeight = dancerSkin.transform.TransformVector(Vector3.up * bounds.size.y).magnitude;
      // Scales the model to 1.85 units tall; a baked height of 0.925 doubles the scale. Near-zero
      // heights are skipped.
      if (currentHeight > .001f) dancer.transform.localScale *= 1.85f / currentHeight;
      // Turn the model on the ground so its eyes face the travelling camera.
      var eye = dancer.GetComponentsInChildren<Transform>().FirstOrDefault(bone => bone.name == "EyeL");
      if (eye != null && eye.parent != null) {
        var facing = Vector3.ProjectOnPlane(eye.position - eye.parent.position, Vector3.up);
        var towardCamera = Vector3.ProjectOnPlane(CameraOrigin - Stage, Vector3.up);
        if (facing.sqrMagnitude > 0.0001f)
          dancer.transform.rotation = Quaternion.FromToRotation(facing, towardCamera) * dancer.transform.rotation;
      }
      // Bottom centre of the baked bounds in world space, moved onto Stage.
      var lowest = dancerSkin.transform.TransformPoint(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
      dancer.transform.position += Stage - lowest;
      stageOrigin = dancer.transform.position;
      hipsOrigin = hips.position;
      return true;
    }

    void Update() {
      if (dancer == null || !dancer.activeSelf || !graph.IsValid()) return;
      // Unscaled time keeps the dance running when the time scale is zero.
      if (!PhotoPaused) elapsed += Time.unscaledDeltaTime;
      // Resets the position first, so the corrections below never add up from one frame to the
      // next.
      dancer.transform.position = stageOrigin;
      // In the photo loop, blend the final half second into the loop start.
      if (photoMixer.IsValid()) {
        // Example with a 10 s loop and elapsed 9.75: the blend input is 0.5, motion plays at 10.25
        // and the restart at 0.25. When wrapped reaches 10 the restart is at 0.5 with full weight,
        // which matches motion at 0.5 after the wrap.
        float wrapped = Mathf.Repeat(elapsed, photoLoopLength);
        float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((wrapped - photoLoopLength + .5f) / .5f));
        motion.SetTime(wrapped + .5f);
        photoRestart.SetTime(Mathf.Max(0f, wrapped - photoLoopLength + .5f));
        photoMixer.SetInputWeight(0, 1f - blend);
        photoMixer.SetInputWeight(1, blend);
      } else {
        motion.SetTime(elapsed % duration);
      }
      graph.Evaluate();
      // Only horizontal drift past 0.18 is undone: hips 0.3 away move the body back by 0.12, which
      // leaves them 0.18 out.
      var drift = Vector3.ProjectOnPlane(hips.position - hipsOrigin, Vector3.up);
      dancer.transform.position += Vector3.ClampMagnitude(drift, .18f) - drift;
      // Re-bakes every frame, because the pose changes the lowest point that must touch the deck.
      dancerSkin.BakeMesh(groundMesh);
      float currentLowest = dancerSkin.transform.TransformPoint(groundMesh.bounds.min).y;
      dancer.transform.position += Vector3.up * (Stage.y - currentLowest);
      emergencyStage.Illuminate(elapsed);
      if (photoCamera != null) emergencyStage.PhotoLighting(photoLook, elapsed);
      // Runs after the per-look lighting, so a hero shot uses look 0 at time 0.
      if (PhotoHero) emergencyStage.PhotoLighting(0, 0f);
      securityFeed?.Resize();
      FrameStage(false);
    }

    public void DrawFeed() => securityFeed?.Draw(elapsed, false);

    internal void CanvasFeed(RawImage image) {
      securityFeed?.Sample(elapsed);
      securityFeed?.UseCanvasOutput();
      image.texture = securityFeed?.Texture;
      image.material = securityFeed?.Filter;
      // The image is hidden whenever there is no feed.
      image.enabled = securityFeed != null;
    }

    /// <summary>
    /// cut is passed only to the menu camera; photo framing is set at once. Look 2 is close with a
    /// 31° view, look 1 is middle, and any other look is wide.
    /// </summary>
    void FrameStage(bool cut) {
      if (photoCamera != null) {
        var focus = ShipEmergencyStage.Deck;
        var offset = photoLook == 2 ? new Vector3(.91f, 1.52f, -2.6f) : photoLook == 1 ? new Vector3(1.65f, 1.12f, -3.9f) : new Vector3(1.7f, 1.55f, -5f);
        photoCamera.fieldOfView = photoLook == 2 ? 31 : 39;
        photoCamera.transform.position = focus + offset;
        var lookTarget = focus + Vector3.up * (photoLook == 2 ? 1.3f : 1.12f);
        if (PhotoHero) {
          // Hero shot: a little closer and aimed slightly off-axis.
          photoCamera.fieldOfView = 36;
          photoCamera.transform.position = focus + new Vector3(1.3f, 1.45f, -4.2f);
          var toLook = lookTarget - photoCamera.transform.position;
          // Moves the aim 1.05 units sideways, at right angles to the line of sight.
          lookTarget -= Vector3.Cross(Vector3.up, toLook).normalized * 1.05f;
        }
        photoCamera.transform.LookAt(lookTarget);
        return;
      }
      // Sways ±0.18 to the right over about 33 s. The aim point moves sideways by 1.16, or by 0.08
      // when CenteredMenu, so the dancer sits off-centre or near the centre of the frame.
      float sway = Mathf.Sin(elapsed * .19f) * .18f;
      var cameraPosition = CameraOrigin + Vector3.right * sway;
      var target = Stage + Vector3.up * 1.31f;
      var toTarget = target - cameraPosition;
      var side = Vector3.Cross(Vector3.up, toTarget).normalized;
      ship.FrameMenu(cameraPosition, target - side * (CenteredMenu ? .08f : 1.16f), cut);
    }

    /// <summary>
    /// Frees the graph, feed, baked mesh and stage that this component created.
    /// </summary>
    void OnDestroy() {
      if (graph.IsValid()) graph.Destroy();
      securityFeed?.Release();
      if (groundMesh != null) Destroy(groundMesh);
      emergencyStage?.Dispose();
    }
  }
}
