/*
 * A ScriptableObject asset that references a single GameObject used as the hair mesh.
 */
using UnityEngine;

namespace Jalvaza.Avatars
{
    public class HairItem : ScriptableObject
    {
        public GameObject HairMesh;
    }
}
