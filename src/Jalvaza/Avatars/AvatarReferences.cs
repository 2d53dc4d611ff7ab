/*
 * A ScriptableObject asset that holds three material arrays, for female skin, male skin and eyes.
 */
using UnityEngine;

namespace Jalvaza.Avatars
{
    public class AvatarReferences : ScriptableObject
    {
        public Material[] FemaleSkinMaterials;
        public Material[] MaleSkinMaterials;
        public Material[] EyeMaterials;
    }
}
