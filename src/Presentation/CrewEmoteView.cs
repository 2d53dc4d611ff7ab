/*
 * Floats a spiked badge with a text face above a seated crew member's head whenever their idle
 * animation reports HandsUp or a later activity. Configure must run first: it sets the head anchor
 * and idle source and builds the hidden badge. LateUpdate then shows or hides the badge each frame
 * and rebuilds its mesh and face only when the activity changes. It also keeps the badge bobbing,
 * pulsing and turned toward the main camera. The mesh and material created here are destroyed with
 * the component.
 */
using UnityEngine;

namespace CyneDex.Presentation
{
    public sealed class CrewEmoteView : MonoBehaviour
    {
        private Transform head;
        private Transform badge;
        private SpaceBuddySeatedIdle idle;
        private Material badgeMaterial;
        private Mesh mesh;
        private MeshFilter filter;
        private TextMesh symbol;
        private CrewActivity shown;
        private float elapsed;

        public void Configure(Transform anchor, SpaceBuddySeatedIdle animation)
        {
            head = anchor; idle = animation;
            badge = new GameObject("Crew reaction hologram").transform;
            badge.SetParent(transform, false);
            filter = badge.gameObject.AddComponent<MeshFilter>();
            badgeMaterial = ShipRuntimeMaterials.CreateUnlit();
            badge.gameObject.AddComponent<MeshRenderer>().sharedMaterial = badgeMaterial;
            var textObject = new GameObject("Expression");
            textObject.transform.SetParent(badge, false);
            textObject.transform.localPosition = new Vector3(0f, 0f, -0.1f);
            symbol = textObject.AddComponent<TextMesh>();
            symbol.anchor = TextAnchor.MiddleCenter;
            symbol.alignment = TextAlignment.Center;
            symbol.fontSize = 64;
            symbol.characterSize = .30f;
            symbol.color = new Color(0.12f, 0.06f, 0.08f, 1f);
            badge.gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            if (idle == null || head == null || badge == null) return;
            var activity = idle.Activity;
            // Relies on enum order, so HandsUp and every later CrewActivity value show the badge.
            var visible = activity >= CrewActivity.HandsUp;
            badge.gameObject.SetActive(visible);
            if (!visible) return;
            if (shown != activity)
            {
                shown = activity; elapsed = 0f; Build(activity);
            }
            // elapsed restarts on each change so bob and pulse begin from rest; height bobs ±0.035
            // around 1.15 above the head and scale pulses ±6% around 0.018.
            elapsed += Time.deltaTime;
            badge.position = head.position + Vector3.up * (1.15f + Mathf.Sin(elapsed * 3f) * .035f);
            var camera = Camera.main;
            // Copying the camera's rotation keeps the flat badge facing the screen.
            if (camera != null) badge.rotation = camera.transform.rotation;
            badge.localScale = Vector3.one * (.018f * (1f + Mathf.Sin(elapsed * 4f) * .06f));
        }

        private void Build(CrewActivity value)
        {
            // Each rebuild frees the previous mesh so repeated changes do not pile up meshes.
            if (mesh != null) Destroy(mesh);
            const int segments = 64;
            // Vertex 0 stays at the origin as the fan centre, and vertices 1 to 64 lie on the rim.
            var vertices = new Vector3[segments + 1];
            var triangles = new int[segments * 3];
            symbol.text = value switch { CrewActivity.Angry => ">:(", CrewActivity.HandsUp => "!", _ => ":)" };
            for (var i = 0; i < segments; i++)
            {
                var angle = i * Mathf.PI * 2f / segments;
                // The radius alternates every four rim vertices between 13 and 9, giving 64 / 8 =
                // 8 teeth around the badge.
                var radius = i % 8 < 4 ? 13 : 9;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius;
                triangles[i * 3] = 0;
                // Wraps the last triangle back to vertex 1 so the fan closes.
                triangles[i * 3 + 1] = (i + 1) % segments + 1;
                triangles[i * 3 + 2] = i + 1;
            }
            mesh = new Mesh { name = "Procedural reaction" };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            filter.sharedMesh = mesh;
            badgeMaterial.SetColor("_BaseColor", value == CrewActivity.Angry
                ? new Color(1.00f, 0.22f, 0.05f, 1f) : new Color(1.00f, 0.77f, 0.16f, 1f));
            // On shaders that expose _Cull, 0 turns back-face culling off, so the badge shows from
            // either side.
            badgeMaterial.SetFloat("_Cull", 0f);
        }

        private void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (badgeMaterial != null) Destroy(badgeMaterial);
        }
    }
}
