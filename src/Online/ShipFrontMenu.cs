/*
 * Draws the ship's front-end menus with Unity's immediate-mode GUI, so every method here runs
 * inside an OnGUI pass and redraws from scratch each time. Home lays out the start screen in
 * absolute screen pixels. It draws the launch button, the side buttons, a local party dock with
 * simulated invites and chat, and a tips carousel, then returns the pressed Action. Begin and End
 * bracket the other screens: Begin scales GUI.matrix and opens a layout area and a vertical group,
 * and End closes both and restores the matrix, so each Begin needs a matching End in the same
 * pass. The layout helpers between them either return the new value or tell whether they were
 * clicked, leaving the caller to keep selections. Styles are built once by EnsureStyles and cached
 * in fields, and clicks play sounds through ClickAudio when it is set.
 */
using System.Collections.Generic;
using System.Linq;
using CyneDex.Presentation;
using UnityEngine;

namespace CyneDex.Online
{
    internal sealed class ShipFrontMenu
    {
        /// <summary>
        /// Home returns this each pass to report the button clicked; None means nothing was
        /// pressed.
        /// </summary>
        internal enum Action { None, Play, Cancel, Settings, Character, Offline, Exit }
        /// <summary>
        /// These styles are null until EnsureStyles runs, and panel doubles as the flag that they
        /// have been built.
        /// </summary>
        private GUIStyle title, subtitle, body, button, primary, input, panel;
        private GUIStyle sliderTrack, sliderThumb, settingsTab, selectedTab;
        private GUIStyle partyPanel, memberCard, winPanel, losePanel, winTitle, loseTitle;
        /// <summary>
        /// Begin saves the matrix here and End puts it back, so a second Begin before End would
        /// overwrite the saved value.
        /// </summary>
        private Matrix4x4 previousMatrix;
        /// <summary>
        /// Shown under the invite field while non-null; a successful invite sets it back to null.
        /// </summary>
        private string partyError;
        private Vector2 partyChatScroll;
        private Vector2 partyPanelScroll;
        /// <summary>
        /// Stays within 0..Tips.Length-1 because DrawTip steps it with modular arithmetic.
        /// </summary>
        private int tipIndex;
        private bool inviteOpen;
        private bool tipsExpanded;
        /// <summary>
        /// Holds the invited friends, not the leader, and never exceeds two because the invite form
        /// only appears while Count is below 2.
        /// </summary>
        private readonly List<PartyMember> party = new List<PartyMember>();
        /// <summary>
        /// AddPartyMessage keeps this log to at most 20 lines, oldest first.
        /// </summary>
        private readonly Queue<string> partyChat = new Queue<string>();
        private string inviteName = "", partyDraft = "";
        /// <summary>
        /// Only one dropdown can be open, identified by its label text, so two dropdowns sharing a
        /// label would open together.
        /// </summary>
        private bool dropdownOpen;
        private string dropdownLabel;
        /// <summary>
        /// One scroll position shared by every settings section, reset whenever the tab changes.
        /// </summary>
        private Vector2 settingsScroll;
        /// <summary>
        /// Joined false means the invite is still pending.
        /// </summary>
        private sealed class PartyMember { internal string Name; internal bool Joined; }
        /// <summary>
        /// Pairs of heading and body text; their order is the order of the carousel pages.
        /// </summary>
        private static readonly (string Title, string Text)[] Tips =
        {
            ("Trei răspunsuri", "Aceeași întrebare merge la toți cei trei adversari. Alege OM sau AI pentru fiecare respondent eligibil și confirmă buletinul complet."),
            ("Privește în jur", "Ține apăsat click dreapta la masă ca să vezi echipajul. Eliberează pentru a reveni la terminal."),
            ("Când e rândul tău", "Dacă răspunzi, încearcă să faci echipa adversă să voteze greșit."),
            ("Trei runde", "Fiecare identificare corectă aduce +1, fiecare greșeală −1. Echipa primește media votanților. Joacă toate cele șase jumătăți."),
        };
        /// <summary>
        /// Fits a 920x600 reference layout to the screen, capped at 1.25; at 1280x720 it gives
        /// min(1.25, 1.391, 1.2) = 1.2.
        /// </summary>
        private static float WardrobeScale => Mathf.Min(1.25f, Screen.width / 920f, Screen.height / 600f);
        /// <summary>
        /// The wardrobe area starts at x 26 and is 400 wide, so 426 reference units, multiplied by
        /// the scale, is its right edge in screen pixels.
        /// </summary>
        internal static float WardrobePanelEdge => 426f * WardrobeScale;
        internal void WardrobeSection(string heading)
        {
            GUILayout.Space(6); GUILayout.Label(heading, subtitle);
        }

