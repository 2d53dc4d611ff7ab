/*
 * Holds the male and female prefabs that portraits are built from.
 */
using UnityEngine;

namespace CyneDex.Presentation
{
	public sealed class AvatarPortraitAssets:ScriptableObject
	{
		public GameObject male;
		public GameObject female;
	}
}
