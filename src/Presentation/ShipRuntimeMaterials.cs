using UnityEngine;

namespace CyneDex.Presentation
{
    // Build unlit background / display materials from one packaged runtime asset.
    internal static class ShipRuntimeMaterials
    {
        internal static Material CreateUnlit()
        {
            // Falls back to finding the built-in URP unlit shader by name when the packaged
            // material cannot be loaded. Each call returns a new material that the caller owns.
            Material template = Resources.Load<Material>("Presentation/ShipUnlitRuntime");
            return template != null ? new Material(template) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        }
    }
}