        /// <summary>
        /// `won` picks the win or lose panel and title styles, and null gives the normal ones;
        /// wardrobe mode uses its own scale and a narrower, full-height panel.
        /// </summary>
        internal void Begin(string heading, string caption, bool showcase = false, bool centered = false, bool wardrobe = false, bool? won = null)
        {
            EnsureStyles();
            previousMatrix = GUI.matrix;
            // Normal screens fit a 680x650 reference, capped at 1.35; at 1280x720 this is
            // min(1.35, 1.882, 1.108), about 1.108.
            float scale = wardrobe
                ? WardrobeScale
                : Mathf.Min(1.35f, Screen.width / 680f, Screen.height / 650f);
            // Multiplying onto the saved matrix keeps any transform that was already active.
            GUI.matrix = previousMatrix * Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // Width and height are in unscaled units, so rectangles built from them still cover
            // the whole screen after scaling.
            float width = Screen.width / scale, height = Screen.height / scale;
            Color previous = GUI.color;
            // A dark overlay over the scene; showcase mode uses alpha 0.15 instead of 0.54 so the
            // scene behind stays visible.
            GUI.color = new Color(0.012f, 0.027f, 0.045f, showcase ? 0.15f : 0.54f);
            GUI.DrawTexture(new Rect(0, 0, width, height), Texture2D.whiteTexture);
            GUI.color = previous;
            // Centered screens drop by at least 82 units or 22% of the height, wardrobe by at
            // least 24 or 10%, and all others by a fixed 104; at height 600, centered gives
            // max(82, 132) = 132.
            float topClearance = centered
                ? Mathf.Max(82, height * 0.22f)
                : wardrobe ? Mathf.Max(24, height * 0.10f) : 104;
            GUILayout.BeginArea(new Rect(centered ? (width - 515) / 2 : 26, topClearance,
                wardrobe ? 400 : 515, height - topClearance - 16));
            // Only the wardrobe panel stretches to fill the area's height; the others size to
            // their content.
            if (wardrobe)
                GUILayout.BeginVertical(panel, GUILayout.ExpandHeight(true));
            else
                GUILayout.BeginVertical(won == null ? panel : won.Value ? winPanel : losePanel);
            GUILayout.Label(caption, subtitle);
            GUILayout.Label(heading, won == null ? title : won.Value ? winTitle : loseTitle);
            GUILayout.Space(12);
        }

