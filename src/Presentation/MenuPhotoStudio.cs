/*
 * Sets up a portrait camera and the menu dance for still photos. Keys 1 to 3 pick the three looks,
 * Space pauses the dance and F9 saves a screenshot.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
namespace CyneDex.Presentation{
/// <summary>Locked portrait rig for museum-style photos of the finished puppet.</summary>
public sealed class MenuPhotoStudio:MonoBehaviour{
 /// <summary>
 /// look can also be set in the inspector. appliedLook records what the dance shows, so each change
 /// is applied only once.
 /// </summary>
 [Range(0,2)]public int look;int appliedLook=-1;ShipMenuDance dance;
 void Start(){
  var cameraObject=new GameObject("Photo camera",typeof(Camera),typeof(AudioListener));cameraObject.transform.SetParent(transform,false);
  var photoCamera=cameraObject.GetComponent<Camera>();photoCamera.clearFlags=CameraClearFlags.SolidColor;photoCamera.backgroundColor=new Color(.004f,.008f,.017f);photoCamera.nearClipPlane=.05f;photoCamera.farClipPlane=30;photoCamera.allowHDR=true;photoCamera.allowMSAA=true;
  dance=gameObject.AddComponent<ShipMenuDance>();dance.ShowPhoto(photoCamera,look);appliedLook=look;
  Debug.Log("Photo studio: 1/2/3 change look, Space freezes dance, F9 saves a clean PNG in Screenshots/Web.");}
 void Update(){if(dance==null)return;var keyboard=Keyboard.current;
  // Keyboard.current is null when no keyboard is present, and key handling is then skipped.
  if(keyboard!=null){if(keyboard.digit1Key.wasPressedThisFrame)look=0;if(keyboard.digit2Key.wasPressedThisFrame)look=1;if(keyboard.digit3Key.wasPressedThisFrame)look=2;if(keyboard.spaceKey.wasPressedThisFrame)dance.PhotoPaused=!dance.PhotoPaused;if(keyboard.f9Key.wasPressedThisFrame)Capture();}
  if(look!=appliedLook){appliedLook=look;dance.SetPhotoLook(look);}}
 /// <summary>
 /// In the editor shots go under the working directory and in builds under persistentDataPath. The
 /// name holds the look number (1 to 3) and a timestamp to the millisecond, and supersize 2 doubles
 /// the resolution.
 /// </summary>
 void Capture(){var folder=Path.Combine(Application.isEditor?Directory.GetCurrentDirectory():Application.persistentDataPath,"Screenshots","Web");Directory.CreateDirectory(folder);var path=Path.Combine(folder,$"astronaut-{look+1}-{System.DateTime.Now:yyyyMMdd-HHmmss-fff}.png");ScreenCapture.CaptureScreenshot(path,2);Debug.Log("Photo requested: "+path);}}
}
