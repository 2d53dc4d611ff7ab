/*
 * Declares the avatar slot and attachment kinds, and an interface that reads indexed material
 * variations along with their names.
 */
using UnityEngine;

namespace Jalvaza.Avatars
{
    public enum SlotType
    {
        Hair,
        Hat,
        Neck,
        Glasses,
        Top,
        Bottom,
        Shoes
    }

    public enum AttachmentType
    {
        ParentToBone,
        SkinnedToArmature
    }

    public interface IVariations
    {
        Material GetVariation(int i);
        int GetVariationsCount();
        string GetVariationName(int i);
    }
}