        /// <summary>
        /// Home uses screen pixels directly, without GUI.matrix, and scales each rectangle by hand;
        /// when more than one button assignment runs in a pass, the last one sets the returned
        /// action.
        /// </summary>
        internal Action Home(string name, bool searching, bool modal, bool cancellingAllowed, string status)
        {
            EnsureStyles();
            // Scales from a 720-pixel-high reference clamped to 0.65..1.35, so a 1080-pixel screen
            // gives 1.5, clamped to 1.35.
            float scale = Mathf.Clamp(Screen.height / 720f, 0.65f, 1.35f);
            float m = 30 * scale;
            bool oldState = GUI.enabled;
            // A modal on top disables every control; oldState is kept so the caller's enabled
            // state is restored at the end.
            GUI.enabled = oldState && !modal;
            Rect launch = new Rect((Screen.width - 300 * scale) * 0.5f, Screen.height - 100 * scale,
                300 * scale, 64 * scale);
            // The label switches to the cancel text only while the pointer hovers and cancelling
            // is allowed.
            bool launchHovering = launch.Contains(Event.current.mousePosition);
            string playLabel = searching
                ? launchHovering && cancellingAllowed ? "ANULEAZĂ" : "CĂUTĂM ECHIPAJ…" : "JOACĂ";
            Action action = Action.None;
            // During a search, the launch button stays clickable only when cancelling is allowed.
            GUI.enabled = oldState && !modal && (!searching || cancellingAllowed);
            if (MenuButton(launch, playLabel, primary)) action =
                searching ? Action.Cancel : Action.Play;
            // When idle a play icon is drawn; while searching a bar pulses between 0.30 and 0.80,
            // and PingPong over a length of 1 at 0.35 speed takes about 5.7 seconds per cycle.
            if (!searching)
                CrewUiTheme.Icon(new Rect(launch.x + 24 * scale, launch.y + 22 * scale,
                    18 * scale, 18 * scale), "play");
            else
                CrewUiTheme.Progress(new Rect(launch.x + 26 * scale, launch.yMax + 8 * scale,
                    launch.width - 52 * scale, 4 * scale), 0.30f + 0.50f * Mathf.PingPong(
                    Time.unscaledTime * 0.35f, 1));
            // The side buttons and the offline demo button stay disabled while a search is
            // running.
            GUI.enabled = oldState && !modal && !searching;
            // Side buttons are at most 224*scale wide and at most 28% of the screen width, stacked
            // top-right with a 7*scale gap.
            float sideButtonWidth = Mathf.Min(224 * scale, Screen.width * 0.28f);
            Rect settingsButton = new Rect(Screen.width - m - sideButtonWidth, m, sideButtonWidth, 43 * scale);
            Rect characterButton = new Rect(settingsButton.x,
                settingsButton.yMax + 7 * scale, sideButtonWidth, settingsButton.height);
            if (MenuButton(settingsButton, "SETĂRI", button)) action = Action.Settings;
            CrewUiTheme.Icon(new Rect(settingsButton.x + 14 * scale,
                settingsButton.y + 12 * scale, 18 * scale, 18 * scale), "settings");
            if (MenuButton(characterButton, "PERSONAJ", button)) action = Action.Character;
            Rect exitButton = new Rect(characterButton.x,
                characterButton.yMax + 7 * scale, sideButtonWidth, settingsButton.height);
            if (MenuButton(exitButton, "IEȘIRE", button)) action = Action.Exit;
            CrewUiTheme.Icon(new Rect(exitButton.x + 14 * scale,
                exitButton.y + 12 * scale, 18 * scale, 18 * scale), "exit");
            if (MenuButton(new Rect(m, Screen.height - 53 * scale, 145 * scale, 29 * scale),
                "Demo offline", button)) action = Action.Offline;
            // Restored before the title labels so they are never drawn greyed out.
            GUI.enabled = oldState;
            // A new style is created on every pass so the font size follows the current scale.
            GUIStyle identity = new GUIStyle(title) { fontSize = Mathf.RoundToInt(46 * scale) };
            GUI.Label(new Rect(m, m, Screen.width * 0.5f, 60 * scale), "I'M HUMAN", identity);
            GUI.Label(new Rect(m + 2, m + 48 * scale, Screen.width * 0.44f, 25 * scale),
                    "BUN VENIT LA BORD, " + name, subtitle);
            float cardW = Mathf.Min(330 * scale, Screen.width * 0.33f);
            // The party dock and tips are hidden while a modal is open.
            if (!modal)
            {
                float partyTop = m + 95 * scale;
                // The dock is at most 460*scale tall and leaves 86*scale clear at the bottom for
                // the offline button.
                DrawPartyDock(new Rect(m, partyTop,
                    cardW, Mathf.Min(460 * scale, Screen.height - partyTop - 86 * scale)), name);
                Rect tipsButton = new Rect(exitButton.x, exitButton.yMax + 14 * scale,
                    exitButton.width, 36 * scale);
                if (MenuButton(tipsButton, "CUM SE JOACĂ  " + (tipsExpanded ? "−" : "+"), button))
                    tipsExpanded = !tipsExpanded;
                if (tipsExpanded)
                    DrawTip(new Rect(tipsButton.x, tipsButton.yMax + 10 * scale,
                        tipsButton.width, 195 * scale), scale);
            }
            // The status text is centered just above the launch button, between 180 and 500 wide
            // and narrowed to fit between the two side columns; at 1280 wide with scale 1, 1280 -
            // 2*(30+330+8) = 544, clamped to 500.
            if (!string.IsNullOrEmpty(status) && !modal)
            {
                float statusWidth = Mathf.Max(180,
                    Mathf.Min(500, Screen.width - 2 * (m + cardW + 8)));
                GUIStyle statusText = new GUIStyle(body) { alignment = TextAnchor.LowerCenter };
                GUI.Label(new Rect((Screen.width - statusWidth) / 2,
                    launch.y - 69, statusWidth, 62), status, statusText);
            }
            return action;
        }

