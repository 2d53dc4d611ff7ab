// Stand-in of the Unity engine: GameObject.CreatePrimitive (a box mesh for every shape, a plain material, a collider).
namespace UnityEngine
{
    public partial class GameObject
    {
        static Mesh primitiveMesh;
        static Material primitiveMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!primitiveMesh) primitiveMesh = Mesh.CreateBox();
            if (!primitiveMaterial) primitiveMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = primitiveMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = primitiveMaterial;
            go.AddComponent<Collider>();
            return go;
        }
    }
}
