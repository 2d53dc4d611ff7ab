/*
 * Runs a whole six-half match locally, without a server, so the terminal and hologram UI can be
 * viewed: teams take turns asking, and each turn has one typed answer and two scripted ones.
 * Control moves through coroutines. Restart resets the scoreboard. BeginTurn builds a ShipMatch
 * and moves the camera to the asking terminal. Submit moves the phase from QUESTION to ANSWER to
 * VOTE, and Vote scores the ballot in Reveal. The phase string and the transitioning flag gate
 * Submit and Vote, Update drives the terminal countdowns, and OnGUI draws the status hologram and
 * its buttons.
 */
using CyneDex.Online;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyneDex.Presentation{
/// <summary>Local, server-free art harness for the one-at-a-time Crew and hologram UI.</summary>
public sealed class LocalTurnDemo:MonoBehaviour{
 /// <summary>
 /// Index 0 is the BLUE terminal and index 1 the RED one, matching the team numbers that Asking and
 /// Responding return.
 /// </summary>
 readonly CrewTerminalView[] terminals=new CrewTerminalView[2];
 readonly MatchHologram hologram=new MatchHologram();
 readonly Dictionary<string,Transform> seats=new Dictionary<string,Transform>();
 /// <summary>
 /// phase holds QUESTION, ANSWER, VOTE, REVEAL or FINISHED, and halfIndex counts halves from 0 to
 /// 5, two per round.
 /// </summary>
 ShipPreviewController cameraRig;ShipAudioDirector audio;ShipMatch match;bool running,transitioning,showingExample,submitted;string phase;int halfIndex;
 CrewGroupReveal reveal;CrewResponseHolograms responseHolograms;
 /// <summary>
 /// phaseEnds is a realtimeSinceStartup deadline. It stays 0 until the first clock starts, and
 /// Update and OnGUI treat 0 as no clock.
 /// </summary>
 const double PreviewPhaseSeconds=15d;double phaseEnds;bool previewExpired;
 /// <summary>
 /// Teams swap every half: halfIndex 0 and 2 have BLUE (0) asking, while 1 and 3 have RED asking.
 /// </summary>
 int Asking=>halfIndex%2;int Responding=>1-Asking;Scoreboard board;
 void Start(){cameraRig=GetComponent<ShipPreviewController>();audio=GetComponent<ShipAudioDirector>();
  // Ballots confirmed on the response holograms always count for the team that is asking now.
  reveal=gameObject.AddComponent<CrewGroupReveal>();responseHolograms=gameObject.AddComponent<CrewResponseHolograms>();responseHolograms.Confirmed+=votes=>Vote(Asking,votes);cameraRig.IsTurnDemoActive=true;
  // team copies the loop index so each handler keeps its own terminal number, and opening a
  // terminal restarts the whole match.
  for(int a=0;a<2;a++){int team=a;terminals[a]=gameObject.AddComponent<CrewTerminalView>();terminals[a].Build(cameraRig.previewCamera,a,true,audio);terminals[a].SubmitRequested+=()=>Submit(team);terminals[a].BallotRequested+=ballot=>Vote(team,ballot);terminals[a].OpenRequested+=()=>{cameraRig.IsTurnDemoActive=true;Restart();};}Restart();}

 /// <summary>
 /// Stopping coroutines first keeps a transition that is still running from carrying on against the
 /// new board.
 /// </summary>
 void Restart(){StopAllCoroutines();halfIndex=0;board=new Scoreboard{totalRounds=3,rows=new[]{new ScoreRow{team="BLUE"},new ScoreRow{team="RED"}},players=new[]{
   new PlayerScoreRow{team="BLUE",nickname="Radu"},new PlayerScoreRow{team="BLUE",nickname="Ioana"},
   new PlayerScoreRow{team="RED",nickname="Dinu"},new PlayerScoreRow{team="RED",nickname="Mara"}}};StartCoroutine(BeginTurn(false));}

 /// <summary>
 /// transitioning stays true until the camera reaches the asking terminal, so submits and votes
 /// sent during the move are ignored.
 /// </summary>
 IEnumerator BeginTurn(bool blackout){transitioning=true;running=true;showingExample=false;reveal.Close();responseHolograms.Clear();foreach(var terminal in terminals)terminal.SetMonitorVisible(true);
  // With blackout, BuildTurn is passed to Reshuffle as a callback; the first turn after Restart
  // builds at once.
  if(blackout)yield return cameraRig.Reshuffle(BuildTurn);else BuildTurn();
   yield return cameraRig.ApproachTerminal(terminals[Asking].Screen);terminals[Asking].EditQuestion();StartPreviewClock();transitioning=false;}

 /// <summary>
 /// Seats get new participant ids every turn, so the map is cleared before it is filled again.
 /// </summary>
 void BuildTurn(){seats.Clear();string team=Asking==0?"BLUE":"RED";
  // round and half come from halfIndex; for example, 3 gives round 2, half 2.
  match=new ShipMatch{mode="THREE_RESPONDENTS",turnId=Guid.NewGuid().ToString(),askingTeam=team,round=halfIndex/2+1,half=halfIndex%2+1,scoreboard=board};
  var roster=new List<CrewMember>();
  // Seats with negative z form side 0 (BLUE) and the rest form side 1 (RED), each sorted by x.
  for(int side=0;side<2;side++){var sitting=cameraRig.seats.Where(s=>s!=null&&((s.position.z<0)?0:1)==side).OrderBy(s=>s.position.x).ToArray();
    for(int i=0;i<sitting.Length;i++){var id=Guid.NewGuid().ToString();roster.Add(new CrewMember{participantId=id,displayName="Crew "+id.Substring(0,4),team=side==0?"BLUE":"RED"});seats[id]=sitting[i];}}
  match.participants=roster.ToArray();match.questionerId=roster.First(p=>p.team==team).participantId;
  // Every member of the other team becomes a respondent. Later steps index respondents 0 to 2 and
  // Vote needs three choices, so the opposing side must have at least three seats.
  match.respondents=roster.Where(p=>p.team!=team).Select(p=>new RespondentAnswer{respondentId=p.participantId,voteEligible=true}).ToArray();
  phase="QUESTION";submitted=false;foreach(var t in terminals)t.Waiting("O întrebare pentru toți cei trei adversari.");}

 /// <summary>
 /// Blank drafts, expired clocks and calls made during a transition are dropped.
 /// </summary>
 void Submit(int team){if(!running||transitioning||previewExpired||string.IsNullOrWhiteSpace(terminals[team].Draft))return;
  if(phase=="QUESTION"&&team==Asking){match.question=terminals[team].Draft.Trim();StartCoroutine(ToAnswers());return;}
  // The typed answer always fills respondent 0, the slot that Reveal marks HUMAN, and submitted
  // blocks a second answer.
  if(phase=="ANSWER"&&team==Responding&&!submitted){submitted=match.ownAnswerSubmitted=true;match.respondents[0].answer=terminals[team].Draft.Trim();terminals[team].Waiting("Răspunsul tău este trimis. Celelalte două răspunsuri sunt pregătite.");StartCoroutine(ToVote());}}

 IEnumerator ToAnswers(){transitioning=true;phase="ANSWER";terminals[Asking].Waiting(match.question+Environment.NewLine+Environment.NewLine+"Cei trei adversari răspund.");yield return cameraRig.ApproachTerminal(terminals[Responding].Screen);terminals[Responding].EditAnswer(match.question);StartPreviewClock();audio?.TerminalReady();transitioning=false;}

 /// <summary>
 /// Waits until the answer clock runs out, so voting starts only after the full 15 seconds even
 /// when the answer came early.
 /// </summary>
 IEnumerator ToVote(){transitioning=true;while(Time.realtimeSinceStartupAsDouble<phaseEnds)yield return null;
  // Respondents 1 and 2 get fixed scripted answers, and Reveal scores them as AI.
  match.respondents[1].answer="Aș lua o pauză cu echipa și o cafea.";match.respondents[2].answer="Probabil aș uita ce voiam să fac și m-aș întoarce după telefon.";match.ownAnswerSubmitted=false;phase="VOTE";
  foreach(var terminal in terminals)terminal.SetMonitorVisible(false);
  // The seat lookup returns null for an unknown id instead of throwing.
  responseHolograms.Show(cameraRig.previewCamera,match.turnId,match.question,match.respondents,Names(),id=>seats.TryGetValue(id,out var seat)?seat:null,null,true,null);
  responseHolograms.StartPreviewVoteTimer(15f);cameraRig.FrameCrewVotingRow(Responding);audio?.MessageSent();transitioning=false;}

 void StartPreviewClock(){phaseEnds=Time.realtimeSinceStartupAsDouble+PreviewPhaseSeconds;previewExpired=false;}

 void Update(){
  // Countdowns run only in the two writing phases, and not while the example board is open.
  bool active=running&&!showingExample&&(phase=="QUESTION"||phase=="ANSWER");
  double seconds=Math.Max(0,phaseEnds-Time.realtimeSinceStartupAsDouble);
  // Input is on for the asking team in QUESTION, and for the responding team in ANSWER until it
  // submits. The fraction falls from 1 to 0.
  for(int team=0;team<terminals.Length;team++)terminals[team]?.SetPhaseCountdown(phase,seconds,(float)(seconds/PreviewPhaseSeconds),
   active&&phaseEnds>0,!transitioning&&(phase=="QUESTION"?team==Asking:team==Responding&&!submitted));
  // Expiry fires once per clock: previewExpired is set here and cleared only by StartPreviewClock.
  if(!active||transitioning||previewExpired||seconds>0||phaseEnds<=0)return;
  // Only the team whose turn it is gets locked. The match does not move on, so a restart is
  // needed.
  previewExpired=true;int activeTeam=phase=="QUESTION"?Asking:Responding;
  terminals[activeTeam].LockInput();
  terminals[activeTeam].Waiting("Timp expirat · simulare vizuală.\nRepornește demo-ul pentru o nouă probă.\nÎn jocul online, serverul aplică penalizarea și continuă tura.");
 }

 /// <summary>
 /// Gives one label per respondent in order, a number from 1 followed by that member's display
 /// name.
 /// </summary>
 string[] Names()=>match.respondents.Select((r,i)=>$"{i+1} · "+match.participants.First(p=>p.participantId==r.respondentId).displayName).ToArray();

 /// <summary>
 /// Only the asking team may vote, only in VOTE, and only with exactly three choices.
 /// </summary>
 void Vote(int team,VoteChoice[] votes){if(!running||transitioning||phase!="VOTE"||team!=Asking||votes?.Length!=3)return;match.ownVotes=votes;responseHolograms.Hide();StartCoroutine(Reveal(votes));}

 IEnumerator Reveal(VoteChoice[] votes){transitioning=true;phase="REVEAL";
  // Respondent 0 is always the human and 1 and 2 are AI, and only the human gets the locally saved
  // appearance.
  var results=match.respondents.Select((r,i)=>new RespondentResult{respondentId=r.respondentId,identity=i==0?"HUMAN":"AI",nickname=i==0?(Responding==0?"Radu":"Dinu"):i==1?"Nova":"Flint",
    appearance=i==0?WireAppearance.FromLocal(AvatarAppearance.Load()):null}).ToArray();
  // First requires votes to contain a choice for every respondent id.
  foreach(var result in results)result.identified=votes.First(v=>v.respondentId==result.respondentId).choice==result.identity;
  // Each correct guess scores +1 and each wrong one -1, so points run from -3 to 3; two right and
  // one wrong give 1.
  int points=results.Sum(result=>votes.First(v=>v.respondentId==result.respondentId).choice==result.identity?1:-1);match.result=new TurnResult{respondents=results,teamPoints=points};
  // points always has the same parity as 3, so the halves are exact: points 1 adds 2 correct and 1
  // incorrect to each asking-team player.
  board.rows[Asking].points+=points;foreach(var player in board.players.Where(p=>p.team==match.askingTeam)){player.points+=points;player.correctGuesses+=(3+points)/2;player.incorrectGuesses+=(3-points)/2;}board.completedHalves++;
  foreach(var terminal in terminals)terminal.SetMonitorVisible(false);
  yield return reveal.Play(cameraRig,audio,match,id=>seats.TryGetValue(id,out var seat)?seat:null);transitioning=false;
  // halfIndex 5 is round 3, half 2, the last half. Equal team points end in a draw with no winner.
  if(halfIndex==5){phase="FINISHED";board.winnerTeam=board.rows[0].points==board.rows[1].points?null:board.rows[0].points>board.rows[1].points?"BLUE":"RED";board.finishReason=board.winnerTeam==null?"DRAW":"ROUNDS";}}

 void OnGUI(){using(CrewUiTheme.Use()){
  if(!running||match==null)return;
  // The screen alert shows in the last 5 seconds of a running writing clock.
  if(!transitioning&&!showingExample&&!previewExpired&&(phase=="QUESTION"||phase=="ANSWER")&&phaseEnds>0&&phaseEnds-Time.realtimeSinceStartupAsDouble<=5)CrewPhaseTimer.DrawScreenAlert();
  // The response holograms draw the voting UI, so no status hologram is drawn in VOTE.
  if(phase=="VOTE")return;
  // The final board serves both the finished match and the example view; its button closes the
  // example or starts a rematch.
  if(phase=="FINISHED"||showingExample)hologram.Final(board,"BLUE",true,()=>{if(showingExample)showingExample=false;else Restart();},showingExample?"Înapoi la demo":"Revanșă");
  else{
   if(phase=="VOTE"||phase=="ANSWER")foreach(var r in match.respondents)hologram.Seat(cameraRig.previewCamera,seats[r.respondentId],match.participants.First(p=>p.participantId==r.respondentId).displayName,phase=="VOTE"?"A răspuns":"Răspunde");
   string text=phase=="QUESTION"?"Scrie o întrebare pentru toți cei trei adversari.":phase=="ANSWER"?"Scrie răspunsul propriu. Demo-ul completează celelalte două răspunsuri.":phase=="VOTE"?"Alege OM sau AI pentru fiecare, apoi confirmă buletinul.":MatchHologram.TeamName(match.askingTeam)+" · "+MatchHologram.Points(match.result?.teamPoints??0)+" puncte";
   hologram.Status($"{phase} · Runda {match.round}/3 · Jumătatea {match.half}/2",text,$"Albastru {MatchHologram.Points(board.rows[0].points)} · Roșu {MatchHologram.Points(board.rows[1].points)}",()=>{GUI.enabled=!transitioning;
    // Next half raises halfIndex and starts the turn with the blackout reshuffle. Buttons are
    // disabled while transitioning.
    if(phase=="REVEAL"&&GUILayout.Button("Jumătatea următoare")){halfIndex++;StartCoroutine(BeginTurn(true));}if(GUILayout.Button("Vezi tabela de probă"))showingExample=true;GUI.enabled=true;});}}}

 /// <summary>
 /// Hands the camera back to the art preview: stops the match flow, shows the monitors again and
 /// returns the rig to its overview.
 /// </summary>
 public void StopForArtPreview(){StopAllCoroutines();running=transitioning=false;reveal?.Close();responseHolograms?.Clear();cameraRig.IsTurnDemoActive=false;foreach(var terminal in terminals){terminal.SetMonitorVisible(true);terminal.Idle();}cameraRig.Overview();}

 /// <summary>
 /// cameraRig is null if Start never ran, and then there is nothing to stop.
 /// </summary>
 void OnDisable(){if(cameraRig!=null)StopForArtPreview();}
 void OnDestroy(){hologram.Release();}
}}