        /// <summary>
        /// Draws one tip card with a page counter and wrapping previous and next arrows.
        /// </summary>
        private void DrawTip(Rect card, float scale)
        {
            float width = card.width;
            (string heading, string text) = Tips[tipIndex];
            GUI.Box(card, GUIContent.none, panel);
            float pad = 12 * scale;
            GUI.Label(new Rect(card.x + pad, card.y + 8 * scale, width - pad * 2, 21 * scale),
                "GHID DE BORD   " + (tipIndex + 1) + "/" + Tips.Length, subtitle);
            GUI.Label(new Rect(card.x + pad, card.y + 30 * scale, width - pad * 2, 22 * scale),
                heading, new GUIStyle(body) { fontStyle = FontStyle.Bold });
            // The tip font follows the scale but stays between 11 and 17 points.
            GUIStyle tipText = new GUIStyle(body)
            { fontSize = Mathf.Clamp(Mathf.RoundToInt(14 * scale), 11, 17) };
            GUI.Label(new Rect(card.x + pad, card.y + 54 * scale, width - pad * 2, 70 * scale),
                text, tipText);
            // The next arrow sits in the card's bottom-right corner, and the previous arrow is
            // 38*scale to its left.
            Rect next = new Rect(card.xMax - pad - 32 * scale, card.yMax - 30 * scale,
                32 * scale, 22 * scale);
            // Passing secondary = true makes the arrows play the game click instead of the menu
            // click.
            if (MenuButton(new Rect(next.x - 38 * scale, next.y, next.width, next.height),
                "‹", button, true))
                tipIndex = (tipIndex + Tips.Length - 1) % Tips.Length;
            if (MenuButton(next, "›", button, true))
                tipIndex = (tipIndex + 1) % Tips.Length;
        }

        /// <summary>
        /// Lays out the party card with GUILayout inside a fixed rectangle and wraps it in a scroll
        /// view so it still fits on short screens.
        /// </summary>
        private void DrawPartyDock(Rect area, string leader)
        {
            GUILayout.BeginArea(area);
            GUILayout.BeginVertical(partyPanel);
            // Leaves 22 units for the panel's padding, but never goes below 30.
            partyPanelScroll = GUILayout.BeginScrollView(partyPanelScroll,
                GUILayout.MaxHeight(Mathf.Max(30, area.height - 22)));
            GUILayout.Label("ECHIPAJUL TĂU", CrewUiTheme.Text(22, true));
            // Counts the joined members plus the leader, so pending invites are left out; one
            // joined and one pending shows "2 / 3".
            GUILayout.Label((party.Count(member => member.Joined) + 1) + " / 3 locuri ocupate · party de probă",
                CrewUiTheme.Text(12, false, CrewUiTheme.Muted));
            GUILayout.Space(4);
            GUILayout.BeginVertical(memberCard);
            DrawPartyIdentity(leader, "LIDER · TU", true);
            GUILayout.EndVertical();
            // There are always two friend slots, and every empty slot shows a button that toggles
            // the same inviteOpen flag.
            for (int slot = 0; slot < 2; slot++)
            {
                if (slot < party.Count) DrawMember(party[slot]);
                else if (MenuLayoutButton("+  Invită un prieten", settingsTab,
                    GUILayout.Height(28))) inviteOpen = !inviteOpen;
            }
            if (inviteOpen && party.Count < 2) DrawInvite(leader);
            GUILayout.Space(9);
            DrawPartyChat(leader);
            GUILayout.EndScrollView();
            GUILayout.EndVertical(); GUILayout.EndArea();
        }

