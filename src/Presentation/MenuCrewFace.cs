/*
 * Applies a saved avatar appearance to a menu crew model's helmet. It builds the helmet component
 * when first needed, from the head and visor-hinge transforms, and skips appearances equal to the
 * last one applied.
 */
using UnityEngine;
using System.Linq;
namespace CyneDex.Presentation{
 /// <summary>Applies saved appearance to a prepared menu crew model.</summary>
 internal sealed class MenuCrewFace:MonoBehaviour{SpaceBuddyHelmet helmet;string applied;
  /// <summary>
  /// Comparing the JSON makes a repeat call with equal values do nothing.
  /// </summary>
  internal void Refresh(AvatarAppearance appearance){string json=JsonUtility.ToJson(appearance);if(applied==json)return;
   if(helmet==null){var all=GetComponentsInChildren<Transform>(true);var head=all.FirstOrDefault(t=>t.name.EndsWith("_Head",System.StringComparison.Ordinal));var hinge=all.FirstOrDefault(t=>t.name=="VisorHinge");
    // When the rig is missing nothing is cached, so later calls search again.
    if(head==null||hinge==null){Debug.LogWarning("Menu model has no prepared helmet rig.",this);return;}helmet=gameObject.AddComponent<SpaceBuddyHelmet>();helmet.Configure(head,hinge,transform,null);}
   // applied is set only after success, so a failed load is retried on the next call.
   if(!helmet.ApplyAppearance(appearance)){Debug.LogWarning("Menu could not load the saved character face.",this);return;}helmet.ShowMenuHumanThroughGlass();applied=json;}}
}
