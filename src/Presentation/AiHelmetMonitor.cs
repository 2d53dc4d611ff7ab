/*
 * Builds a sphere display panel under a given head transform, using a shader loaded from
 * Resources, and drives the face state, blink and time properties of its material while the panel
 * is shown. Configure must run first: if the shader cannot be loaded, the panel stays null, and
 * SetVisible and LateUpdate then do nothing. SetExpression only stores a target. LateUpdate eases
 * toward that target and adds a periodic blink. OnDestroy frees the panel and the material.
 */
using UnityEngine;

namespace CyneDex.Presentation
{
    public sealed class AiHelmetMonitor : MonoBehaviour
    {
        private static readonly int FaceState=Shader.PropertyToID("_FaceState");
        private static readonly int FaceBlink=Shader.PropertyToID("_FaceBlink");
        private static readonly int FaceTime=Shader.PropertyToID("_FaceTime");
        private Material display;
        private GameObject panel;
        private Vector2 expression,targetExpression;
        private float clock;

        public void Configure(Transform head)
        {
            var shader=Resources.Load<Shader>("Presentation/AiHelmetDisplay"); if(shader==null)return;
            display=new(shader){name="Space Buddy AI display"};
            panel=GameObject.CreatePrimitive(PrimitiveType.Sphere); panel.name="Rounded AI display"; panel.transform.SetParent(head,false);
            panel.transform.SetLocalPositionAndRotation(new(.090f,11.010f,2.850f),Quaternion.identity);
            panel.transform.localScale=new(17.335116f,16.098061f,18.507663f);
            panel.GetComponent<Renderer>().sharedMaterial=display; Release(panel.GetComponent<Collider>()); panel.SetActive(false);
        }
        public void SetVisible(bool value)
        {
            if(panel==null||panel.activeSelf==value)return;
            // Showing the panel resets the clock and snaps to the target, so the face does not
            // ease in from an old expression. A blink of 1 matches what LateUpdate outputs between
            // blinks.
            if(value){clock=0;expression=targetExpression;UpdateDisplay(1f);}
            panel.SetActive(value);
        }
        public void SetExpression(bool fooledVoters,bool identified)
        {
            // Identified takes priority over fooledVoters. If neither is set, the target is zero.
            targetExpression=identified?Vector2.up:fooledVoters?Vector2.right:Vector2.zero;
        }
        private void LateUpdate()
        {
            if(panel==null||!panel.activeSelf)return;
            clock+=Time.deltaTime;
            expression=Vector2.MoveTowards(expression,targetExpression,Time.deltaTime*5f);
            // SmoothStep reaches 1 once the phase is 0.18 or more past zero, so the only dip lasts
            // 0.18 s in every 4.7 s cycle and bottoms at 0.08 at phase 0.09. The clock starts at
            // phase 0.9, so the first dip begins at clock 3.8.
            float blinkPhase=Mathf.Repeat(clock+.9f,4.7f),blink=Mathf.SmoothStep(.08f,1,Mathf.Abs(blinkPhase-.09f)/.09f);
            UpdateDisplay(blink);
        }
        private void UpdateDisplay(float blink)
        {
            display.SetVector(FaceState,new(expression.x,expression.y,0,0));
            display.SetFloat(FaceBlink,blink);display.SetFloat(FaceTime,clock);
        }
        private void OnDestroy(){Release(panel);Release(display);}
        private static void Release(Object value)
        {
            if(value==null)return;
            if(Application.isPlaying)Object.Destroy(value);else Object.DestroyImmediate(value);
        }
    }
}
