/*
 * Runs the end-of-round reveal for the respondents. It opens each helmet view, waits for every
 * opening to finish and puts up name tags, then plays each answered respondent's reaction before
 * releasing audio focus. ShowEarly can open timed-out human respondents before Play runs. The
 * shared openedIds set stops Play from opening them a second time, and the shared animations
 * counter makes Play wait for those early openings as well. Close stops everything and clears the
 * shared state, and it also runs when the component is disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CyneDex.Online;
using UnityEngine;

namespace CyneDex.Presentation
{
    /// <summary>Coordinates the final three helmet cameras and leaves name tags on.</summary>
    internal sealed class CrewGroupReveal : MonoBehaviour
    {
        private readonly List<HelmetRevealView> opened = new List<HelmetRevealView>();
        private readonly HashSet<string> openedIds = new HashSet<string>();
        private int animations;
        private ShipAudioDirector focusedAudio;

        internal IEnumerator Play(ShipPreviewController cameraRig, ShipAudioDirector audio, ShipMatch match,
            Func<string, Transform> findSeat)
        {
            focusedAudio = audio;
            focusedAudio?.SetRevealFocus(true);
            cameraRig.StopSeatedLook();
            // Frames row 1 when the asking team is BLUE, otherwise row 0.
            cameraRig.FrameCrewRow(match.askingTeam == "BLUE" ? 1 : 0);
            var results = match.result?.respondents ?? Array.Empty<RespondentResult>();
            // Timed-out seats already own their live cameras. Reuse that exact view instead of
            // rebuilding or teleporting it when the group reveal arrives.
            foreach (var result in results)
            {
                if (openedIds.Contains(result.respondentId)) continue;
                var seat = findSeat(result.respondentId); if (seat == null) continue;
                var view = seat.GetComponent<HelmetRevealView>() ?? seat.gameObject.AddComponent<HelmetRevealView>();
                if (result.identity == "HUMAN")
                {
                    var portrait = result.appearance?.ForReveal() ?? AvatarAppearance.DefaultMini;
                    // The face index depends only on whether the respondent was identified.
                    portrait.miniFace = result.identified ? 13 : 7;
                    view.SetPortrait(portrait);
                }
                // Each opening that starts adds one to animations, and Open subtracts it when the
                // reveal finishes.
                opened.Add(view); openedIds.Add(result.respondentId); animations++;
                StartCoroutine(Open(view, result));
            }
            while (animations > 0) yield return null;
            foreach (var result in results)
            {
                // ShowNameTag runs here for every seated respondent, including those opened early
                // that already received a tag from OpenEarly.
                var seat = findSeat(result.respondentId); if (seat == null) continue;
                seat.GetComponent<HelmetRevealView>()?.ShowNameTag(cameraRig.previewCamera, result.nickname,
                    result.identity == "HUMAN",
                    result.timedOut ? "Timp expirat · −1 punct personal" : null);
            }
            // hold is the wait before focus is released: at least 0.25 s, or the longest spoken
            // reaction plus 0.12 s, so reactions of 1.3 and 0.8 s give 1.42 s.
            var hold = 0.25f;
            foreach (var result in results)
            {
                // Timed-out respondents get no outcome, mood or spoken reaction.
                if (result.timedOut) continue;
                var rejected = !result.identified;
                var preview = findSeat(result.respondentId)?.GetComponent<SpaceBuddySeatPreview>();
                preview?.Helmet?.SetAiOutcome(!rejected);
                // Unidentified respondents turn angry, while identified ones raise their hands.
                preview?.Idle?.SetActivity(rejected
                    ? CrewActivity.Angry : CrewActivity.HandsUp);
                var spokenDuration = audio?.RespondentReaction(result.identity == "HUMAN",
                    result.appearance?.head == 1, rejected) ?? 0f;
                hold = Mathf.Max(hold, spokenDuration + 0.12f);
            }
            yield return new WaitForSeconds(hold);
            focusedAudio?.SetRevealFocus(false); focusedAudio = null;
        }

        private IEnumerator Open(HelmetRevealView view, RespondentResult result)
        {
            yield return view.Reveal(result.identity == "HUMAN"); animations--;
        }

        /// <summary>Countdown expiry is immediately more important than the answer reveal.</summary>
        internal void ShowEarly(ShipPreviewController ship, RespondentResult[] results,
            Func<string, Transform> findSeat)
        {
            var respondents = results ?? Array.Empty<RespondentResult>();
            foreach (var result in respondents)
            {
                // Only timed-out humans open early; openedIds.Add returns false for an id already
                // opened, which skips duplicates.
                if (!result.timedOut || result.identity != "HUMAN" || !openedIds.Add(result.respondentId)) continue;
                var seat = findSeat(result.respondentId);
                // The id is released when no seat is found, so a later Play can still open it.
                if (seat == null) { openedIds.Remove(result.respondentId); continue; }
                var view = seat.GetComponent<HelmetRevealView>() ?? seat.gameObject.AddComponent<HelmetRevealView>();
                view.SetPortrait(result.appearance?.ForReveal() ?? AvatarAppearance.DefaultMini);
                opened.Add(view); animations++;
                StartCoroutine(OpenEarly(view, result, ship.previewCamera));
            }
        }

        private IEnumerator OpenEarly(HelmetRevealView view, RespondentResult result, Camera camera)
        {
            // Yielding the nested Open waits for the reveal and its counter decrement before the
            // tag is shown.
            yield return Open(view, result);
            view.ShowNameTag(camera, result.nickname, true, "Timp expirat · −1 punct personal");
        }

        internal void Close()
        {
            // This also stops a running Play, so animations is reset to zero rather than left
            // counting.
            StopAllCoroutines();
            focusedAudio?.SetRevealFocus(false); focusedAudio = null;
            foreach (var view in opened) if (view != null) view.Close();
            opened.Clear();
            openedIds.Clear();
            animations = 0;
        }

        /// <summary>
        /// Disabling the object tears the reveal down as well.
        /// </summary>
        private void OnDisable() => Close();
    }
}
