/*
 * Builds a static head-and-hair portrait from one of two prefabs. It instantiates the prefab,
 * applies the blend-shape sliders and bakes the largest skinned mesh. It keeps only the triangles
 * above a cut near the head bone, replaces every material with a new URP Lit copy, and scales and
 * places a hair prefab to match the head bounds. The meshes and materials it creates are recorded
 * in the assets list and destroyed in OnDestroy. The temporary prefab instance is always
 * deactivated and released. If any step throws, the portrait root is destroyed and TryCreate
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvaza.Avatars;
using UnityEngine;

namespace CyneDex.Presentation
{
	internal sealed class AvatarPortrait:MonoBehaviour
	{
		private readonly List<UnityEngine.Object> assets=new();

		internal static bool TryCreate(Transform parent,AvatarAppearance appearance,out AvatarPortrait portrait)
		{
			portrait=null;
			var portraitAssets=Resources.Load<AvatarPortraitAssets>("Presentation/AvatarPortraitAssets");
			var avatarReferences=Resources.Load<AvatarReferences>("AvatarReferences");
			// Head 1 selects the female prefab, and any other value selects the male one.
			var source=portraitAssets==null?null:appearance.head==1?portraitAssets.female:portraitAssets.male;
			if(source==null||avatarReferences==null)return false;

			var avatar=UnityEngine.Object.Instantiate(source);
			var root=new GameObject("Custom HUMAN portrait");
			var instance=root.AddComponent<AvatarPortrait>();
			try
			{
				// The skinned renderer with the most vertices is taken as the body. First throws
				// if there is none, and the catch below handles that.
				var skin=avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true)
					.Where(renderer=>renderer.sharedMesh!=null)
					.OrderByDescending(renderer=>renderer.sharedMesh.vertexCount)
					.First();
				var head=skin.bones.First(bone=>bone!=null&&bone.name=="Head");
				// Each slider drives a pair of blend shapes by index: negative amounts set the
				// first index and positive amounts set the second.
				Shape(skin,appearance.eyeSize,35,34);
				Shape(skin,appearance.nose,27,26);
				Shape(skin,appearance.mouth,28,29);

				var mesh=ExtractHead(avatar.transform,skin,head);
				instance.assets.Add(mesh);
				root.AddComponent<MeshFilter>().sharedMesh=mesh;
				var skinMaterial=Pick(appearance.head==1?avatarReferences.FemaleSkinMaterials:avatarReferences.MaleSkinMaterials,appearance.skin);
				var eyeMaterial=Pick(avatarReferences.EyeMaterials,appearance.eyes);
				// Material slot 0 gets the chosen skin and slot 5 the chosen eyes. If Pick finds
				// nothing, the prefab's own material is kept, and every slot is converted.
				root.AddComponent<MeshRenderer>().sharedMaterials=skin.sharedMaterials
					.Select((material,index)=>ConvertMaterial(index switch{0=>skinMaterial??material,5=>eyeMaterial??material,_=>material},instance.assets))
					.ToArray();

				// Hair 0 means no hair. Other values are clamped to 1–7 and padded to two digits,
				// so 3 gives HairItem_03 and 12 gives HairItem_07.
				var hairItem=appearance.hair==0?null:Resources.Load<HairItem>($"Hair/HairItem_{Mathf.Clamp(appearance.hair,1,7):00}");
				if(hairItem!=null&&hairItem.HairMesh!=null)
				{
					var hair=UnityEngine.Object.Instantiate(hairItem.HairMesh,root.transform);
					// The hair takes the head bone's rotation expressed in avatar-root space, the
					// same space that ExtractHead uses for the mesh.
					hair.transform.SetLocalPositionAndRotation(Vector3.zero,(avatar.transform.worldToLocalMatrix*head.localToWorldMatrix).rotation);
					hair.transform.localScale=Vector3.one;
					var renderers=hair.GetComponentsInChildren<Renderer>(true);
					foreach(var renderer in renderers)
						renderer.sharedMaterials=renderer.sharedMaterials
							.Select(material=>ConvertMaterial(material,instance.assets))
							.ToArray();
					// Styles 2, 5 and 6 may fill 1.15 of the head height instead of 0.65. Style 6
					// is also enlarged by 1.12.
					bool tallFit=appearance.hair==2||appearance.hair==5||appearance.hair==6;
					FitHair(hair.transform,renderers,mesh.bounds,tallFit?1.15f:.65f,appearance.hair==6?1.12f:1f);
				}

				root.transform.SetParent(parent,false);
				root.transform.SetLocalPositionAndRotation(new Vector3(2.298200f,-91.036003f,-26.573000f),Quaternion.Euler(16.001f,3.600f,2.099f));
				root.transform.localScale=new Vector3(92.118370f,86.924690f,71.166400f);
				portrait=instance;
				return true;
			}
			catch(Exception exception)
			{
				Debug.LogWarning("Could not assemble avatar portrait: "+exception.Message);
				// Destroying the root also removes the AvatarPortrait component and any hair under
				// it.
				Release(root);
				return false;
			}
			finally{avatar.SetActive(false);Release(avatar);}
		}

		private static T Pick<T>(T[] items,int index) where T:UnityEngine.Object
		{
			// A null or empty array returns null, and the caller then keeps the original material.
			if(items==null||items.Length==0)return null;
			// Out-of-range indices clamp, so index 9 with 4 items returns the last item.
			return items[Mathf.Clamp(index,0,items.Length-1)];
		}

		private static void Shape(SkinnedMeshRenderer skin,float amount,int negative,int positive)
		{
			// If either index is beyond the mesh's blend-shape count, the slider is ignored.
			if(negative>=skin.sharedMesh.blendShapeCount||positive>=skin.sharedMesh.blendShapeCount)return;
			// For example, -40 sets the negative shape to 40 and the positive shape to 0.
			amount=Mathf.Clamp(amount,-100,100);
			skin.SetBlendShapeWeight(negative,Mathf.Max(0,-amount));
			skin.SetBlendShapeWeight(positive,Mathf.Max(0,amount));
		}

		internal static Mesh ExtractHead(Transform root,SkinnedMeshRenderer renderer,Transform head)
		{
			var source=new Mesh();
			try
			{
				renderer.BakeMesh(source);
				var local=root.worldToLocalMatrix*renderer.transform.localToWorldMatrix;
				// Normals use the inverse transpose so they stay perpendicular under non-uniform
				// scale.
				var normalMatrix=local.inverse.transpose;
				var vertices=source.vertices.Select(local.MultiplyPoint3x4).ToArray();
				if(vertices.Length==0)throw new InvalidOperationException("The imported avatar could not be baked.");
				float max=vertices.Max(vertex=>vertex.y),min=vertices.Min(vertex=>vertex.y),height=max-min;
				if(height<.001f)throw new InvalidOperationException("The imported avatar has no vertical extent.");
				// The cut is the head bone height, clamped to between 18% and 15.5% of total
				// height below the top. With a range of 0–1.8 and the bone at 1.55, the cut is
				// 1.521.
				float cut=Mathf.Clamp(root.InverseTransformPoint(head.position).y,max-height*.180f,max-height*.155f);
				var normals=source.normals;
				var uvs=source.uv;
				var destination=new List<Vector3>();
				var destinationNormals=new List<Vector3>();
				var destinationUvs=new List<Vector2>();
				var remap=new Dictionary<int,int>();
				var triangles=new List<int[]>();
				for(int submesh=0;submesh<source.subMeshCount;submesh++)
				{
					var indices=source.GetTriangles(submesh);
					var next=new List<int>();
					for(int i=0;i<indices.Length;i+=3)
					{
						// A triangle survives only if all three corners are at or above the cut.
						if(vertices[indices[i]].y<cut||vertices[indices[i+1]].y<cut||vertices[indices[i+2]].y<cut)continue;
						for(int corner=0;corner<3;corner++)
						{
							int old=indices[i+corner];
							// The remap adds each source vertex once, even when several kept
							// triangles or submeshes use it.
							if(!remap.TryGetValue(old,out int replacement))
							{
								replacement=destination.Count;
								remap.Add(old,replacement);
								destination.Add(vertices[old]);
								destinationNormals.Add(normalMatrix.MultiplyVector(normals[old]).normalized);
								destinationUvs.Add(uvs[old]);
							}
							next.Add(replacement);
						}
					}
					// Empty submeshes are still added, so submesh indices stay aligned with
					// skin.sharedMaterials.
					triangles.Add(next.ToArray());
				}
				// Fewer than 40 kept vertices counts as a failed cut.
				if(destination.Count<40)
					throw new InvalidOperationException($"Too little head geometry extracted ({destination.Count} vertices, Y {min:F3}–{max:F3}, cut {cut:F3}).");
				// 32-bit indices allow more than 65535 vertices.
				var mesh=new Mesh{name="Jalvaza head geometry",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
				mesh.SetVertices(destination);
				mesh.SetNormals(destinationNormals);
				mesh.SetUVs(0,destinationUvs);
				mesh.subMeshCount=triangles.Count;
				for(int i=0;i<triangles.Count;i++)mesh.SetTriangles(triangles[i],i);
				mesh.RecalculateBounds();
				return mesh;
			}
			finally{Release(source);}
		}

		internal static void FitHair(Transform hair,Renderer[] renderers,Bounds head,float heightRatio,float volumeScale)
		{
			if(renderers.Length==0)return;
			var hairBounds=HairBounds(renderers);
			if(hairBounds.size.x<.001f)return;
			// Hair assets have very different source scales.
			float fit=Mathf.Min(
				head.size.x*1.130f/hairBounds.size.x,
				head.size.y*heightRatio/Mathf.Max(.001f,hairBounds.size.y));
			// The scale is the smaller of two ratios: width against 1.13 times the head width, and
			// height against heightRatio times the head height. A head 0.2 wide and 0.25 tall with
			// hair 2 wide and 1 tall at ratio 0.65 gives min(0.113, 0.1625) = 0.113.
			hair.localScale*=fit*volumeScale;
			// Renderer bounds change with scale, so they are measured again before positioning.
			hairBounds=HairBounds(renderers);
			// This centres the hair on the head in x, puts its top 5.5% of the head height above
			// the head's top, and moves it back by 7% of the head depth.
			var target=new Vector3(
				head.center.x-hairBounds.center.x,
				head.max.y+head.size.y*.055f-hairBounds.max.y,
				head.center.z-hairBounds.center.z-head.size.z*.070f);
			hair.localPosition+=target;
		}

		private static Bounds HairBounds(Renderer[] renderers)
		{
			// This reads the first renderer directly, so the array must not be empty; FitHair
			// checks that before calling.
			var result=renderers[0].bounds;
			foreach(var renderer in renderers.Skip(1))result.Encapsulate(renderer.bounds);
			return result;
		}

		internal static Material ConvertMaterial(Material source,List<UnityEngine.Object> assets)
		{
			var material=new Material(Shader.Find("Universal Render Pipeline/Lit"));
			// Each material is recorded for OnDestroy. A null source still gives a plain Lit
			// material.
			assets.Add(material);
			if(source!=null)
			{
				// The old texture and colour are copied only when the source shader has those
				// properties.
				if(source.HasProperty("_MainTex"))material.SetTexture("_BaseMap",source.GetTexture("_MainTex"));
				if(source.HasProperty("_Color"))material.SetColor("_BaseColor",source.GetColor("_Color"));
			}
			material.SetFloat("_Smoothness",.22f);
			return material;
		}

		private void OnDestroy()
		{
			foreach(var asset in assets)Release(asset);
		}

		private static void Release(UnityEngine.Object value)
		{
			if(value==null)return;
			if(Application.isPlaying)UnityEngine.Object.Destroy(value);else UnityEngine.Object.DestroyImmediate(value);
		}
	}
}
