/*
 * Shows one floating card per respondent answer above that respondent's seat. Each card lets the
 * local player mark the answer "HUMAN" or "AI", and a confirm button raises Confirmed with the
 * finished ballot. Show fills the card list, and OnGUI redraws every frame while shown.
 * SetPending, Hide and Clear drive the state. A click on confirm sets pending, which locks every
 * button until the caller calls SetPending(false). An optional preview timer set by
 * StartPreviewVoteTimer adds a countdown and, in its last 5 seconds, a full-screen alert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyneDex.Online;
using UnityEngine;

namespace CyneDex.Presentation
{
    internal sealed class CrewResponseHolograms : MonoBehaviour
    {
        private readonly List<Card> cards = new List<Card>();
        private string turn, question;
        private Camera camera;
        private bool eligible, submitted, pending, shown;
        /// <summary>
        /// previewVoteEnd is a realtime deadline, and 0 means no timer is running.
        /// </summary>
        private double previewVoteEnd;
        private float previewVoteDuration;
        private GUIStyle panel, title, body, button, selectedButton, confirmButton, small;
        internal void StartPreviewVoteTimer(float seconds)
        {
            // The one-second floor also keeps the division that turns the remaining time into a
            // progress fraction away from zero.
            previewVoteDuration = Mathf.Max(1, seconds);
            previewVoteEnd = Time.realtimeSinceStartupAsDouble + previewVoteDuration;
        }
        internal event Action<VoteChoice[]> Confirmed;
        /// <summary>
        /// A ballot is complete only when at least one card is vote-eligible and every eligible
        /// card holds "HUMAN" or "AI".
        /// </summary>
        internal bool HasCompleteBallot => eligible && !submitted && !pending && cards.Any(c => c.Response.voteEligible) && cards.Where(c => c.Response.voteEligible).All(c => c.Choice is "HUMAN" or "AI");

        internal void Show(Camera camera, string turnId, string question, RespondentAnswer[] responses, string[] names,
            Func<string, Transform> findSeat, VoteChoice[] ownVotes, bool eligible, RespondentResult[] earlyReveals = null)
        {
            this.camera = camera; this.question = question; shown = true;
            this.eligible = eligible; submitted = ownVotes?.Length > 0;
            // Cards are rebuilt only when the turn or the respondent ID order changes. A repeated
            // Show for the same turn therefore keeps the choices the player has already made.
            // names must be at least as long as responses.
            if (turn != turnId || cards.Count != responses.Length ||
                !cards.Select(c => c.Response.respondentId).SequenceEqual(responses.Select(r => r.respondentId)))
            {
                cards.Clear(); turn = turnId;
            }
            for (int i = 0; i < responses.Length; i++)
            {
                if (i >= cards.Count) cards.Add(new Card());
                var card = cards[i]; card.Response = responses[i];
                // A timed-out respondent named in earlyReveals shows that reveal's nickname
                // instead of names[i].
                var noAnswer = earlyReveals?.FirstOrDefault(r => r.respondentId == responses[i].respondentId && r.timedOut);
                card.Name = noAnswer?.nickname ?? names[i]; card.Seat = findSeat(responses[i].respondentId);
                // Once submitted, choices come from ownVotes, and a respondent with no matching
                // vote gets null. Before submission, earlier choices stay as they were.
                if (submitted) card.Choice = ownVotes.FirstOrDefault(v => v.respondentId == responses[i].respondentId)?.choice;
            }
        }

        internal void SetPending(bool value) { pending = value; }
        internal void Hide() { shown = false; }
        internal void Clear()
        {
            Hide(); cards.Clear(); turn = null;
            // Resetting previewVoteEnd to 0 turns off the countdown and the alert.
            pending = submitted = eligible = false; previewVoteEnd = 0;
        }

        private Vector3 Anchor(Card card)
        {
            // A seat with no Head falls back to a point 1.7 units above the seat. The card then
            // anchors a further 0.48 units higher.
            var head = card.Seat?.GetComponent<SpaceBuddySeatPreview>()?.Head;
            var point = head != null ? head.position : card.Seat.position + Vector3.up * 1.7f;
            return camera.WorldToScreenPoint(point + Vector3.up * .48f);
        }

        private void OnGUI()
        {
            // The theme scope is disposed when OnGUI exits, the early return included.
            using var theme = CrewUiTheme.Use();
            if (!shown || camera == null || cards.Count == 0) return;
            Styles(); double voteSeconds = Math.Max(0, previewVoteEnd - Time.realtimeSinceStartupAsDouble);
            // The alert flashes only while the local player still has to vote.
            if (previewVoteEnd > 0 && eligible && !submitted && !pending && voteSeconds <= 5) CrewPhaseTimer.DrawScreenAlert();
            // Scale is 1 at a 900 px screen height: 1080 px gives 1.2, and 600 px gives 0.667,
            // which is clamped up to 0.75.
            float scale = Mathf.Clamp(Screen.height / 900f, .75f, 1.25f);
            float w = Mathf.Min(278 * scale, (Screen.width - 64) / 3f);
            title.fontSize = Mathf.RoundToInt(17 * scale); body.fontSize = Mathf.RoundToInt(15 * scale);
            button.fontSize = selectedButton.fontSize = Mathf.RoundToInt(15 * scale); small.fontSize = Mathf.RoundToInt(12 * scale);
            // Cards without a seat are dropped. The rest are sorted by screen x, so lane indexes
            // follow their order on screen.
            var laneCards = cards.Where(c => c.Seat != null).OrderBy(c => Anchor(c).x).ToArray();
            GUI.Label(new Rect(25, 18, Screen.width - 50, 54 * scale), question ?? "", title);
            foreach (var card in laneCards)
            {
                // An anchor behind the camera (z ≤ 0) is skipped, but that card still takes up its
                // lane.
                var point = Anchor(card); if (point.z <= 0) continue;
                float padding = 14 * scale, cardContentWidth = w - padding * 2 - 10;
                string display = card.Response.answer ?? "Nu a răspuns";
                float measuredHeight = body.CalcHeight(new GUIContent(display), cardContentWidth);
                // The answer area shows between 24 and 88 scaled pixels of text, and longer
                // answers scroll.
                float visibleHeight = Mathf.Clamp(measuredHeight, 24 * scale, 88 * scale);
                float h = visibleHeight + 83 * scale;
                int index = Array.IndexOf(laneCards, card); float lane = (float)Screen.width / laneCards.Length;
                // The screen is split into equal lanes, and each card stays inside its own lane
                // with 8 px margins. At 1920 px with three cards, each lane is 640 px wide, w is
                // 333.6, and card 1's x stays within 648 to 938.4.
                float x = Mathf.Clamp(point.x - w / 2, index * lane + 8, (index + 1) * lane - w - 8);
                // Screen coordinates count y from the bottom and GUI coordinates from the top,
                // hence the flip. The card sits 100 scaled pixels above the head, clamped below
                // the question and above the footer.
                float y = Mathf.Clamp(Screen.height - point.y - h - 100 * scale, 74 * scale, Screen.height - h - 125 * scale);
                var rect = new Rect(x, y, w, h);
                var oldColor = GUI.color; GUI.color = new Color(.46f, .77f, 1, .65f);
                // A connector runs from the card's bottom edge down to the head, finished with two
                // 8 px strokes that form an arrowhead.
                float seatY = Screen.height - point.y; var start = new Vector2(Mathf.Clamp(point.x, x + 18 * scale, rect.xMax - 18 * scale), rect.yMax - 2);
                var end = new Vector2(point.x, seatY - 5 * scale); Line(start, end);
                var normal = (end - start).normalized; var side = new Vector2(-normal.y, normal.x);
                Line(end - normal * 8 * scale + side * 4 * scale, end); Line(end - normal * 8 * scale - side * 4 * scale, end);
                GUI.color = oldColor; GUI.Box(rect, GUIContent.none, panel);
                GUI.Label(new Rect(x + padding, y + 8 * scale, w - padding * 2, 24 * scale), card.Name, title);
                var textArea = new Rect(x + padding, y + 34 * scale, w - padding * 2, visibleHeight);
                card.Scroll = GUI.BeginScrollView(textArea, card.Scroll,
                    new Rect(0, 0, cardContentWidth, Mathf.Max(visibleHeight, measuredHeight)));
                GUI.Label(new Rect(0, 0, cardContentWidth, Mathf.Max(visibleHeight, measuredHeight)), display, body);
                GUI.EndScrollView();
                var row = new Rect(x + padding, rect.yMax - 39 * scale, w - padding * 2, 29 * scale);
                // Answers that are not vote-eligible get a timeout note and no buttons.
                if (!card.Response.voteEligible)
                {
                    GUI.Label(row, "Timp expirat · −1 punct personal", small);
                    continue;
                }
                // Choice buttons are greyed out when the player is ineligible, has submitted, or
                // is waiting for the send to finish. The previous GUI.enabled value is restored
                // afterwards.
                bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && eligible && !submitted && !pending;
                float half = (row.width - 8 * scale) / 2;
                if (ChoiceButton(new Rect(row.x, row.y, half, row.height), "OM", card.Choice == "HUMAN")) card.Choice = "HUMAN";
                if (ChoiceButton(new Rect(row.xMax - half, row.y, half, row.height), "AI", card.Choice == "AI")) card.Choice = "AI";
                GUI.enabled = wasEnabled;
            }
            int total = cards.Count(c => c.Response.voteEligible);
            int chosen = cards.Count(c => c.Response.voteEligible && c.Choice != null);
            var footer = new Rect(Screen.width / 2f - 180*scale, Screen.height - 74*scale, 360*scale, 48*scale);
            if (eligible && !submitted && total > 0) CrewUiTheme.Progress(new Rect(footer.x + 12*scale, footer.y - 12*scale, footer.width - 24*scale, 5*scale), (float)chosen / total);
            // The footer button appears for eligible players or for players who have already
            // submitted. Everyone else sees the opposing-team label.
            if (eligible || submitted)
            {
                bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && HasCompleteBallot;
                bool showTimer = previewVoteEnd > 0 && !submitted && !pending;
                string action = submitted ? "BULETIN ÎNREGISTRAT" : pending ? "SE TRIMITE…" :
                    $"CONFIRMĂ · {chosen}/{total}" + (showTimer ? $" · {Mathf.Ceil((float)voteSeconds):00}s" : "");
                if (GUI.Button(footer, action, confirmButton))
                {
                    // pending is set before the event fires. This locks the buttons and switches
                    // the label to the sending text until the caller resets it.
                    pending = true;
                    Confirmed?.Invoke(cards.Where(c => c.Response.voteEligible)
                        .Select(c => new VoteChoice { respondentId = c.Response.respondentId, choice = c.Choice }).ToArray());
                }
                GUI.enabled = wasEnabled;
                if (showTimer)
                {
                    var bar = new Rect(footer.x + 14 * scale, footer.yMax - 9 * scale, footer.width - 28 * scale, 4 * scale);
                    // The bar shows the fraction of the preview time still left.
                    float t = (float)(voteSeconds / previewVoteDuration);
                    CrewUiTheme.Progress(bar, t, voteSeconds <= 5 ? new Color(1, .22f, .28f) : null);
                }
            }
            else GUI.Label(footer, "Echipa adversă votează…", title);
        }

        private static void Line(Vector2 from, Vector2 to)
        {
            var old = GUI.matrix; var delta = to - from;
            // Rotates the GUI matrix around the start point so that a 1 px high texture with the
            // line's length lies along the segment. The old matrix is then restored.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
            GUI.DrawTexture(new Rect(from.x, from.y, delta.magnitude, 1), Texture2D.whiteTexture);
            GUI.matrix = old;
        }

        private bool ChoiceButton(Rect rect, string text, bool selected) =>
            GUI.Button(rect, (selected ? "✓ " : "") + text, selected ? selectedButton : button);

        private void Styles()
        {
            // Styles are built once. OnGUI overwrites most of their font sizes every frame, but
            // not the confirm button's.
            if (panel != null) return;
            panel = CrewUiTheme.Panel("card", 14);
            title = CrewUiTheme.Text(22, true, CrewUiTheme.Accent); title.alignment = TextAnchor.MiddleCenter;
            body = CrewUiTheme.Text(16, false);
            button = CrewUiTheme.Button(false, 17);
            selectedButton = CrewUiTheme.Button(true, 17);
            confirmButton = CrewUiTheme.Button(true, 20);
            small = new GUIStyle(body) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
        }

        /// <summary>
        /// Holds the per-answer state that persists between frames. Choice stays null until the
        /// player picks a side.
        /// </summary>
        private sealed class Card { internal RespondentAnswer Response; internal string Name, Choice; internal Transform Seat; internal Vector2 Scroll; }
    }
}
