/*
 * Draws the IMGUI overlays for an online match: a centered final-results card, a left-hand status
 * panel that hosts caller-supplied controls, and a small label floating above a crew seat. Each
 * drawing entry point calls EnsureStyles first, which builds the shared GUIStyle fields on the
 * first call and reuses them afterwards. Final reads a Scoreboard and hands it to DrawTeam once
 * per team, and it keeps the results scroll position in resultScroll between frames. All of these
 * must run inside Unity's OnGUI pass because they use GUI and GUILayout.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using CyneDex.Presentation;

namespace CyneDex.Online
{
    internal sealed class MatchHologram
    {
        /// <summary>
        /// Styles are created lazily by EnsureStyles; resultScroll persists the scroll offset of
        /// the team columns from frame to frame.
        /// </summary>
        GUIStyle title,caption,body,seatLabel,panelStyle; Vector2 resultScroll;
        /// <summary>
        /// Win or lose is shown only when the winner is BLUE or RED and the own team is known;
        /// otherwise a DRAW finish gets its own header and anything else gets a generic one. On a
        /// 1920x1080 screen the card is 680x410 at x=620, y=(1080-410)*.46≈308, just above center.
        /// The replay button is disabled unless canReplay, and the earlier GUI.enabled is restored
        /// afterwards.
        /// </summary>
        internal void Final(Scoreboard board,string ownTeam,bool canReplay,Action replay,string replayLabel="Revanșă")
        {EnsureStyles();bool teamWon=board.winnerTeam is "BLUE" or "RED";string header=teamWon&&!string.IsNullOrEmpty(ownTeam)?board.winnerTeam==ownTeam?"YOU WIN":"YOU LOSE":board.finishReason=="DRAW"?"EGALITATE":"Meci încheiat";float w=Mathf.Min(680,Screen.width-32),h=Mathf.Min(410,Screen.height-26);var rect=new Rect((Screen.width-w)/2,(Screen.height-h)*.46f,w,h);Paint(rect);GUILayout.BeginArea(new Rect(rect.x+34,rect.y+24,rect.width-68,rect.height-48));GUILayout.Label("REZULTAT FINAL",caption);var old=GUI.contentColor;GUI.contentColor=teamWon&&!string.IsNullOrEmpty(ownTeam)?(board.winnerTeam==ownTeam?new Color(.35f,1,.6f):new Color(1,.35f,.38f)):Cyan;var hero=new GUIStyle(title){fontSize=34};hero.normal.textColor=GUI.contentColor;GUILayout.Label(header,hero);GUI.contentColor=old;if(teamWon)GUILayout.Label("Echipa "+TeamName(board.winnerTeam).ToLowerInvariant()+" câștigă"+(board.finishReason=="ABANDONMENT"?" prin abandon.":"."),body);else if(board.finishReason=="ABANDONMENT")GUILayout.Label("Meci abandonat.",body);GUILayout.Label($"{board.completedHalves}/{board.totalRounds*2} jumătăți · {board.totalRounds} runde",body);GUILayout.Space(10);resultScroll=GUILayout.BeginScrollView(resultScroll);GUILayout.BeginHorizontal();DrawTeam(board,"BLUE",new Color(.35f,.82f,1));DrawTeam(board,"RED",new Color(1,.56f,.59f));GUILayout.EndHorizontal();GUILayout.EndScrollView();bool prior=GUI.enabled;GUI.enabled=prior&&canReplay;if(GUILayout.Button(replayLabel,GUILayout.Height(32)))replay();GUI.enabled=prior;GUILayout.EndArea();}
        /// <summary>
        /// A missing rows array or team row counts as 0 points. Players are listed by points,
        /// highest first; without a player list only the winning column lists the winners'
        /// nicknames.
        /// </summary>
        void DrawTeam(Scoreboard board,string team,Color color)
        {var row=(board.rows??Array.Empty<ScoreRow>()).FirstOrDefault(r=>r.team==team);GUILayout.BeginVertical(panelStyle,GUILayout.ExpandWidth(true));var old=GUI.contentColor;GUI.contentColor=color;GUILayout.Label(TeamName(team)+"   "+Points(row?.points??0),title);GUI.contentColor=old;if(board.players!=null&&board.players.Length>0){GUILayout.Label("Puncte · corecte / greșite · expirări",caption);foreach(var player in board.players.Where(player=>player.team==team).OrderByDescending(player=>player.points)){GUILayout.BeginHorizontal();GUILayout.Label(player.nickname,body,GUILayout.ExpandWidth(true));GUILayout.Label($"{Points(player.points)} · {player.correctGuesses}/{player.incorrectGuesses} · {player.timeoutPenalties}",body,GUILayout.Width(132));GUILayout.EndHorizontal();}}else if(board.winnerTeam==team)foreach(var winner in board.winners??Array.Empty<WinnerRow>())GUILayout.Label(winner.nickname,body);GUILayout.EndVertical();}
        /// <summary>
        /// Positive values get a plus sign, zero prints as "0", at most two decimals, and the
        /// invariant culture keeps a dot separator: 1.234 gives "+1.23" and -2 gives "-2".
        /// </summary>
        internal static string Points(float value)=>value.ToString("+0.##;-0.##;0",CultureInfo.InvariantCulture);
        internal static string TeamName(string team)=>team=="BLUE"?"Albastru":team=="RED"?"Roșu":"Echipă";
        /// <summary>
        /// The controls callback runs inside the panel's vertical group, so its GUILayout calls are
        /// laid out within the panel.
        /// </summary>
        internal void Status(string phase,string instruction,string score,Action controls)
        {EnsureStyles();float w=Mathf.Min(365,Screen.width*.44f);GUILayout.BeginArea(new Rect(16,90,w,Screen.height-100));GUILayout.BeginVertical(panelStyle);GUILayout.Label(phase,caption);GUILayout.Label(instruction,title);if(!string.IsNullOrEmpty(score))GUILayout.Label(score,body);controls();GUILayout.EndVertical();GUILayout.EndArea();}
        /// <summary>
        /// The anchor sits 0.74 above the avatar head, or 2.44 above the seat when there is no
        /// head. Points behind the camera or off screen are skipped. Screen y is flipped because
        /// screen coordinates start at the bottom while GUI coordinates start at the top. The
        /// 174-wide label is centered on the point, kept 4 px from the edges, and drawn 32 px above
        /// it.
        /// </summary>
        internal void Seat(Camera camera,Transform seat,string actor,string action)
        {if(camera==null||seat==null)return;EnsureStyles();var head=seat.GetComponent<SpaceBuddySeatPreview>()?.Head;var anchor=(head!=null?head.position:seat.position+Vector3.up*1.7f)+Vector3.up*.74f;var point=camera.WorldToScreenPoint(anchor);if(point.z<=0||point.x<0||point.x>Screen.width||point.y<0||point.y>Screen.height)return;var rect=new Rect(Mathf.Clamp(point.x-87,4,Screen.width-174-4),Screen.height-point.y-32,174,26);Paint(rect);GUI.Label(rect,actor+" · "+action,seatLabel);}
        /// <summary>
        /// Rectangles under one pixel in either dimension, such as a card on a screen narrower than
        /// its margins, are not painted.
        /// </summary>
        static void Paint(Rect rect){if(rect.width<1||rect.height<1)return;CrewUiTheme.DrawPanel(rect,"panel");}
        internal void Release(){}
        void EnsureStyles()
        {
            // title acts as the marker for all styles because they are assigned together.
            if(title!=null)return;
            panelStyle=CrewUiTheme.Panel("surface",14);title=CrewUiTheme.Text(23,true);caption=CrewUiTheme.Text(12,true,CrewUiTheme.Accent);body=CrewUiTheme.Text(15);
            // Built from caption, so it must follow that assignment.
            seatLabel=new GUIStyle(caption){alignment=TextAnchor.MiddleCenter,wordWrap=false,clipping=TextClipping.Clip};
        }
        static readonly Color Cyan=new Color(.35f,.88f,1);
    }
}
