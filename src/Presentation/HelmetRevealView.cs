/*
 * Draws an animated IMGUI name tag above a helmet avatar and opens or closes the helmet's visor to
 * show or hide a face. Prepare runs first in every path that needs geometry. It either adopts a
 * ready SpaceBuddyHelmet from the seat preview or builds a fallback: it hides the rim, generates a
 * hollow shell mesh, moves the visor under a hinge and adds a hidden face with eyes. Reveal,
 * Conceal, Close and SetPortrait forward to the adopted helmet when there is one, and otherwise
 * swing the hinge themselves. The tag is drawn while tagCamera is set, and Close and Conceal clear
 * it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CyneDex.Presentation
{
    public sealed class HelmetRevealView : MonoBehaviour
    {
        Transform hinge;
        GameObject face;
        Mesh shell;
        Material skin;
        bool ready;
        /// <summary>
        /// When non-null, every reveal, conceal and close call is forwarded here, and the fallback
        /// fields hinge, face and shell stay unset.
        /// </summary>
        SpaceBuddyHelmet imported;
        Camera tagCamera;
        string tagName, tagDetail; bool tagHuman;
        /// <summary>
        /// Unscaled time, so the tag's entrance animation still plays when Time.timeScale is zero.
        /// </summary>
        float tagStarted;
        GUIStyle tagTitle, tagIdentity;

        /// <summary>
        /// Only stores state; OnGUI draws the tag on every repaint until Close or Conceal clears
        /// the camera, and calling again restarts the entrance animation.
        /// </summary>
        internal void ShowNameTag(Camera camera, string nickname, bool human,
                                  string detail = null)
        { tagCamera = camera; tagName = nickname; tagDetail = detail;
          tagHuman = human; tagStarted = Time.unscaledTime; }

        void OnGUI()
        {
            using (CrewUiTheme.Use())
            {
            // Only Repaint events draw, so layout and input passes cost nothing, and nothing shows
            // without a camera and a non-blank name.
            if (Event.current.type != EventType.Repaint || tagCamera == null ||
                string.IsNullOrWhiteSpace(tagName)) return;
            Transform faceAnchor = imported?.FaceAnchor;
            Vector3 world = faceAnchor != null
                ? faceAnchor.position + Vector3.up * 0.5f
                : transform.position + Vector3.up * 2.45f;
            if (!string.IsNullOrEmpty(tagDetail)) world -= Vector3.up * 1.2f;
            Vector3 screen = tagCamera.WorldToScreenPoint(world);
            // A z of zero or less means the point is behind the camera; vertical overflow is not
            // rejected because y is clamped further down.
            if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width) return;
            // Styles are made lazily because GUI.skin is only usable inside OnGUI. Sizes and
            // colours are reassigned each frame to follow the screen height; at 1080 px the title
            // is 1080/25=43, clamped to 42, and the identity line is 1080/45=24.
            tagTitle ??= new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter,
              font = CrewUiTheme.HeadingFont, richText = false };
            tagIdentity ??= new GUIStyle(tagTitle);
            tagTitle.fontSize = Mathf.Clamp(Screen.height / 25, 22, 42);
            tagIdentity.fontSize = Mathf.Clamp(Screen.height / 45, 16, 25);
            Color marker = tagHuman ? new Color(0.38f,0.91f,1f)
                : new Color(0.49f,0.70f,1f);
            tagTitle.normal.textColor = new Color(0.83f,0.97f,1f);
            tagIdentity.normal.textColor = marker;
            // The screen is split into three columns and the tag is kept inside the column its
            // anchor falls in.
            float columnWidth = Screen.width/3f;
            float maximum=columnWidth-18f;
            // Shrinks the title one point at a time until its measured width plus 32 px of padding
            // fits, stopping at 14.
            while (tagTitle.fontSize>14 && tagTitle.CalcSize
                   (new GUIContent(tagName)).x+32f>maximum)
                tagTitle.fontSize--;
            // Width is at least 180 (or maximum, if that is smaller) and at most maximum; at 1920
            // px wide, maximum is 622, so a name measuring 100 px gives 132, which is raised to
            // 180.
            float width=Mathf.Min(maximum,Mathf.Max(Mathf.Min(180f,maximum),
                          tagTitle.CalcSize(new GUIContent(tagName)).x+32f));
            // The detail line shrinks the same way, with 24 px padding and a floor of 11, and may
            // then widen the tag.
            if (!string.IsNullOrEmpty(tagDetail)) while (tagIdentity.fontSize>11 &&
                   tagIdentity.CalcSize(new GUIContent(tagDetail)).x+24f>maximum)
                tagIdentity.fontSize--;
            if (!string.IsNullOrEmpty(tagDetail)) width=Mathf.Min(maximum,Mathf.Max
              (width,tagIdentity.CalcSize(new GUIContent(tagDetail)).x+24f));
            float height = tagTitle.fontSize + tagIdentity.fontSize + 22;
            // Eases from 0 to 1 over 0.24 s after ShowNameTag; it drives the fade, the slide and
            // the sweeping strip.
            float mount=Mathf.SmoothStep(0,1,Mathf.Clamp01((Time.unscaledTime-
                         tagStarted)/0.24f));
            // Clamped because screen.x equal to Screen.width floors to 3.
            float segment=Mathf.Clamp(Mathf.Floor(screen.x/columnWidth),0,2);
            // Centres on the anchor, then clamps into the column with 8 px margins; screen.x 700
            // and width 180 give segment 1 and 610, clamped up to 648.
            float x = Mathf.Clamp(screen.x - width * 0.5f,
                                  segment*columnWidth+8,(segment+1)*columnWidth-width-8);
            // GUI y runs top-down, so screen.y is flipped and the tag sits above the point; the 7
            // px offset shrinks with mount, so the tag slides up as it appears.
            float y = Mathf.Clamp(Screen.height - screen.y - height
                              + 7*(1-mount), 8, Screen.height - height - 8);
            // The matrix is reset so the rects are raw screen pixels; colour and matrix are
            // restored at the end.
            Color old = GUI.color; Matrix4x4 oldMatrix = GUI.matrix; GUI.matrix=Matrix4x4.identity;
            Rect rect=new Rect(x,y,width,height);
            GUI.color = new Color(1f, 1f, 1f, mount);
            CrewUiTheme.DrawPanel(rect, "surface");
            // During the entrance a thin strip sweeps from top to bottom, fading as it goes.
            if (mount<1) GuiStrip(new Rect(x+1,y+(height-2)*mount,width-2,1),marker,0.7f*(1-mount));
            // GuiStrip left its own colour on GUI.color, so the faded white is set again before
            // the text.
            GUI.color = new Color(1f, 1f, 1f, mount);
            GUI.Label(new Rect(x + 8, y + 4, width - 16,
                               tagTitle.fontSize + 8), tagName, tagTitle);
            GUI.Label(new Rect(x + 8, y + tagTitle.fontSize + 9,
                               width - 16, tagIdentity.fontSize + 6),
                      tagDetail ?? (tagHuman ? "OM" : "AI"),
                      tagIdentity);
            GUI.color = old; GUI.matrix=oldMatrix;
            }
        }

        /// <summary>
        /// Leaves GUI.color changed; callers restore it.
        /// </summary>
        static void GuiStrip(Rect rect, Color color, float opacity)
        { color.a=opacity; GUI.color=color; GUI.DrawTexture(rect,Texture2D.whiteTexture); }

        /// <summary>
        /// Runs once: after ready is set, it never adopts the preview helmet. If the preview is not
        /// usable and the "Helmet rim" or "Visor" child is missing, it returns with ready false, so
        /// later calls try again.
        /// </summary>
        public void Prepare()
        {
            if (ready) return;
            var preview = GetComponent<SpaceBuddySeatPreview>();
            if (preview != null && preview.PreviewActive
                && preview.Helmet != null && preview.Helmet.IsReady)
            { imported = preview.Helmet; ready = true; return; }
            Transform rim = transform.Find("Helmet rim"),
                  visor = transform.Find("Visor");
            if (rim == null || visor == null) return;
            // Both materials are borrowed from the existing renderers, so they are not destroyed
            // in OnDestroy.
            Material gray = rim.GetComponent<Renderer>().sharedMaterial,
                  black = visor.GetComponent<Renderer>().sharedMaterial;
            rim.gameObject.SetActive(false);

            shell = BuildShell();
            var helmet = new GameObject("Hollow helmet", typeof(MeshFilter), typeof(MeshRenderer));
            helmet.transform.SetParent(transform, false);
            helmet.transform.localPosition = new Vector3(0, 1.9f, 0);
            helmet.GetComponent<MeshFilter>().sharedMesh = shell;
            helmet.GetComponent<MeshRenderer>().sharedMaterial = gray;

            hinge = new GameObject("Visor hinge").transform;
            hinge.SetParent(transform, false);
            hinge.localPosition = new Vector3(0, 2.15f, 0);
            // worldPositionStays keeps the visor where it was while making it turn around the
            // hinge point at height 2.15.
            visor.SetParent(hinge, true);

            // A copy, so tinting it leaves the shared gray material unchanged; it is destroyed in
            // OnDestroy.
            skin = new Material(gray) { name = "Demo face" };
            skin.SetColor("_BaseColor", new Color(.84f, .57f, .38f));
            // The face sits at the shell's centre height, slightly forward, and the eyes are
            // children of it, so their positions are in the face's scaled space.
            face = Sphere("Demo human face", transform,
                          new Vector3(0, 1.9f, .035f),
                          new Vector3(.46f, .53f, .46f), skin);
            foreach (int side in new[] { -1, 1 })
                Sphere("Eye", face.transform,
                       new Vector3(side * .18f, .08f, .45f),
                       new Vector3(.11f, .11f, .08f), black);
            // Hidden until Reveal is asked to show a human face.
            face.SetActive(false);
            ready = true;
        }

        /// <summary>
        /// Only affects an adopted helmet; restoring first applies the appearance over the original
        /// rather than over a previous portrait.
        /// </summary>
        internal void SetPortrait(AvatarAppearance appearance)
        {
            Prepare();
            if (imported == null) return;
            imported.RestoreOriginalAppearance();
            imported.ApplyAppearance(appearance);
        }

        /// <summary>
        /// The fallback swings the hinge to -110 degrees over about one second of scaled time; the
        /// last loop step stops short of t=1, so the final angle is set exactly afterwards.
        /// </summary>
        public IEnumerator Reveal(bool showHumanFace)
        {
            Prepare(); if (!ready) yield break;
            if (imported != null) { yield return imported.Reveal(showHumanFace); yield break; }
            face.SetActive(showHumanFace);
            for (float t=0;t<1;t+=Time.deltaTime)
            { hinge.localRotation = Quaternion.Euler(-110*Mathf.SmoothStep(0,1,t),0,0); yield return null; }
            hinge.localRotation = Quaternion.Euler(-110,0,0);
        }

        /// <summary>
        /// Immediate reset. StopAllCoroutines only stops coroutines started on this component.
        /// </summary>
        public void Close()
        {
            tagCamera = null;
            StopAllCoroutines();
            if (!ready) return;
            if (imported != null) { imported.Close(); imported.RestoreOriginalAppearance(); return; }
            hinge.localRotation = Quaternion.identity;
            face.SetActive(false);
        }

        /// <summary>
        /// Slerps from whatever angle the hinge has back to identity over 0.8 s, then calls Close
        /// to hide the face and finish the reset.
        /// </summary>
        public IEnumerator Conceal()
        {
            tagCamera = null;
            if (!ready) yield break;
            if (imported != null) { yield return imported.Conceal(); yield break; }
            var start = hinge.localRotation;
            for (float t=0;t<.8f;t+=Time.deltaTime)
            { hinge.localRotation=Quaternion.Slerp(start,Quaternion.identity,
              Mathf.SmoothStep(0,1,t/.8f)); yield return null; }
            Close();
        }

        static GameObject Sphere(string name, Transform parent,
                                 Vector3 position, Vector3 scale,
                                 Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = name; go.transform.SetParent(parent, false);
            go.transform.localPosition = position; go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = material;
            // The collider is removed so the decorative parts take no hits; Destroy takes effect
            // at the end of the frame.
            Destroy(go.GetComponent<Collider>()); return go;
        }

        /// <summary>
        /// Builds two concentric caps, outer radius 0.39 and inner 0.35, each with 17 rings of 41
        /// vertices running from rimAngle to poleAngle about the local z axis. The 41st vertex
        /// repeats the first to close the seam.
        /// </summary>
        static Mesh BuildShell()
        {
            const float rimAngle = 0.88f, poleAngle = 3.1365926f;
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            const int columns = 41;
            for (int layer = 0; layer < 2; layer++) for (int ring = 0; ring <= 16; ring++)
            { float polar = Mathf.Lerp(rimAngle,poleAngle,ring/16f);
              for (int i = 0; i <= 40; i++) { float a = i*Mathf.PI*2/40, radius = layer==0?.39f:.35f;
                vertices.Add(new Vector3(Mathf.Cos(a)*Mathf.Sin(polar),Mathf.Sin(a)*Mathf.Sin(polar),Mathf.Cos(polar))*radius); } }
            // 41*17 = 697, the index of the first inner-layer vertex.
            int inner=columns*17;
            for (int layer=0;layer<2;layer++) for (int ring=0;ring<16;ring++) for (int i=0;i<40;i++)
            { int p=layer*inner+ring*columns+i,d=p+columns;
              // The inner layer winds the other way, so its faces point toward the opposite side
              // from the outer layer's.
              if (layer==0) triangles.AddRange(new[]{p,d,p+1,p+1,d,d+1}); else triangles.AddRange(new[]{p,p+1,d,p+1,d+1,d}); }
            // Joins ring 0 of the outer layer to ring 0 of the inner layer, closing the open edge
            // into a band.
            for (int i=0;i<40;i++) triangles.AddRange(new[]{i,i+inner,i+1,i+1,i+inner,i+inner+1});
            var mesh = new Mesh { name = "Preview hollow helmet" }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles,0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        void OnDestroy()
        {
            // Only objects this component created with new are destroyed; the face spheres go with
            // the hierarchy.
            if (shell != null) Destroy(shell);
            if (skin != null) Destroy(skin);
        }
    }
}
