// Website-only guided preview. It keeps the normal bridge, seats and
// avatars, then drives one Round cycle locally: draft, ballot,
// the reveal, score card and camera focus.
using CyneDex.Online;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace CyneDex.Presentation
{
    public sealed class HowToPlayStudio : MonoBehaviour
    {
        /// <summary>
        /// Used both as the drafted question in step 1 and as the ballot question.
        /// </summary>
        const string Question =
            "Ce ai face dacă ai avea o zi liberă pe Pământ?";
        ShipPreviewController ship;
        CrewTerminalView terminal;
        CrewGroupReveal reveal;
        readonly MatchHologram hologram = new();
        /// <summary>
        /// row holds the front seats sorted left to right; index i is the seat of respondents[i].
        /// </summary>
        ShipMatch match; Transform[] row; VoteChoice[] ballot;
        /// <summary>
        /// step runs from 1 to 5; revealing holds the running reveal so a later Show can stop it.
        /// </summary>
        int step = 1; Coroutine revealing;

        IEnumerator Start()
        {
            yield return SceneManager.LoadSceneAsync("ShipPreview", LoadSceneMode.Additive);
            yield return null;
            // Making ShipPreview active means objects created after this, such as new GameObjects,
            // belong to that scene.
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("ShipPreview"));
            // Without a controller the studio stays idle, because Update and OnGUI both return
            // while ship is null.
            ship=FindFirstObjectByType<ShipPreviewController>(); if (ship==null) yield break;
            ship.GetComponent<ShipOnlineController>().enabled=false;
            ship.GetComponent<ShipMenuDance>()?.Hide();
            ship.CleanCapture=true; ship.IsTurnDemoActive=true;
            var audio=ship.GetComponent<ShipAudioDirector>(); if (audio!=null) audio.ShowQuickControls=false;
            terminal=gameObject.AddComponent<CrewTerminalView>();
            terminal.Build(ship.previewCamera,0,true,audio);
            // A ballot submitted on the terminal replaces the default votes and jumps to the
            // confirmed step.
            terminal.BallotRequested += votes=>{ ballot=votes; Show(3); };
            reveal=gameObject.AddComponent<CrewGroupReveal>();
            row=ship.seats.Where(seat=>seat.position.z>0).OrderBy(seat=>seat.position.x).ToArray();
            match=new ShipMatch { mode="THREE_RESPONDENTS", turnId="website-guide",
                askingTeam="BLUE", round=1, half=1, question=Question,
                respondents=new[] {
                    new RespondentAnswer { respondentId="guide-1",
                        answer="M-aș duce la mare. Mi-e dor de apă care nu plutește prin cabină." },
                    new RespondentAnswer { respondentId="guide-2",
                        answer="Aș dormi până târziu, apoi aș ieși cu prietenii la o pizza." },
                    new RespondentAnswer { respondentId="guide-3",
                        answer="Primul lucru? Un duș lung. Fără să număr fiecare picătură." } },
                scoreboard=new Scoreboard { totalRounds=3, completedHalves=6,
                    winnerTeam="BLUE", finishReason="ROUNDS",
                    rows=new[]{ new ScoreRow { team="BLUE", points=5 }, new ScoreRow { team="RED", points=2 } },
                    players=new[]{
                        new PlayerScoreRow{nickname="Mara",team="BLUE",points=7,correctGuesses=8,incorrectGuesses=1},
                        new PlayerScoreRow{nickname="Radu",team="BLUE",points=3,correctGuesses=6,incorrectGuesses=3},
                        new PlayerScoreRow{nickname="Alex",team="RED",points=3,correctGuesses=6,incorrectGuesses=3},
                        new PlayerScoreRow{nickname="Eva",team="RED",points=1,correctGuesses=5,incorrectGuesses=4}}}};
            // Default votes, HUMAN, HUMAN, AI, so steps 3 and 4 work without voting first.
            ballot=match.respondents.Select((r,i)=>new VoteChoice{respondentId=r.respondentId,
                choice=i==2 ? "AI" : "HUMAN"}).ToArray();
            foreach (var r in match.respondents) r.voteEligible=true;
            Show(1);
            Debug.Log("How to play studio: keys 1–5 select steps; F9 saves PNG to Screenshots/HowToPlay. No server required.");
        }

        void Update()
        {
            var key=Keyboard.current; if (ship==null || key==null) return;
            if (key.digit1Key.wasPressedThisFrame) Show(1);
            if (key.digit2Key.wasPressedThisFrame) Show(2);
            if (key.digit3Key.wasPressedThisFrame) Show(3);
            if (key.digit4Key.wasPressedThisFrame) Show(4);
            if (key.digit5Key.wasPressedThisFrame) Show(5);
            if (key.f9Key.wasPressedThisFrame)
            {
                // In the editor the folder is under the working directory; in a player it is under
                // persistentDataPath.
                string folder=Path.Combine(Application.isEditor
                    ? Directory.GetCurrentDirectory() : Application.persistentDataPath,
                    "Screenshots","HowToPlay");
                Directory.CreateDirectory(folder);
                // Step number plus a millisecond timestamp keeps captures from overwriting each
                // other; the 2 doubles the resolution.
                string file=Path.Combine(folder,$"step-{step}-{System.DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
                // The capture is written later in the frame, so the log only says it was
                // requested.
                ScreenCapture.CaptureScreenshot(file, 2);
                Debug.Log("Guide photo requested: "+file);
            }
        }

        void Show(int next)
        {
            // Stops and closes any running reveal first, so steps can be picked in any order.
            if (revealing!=null) StopCoroutine(revealing); revealing=null; reveal.Close(); step=next;
            terminal.SetMonitorVisible(step<4); terminal.SetScore("Runda 1 / 3 · Jumătatea 1 / 2");
            string[] names={"1 · Crew A7F2","2 · Crew C9D1","3 · Crew E4B8"};
            if (step==1) { terminal.EditQuestion(); terminal.PreviewDraft(Question); terminal.LockInput(); }
            else if (step<4) {
                // Step 2 opens an editable ballot with no votes filled in; step 3 shows the stored
                // votes. The turn id suffix differs between the two.
                terminal.Ballot(match.turnId+(step==2?"-choose":"-confirmed"),Question,
                    match.respondents,names,step==3?ballot:null,step==2);
                terminal.SetOnlinePending(false);
            }
            if (step<4) ship.FocusTerminal(terminal.Screen);
            else if (step==4)
            {
                // +1 for each vote that matches the true identity (first HUMAN, the rest AI), -1
                // otherwise; the default ballot gives +1 -1 +1 = 1.
                match.result=new TurnResult{teamPoints=ballot.Select((v,i)=>v.choice==(i==0?"HUMAN":"AI")?1:-1).Sum(),
                    respondents=match.respondents.Select((r,i)=>new RespondentResult{
                        respondentId=r.respondentId,
                        nickname=i==0?"Alex":i==1?"Nova":"Flint",
                        identity=i==0?"HUMAN":"AI",
                        appearance=i==0?WireAppearance.FromLocal(AvatarAppearance.DefaultMini):null}).ToArray()};
                // The seat lookup maps a respondent id to the seat at the same index in row.
                revealing=StartCoroutine(reveal.Play(ship,ship.GetComponent<ShipAudioDirector>(),match,
                    id=>row[System.Array.FindIndex(match.respondents,r=>r.respondentId==id)]));
            }
            else ship.Overview();
        }

        void OnGUI()
        {
            using (CrewUiTheme.Use()) {
            if (ship==null) return;
            // Step 5 draws the final scoreboard on every GUI event; the empty callback makes its
            // button do nothing.
            if (step==5) hologram.Final(match.scoreboard,"BLUE",false,()=>{},"Revanșă");
            }
        }
        void OnDestroy() => hologram.Release();
    }
}
