using System;
using UnityEngine;
using UnityEngine.UI;

namespace CyneDex.Presentation{
public sealed class MenuFriendsPreview:MonoBehaviour{
 [Serializable]public sealed class FriendRow{public string id,nickname,presence;public bool online;public GameObject root;public RawImage avatar;public Text state,caption;public Button invite;}
 public ShipMenuCanvasView menu;public InputField search;public FriendRow[] rows;public Text notice;
 void Awake(){
  // friend is a per-row copy for the click handler's closure.
  foreach(var its in rows){FriendRow friend=its;
   // One button cycles the state: Invitat accepts, În echipaj removes, otherwise it invites, and a
   // refused invite means the crew is full.
   its.invite.onClick.AddListener(()=>{if(menu.PreviewFriendState(friend.nickname)=="Invitat")menu.PreviewAcceptFriend(friend.nickname);else if(menu.PreviewFriendState(friend.nickname)=="În echipaj")menu.PreviewRemoveFriend(friend.nickname);else if(!menu.PreviewInviteFriend(friend.nickname))notice.text="Echipaj plin · maximum 3 jucători.";else notice.text="Invitație simulată. Apasă Acceptă demo pentru a testa.";Refresh();});}
  search.onValueChanged.AddListener(_=>Refresh());Refresh();}
 void OnEnable(){if(menu!=null&&rows!=null)Refresh();}
 void Refresh(){
  // An empty search matches every name because IndexOf of "" is 0; offline friends stay listed
  // with the button disabled.
  foreach(var its in rows){bool visible=its.nickname.IndexOf(search.text.Trim(),StringComparison.OrdinalIgnoreCase)>=0;its.root.SetActive(visible);string state=menu.PreviewFriendState(its.nickname);its.state.text=state??its.presence;its.state.color=its.online?CrewBluePalette.Accent:CrewBluePalette.Muted;its.caption.text=state=="Invitat"?"Acceptă demo":state=="În echipaj"?"Scoate":its.online?"Invită":"Offline";its.invite.interactable=its.online;}}}
}