        /// <summary>
        /// Accepting only sets the local Joined flag and posts a system line; there is no other
        /// effect here.
        /// </summary>
        private void DrawMember(PartyMember member)
        {
            GUILayout.BeginVertical(memberCard);
            DrawPartyIdentity(member.Name, member.Joined ? "ÎN ECHIPĂ (SIMULAT)" : "INVITAȚIE ÎN AȘTEPTARE", member.Joined);
            GUILayout.BeginHorizontal();
            if (!member.Joined && MenuLayoutButton("Acceptă de probă", settingsTab, GUILayout.Height(24)))
            {
                member.Joined = true; AddPartyMessage("Sistem: " + member.Name + " a intrat în echipă (simulat).");
            }
            bool remove = MenuLayoutButton(member.Joined ? "Scoate" : "Anulează", settingsTab,
                GUILayout.Width(76), GUILayout.Height(24));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Removal waits until the member's layout groups are closed.
            if (remove)
            {
                party.Remove(member);
                // Only members who had joined announce that they left; a cancelled invite is
                // removed silently.
                if (member.Joined) AddPartyMessage("Sistem: " + member.Name + " a ieșit din echipă.");
            }
        }

        private void DrawInvite(string leader)
        {
            GUILayout.Space(4); inviteName = Field("Nickname prieten", inviteName, 32);
            if (partyError != null) Label(partyError);
            // Nothing is checked until the invite button is clicked, so an error from an earlier
            // attempt stays visible.
            if (!MenuLayoutButton("Invită de probă", primary, GUILayout.Height(29))) return;
            string normalized = inviteName.Trim();
            // Names that are empty after trimming, or that contain control characters, are
            // rejected.
            if (normalized.Length == 0 || normalized.Any(char.IsControl))
            { partyError = "Scrie nickname-ul prietenului."; return; }
            // Compares without regard to case, so "ana" is rejected when the leader or a party
            // member is "Ana".
            if (string.Equals(normalized, leader, System.StringComparison.OrdinalIgnoreCase) || party.Any(member =>
                string.Equals(member.Name, normalized, System.StringComparison.OrdinalIgnoreCase)))
            { partyError = "Numele este deja în echipă sau în lista de invitații."; return; }
            // A new member starts as a pending invite, with Joined false.
            party.Add(new PartyMember { Name = normalized });
            inviteName = ""; partyError = null; inviteOpen = false;
        }

