/*
 * Runs an offline rehearsal of a timed round. It loads the ShipPreview scene additively, turns off
 * the online controller, attaches terminal, hologram and reveal components, and feeds them
 * fabricated payloads. Scenario tears down the current state and builds a new payload for each
 * digit key or button. Update watches the phase clock: when the submit window closes, it either
 * publishes answers into a vote or runs the expired-question coroutine. Submit and Vote advance
 * the phases. These share snapshot, phase, sequence, the animation handle and the transitioning
 * flag. Update and OnGUI do nothing until Start has found the ship.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyneDex.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace CyneDex.Presentation
{
    /// <summary>Offline visual rehearsal of a timed round; the online controller stays disabled.</summary>
    public sealed class TimedRoundPreview : MonoBehaviour
    {
        /// <summary>
        /// Length of the question and answer deadlines that Scenario sets.
        /// </summary>
        [Min(3f)] public float previewSeconds = 12f;
        ShipPreviewController ship; CrewTerminalView terminal; CrewResponseHolograms holograms; CrewGroupReveal reveal;
        /// <summary>
        /// Every new or changed payload is passed in through Apply; CanSubmit, Remaining and
        /// Fraction then answer against the given time.
        /// </summary>
        readonly ShipPhaseClock clock = new ShipPhaseClock();
        /// <summary>
        /// timeoutHuman marks scenario 3. transitioning is true while the expired-question
        /// coroutine runs, so Update does not start it again on later frames.
        /// </summary>
        WirePayload snapshot; Transform[] seats; string phase, notice, turn; bool timeoutHuman, transitioning;
        /// <summary>
        /// sequence grows with each fixture, giving unique turn ids and letting the coroutine tell
        /// whether its own Scenario(1) is still the latest.
        /// </summary>
        int sequence; Coroutine animation;
        const string Question="Ce ai face dacă ai avea o zi liberă pe Pământ?";

        /// <summary>
        /// Realtime clock, so the countdown ignores Time.timeScale.
        /// </summary>
        double Now => Time.realtimeSinceStartupAsDouble;

        IEnumerator Start()
        {
            yield return SceneManager.LoadSceneAsync("ShipPreview",LoadSceneMode.Additive);
            // One frame passes before the loaded scene is made active and searched for the ship.
            yield return null; SceneManager.SetActiveScene(SceneManager.GetSceneByName("ShipPreview"));
            ship=FindAnyObjectByType<ShipPreviewController>();
            ship.GetComponent<ShipOnlineController>().enabled=false; ship.GetComponent<ShipMenuDance>()?.Hide();
            ship.CleanCapture=true; ship.IsTurnDemoActive=true; ship.GetComponent<ShipAudioDirector>().ShowQuickControls=false;
            terminal=gameObject.AddComponent<CrewTerminalView>(); terminal.Build(ship.previewCamera,0,true,ship.GetComponent<ShipAudioDirector>()); terminal.SubmitRequested+=Submit;
            holograms=gameObject.AddComponent<CrewResponseHolograms>(); holograms.Confirmed+=Vote;
            reveal=gameObject.AddComponent<CrewGroupReveal>();
            // Only seats with positive z, ordered left to right by x; Seat indexes this array by
            // respondent position, so three seats are needed.
            seats=ship.seats.Where(s=>s!=null&&s.position.z>0).OrderBy(s=>s.position.x).ToArray();
            // The preview opens directly in the voting scenario.
            Scenario(7);
        }

        /// <summary>
        /// Each call yields a new turn id ("preview-1", "preview-2", …) and three eligible
        /// respondents a, b and c.
        /// </summary>
        ShipMatch Fixture(){ turn="preview-"+(++sequence); return new ShipMatch{mode="THREE_RESPONDENTS",turnId=turn,round=1,half=1,askingTeam="BLUE",question=Question,respondents=new[]{new RespondentAnswer{respondentId="a",voteEligible=true},new RespondentAnswer{respondentId="b",voteEligible=true},new RespondentAnswer{respondentId="c",voteEligible=true}}}; }

        /// <summary>
        /// Modes: 1 answer, 2 question, 3 answer with the human absent, 6 AI timeout, and 7
        /// straight to voting.
        /// </summary>
        void Scenario(int mode)
        {
            // Stopping the running coroutine and clearing reveal and holograms keeps scenarios
            // from overlapping. Clearing transitioning tells a pending remap callback that it was
            // superseded.
            if(animation!=null)StopCoroutine(animation); animation=null; transitioning=false; reveal.Close(); holograms.Clear();
            timeoutHuman=mode==3; notice="SIMULARE OFFLINE · date exemplu";
            snapshot=new WirePayload{matchId="preview",match=Fixture()};
            if(mode==7){Publish();return;}
            if(mode==6){
                // The AI-timeout case finishes the turn with no respondents and no reveal,
                // returning the camera to the overview.
                phase="FINISHED"; snapshot.phase=phase; snapshot.match.result=new TurnResult{outcome="AI_TIMEOUT",respondents=Array.Empty<RespondentResult>()};
                clock.Apply(snapshot,Now); terminal.SetMonitorVisible(false); ship.Overview();
                notice="Tura anulată din cauza unei probleme tehnice · fără reveal"; return;
            }
            phase=mode==2?"QUESTION":"ANSWER";
            // With previewSeconds 12, the deadline is 12 s after the simulated server time; both
            // are written as ISO 8601 round-trip strings.
            snapshot.phase=phase; snapshot.serverTime=DateTimeOffset.UtcNow.ToString("O"); snapshot.match.phaseDeadline=DateTimeOffset.UtcNow.AddSeconds(previewSeconds).ToString("O");
            clock.Apply(snapshot,Now); terminal.SetMonitorVisible(true); ship.FocusTerminal(terminal.Screen);
            // In the absent-human case the terminal only waits, because no local answer is
            // expected.
            if(phase=="QUESTION")terminal.EditQuestion(); else if(timeoutHuman)terminal.Waiting("Așteptăm răspunsurile…"); else terminal.EditAnswer(Question);
        }

        void Submit()
        {
            // Submissions after the deadline or with a blank draft are ignored.
            if(!clock.CanSubmit(Now)||string.IsNullOrWhiteSpace(terminal.Draft))return;
            // A submitted question moves on to a fresh answer phase through Scenario(1).
            if(phase=="QUESTION")Scenario(1); else { snapshot.match.ownAnswerSubmitted=true; terminal.Waiting("Răspunsul tău a fost trimis.\nAșteptăm răspunsurile…"); }
        }

        void Update()
        {
            if(ship==null)return; Keyboard key=Keyboard.current;
            // Hotkeys are ignored while typing, so digits reach the draft.
            if(key!=null&&!terminal.IsTyping)
            {
                if(key.digit1Key.wasPressedThisFrame)Scenario(1);
                if(key.digit2Key.wasPressedThisFrame)Scenario(2);
                if(key.digit3Key.wasPressedThisFrame)Scenario(3);
                if(key.digit7Key.wasPressedThisFrame)Scenario(7);
                if(key.digit6Key.wasPressedThisFrame)Scenario(6);
                // Only serverTime is refreshed; the deadline and ownAnswerSubmitted stay as they
                // were, so the countdown continues.
                if(key.digit4Key.wasPressedThisFrame&&phase is "QUESTION" or "ANSWER"){snapshot.serverTime=DateTimeOffset.UtcNow.ToString("O");clock.Apply(snapshot,Now);notice="SYNC simulat · termenul și răspunsul trimis sunt păstrate";}
                if(key.digit5Key.wasPressedThisFrame){Scenario(1);notice="Reset în ANSWER simulat · termen nou, răspunsurile vechi eliminate";}
            }
            // Publish switches the phase to VOTE, so an expired answer phase is handled once;
            // transitioning prevents repeats for an expired question.
            if(!transitioning&&phase is "QUESTION" or "ANSWER"&&!clock.CanSubmit(Now))
            {
                terminal.LockInput();
                if(phase=="ANSWER")Publish(); else animation=StartCoroutine(ExpiredQuestion());
            }
        }
        IEnumerator ExpiredQuestion()
        {
            transitioning=true; notice="Întrebarea nu a fost trimisă · Albastru −1 punct (simulare)"; terminal.Waiting(notice); yield return new WaitForSecondsRealtime(2f);
            // The handle is cleared before the reshuffle because Scenario(1) inside it would
            // otherwise stop the coroutine that is running it. A scenario chosen meanwhile clears
            // transitioning, so the remap then keeps it, and the closing notice is set only while
            // the remap's own Scenario(1) is the latest.
            animation=null; int remapped=-1; yield return ship.Reshuffle(()=>{if(transitioning){Scenario(1);remapped=sequence;}}); if(sequence==remapped)notice="Jumătate nouă · remapare simulată"; transitioning=false;
        }
        /// <summary>
        /// Maps a respondent to the seat at the same index, for example "a" to seats[0].
        /// </summary>
        Transform Seat(string id)=>seats[Array.FindIndex(snapshot.match.respondents,r=>r.respondentId==id)];

        void Publish()
        {
            // A null deadline leaves the clock inactive during voting.
            phase=snapshot.phase="VOTE"; snapshot.match.phaseDeadline=null; clock.Apply(snapshot,Now);
            var rows=snapshot.match.respondents;
            // In the absent-human case the first respondent has no answer and loses vote
            // eligibility, so ShipBallotRules.Targets leaves two ballot targets.
            rows[0].answer=timeoutHuman?null:"La mare. Mi-e dor de apă care nu plutește prin cabină.";rows[0].voteEligible=!timeoutHuman;
            rows[1].answer="Aș dormi până târziu, apoi aș ieși la o pizza cu prietenii.";
            rows[2].answer="Un duș lung. Fără să număr fiecare picătură.";
            terminal.SetMonitorVisible(false); ship.FrameCrewVotingRow(1);
            snapshot.match.earlyReveals=timeoutHuman?new[]{HumanTimeout()}:Array.Empty<RespondentResult>();
            holograms.Show(ship.previewCamera,turn,Question,rows,new[]{"1 · Crew A7F2","2 · Crew C9D1","3 · Crew E4B8"},Seat,null,true,snapshot.match.earlyReveals);
            if(timeoutHuman)
            {
                // The absent human's identity is revealed right away instead of waiting for the
                // vote.
                snapshot.match.earlyReveals=new[]{HumanTimeout()}; reveal.ShowEarly(ship,snapshot.match.earlyReveals,Seat);
            }
        }
        RespondentResult HumanTimeout()=>new RespondentResult{respondentId="a",identity="HUMAN",nickname="Alex",identified=true,timedOut=true,appearance=WireAppearance.FromLocal(AvatarAppearance.DefaultMini)};

        void Vote(VoteChoice[] votes)
        {
            // Incomplete ballots are dropped: one HUMAN or AI choice per eligible respondent with
            // no repeated ids.
            if(!ShipBallotRules.Complete(snapshot.match.respondents,votes))return;
            snapshot.match.ownVotes=votes; holograms.Hide(); phase=snapshot.phase="REVEAL";
            // Index 0 is the human. A respondent counts as identified when it timed out or when
            // its vote matched. With a=HUMAN, b=HUMAN, c=AI, a and c are identified and b is not.
            snapshot.match.result=new TurnResult{outcome="VOTED",respondents=snapshot.match.respondents.Select((r,i)=>new RespondentResult{respondentId=r.respondentId,identity=i==0?"HUMAN":"AI",nickname=i==0?"Alex":i==1?"Nova":"Flint",appearance=i==0?WireAppearance.FromLocal(AvatarAppearance.DefaultMini):null,timedOut=!r.voteEligible,identified=!r.voteEligible||votes.Any(v=>v.respondentId==r.respondentId&&v.choice==(i==0?"HUMAN":"AI"))}).ToArray()};
            // The handle is kept so the next Scenario can stop the reveal.
            animation=StartCoroutine(reveal.Play(ship,ship.GetComponent<ShipAudioDirector>(),snapshot.match,Seat)); notice="Reveal de probă · fețele și numele rămân vizibile";
        }

        void OnGUI()
        {
            // The using block ends the theme scope even on the early return.
            using(CrewUiTheme.Use())
            {
                if(ship==null)return;
                // The timer appears only in the two timed phases.
                if(phase is "QUESTION" or "ANSWER")CrewPhaseTimer.Draw(phase,clock.Remaining(Now),clock.Fraction(Now),clock.Active);
                float w=Mathf.Min(350,Screen.width*.29f); GUILayout.BeginArea(new Rect(12,Screen.height-154,w,148),GUI.skin.box);
                GUILayout.Label(notice); GUILayout.Label("1 Răspuns · 2 Întrebare expirată · 3 Om absent"); GUILayout.Label("4 SYNC · 5 Reset · 6 AI timeout · 7 Vot");
                GUILayout.BeginHorizontal(); if(GUILayout.Button("Răspuns + timer"))Scenario(1); if(GUILayout.Button("Om absent"))Scenario(3); if(GUILayout.Button("Vot"))Scenario(7); GUILayout.EndHorizontal();
                // SYNC matches key 4; Reset matches key 1 and leaves the notice from Scenario in
                // place.
                GUILayout.BeginHorizontal(); if(GUILayout.Button("Întrebare"))Scenario(2); if(GUILayout.Button("SYNC")&&phase is "QUESTION" or "ANSWER"){snapshot.serverTime=DateTimeOffset.UtcNow.ToString("O");clock.Apply(snapshot,Now);notice="SYNC simulat · countdown păstrat";} if(GUILayout.Button("Reset"))Scenario(1); GUILayout.EndHorizontal(); GUILayout.EndArea();
            }
        }
    }
}
