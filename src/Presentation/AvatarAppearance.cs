/*
 * Stores avatar look settings as a JsonUtility struct under one PlayerPrefs key. Both a missing
 * key and JSON that fails to parse give the same hair, miniHair and miniSkin defaults.
 */
using System;
using UnityEngine;

namespace CyneDex.Presentation
{
    [Serializable]
    public struct AvatarAppearance
    {
        public int head, skin, hair, eyes;
        public bool useJalvaza;
        public int miniSkin,miniHair,miniFace,miniGlasses,miniHat,miniMask,miniHairColor;
        public float eyeSize,nose,mouth;
        internal static AvatarAppearance DefaultMini=>new()
        {
            hair=1,miniHair=3,miniSkin=1
        };
        internal static int NormalizeMiniHat(int hat)
        {
            // Only hats 1, 3, 4 and 5 are kept; anything else becomes 0.
            return hat==1||hat>=3&&hat<=5?hat:0;
        }
        internal static int NormalizeMiniHair(int head,int hair)
        {
            if(hair==5)hair=4;
            // Hair 5 is first folded into 4. Head 1 allows 1–3 and otherwise uses 1. Other heads
            // allow 0, 3 or 4 and otherwise use 0, so head 0 with hair 5 gives 4.
            return head==1?hair>=1&&hair<=3?hair:1:hair==0||hair>=3&&hair<=4?hair:0;
        }
        public static AvatarAppearance Load()
        {
            try{return JsonUtility.FromJson<AvatarAppearance>(PlayerPrefs.GetString("Ship.AvatarAppearance",
                "{\"hair\":1,\"miniHair\":3,\"miniSkin\":1}"));}catch(ArgumentException){return DefaultMini;}
        }
        public void Save(){PlayerPrefs.SetString("Ship.AvatarAppearance",JsonUtility.ToJson(this));PlayerPrefs.Save();}
    }
}