        private void DrawPartyIdentity(string name, string status, bool joined)
        {
            GUILayout.BeginVertical();
            Label(name);
            // Green marks a member who has joined, amber a pending invite.
            GUIStyle state = new GUIStyle(subtitle); state.normal.textColor = joined
                ? new Color(0.52f, 0.92f, 0.68f) : new Color(1, 0.78f, 0.47f);
            GUILayout.Label("●  " + status, state);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// A chat kept only in memory; a message is sent with Enter in the field or with the send
        /// button.
        /// </summary>
        private void DrawPartyChat(string leader)
        {
            GUILayout.Label("CHAT DE ECHIPĂ", subtitle);
            partyChatScroll = GUILayout.BeginScrollView(partyChatScroll, GUILayout.Height(82));
            // The welcome line is only drawn while the log is empty and is never stored.
            if (partyChat.Count == 0) Label("Sistem: bine ai venit în Party.");
            foreach (string line in partyChat) Label(line);
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // This runs before the text field is drawn, and it uses up the Enter key event so the
            // field never receives it.
            bool sent = ConsumeChatEnter("Party chat message");
            // This name must match the one passed to ConsumeChatEnter and the focus check below.
            GUI.SetNextControlName("Party chat message");
            partyDraft = GUILayout.TextField(partyDraft, 200, input,
                GUILayout.Height(34), GUILayout.ExpandWidth(true));
            // The placeholder is drawn over the field only while it is empty and has no focus.
            if (string.IsNullOrEmpty(partyDraft) && GUI.GetNameOfFocusedControl()
                != "Party chat message")
                CrewUiTheme.Placeholder(GUILayoutUtility.GetLastRect(), "Scrie echipajului…");
            // The send button is as wide as its label plus 12 units.
            float sendWidth = Mathf.Ceil(primary.CalcSize(new GUIContent("Trimite")).x) + 12;
            sent |= MenuLayoutButton("Trimite", primary, GUILayout.Width(sendWidth),
                GUILayout.Height(34));
            GUILayout.EndHorizontal();
            // Whitespace-only drafts are not sent and stay in the field.
            if (!sent || string.IsNullOrWhiteSpace(partyDraft)) return;
            AddPartyMessage(leader + ": " + partyDraft.Trim()); partyDraft = "";
        }

        /// <summary>
        /// Drops the oldest line once there are 20, and sets the scroll to float.MaxValue so the
        /// scroll view clamps to the bottom and shows the newest line.
        /// </summary>
        private void AddPartyMessage(string line)
        {
            if (partyChat.Count == 20) partyChat.Dequeue();
            partyChat.Enqueue(line); partyChatScroll.y = float.MaxValue;
        }

        /// <summary>
        /// Closes the vertical group and area that Begin opened, then restores the saved matrix.
        /// </summary>
        internal void End()
        {
            GUILayout.EndVertical(); GUILayout.EndArea(); GUI.matrix = previousMatrix;
        }
        /// <summary>
        /// Optional; while null, buttons still work but play no sound.
        /// </summary>
        internal ShipAudioDirector ClickAudio { get; set; }

        /// <summary>
        /// secondary picks the game click sound; otherwise the menu click plays.
        /// </summary>
        private bool MenuButton(Rect rect, string label, GUIStyle style, bool secondary = false)
        {
            if (!GUI.Button(rect, label, style)) return false;
            if (secondary) ClickAudio?.GameClick();
            else ClickAudio?.MenuClick();
            return true;
        }

        private bool MenuLayoutButton(string label, GUIStyle style,
            params GUILayoutOption[] options)
        {
            if (!GUILayout.Button(label, style, options)) return false;
            ClickAudio?.MenuClick();
            return true;
        }

        /// <summary>
        /// A 40-unit-high layout button; accent uses the primary style, and playClick false keeps
        /// it silent.
        /// </summary>
        internal bool Button(string label, bool accent = false, bool playClick = true)
        {
            if (!GUILayout.Button(label, accent ? primary : button, GUILayout.Height(40)))
                return false;
            if (playClick) ClickAudio?.MenuClick();
            return true;
        }
        internal void Label(string value) => GUILayout.Label(value, body);
        /// <summary>
        /// The index is clamped first, then the arrows step it with wrap-around, and the tooltip
        /// shows the position, e.g. index 1 of 5 reads "2 din 5".
        /// </summary>
        internal int Choice(string label, int index, string[] choices)
        {
            index = Mathf.Clamp(index, 0, choices.Length - 1);
            GUIStyle text = new GUIStyle(body) { alignment = TextAnchor.MiddleLeft,
                margin = new RectOffset(), padding = new RectOffset(), wordWrap = false };
            GUIStyle arrow = new GUIStyle(button) { alignment = TextAnchor.MiddleCenter,
                margin = new RectOffset(), padding = new RectOffset() };
            GUILayout.BeginHorizontal(GUILayout.Height(32));
            GUILayout.Label(label, text, GUILayout.Width(120), GUILayout.Height(32));
            if (GUILayout.Button("‹", arrow, GUILayout.Width(34), GUILayout.Height(32)))
            { index = (index + choices.Length - 1) % choices.Length; ClickAudio?.GameClick(); }
            GUIContent value = new GUIContent(choices[index], $"{index + 1} din {choices.Length}");
            GUILayout.Space(5);
            GUILayout.Label(value, text, GUILayout.Height(32));
            if (GUILayout.Button("›", arrow, GUILayout.Width(34), GUILayout.Height(32)))
            { index = (index + 1) % choices.Length; ClickAudio?.GameClick(); }
            GUILayout.EndHorizontal(); GUILayout.Space(5); return index;
        }
        internal string Field(string label, string value, int limit)
        { Label(label); return GUILayout.TextField(value, limit, input, GUILayout.Height(33)); }
        /// <summary>
        /// Shows a bullet for each character, up to the given length limit.
        /// </summary>
        internal string PasswordField(string label, string value, int limit)
        { Label(label); return GUILayout.PasswordField(value, '•', limit, input, GUILayout.Height(33)); }
        /// <summary>
        /// Returns the selected tab; switching to another tab also closes any open dropdown and
        /// resets the shared settings scroll, while clicking the current tab changes nothing.
        /// </summary>
        internal int SettingsTabs(int selected)
        {
            GUILayout.BeginHorizontal();
            string[] titles = { "Audio", "Joc", "Conexiune" };
            for (int i = 0; i < titles.Length; i++)
                if (MenuLayoutButton(titles[i], selected == i ? selectedTab : settingsTab,
                    GUILayout.Height(34)))
                {
                    if (selected != i)
                    {
                        dropdownOpen = false;
                        settingsScroll = Vector2.zero;
                    }
                    selected = i;
                }
            GUILayout.EndHorizontal();
            GUILayout.Space(16); return selected;
        }

        /// <summary>
        /// Opens a scroll view 218 units high using the shared scroll position; EndSettingsSection
        /// must close it in the same pass.
        /// </summary>
        internal void BeginSettingsSection(string heading, string description)
        {
            settingsScroll = GUILayout.BeginScrollView(settingsScroll, GUILayout.Height(218));
            GUILayout.Label(heading, subtitle); Label(description); GUILayout.Space(10);
        }

        internal void EndSettingsSection()
        {
            GUILayout.EndScrollView(); GUILayout.Space(12);
        }

        /// <summary>
        /// Lets the caller close any dropdown and scroll back to the top, for example when the
        /// settings panel is opened again.
        /// </summary>
        internal void ResetSettingsPanel()
        {
            dropdownOpen = false; settingsScroll = Vector2.zero;
        }

        /// <summary>
        /// Clicking the header toggles its list; clicking another dropdown's header opens that one
        /// instead, because `open` is false for a different label. Picking an item closes the list
        /// and returns that item's index.
        /// </summary>
        internal int Dropdown(string label, int selected, string[] choices)
        {
            Label(label);
            bool open = dropdownOpen && dropdownLabel == label;
            if (Button(choices[selected] + (open ? "   ▴" : "   ▾"), playClick: true))
            {
                dropdownOpen = !open; dropdownLabel = label; open = dropdownOpen;
            }
            if (!open) return selected;
            for (int i = 0; i < choices.Length; i++)
                if (MenuLayoutButton(choices[i], i == selected ? selectedTab : settingsTab,
                    GUILayout.Height(28)))
                { dropdownOpen = false; return i; }
            return selected;
        }

        /// <summary>
        /// Draws nothing when audio is null, and calls SetVolumes only when a slider value actually
        /// changed, not on every pass.
        /// </summary>
        internal void Audio(ShipAudioDirector audio)
        {
            if (audio == null) return;
            float music = Volume("Muzică", audio.MusicVolume);
            float ambient = Volume("Ambient", audio.AmbientVolume);
            float effects = Volume("Efecte", audio.EffectsVolume);
            if (music != audio.MusicVolume || ambient != audio.AmbientVolume || effects != audio.EffectsVolume)
                audio.SetVolumes(music, ambient, effects);
        }
        private float Volume(string label, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, body);
            // Shows the value as a rounded percentage, so 0.456 reads "46%".
            GUILayout.Label(Mathf.RoundToInt(value * 100) + "%", body, GUILayout.Width(46));
            GUILayout.EndHorizontal();
            value = GUILayout.HorizontalSlider(value, 0, 1, sliderTrack, sliderThumb);
            GUILayout.Space(10); return value;
        }

