/*
 * Shows one question with three crew answers in a scrolling panel and lets the player mark each
 * votable answer as HUMAN or AI. Build creates the panel, the scroll view and three reusable cards
 * once, and Show must come after it; Show can then be called repeatedly to fill and lay out the
 * cards for a turn. Selections live in the choices array, which Show keeps across refreshes of the
 * same turn and targets. Select updates that array and raises Changed, and RefreshButtons restyles
 * the cards from it. SetPending locks the buttons and blocks Complete while it is set, and
 * Complete and Choices let the owner read a finished ballot.
 */
using System;
using System.Linq;
using CyneDex.Online;
using UnityEngine;
using UnityEngine.UI;

namespace CyneDex.Presentation
{
    internal sealed class CrewBallotView : MonoBehaviour
    {
        /// <summary>
        /// Fixed at three cards; Show lays out exactly three responses and pairs them with cards by
        /// position.
        /// </summary>
        private readonly Card[] cards = new Card[3];
        /// <summary>
        /// One entry per vote target, in the order ShipBallotRules.Targets returns; null until the
        /// first Show, and a null choice means no pick yet.
        /// </summary>
        private VoteChoice[] choices;
        private bool canVote;
        private bool pending;
        private bool submittedBallot;
        private string turn;
        private Font font;
        private RectTransform content;
        private Text prompt;

        internal event Action Changed;
        /// <summary>
        /// True only when voting is open, nothing is pending, there is at least one target and
        /// every target holds HUMAN or AI; a single unpicked target keeps it false.
        /// </summary>
        internal bool Complete => canVote && !pending && choices is { Length: > 0 } &&
            choices.All(vote => vote.choice is "HUMAN" or "AI");
        /// <summary>
        /// Returns new VoteChoice objects, so callers cannot alter the view's selections through
        /// the result; null before the first Show.
        /// </summary>
        internal VoteChoice[] Choices => choices?.Select(vote =>
            new VoteChoice { respondentId = vote.respondentId, choice = vote.choice }).ToArray();
        /// <summary>
        /// While voting, counts the picked targets, so one of two picked gives (1/2); otherwise it
        /// shows whether a ballot was already submitted.
        /// </summary>
        internal string Progress => canVote
            ? $"CONFIRMĂ ({choices.Count(v => v.choice != null)}/{choices.Length})"
            : submittedBallot ? "VOT ÎNREGISTRAT" : "RĂSPUNSURILE ECHIPEI";

        internal void Build(RectTransform parent, Font font)
        {
            this.font = font;
            var panel = gameObject.GetComponent<RectTransform>();
            panel.SetParent(parent, false);
            panel.anchorMin = panel.anchorMax = new Vector2(0, 1); panel.pivot = new Vector2(0, 1);
            panel.anchoredPosition = new Vector2(30, -116); panel.sizeDelta = new Vector2(840, 300);
            CrewUiTheme.Image(gameObject.AddComponent<Image>(), "surface");
            gameObject.AddComponent<RectMask2D>();
            // content must exist before the Label and Button calls below, because they parent
            // every new element to it.
            content = new GameObject("Three responses", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(panel, false);
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0, 1);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(810, 300);
            // The panel itself is the viewport, and the RectMask2D added above clips cards that
            // scroll outside it.
            var scroll = gameObject.AddComponent<ScrollRect>();
            scroll.viewport = panel; scroll.content = content;
            scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40;

            prompt = Label("Question", 23, new Color(.72f, .88f, .95f, 1));
            for (var i = 0; i < cards.Length; i++)
            {
                // Copies the loop variable so each button's lambda keeps its own card index;
                // capturing the shared loop counter would give every lambda 3 after the loop.
                var index = i;
                var card = cards[i] = new Card();
                card.Name = Label("Respondent", 26, new Color(.37f, .9f, 1, 1));
                card.Answer = Label("Answer", 24, Color.white);
                card.Human = Button("OM", out card.HumanLabel, () => Select(index, "HUMAN"));
                card.Ai = Button("AI", out card.AiLabel, () => Select(index, "AI"));
            }
        }

