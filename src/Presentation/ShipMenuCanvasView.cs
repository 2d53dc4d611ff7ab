/*
 * A Unity home-menu view that turns button clicks into Command values raised through Requested,
 * and slider moves into VolumesChanged, leaving every decision to subscribers. Awake wires the
 * controls once and hides the canvas, after which a caller drives the menu by calling Present
 * repeatedly with a full snapshot of its state. A simulated party of at most two invitees and a
 * five-line chat history live only in this component. Invite, the Preview methods and Member
 * change them, and RefreshParty and SocialVisibility redraw them. searchStarted records when a
 * search began, so the Play caption can show elapsed minutes and seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Events;

namespace CyneDex.Presentation
{
    public sealed class ShipMenuCanvasView : MonoBehaviour
    {
        /// <summary>
        /// Values emitted through Requested; the view never acts on a command itself.
        /// </summary>
        public enum Command { Play, Cancel, Settings, Character, Offline, Exit, Accept, Decline, SaveSettings }
        public event Action<Command> Requested;
        public event Action<float, float, float> VolumesChanged;
        public Canvas canvas; public RawImage background; public CanvasGroup home;
        public GameObject settings, matchFound, audioPage, profilePage, connectionPage, help;
        public Text welcome, status, playCaption, roomCaption, partyCount, partyHistory, partyNotice;
        public Button play, settingsButton, character, offline, exit, accept, decline, save, audioTab, profileTab, connectionTab;
        public Button helpButton; public Text helpCopy; public int homeLayoutVersion;
        public Button[] memberActions; public Text[] memberNames, memberStates;
        public Button friendsButton, closeFriends, previousTip, nextTip;
        public GameObject friendsPanel, partyDock;
        public Text profileName, partyRoster, tipTitle, tipIndex, connectionCaption, versionCaption, friendsEmpty;
        public RawImage profilePortrait;
        public Image searchProgress;
        public Slider music, ambient, effects;
        public Text musicValue, ambientValue, effectsValue;
        public InputField nickname, serverAddress, credential;
        public Dropdown language;
        public InputField inviteName, chatDraft;
        public Button invite, send;
        /// <summary>
        /// Players besides the leader, either invited or joined. Invite and PreviewInviteFriend cap
        /// it at two, which with the leader gives the three seats shown in partyCount.
        /// </summary>
        readonly List<(string name, bool joined)> party = new();
        readonly Queue<string> messages = new();
        /// <summary>
        /// settingsWereOpen holds the previous Present's showSettings, so the settings fields are
        /// filled only on the call that opens the panel and later calls don't overwrite the user's
        /// edits.
        /// </summary>
        bool searching, cancelAllowed, settingsWereOpen, pointerOnPlay;
        string leader;
        static readonly (string title, string text)[] Tips = {
            ("Cine se ascunde în cască?", "Aceeași întrebare ajunge la trei adversari. Citește fiecare răspuns și alege OM sau AI."),
            ("Un singur buletin", "Alege pentru toți cei care au răspuns, apoi confirmă. Alegerile tale sunt personale."),
            ("Fă-i să se îndoiască", "Când răspunzi, încearcă să păcălești echipa adversă. Un răspuns prea perfect te poate da de gol."),
            ("Gândește împreună", "În meci, ține F pentru a vorbi cu echipa ta. Microfonul nu pornește cât timp scrii."),
            ("Fiecare alegere contează", "O identificare corectă: +1. O greșeală: −1. Echipa primește media votanților, după trei runde.")
        };
        /// <summary>
        /// searchStarted is in unscaled seconds and is set only when searching switches from false
        /// to true.
        /// </summary>
        bool friendsOpen; int currentTip; double searchStarted;
        /// <summary>
        /// Screen size at the last text refresh; a different size makes Present schedule another
        /// refresh.
        /// </summary>
        bool typographyReady; Vector2Int typographySize;

        void Awake()
        {
            // While a search runs, the same button requests Cancel; Present disables it when
            // cancelling isn't allowed.
            Bind(play, () => Emit(searching ? Command.Cancel : Command.Play));
            Bind(settingsButton, () => Emit(Command.Settings));
            Bind(character, () => Emit(Command.Character));
            Bind(offline, () => Emit(Command.Offline));
            Bind(exit, () => Emit(Command.Exit));
            Bind(accept, () => Emit(Command.Accept));
            Bind(decline, () => Emit(Command.Decline));
            Bind(save, () => Emit(Command.SaveSettings));
            Bind(audioTab, () => Page(0));
            Bind(profileTab, () => Page(1));
            Bind(connectionTab, () => Page(2));
            ApplyGuideVisibility();
            Bind(friendsButton, () => { friendsOpen = !friendsOpen; SocialVisibility(); });
            Bind(closeFriends, () => { friendsOpen = false; SocialVisibility(); });
            Bind(previousTip, () => ShowTip(-1));
            Bind(nextTip, () => ShowTip(1));
            Bind(invite, Invite); Bind(send, SendChat);
            // Copying i into slot gives each closure its own index instead of the loop variable's
            // final value.
            for (int i = 0; i < memberActions.Length; i++) { int slot = i; Bind(memberActions[i], () => Member(slot)); }
            music.onValueChanged.AddListener(_ => Volume());
            ambient.onValueChanged.AddListener(_ => Volume());
            effects.onValueChanged.AddListener(_ => Volume());
            // onEndEdit also fires when focus is lost, so the chat is sent only if Enter is held
            // at that moment.
            chatDraft.onEndEdit.AddListener(_ => { if (Keyboard.current?.enterKey.isPressed == true) SendChat(); });
            // The hover trigger is added at runtime so the Play caption can switch to its cancel
            // text while the pointer is over the button.
            var trigger = play.gameObject.AddComponent<EventTrigger>();
            AddPointer(trigger, EventTriggerType.PointerEnter, true);
            AddPointer(trigger, EventTriggerType.PointerExit, false);
            Page(0); RefreshParty(); ShowTip(0);
            if (versionCaption != null) versionCaption.text = "PLAYTEST  /  " + Application.version;
            // The offline entry is shown only in the editor or in debug builds.
            offline.gameObject.SetActive(Application.isEditor || Debug.isDebugBuild);
            // The canvas stays hidden until Present is called with visible set to true.
            canvas.enabled = false;
        }
        void AddPointer(EventTrigger trigger, EventTriggerType type, bool over)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(_ => { pointerOnPlay = over; PlayLabel(); });
            trigger.triggers.Add(entry);
        }
        static void Bind(Button button, UnityAction action) { if (button != null) button.onClick.AddListener(action); }
        void Emit(Command command) => Requested?.Invoke(command);
        /// <summary>
        /// All three values are raised whenever any one slider moves.
        /// </summary>
        void Volume() { VolumeLabels(); VolumesChanged?.Invoke(music.value, ambient.value, effects.value); }
        void VolumeLabels()
        {
            // A slider value of 0.756 becomes 75.6, rounds to 76 and is shown as 76%.
            SetText(musicValue, Mathf.RoundToInt(music.value * 100f) + "%");
            SetText(ambientValue, Mathf.RoundToInt(ambient.value * 100f) + "%");
            SetText(effectsValue, Mathf.RoundToInt(effects.value * 100f) + "%");
        }
        void Page(int index) { audioPage.SetActive(index == 0); profilePage.SetActive(index == 1); connectionPage.SetActive(index == 2); }
        static void SetText(Text target, string value) { if (target != null) target.text = value; }
        /// <summary>
        /// Forces the help panel on and the help button off. Present calls it again on every
        /// visible call, so these states are reasserted each time.
        /// </summary>
        public void ApplyGuideVisibility()
        {
            if (help != null && !help.activeSelf) help.SetActive(true);
            if (helpButton != null && helpButton.gameObject.activeSelf) helpButton.gameObject.SetActive(false);
        }
        void PlayLabel()
        {
            // Whole seconds since the search began, clamped at zero; for example, 125.7 s
            // truncates to 125 and is shown as 02:05.
            int elapsed = (int)Math.Max(0, Time.unscaledTimeAsDouble - searchStarted);
            // The cancel text appears only while the pointer hovers Play and cancelling is
            // allowed; otherwise a search shows the timer.
            SetText(playCaption, searching ? (pointerOnPlay && cancelAllowed ? "ANULEAZĂ CĂUTAREA" : $"CĂUTĂM ECHIPAJ · {elapsed / 60:00}:{elapsed % 60:00}") : "JOACĂ");
        }
        /// <summary>
        /// Adding Tips.Length before the modulo keeps the index non-negative: from tip 0, a step of
        /// -1 gives (0 - 1 + 5) % 5 = 4. The tip body is shown only when homeLayoutVersion is 2 or
        /// more.
        /// </summary>
        void ShowTip(int step) { currentTip = (currentTip + step + Tips.Length) % Tips.Length; SetText(tipTitle, Tips[currentTip].title); if (homeLayoutVersion >= 2) SetText(helpCopy, Tips[currentTip].text); SetText(tipIndex, $"{currentTip + 1:00} / {Tips.Length:00}"); }
        void SocialVisibility()
        {
            if (friendsPanel != null) friendsPanel.SetActive(friendsOpen);
            // The party dock is hidden while the friends panel is open or while nobody has joined.
            if (partyDock != null) partyDock.SetActive(!friendsOpen && party.Exists(p => p.joined));
        }
        /// <summary>
        /// Returns true only when it actually closed the panel, so the caller can tell whether the
        /// input was used.
        /// </summary>
        public bool CloseFriendsIfOpen() { if (!friendsOpen) return false; friendsOpen = false; SocialVisibility(); return true; }
        IEnumerator RefreshTypography()
        {
            // Waiting one frame lets layout settle before the canvases are rebuilt and every Text,
            // including inactive ones, is marked dirty.
            yield return null;
            Canvas.ForceUpdateCanvases();
            foreach (Text text in GetComponentsInChildren<Text>(true)) text.SetAllDirty();
        }

        public void Present(bool visible, string name, bool searching, bool cancelAllowed, string message, bool showSettings, bool showMatch, string room, bool canAccept, bool canDecline, string address, string access, int selectedLanguage, float musicVolume, float ambientVolume, float effectsVolume)
        {
            canvas.enabled = visible;
            if (!visible) { settingsWereOpen = false; return; }
            var size = new Vector2Int(Screen.width, Screen.height);
            // Text is refreshed once per play session and again whenever the screen resolution
            // changes.
            if (Application.isPlaying && (!typographyReady || typographySize != size))
            {
                typographyReady = true;
                typographySize = size;
                StartCoroutine(RefreshTypography());
            }
            ApplyGuideVisibility();
            leader = name;
            SetText(welcome, "BUN VENIT LA BORD, " + name);
            SetText(profileName, name);
            // The timer resets only on the transition into searching, so repeated Present calls
            // during a search keep the original start time.
            if (searching && !this.searching) searchStarted = Time.unscaledTimeAsDouble;
            this.searching = searching; this.cancelAllowed = cancelAllowed;
            PlayLabel();
            SetText(connectionCaption, searching ? "●  CONECTARE LA ECHIPAJ" : "●  CLIENT PREGĂTIT");
            // The fill swings between 0.25 and 0.9 over a five-second cycle, because PingPong of
            // time × 0.4 spans 0 to 1 and back. It advances only when Present is called.
            if (searchProgress != null) { searchProgress.gameObject.SetActive(searching); searchProgress.fillAmount = 0.25f + 0.65f * Mathf.PingPong(Time.unscaledTime * 0.4f, 1f); }
            bool overlay = showSettings || showMatch;
            // An open overlay dims the home group to 30% opacity and stops it from taking input.
            home.interactable = home.blocksRaycasts = !overlay;
            home.alpha = overlay ? 0.3f : 1f;
            play.interactable = !searching || cancelAllowed;
            settingsButton.interactable = character.interactable = offline.interactable = exit.interactable = !searching;
            // The match panel stays hidden while settings are open, even if showMatch is true.
            SetText(status, message ?? ""); settings.SetActive(showSettings); matchFound.SetActive(showMatch && !showSettings); SetText(roomCaption, room ?? "");
            accept.interactable = canAccept; decline.interactable = canDecline;
            // Values are set without notification, so opening settings raises no VolumesChanged
            // event. Page(0) resets the view to the audio tab.
            if (showSettings && !settingsWereOpen)
            {
                nickname.SetTextWithoutNotify(name); serverAddress.SetTextWithoutNotify(address); credential.SetTextWithoutNotify(access);
                language.SetValueWithoutNotify(selectedLanguage); language.RefreshShownValue();
                music.SetValueWithoutNotify(musicVolume); ambient.SetValueWithoutNotify(ambientVolume); effects.SetValueWithoutNotify(effectsVolume); VolumeLabels(); Page(0);
            }
            settingsWereOpen = showSettings;
        }
        void Invite()
        {
            string name = inviteName.text.Trim();
            // Empty names, the leader's name, names with control characters and names already in
            // the party are all rejected, case-insensitively, with the same notice. A full party
            // is ignored silently.
            if (name.Length == 0 || string.Equals(name, leader, StringComparison.OrdinalIgnoreCase) || Array.Exists(name.ToCharArray(), char.IsControl) || party.Exists(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase))) { SetText(partyNotice, "Alege un nickname diferit."); return; }
            if (party.Count >= 2) return;
            party.Add((name, false)); inviteName.text = "";
            SetText(partyNotice, "Invitație de probă trimisă.");
            RefreshParty();
        }

        public string PreviewFriendState(string name)
        {
            // The Preview methods compare names exactly and case-sensitively, unlike Invite.
            int slot = party.FindIndex(p => p.name == name);
            return slot < 0 ? null : party[slot].joined ? "În echipaj" : "Invitat";
        }
        public bool PreviewInviteFriend(string name)
        {
            if (party.Count >= 2 || PreviewFriendState(name) != null) return false;
            party.Add((name, false));
            SetText(partyNotice, "Invitație de probă trimisă.");
            RefreshParty();
            return true;
        }
        public void PreviewAcceptFriend(string name)
        {
            // Only a pending invite matches, because Member would remove a member who has already
            // joined.
            int slot = party.FindIndex(p => p.name == name && !p.joined);
            if (slot >= 0) Member(slot);
        }
        public void PreviewRemoveFriend(string name)
        {
            int slot = party.FindIndex(p => p.name == name);
            if (slot < 0) return;
            party.RemoveAt(slot);
            RefreshParty();
        }
        void Member(int slot)
        {
            // Slots past the end of the party are ignored, for example an action on an empty seat.
            if (slot >= party.Count) return;
            var member = party[slot];
            // Member toggles a slot: a pending invite becomes joined, and a joined member is
            // removed.
            if (!member.joined) { party[slot] = (member.name, true); AddMessage("Sistem: " + member.name + " s-a alăturat (simulat)."); }
            else { party.RemoveAt(slot); AddMessage("Sistem: " + member.name + " a ieșit."); }
            // member is the copy taken before the change, so !member.joined means the player has
            // just joined.
            if (!member.joined) friendsOpen = false;
            RefreshParty();
        }
        void RefreshParty()
        {
            // Counts the leader plus joined members; one joined and one pending gives 2 / 3.
            SetText(partyCount, (1 + party.FindAll(p => p.joined).Count) + " / 3 locuri · party de probă");
            var joined = party.FindAll(p => p.joined);
            SetText(partyRoster, string.Join("\n", joined.ConvertAll(p => "●  " + p.name)));
            if (friendsEmpty != null) friendsEmpty.gameObject.SetActive(party.Count == 0);
            for (int i = 0; i < memberNames.Length; i++)
            {
                bool exists = i < party.Count;
                SetText(memberNames[i], exists ? party[i].name : "Loc liber"); SetText(memberStates[i], exists ? (party[i].joined ? "CONECTAT · SIMULAT" : "INVITAȚIE ÎN AȘTEPTARE") : "Invită un prieten mai jos");
                // For layout version 2 or later, a row is shown only if it holds a party entry and
                // friendsPanel has no MenuFriendsPreview. The action button's visibility is set
                // for every layout version.
                if (homeLayoutVersion >= 2) memberNames[i].transform.parent.gameObject.SetActive(exists && friendsPanel.GetComponent<MenuFriendsPreview>() == null); memberActions[i].gameObject.SetActive(exists);
                SetText(memberActions[i].GetComponentInChildren<Text>(), exists && party[i].joined ? "Scoate" : "Acceptă de probă");
            }
            // Runs last because the dock's visibility depends on the updated joined list.
            SocialVisibility();
        }
        void SendChat()
        {
            // Drafts that are empty or only whitespace are dropped. Messages are prefixed with the
            // name from the last Present call.
            if (string.IsNullOrWhiteSpace(chatDraft.text)) return;
            AddMessage(leader + ": " + chatDraft.text.Trim()); chatDraft.text = "";
        }
        /// <summary>
        /// Keeps only the last five lines; enqueuing a sixth drops the oldest.
        /// </summary>
        void AddMessage(string text) { messages.Enqueue(text); if (messages.Count > 5) messages.Dequeue(); SetText(partyHistory, string.Join("\n", messages)); }
        /// <summary>
        /// Hiding on disable keeps the menu invisible if the object is re-enabled, until Present
        /// shows it again.
        /// </summary>
        void OnDisable() { if (canvas != null) canvas.enabled = false; }
    }
}
