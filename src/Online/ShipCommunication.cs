/*
 * Binds to a ShipSession's chat and voice events, keeps a capped, deduplicated chat history for
 * the current room, match and turn, and draws an IMGUI crew panel with tabs, roster and input.
 * Each event handler and Tick calls RefreshChannel first, so a changed room, match or turn wipes
 * the local history and retunes ShipVoice before anything new is stored. During a match, voice
 * frames must decode to a known participant before reaching ShipVoice. Draw reads the session
 * directly, so a session must be bound before it runs, and the typing flag it computes is passed
 * to the voice Tick on later frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyneDex.Presentation;
using UnityEngine;
namespace CyneDex.Online
{
    /// Crew chat and private-channel lifetime, independent of the legacy terminal UI.
    internal sealed class ShipCommunication : IDisposable
    {
        /// <summary>
        /// One name ties together SetNextControlName, every focus check and ConsumeChatEnter, so
        /// all of them must use this constant.
        /// </summary>
        private const string InputName = "Crew chat message";
        private readonly ShipVoice voice;
        private ShipSession session;
        /// <summary>
        /// Kept in step with messageIds: an id is in the set exactly while its message is queued.
        /// </summary>
        private readonly Queue<WirePayload> messages = new();
        private readonly HashSet<string> messageIds = new();
        /// <summary>
        /// Scratch buffer reused for every decoded frame; it is only filled during identity checks
        /// and never read here.
        /// </summary>
        private readonly float[] decodedVoice = new float[VoiceWire.Samples];
        private string roomId, matchId, turnId, draft = "";
        private Vector2 scroll;
        /// <summary>
        /// beforeVoteExpanded holds the panel's open state from before the vote layout, so it can
        /// be restored afterwards.
        /// </summary>
        private bool typing, clearFocus, teamTab = false, expanded = true, voteLayout, beforeVoteExpanded;

        internal bool IsTyping => typing;

        /// The vote owns this anchor; the idle panel is a temporary, closed launcher.
        internal void SetVoteLayout(bool value)
        {
            // Without this guard, a second true would overwrite the saved state with the
            // forced-closed value.
            if (value == voteLayout) return;
            if (value) { beforeVoteExpanded = expanded; expanded = false; }
            else expanded = beforeVoteExpanded;
            voteLayout = value;
        }
        internal ShipCommunication(Transform host) => voice = new ShipVoice(host);

        internal void Bind(ShipSession value)
        {
            // Rebinding the same session would otherwise subscribe the handlers twice.
            if (ReferenceEquals(session, value)) return;
            if (session != null) { session.ChatReceived -= ReceiveChat; session.VoiceReceived -= ReceiveVoice; }
            session = value;
            if (session != null) { session.ChatReceived += ReceiveChat; session.VoiceReceived += ReceiveVoice; }
            RefreshChannel();
        }

        /// Rebuild local state as soon as an async start/reconnect swaps the room.
        private void RefreshChannel()
        {
            string nextRoom = session?.Room?.roomId;
            // A missing matchId becomes "", so null and empty count as the same channel, while
            // roomId and turnId still compare as raw values.
            string nextMatch = session?.Room?.matchId ?? "";
            string nextTurn = session?.Room?.match?.turnId;
            // For example, a new turnId with the same room and match still counts as a change and
            // clears the history.
            if (nextRoom == roomId && nextMatch == matchId && nextTurn == turnId) return;
            turnId = nextTurn; roomId = nextRoom; matchId = nextMatch;
            messages.Clear(); messageIds.Clear(); draft = ""; scroll = Vector2.zero;
            // The focus itself can only be dropped inside OnGUI, so this is deferred to the next
            // Draw.
            typing = false; teamTab = false; clearFocus = true;
            voice.SetChannel(roomId, matchId);
        }

        private void ReceiveChat(WirePayload message)
        {
            RefreshChannel();
            // TEAM messages from senders outside the current match roster are dropped; with no
            // match, TEAM messages are accepted as they are.
            if (message.channel == "TEAM" && session?.Room?.match is ShipMatch match && !Array.Exists(match.participants ?? Array.Empty<CrewMember>(), person => person.participantId == message.senderId)) return;
            // Messages without an id, or with an id already stored, are ignored.
            if (string.IsNullOrEmpty(message.messageId) || !messageIds.Add(message.messageId)) return;
            // With 40 stored, the 41st evicts the oldest message and its id, so that id could be
            // accepted again later.
            if (messages.Count >= 40) messageIds.Remove(messages.Dequeue().messageId);
            messages.Enqueue(message);
            // A maximal offset pins the scroll view to the newest line.
            scroll.y = float.MaxValue;
        }

        private void ReceiveVoice(byte[] frame)
        {
            RefreshChannel();
            // Identify before handing off: room is only routing, not proof of identity.
            if (session?.Room?.match is ShipMatch match)
            {
                byte[] header;
                // Outside a match, frames skip these checks and go straight to voice.
                if (!VoiceWire.TryHeader(roomId, matchId, out header) ||
                    !VoiceWire.TryDecode(header, frame, out string sender, decodedVoice) ||
                    !Array.Exists(match.participants ?? Array.Empty<CrewMember>(), member => member.participantId == sender)) return;
            }
            voice.Receive(frame);
        }

        internal void Tick(bool terminalTyping)
        {
            RefreshChannel();
            if (session == null) return;
            // Playback is cleared while voice or the session is not ready, but the voice Tick
            // still runs.
            if (!session.VoiceReady || !session.Ready) voice.ClearAudio();
            voice.Tick(session, typing || terminalTyping);
        }
        internal void StopCapture() => voice.StopCapture();

        internal void Draw(WirePayload room, ShipFrontMenu menu)
        {
            if (clearFocus)
            {
                if (GUI.GetNameOfFocusedControl() == InputName) GUI.FocusControl(null);
                clearFocus = false;
            }
            float width = Mathf.Min(350, Screen.width * 0.46f);
            // Keep the floor visible at minimum height and open downward.
            float y = voteLayout ? Screen.height - 190 : 110, height = Mathf.Max(180, Mathf.Min(343, Screen.height - y - 22));
            GUILayout.BeginArea(new Rect(Screen.width - width - 15, y, width, height));
            GUILayout.BeginVertical(menu.HologramPanel);
            bool hasTeam = !string.IsNullOrEmpty(room.matchId);
            if (menu.PanelButton(expanded ? "Comunicare   ▾" : "Comunicare   ▸", false)) { expanded = !expanded; if (!expanded && GUI.GetNameOfFocusedControl() == InputName) GUI.FocusControl(null); }
            GUILayout.BeginHorizontal();
            GUILayout.Label(CrewUiTheme.Texture("icon-audio"), GUILayout.Width(18), GUILayout.Height(18));
            // Shows, in order of priority: recording, then the voice error, then whether voice is
            // ready.
            GUILayout.Label(voice.Recording ? "● Microfon activ" : (voice.Error ?? (session.VoiceReady ? "Ține F ca să vorbești" : "Voce indisponibilă")), CrewUiTheme.Text(12, false, voice.Recording ? CrewUiTheme.Accent : CrewUiTheme.Muted));
            GUILayout.EndHorizontal();
            if (expanded)
            {
                // The team channel exists only while a match is
                // live; baseline rooms have no match and keep broadcast.
                GUILayout.BeginHorizontal();
                if (menu.PanelButton("Toți", !teamTab)) { teamTab = false; scroll.y = float.MaxValue; }
                // GUI.enabled is restored right away so only the team button is greyed out when
                // there is no match.
                GUI.enabled = hasTeam; if (menu.PanelButton("Echipa", teamTab)) { teamTab = true; scroll.y = float.MaxValue; } GUI.enabled = true;
                GUILayout.EndHorizontal();
                DrawRoster(room, menu);
                scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
                var style = new GUIStyle(GUI.skin.label) { richText = false, wordWrap = true };
                foreach (var message in messages)
                {
                    bool teamMessage = message.channel == "TEAM";
                    if (teamTab && !teamMessage) continue;
                    style.normal.textColor = teamMessage ? new Color(.38f, .84f, 1f) : new Color(.89f, .96f, 1f);
                    GUILayout.Label((teamMessage ? "[Echipă] " : "") + message.senderName + ": " + message.text, style);
                }
                GUILayout.EndScrollView();
                GUILayout.BeginHorizontal();
                // Read before the text field is laid out under the same control name.
                bool submitted = ShipFrontMenu.ConsumeChatEnter(InputName);
                GUI.SetNextControlName(InputName);
                draft = GUILayout.TextField(draft, 300, menu.ChatInput, GUILayout.Height(30), GUILayout.ExpandWidth(true));
                if (string.IsNullOrEmpty(draft) && GUI.GetNameOfFocusedControl() != InputName) CrewUiTheme.Placeholder(GUILayoutUtility.GetLastRect(), "Scrie un mesaj…");
                bool oldEnabled = GUI.enabled;
                GUI.enabled = oldEnabled && session.Ready && !session.Busy && !string.IsNullOrWhiteSpace(draft);
                // Non-short-circuit | keeps the button drawn every frame; it parses as (click |
                // Enter) && enabled.
                if (menu.PanelButton("Trimite", true, GUILayout.Width(88)) | submitted && GUI.enabled)
                {
                    // The flag is true only with a live match and the All tab selected; the draft
                    // stays if SendChat returns false.
                    if (session.SendChat(draft, hasTeam && !teamTab)) draft = "";
                }
                GUI.enabled = oldEnabled;
                GUILayout.EndHorizontal();
                // A stale channel gets its own prompt to resend; any other error shows its code.
                if (session.ChatError != null) GUILayout.Label(session.ChatError == "STALE_CHANNEL" ? "Canal schimbat. Trimite din nou." : "Mesajul a fost refuzat (" + session.ChatError + ").");
            }
            // An open panel is the modal text owner. Do not leave voice
            // capture running while the chat input has focus.
            typing = expanded && GUI.GetNameOfFocusedControl() == InputName;
            if (typing) voice.StopCapture();
            GUILayout.EndVertical();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Lists everyone present in the room before a match, or only the human teammates during
        /// one, with speaking markers and mute toggles.
        /// </summary>
        private void DrawRoster(WirePayload room, ShipFrontMenu menu)
        {
            ShipMatch match = room.match;
            var people = room.members ?? Array.Empty<CrewMember>();
            string selfId = session.ParticipantId;
            // During a match, list only the human members of the own team.
            // Before a match, remain exactly the room presence.
            bool inMatch = !string.IsNullOrEmpty(room.matchId) && match != null;
            if (inMatch)
            {
                selfId = match.selfId;
                var roster = match.participants ?? Array.Empty<CrewMember>();
                // If self is missing from the roster, ownTeam is null and the list comes out
                // empty.
                var ownTeam = roster.FirstOrDefault(p => p.participantId == selfId)?.team;
                people = string.IsNullOrEmpty(ownTeam) ? Array.Empty<CrewMember>() : roster.Where(p => p.team == ownTeam && p.identity == "HUMAN").ToArray();
            }
            foreach (var person in people)
            {
                // Parsed as (!inMatch && !connected) || no id: connection state only filters
                // pre-match presence.
                if (!inMatch && !person.connected || string.IsNullOrEmpty(person.participantId)) continue;
                bool self = person.participantId == selfId;
                GUILayout.BeginHorizontal();
                GUILayout.Label(person.displayName + (voice.IsSpeaking(person.participantId) || (self && voice.Recording) ? "  ●" : "") + (self ? " (tu)" : ""));
                // No mute button is shown for self.
                if (!self && menu.PanelButton(voice.IsMuted(person.participantId) ? "Unmute" : "Mute", false, GUILayout.Width(72))) voice.ToggleMute(person.participantId);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Bind(null) unsubscribes both handlers and resets the channel state before the voice is
        /// disposed.
        /// </summary>
        public void Dispose() { Bind(null); voice.Dispose(); }
    }
}