        internal void Show(string turnId, string question, RespondentAnswer[] responses, string[] names,
            VoteChoice[] submitted, bool eligible)
        {
            // Any count other than three leaves the view unchanged, since cards and names are
            // indexed 0 to 2.
            if (responses is not { Length: 3 }) return;
            var targets = ShipBallotRules.Targets(responses);
            // Selections reset only for a new turn or a different target list; a refresh of the
            // same turn keeps the player's current picks.
            if (turn != turnId || choices == null ||
                !targets.Select(r => r.respondentId).SequenceEqual(choices.Select(v => v.respondentId)))
            {
                turn = turnId;
                choices = targets.Select(r => new VoteChoice { respondentId = r.respondentId }).ToArray();
                // A new ballot starts scrolled to the top.
                GetComponent<ScrollRect>().verticalNormalizedPosition = 1;
            }
            // A non-empty submitted list means this player has voted: buttons lock and the stored
            // picks replace local ones, leaving null for any target missing from it.
            submittedBallot = submitted is { Length: > 0 };
            canVote = eligible && !submittedBallot;
            if (submittedBallot)
                foreach (var vote in choices)
                    vote.choice = submitted.FirstOrDefault(v => v.respondentId == vote.respondentId)?.choice;
            // Width is set with zero height first so preferredHeight is measured with the text
            // wrapped at 770.
            prompt.text = question ?? ""; prompt.rectTransform.sizeDelta = new Vector2(770, 0);
            // cursor is the running top offset in pixels going down; a prompt with preferred
            // height 40 gives max(30, 54) = 54, then 76 after the 22 gap, where the first name
            // goes.
            var cursor = Mathf.Max(30f, prompt.preferredHeight + 14f); Position(prompt.rectTransform, 16, 8, 770, cursor);
            cursor += 22;
            for (var i = 0; i < 3; i++)
            {
                var card = cards[i];
                // names must hold at least three entries, in the same order as responses.
                card.Id = responses[i].respondentId; card.Name.text = names[i];
                Position(card.Name.rectTransform, 16, cursor, 770, 34); cursor += 38;
                card.Answer.text = responses[i].answer ?? "Nu a răspuns";
                // Vote buttons appear only for eligible responses; ineligible cards still show
                // their name and answer.
                card.Human.gameObject.SetActive(responses[i].voteEligible);
                card.Ai.gameObject.SetActive(responses[i].voteEligible);
                card.Answer.rectTransform.sizeDelta = new Vector2(770, 0);
                // Each answer gets at least 40 pixels, or its wrapped height plus 8 of padding.
                var height = Mathf.Max(40f, card.Answer.preferredHeight + 8f);
                Position(card.Answer.rectTransform, 16, cursor, 770, height); cursor += height + 8;
                Position(card.Human.GetComponent<RectTransform>(), 16, cursor, 368, 48);
                Position(card.Ai.GetComponent<RectTransform>(), 402, cursor, 368, 48);
                cursor += 70;
            }
            // Content height equals the final cursor so the ScrollRect can scroll through all
            // three cards.
            content.sizeDelta = new Vector2(810, cursor);
            RefreshButtons();
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Re-applies the button state at once so the lock shows as soon as pending changes.
        /// </summary>
        internal void SetPending(bool value) { pending = value; RefreshButtons(); }
        private void Select(int index, string choice)
        {
            // Clicks are ignored after voting, when the player is not eligible, or while pending.
            if (!canVote || pending) return;
            // Looks up by the card's respondent id, so a card whose respondent is not a vote
            // target changes nothing.
            var vote = choices?.FirstOrDefault(v => v.respondentId == cards[index].Id);
            if (vote == null) return;
            vote.choice = choice; RefreshButtons(); Changed?.Invoke();
        }
        private void RefreshButtons()
        {
            if (choices == null) return;
            for (var i = 0; i < cards.Length; i++)
            {
                var card = cards[i]; var choice = choices.FirstOrDefault(v => v.respondentId == card.Id)?.choice;
                // All six buttons share one interactable rule; the check marks and colors still
                // show a stored pick while they are locked.
                card.Human.interactable = card.Ai.interactable = canVote && !pending;
                card.HumanLabel.text = choice == "HUMAN" ? "✓ OM" : "OM";
                card.AiLabel.text = choice == "AI" ? "✓ AI" : "AI";
                CrewUiTheme.ApplyButton(card.Human, choice == "HUMAN");
                CrewUiTheme.ApplyButton(card.Ai, choice == "AI");
                card.HumanLabel.color = choice == "HUMAN" ? CrewBluePalette.DeepInk : CrewUiTheme.Ink;
                card.AiLabel.color = choice == "AI" ? CrewBluePalette.DeepInk : CrewUiTheme.Ink;
            }
        }
        private Text Label(string name, int size, Color color)
        {
            var value = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            value.transform.SetParent(content, false); value.font = font; value.fontSize = size;
            // Rich text is off so answers show literally, and vertical overflow lets
            // preferredHeight grow with the wrapped lines.
            value.color = color; value.supportRichText = false; value.horizontalOverflow = HorizontalWrapMode.Wrap;
            value.verticalOverflow = VerticalWrapMode.Overflow; return value;
        }
        private Button Button(string name, out Text caption, Action action)
        {
            var button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();
            button.transform.SetParent(content, false);
            button.targetGraphic = button.GetComponent<Image>();
            // The caption is made by Label under content, then reparented under the button and
            // stretched to fill it.
            CrewUiTheme.ApplyButton(button, false); caption = Label(name, 24, Color.white); caption.font = CrewUiTheme.HeadingFont;
            caption.fontStyle = FontStyle.Bold; caption.transform.SetParent(button.transform, false);
            caption.alignment = TextAnchor.MiddleCenter; caption.rectTransform.anchorMin = Vector2.zero;
            caption.rectTransform.anchorMax = Vector2.one; caption.rectTransform.offsetMin = caption.rectTransform.offsetMax = Vector2.zero;
            button.onClick.AddListener(() => action());
            return button;
        }
        private static void Position(RectTransform rect, float x, float y, float width, float height)
        {
            // A top-left anchor and pivot make x and y offsets from the content's top-left corner;
            // y is negated because Unity's y axis points up.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height);
        }
        /// <summary>
        /// Ties a card slot to its respondent id and UI parts; Id is reassigned on each Show.
        /// </summary>
        private sealed class Card { internal string Id; internal Text Answer, Name, HumanLabel, AiLabel; internal Button Human, Ai; }
    }
}
