/*
 * Drives a simulated friends list in the menu. Each serialized row's button invites, accepts or
 * removes that friend through the menu's preview methods. Refresh filters rows by the search box
 * and redraws their state, caption and button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CyneDex.Presentation{
public sealed class MenuFriendsPreview:MonoBehaviour{
 [Serializable]public sealed class FriendRow{public string id,nickname,presence;public bool online;public GameObject root;public RawImage avatar;public Text state,caption;public Button invite;}
 public ShipMenuCanvasView menu;public InputField search;public FriendRow[] rows;public Text notice;
 void Awake(){
  foreach(var row in rows){
   // The button acts on the row's current state: an invited friend is accepted, a crew member is
   // removed, and anyone else is invited, with a notice when the crew is full.
   row.invite.onClick.AddListener(()=>{if(menu.PreviewFriendState(row.nickname)=="Invitat")menu.PreviewAcceptFriend(row.nickname);else if(menu.PreviewFriendState(row.nickname)=="În echipaj")menu.PreviewRemoveFriend(row.nickname);else if(!menu.PreviewInviteFriend(row.nickname))notice.text="Echipaj plin · maximum 3 jucători.";else notice.text="Invitație simulată. Apasă Acceptă demo pentru a testa.";Refresh();});}
  search.onValueChanged.AddListener(_=>Refresh());Refresh();}
 void OnEnable(){if(menu!=null&&rows!=null)Refresh();}
 void Refresh(){
  // An empty search matches every row. State falls back to presence when the menu returns none,
  // and the button is enabled only for friends who are online.
  foreach(var row in rows){bool visible=row.nickname.IndexOf(search.text.Trim(),StringComparison.OrdinalIgnoreCase)>=0;row.root.SetActive(visible);string state=menu.PreviewFriendState(row.nickname);row.state.text=state??row.presence;row.state.color=row.online?CrewBluePalette.Accent:CrewBluePalette.Muted;row.caption.text=state=="Invitat"?"Acceptă demo":state=="În echipaj"?"Scoate":row.online?"Invită":"Offline";row.invite.interactable=row.online;}}}
}