        /// <summary>
        /// Null room.members counts as zero connected and draws no member cards.
        /// </summary>
        internal void Lobby(WirePayload room, string selfId, double countdownEnd)
        {
            int connected = room.members?.Count(member => member.connected) ?? 0;
            Label("Camera " + room.roomId + "   •   " + connected + " / " +
                room.maxPlayers + " conectați");
            if (room.phase == "COUNTDOWN")
            {
                // countdownEnd must be on the realtimeSinceStartup clock; the remaining time is
                // rounded up, so 3.2 seconds shows "04 s", and at zero it shows the preparing
                // text.
                double seconds = System.Math.Ceiling(System.Math.Max(0,
                    countdownEnd - Time.realtimeSinceStartupAsDouble));
                GUILayout.Label(seconds > 0 ? "ÎMBARCARE ÎN" : "PREGĂTIM NAVA", subtitle);
                if (seconds > 0) GUILayout.Label(seconds.ToString("00") + " s",
                    CrewUiTheme.Text(42, true));
            }
            else Label("Așteptăm al doilea jucător.");
            Label("3 runde · 3 adversari · un buletin pentru respondenții eligibili.");
            foreach (CrewMember member in room.members ?? System.Array.Empty<CrewMember>())
            {
                GUILayout.BeginVertical(memberCard);
                GUILayout.Label(member.displayName + (member.participantId == selfId ? "  ·  tu" : ""),
                    CrewUiTheme.Text(20, true));
                GUILayout.Label(member.connected ? "● Conectat" : "○ Reconectare…",
                    CrewUiTheme.Text(12, false,
                    member.connected ? CrewUiTheme.Accent : CrewUiTheme.Warning));
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// These getters build the styles first, so they can be used before Begin or Home has run.
        /// </summary>
        internal GUIStyle HologramPanel { get { EnsureStyles(); return partyPanel; } }
        internal GUIStyle ChatInput { get { EnsureStyles(); return input; } }
        internal bool PanelButton(string text, bool selected,
            params GUILayoutOption[] options)
        {
            EnsureStyles(); return MenuLayoutButton(text, selected ? selectedTab : settingsTab, options);
        }
        /// <summary>
        /// Returns true only for a KeyDown of Return or keypad Enter while the named control has
        /// focus, and marks that event as used.
        /// </summary>
        internal static bool ConsumeChatEnter(string field)
        {
            Event menuEvent = Event.current;
            if (menuEvent.type != EventType.KeyDown || GUI.GetNameOfFocusedControl() != field
                || (menuEvent.keyCode != KeyCode.Return && menuEvent.keyCode != KeyCode.KeypadEnter))
                return false;
            menuEvent.Use(); return true;
        }

        private void EnsureStyles()
        {
            // panel is assigned first, so once it is set the whole block is skipped on later
            // calls.
            if (panel != null) return;
            panel = CrewUiTheme.Panel("panel", 24);
            partyPanel = CrewUiTheme.Panel("panel-header", 19);
            memberCard = CrewUiTheme.Panel("surface", 12);
            title = CrewUiTheme.Text(36, true);
            subtitle = CrewUiTheme.Text(13, true, CrewUiTheme.Accent);
            body = CrewUiTheme.Text(15);
            input = CrewUiTheme.Input();
            button = CrewUiTheme.Button(false, 17);
            primary = CrewUiTheme.Button(true, 21);
            winPanel = CrewUiTheme.Panel("panel-header", 22);
            losePanel = CrewUiTheme.Panel("panel-header", 22);
            winTitle = new GUIStyle(title) { fontSize = 48, alignment = TextAnchor.MiddleCenter };
            winTitle.normal.textColor = new Color(0.50f, 1, 0.72f);
            // The lose title copies the win title's size and alignment and only changes its
            // colour.
            loseTitle = new GUIStyle(winTitle);
            loseTitle.normal.textColor = new Color(1, 0.53f, 0.60f);
            settingsTab = new GUIStyle(button) { fontSize = 15 };
            // The selected tab copies the normal tab style but uses the active background and the
            // accent text colour.
            selectedTab = new GUIStyle(settingsTab);
            selectedTab.normal.background = CrewUiTheme.Texture("button-active");
            selectedTab.normal.textColor = CrewUiTheme.Accent;
            sliderTrack = CrewUiTheme.SliderTrack(); sliderThumb = CrewUiTheme.SliderThumb();
        }
        internal void Release() { }
    }
}
