/*
 * Marks the active seat with a flat 48-point ring around it and a small looping chevron above the
 * occupant's head. Both are line renderers sharing one unlit material, whose colour shows whether
 * the seat is responding. PointAt creates the strokes on first use, then retargets or hides them.
 * LateUpdate bobs the chevron, turns it to the camera and pulses the ring width each frame.
 */
using UnityEngine;

namespace CyneDex.Presentation {
public sealed class CrewTurnMarker : MonoBehaviour {
    LineRenderer ring,beacon;Material material;Transform seat;Camera view;
    public void PointAt(Transform actorSeat,Camera camera,bool responding){
        // A null seat hides both strokes, and LateUpdate then skips its work.
        if(actorSeat==null){seat=null;if(ring!=null)ring.enabled=beacon.enabled=false;return;}
        if(ring==null){
            material=ShipRuntimeMaterials.CreateUnlit();
            ring=CreateStroke("Active seat ring",48,.035f);
            beacon=CreateStroke("Active crew indicator",4,.024f);
            beacon.SetPositions(new[]{new Vector3(-.09f,.035f,0),new Vector3(0,.095f,0),new Vector3(.09f,.035f,0),Vector3.zero});
            for(int i=0;i<ring.positionCount;i++){
                // Places points evenly on a circle of radius .64 in the XZ plane.
                float angle=2*Mathf.PI*i/ring.positionCount;ring.SetPosition(i,new Vector3(Mathf.Cos(angle)*.64f,0,Mathf.Sin(angle)*.64f));
            }
        }
        seat=actorSeat;view=camera;
        material.SetColor("_BaseColor",responding ? new Color(1,.66f,.26f) : new Color(.25f,.9f,1));
        ring.enabled=beacon.enabled=true;
        ring.transform.position=seat.position+Vector3.up*.04f;
    }
    LineRenderer CreateStroke(string label,int vertices,float width){
        var line=new GameObject(label).AddComponent<LineRenderer>();
        line.transform.SetParent(transform,false);line.useWorldSpace=false;line.loop=true;line.positionCount=vertices;
        line.widthMultiplier=width;line.sharedMaterial=material;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        return line;
    }
    void LateUpdate(){
        if(seat==null || beacon==null)return;
        var head=seat.GetComponent<SpaceBuddySeatPreview>()?.Head;
        // Floats the chevron .94 above the occupant's head, or 2.5 above the seat when no head is
        // found.
        float headY=head!=null ? head.position.y+.94f : seat.position.y+2.5f;
        float pulse=Mathf.Sin(Time.unscaledTime*3);
        beacon.transform.position=new Vector3(seat.position.x,headY+.035f*pulse,seat.position.z);
        if(view!=null)beacon.transform.rotation=view.transform.rotation;
        ring.widthMultiplier=.038f+.010f*pulse;
    }
    void OnDestroy(){if(material!=null)Destroy(material);}
}
}
