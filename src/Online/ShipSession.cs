/*
 * Keeps one client connection to the game server and drives it from the caller's Tick, which also
 * drains the socket's event queue on the caller's thread. Only one command is outstanding at a
 * time: SendJson records its requestId, the reply with that id clears it, and a reply that takes
 * longer than 8 s forces a reconnect. After connecting, the handshake runs AUTH_DEV or RESUME,
 * then SET_PROFILE when needed, then SET_LANGUAGE and SET_VOICE, and ends with either a room SYNC
 * or a server listing. ROOM_STATE and CHAT_MESSAGE pushes are handled whether or not a command is
 * pending. Each accepted room snapshot passes through Apply, which checks its revision and then
 * updates the phase clock and the start countdown.
 */
using System;
using UnityEngine;

namespace CyneDex.Online
{
    internal sealed partial class ShipSession : IDisposable
    {
        private readonly Uri address;
        private readonly string credential;
        private readonly ShipProfile profile;
        /// <summary>
        /// Becomes true when SET_PROFILE is acknowledged and is reset by a fresh AUTH_DEV, so a
        /// RESUME reconnect goes straight to SET_LANGUAGE.
        /// </summary>
        private bool profileConfirmed;
        private ShipSocket socket;
        /// <summary>
        /// Issued by the AUTH_DEV acknowledgement; while it is non-null, every new connection
        /// resumes instead of authenticating.
        /// </summary>
        private string token;
        /// <summary>
        /// requestId of the single outstanding command; null means idle, and pendingType names that
        /// command for routing its reply.
        /// </summary>
        private string pendingId;
        private string pendingType;
        /// <summary>
        /// Room the client considers itself in. It is set before JOIN_ROOM is acknowledged, and
        /// snapshots for any other room are ignored.
        /// </summary>
        private string roomId;
        /// <summary>
        /// backoff is the next reconnect delay in seconds; now is the last Tick time; deadline is
        /// when the pending reply times out; reconnectAt is the earliest time a new socket may
        /// open.
        /// </summary>
        private double backoff = 0.5, now, deadline, reconnectAt;
        private bool stopped;
        /// <summary>
        /// Lets a ROOM_STATE that lists this participant restore roomId. It is switched off for
        /// good once LEAVE_ROOM is acknowledged, so a later broadcast cannot pull the client back
        /// into the room.
        /// </summary>
        private bool recoverMembership = true;
        /// <summary>
        /// Phase-expiry message and the local time until which PhaseNotice shows it.
        /// </summary>
        private string phaseNotice; private double noticeUntil;

        internal string ParticipantId { get; private set; }
        internal string Language { get; private set; }
        internal WirePayload Room { get; private set; }
        internal event Action<WirePayload> ChatReceived;
        internal event Action<byte[]> VoiceReceived;
        internal bool Busy { get { return pendingId != null; } }
        internal bool Ready { get; private set; }
        internal bool VoiceReady { get; private set; }
        internal string ChatError { get; private set; }
        internal ShipPhaseClock PhaseClock { get; } = new ShipPhaseClock();
        internal bool Stopped { get { return stopped; } }
        internal bool JoiningRoom { get { return Room == null && roomId != null; } }
        /// <summary>
        /// Local time at which the room's start countdown reaches zero, in the same timebase as
        /// Tick.
        /// </summary>
        internal double CountdownEnd { get; private set; }
        internal bool CanSubmitText { get { return PhaseClock.CanSubmit(now); } }
        internal string PhaseNotice
        {
            get { return now < noticeUntil && phaseNotice != null ? phaseNotice : null; }
        }
        internal string Status { get; private set; } = "Conectare...";
        internal RoomListing[] Servers { get; private set; } = Array.Empty<RoomListing>();

        internal ShipSession(Uri address, string credential, string language,
            ShipProfile profile)
        {
            this.address = address;
            this.credential = credential;
            this.profile = profile;
            Language = language;
        }

        /// <summary>
        /// Call this on every frame with a steadily increasing time. Every state change happens
        /// inside it, because the socket only queues events from its background task.
        /// </summary>
        internal void Tick(double time)
        {
            now = time;
            if (stopped) { return; }
            // A new socket is opened only once the backoff has elapsed; its constructor starts
            // connecting.
            if (socket == null && now >= reconnectAt)
                socket = new ShipSocket(address);
            while (socket != null && socket.Events.TryDequeue(out var ev))
            {
                switch (ev.kind)
                {
                    case ShipSocket.Kind.Connected:
                        if (token == null)
                            Send("AUTH_DEV", new NamePayload { displayName = credential });
                        else
                            Send("RESUME", new TokenPayload { token = token });
                        break;
                    case ShipSocket.Kind.Text:
                        Process(ev.text);
                        break;
                    case ShipSocket.Kind.Voice:
                        // Voice frames are dropped until the server has acknowledged SET_VOICE
                        // with enabled set to true.
                        if (VoiceReady && VoiceReceived != null)
                        {
                            VoiceReceived(ev.voice);
                        }
                        break;
                    case ShipSocket.Kind.Disconnected:
                        Reconnect("Conexiune intrerupta. Reconectare...");
                        break;
                }
            }
            // An unanswered command is handled like a lost connection, and the resume that follows
            // re-syncs the room.
            if (Busy && now >= deadline)
                Reconnect("Serverul nu a confirmat comanda. Resincronizare...");
        }

        private void Process(string text)
        {
            WireMessage message;
            // Text that cannot be decoded is dropped silently; only ArgumentException is caught
            // here.
            try { message = ShipWireJson.Decode(text); }
            catch (ArgumentException) { return; }
            if (message == null || message.v != 1 || message.payload == null) { return; }
            if (message.type == "ROOM_STATE")
            {
                // Adopts a room only when no room is tracked, the participant is known, and the
                // snapshot's member list contains this participant.
                if (recoverMembership && string.IsNullOrEmpty(roomId)
                    && !string.IsNullOrEmpty(ParticipantId)
                    && !string.IsNullOrEmpty(message.payload.roomId)
                    && Array.Exists(message.payload.members ?? Array.Empty<CrewMember>(),
                        member => member != null && member.participantId == ParticipantId))
                {
                    roomId = message.payload.roomId;
                    Debug.Log("Restored room membership from server snapshot: " + roomId);
                }
                if (!string.IsNullOrEmpty(roomId) && roomId == message.payload.roomId)
                {
                    Apply(message.payload);
                }
                return;
            }
            if (message.type == "CHAT_MESSAGE")
            {
                var payload = message.payload;
                // Chat must match the current room and match. In the lobby (no matchId) only the
                // LOBBY channel is accepted, and during a match only TEAM or ALL. Example: with no
                // match, a null-match ALL message is dropped.
                var current = Room != null && payload.roomId == Room.roomId
                    && (payload.matchId ?? "") == (Room.matchId ?? "")
                    && (string.IsNullOrEmpty(Room.matchId)
                        ? payload.channel == "LOBBY"
                        : payload.channel == "TEAM" || payload.channel == "ALL");
                if (current)
                {
                    ChatReceived?.Invoke(payload);
                }
                return;
            }
            // Anything else must be the reply to the pending command; replies with other
            // requestIds are ignored.
            if (!Busy || message.requestId != pendingId) { return; }
            var type = pendingType;
            // The pending state is cleared before any branch runs, because SendJson refuses to
            // send while Busy and several branches send the next step.
            pendingId = pendingType = null;
            if (message.type == "ERROR")
            {
                var code = message.payload.code ?? "ERROR";
                Status = code;
                if (type == "SEND_CHAT" || type == "SEND_PUBLIC_CHAT") { ChatError = code; }
                if (code == "SESSION_IN_USE")
                    { Reconnect("Sesiunea veche se inchide. Reconectare..."); return; }
                // Clears the whole identity so the reconnect authenticates from scratch. A failure
                // of AUTH_DEV itself is excluded here and reaches the stop below instead.
                if (code == "UNAUTHENTICATED" && type != "AUTH_DEV")
                {
                    token = ParticipantId = roomId = null;
                    profileConfirmed = false;
                    Room = null;
                    PhaseClock.Apply(null, now);
                    Reconnect("Sesiune expirata. Reautentificare...");
                    return;
                }
                // A failed handshake step stops the session permanently; Tick does nothing
                // afterwards.
                if (type == "AUTH_DEV" || type == "RESUME" || type == "SET_PROFILE")
                    { Dispose(); Status = code; return; }
                // Drops the tentative roomId so Join can be called again.
                if (type == "JOIN_ROOM")
                    { roomId = null; Room = null; return; }
                if (code == "PHASE_EXPIRED" || code == "INVALID_PHASE")
                {
                    phaseNotice = "Timpul fazei s-a încheiat. Sincronizăm…";
                    noticeUntil = now + 5;
                    Sync();
                    return;
                }
                if (code == "STALE_TURN" || code == "STALE_CHANNEL")
                {
                    Sync();
                    return;
                }
                // A voice failure must never strand the handshake.
                if (type == "SET_VOICE") { FinishHandshake(); return; }
                // The tracked room no longer applies, so the client falls back to the server list
                // and counts as ready.
                if (type == "SYNC" &&
                    (code == "NOT_IN_ROOM" || code == "ROOM_NOT_FOUND"))
                    { roomId = null; Room = null; Ready = true; ListRooms(); }
                return;
            }
            if (message.type != "ACK") { return; }
            var ack = message.payload;
            Status = "Conectat";
            switch (type)
            {
                case "AUTH_DEV":
                case "RESUME":
                    // Only AUTH_DEV hands out a token; RESUME keeps the one already held.
                    if (type == "AUTH_DEV") { token = ack.token; profileConfirmed = false; }
                    ParticipantId = ack.participantId;
                    if (profileConfirmed)
                    {
                        SetLanguage();
                    }
                    else
                    {
                        Send("SET_PROFILE", profile);
                    }
                    break;
                case "SET_PROFILE":
                    profileConfirmed = true;
                    SetLanguage();
                    break;
                case "SET_LANGUAGE":
                    // Apply ignores this acknowledgement unless it carries the tracked roomId.
                    Apply(ack);
                    Send("SET_VOICE", new VoicePayload { enabled = true });
                    break;
                case "SET_VOICE":
                    VoiceReady = ack.enabled;
                    FinishHandshake();
                    break;
                case "SEND_CHAT":
                case "SEND_PUBLIC_CHAT":
                    ChatError = null;
                    break;
                case "SYNC":
                    // Backoff returns to 0.5 s only after a SYNC or listing succeeds.
                    Ready = true; backoff = 0.5;
                    Apply(ack);
                    break;
                case "LIST_SERVERS":
                    Ready = true; backoff = 0.5;
                    Servers = ack.servers ?? Array.Empty<RoomListing>();
                    break;
                case "CREATE_ROOM":
                case "JOIN_ROOM":
                    // roomId is set from the acknowledgement first, because Apply rejects payloads
                    // whose roomId differs.
                    roomId = ack.roomId;
                    Apply(ack);
                    break;
                case "LEAVE_ROOM":
                    recoverMembership = false;
                    roomId = null; Room = null;
                    PhaseClock.Apply(null, now);
                    break;
                default:
                    // Other acknowledged commands are passed to Apply as room snapshots.
                    Apply(ack);
                    break;
            }
        }

        /// <summary>
        /// Returns false, without sending anything, when the session is not ready or is busy, when
        /// there is no room, or when the text is blank, over 300 characters before trimming, or
        /// contains control characters. True means only that the message was handed to SendJson; a
        /// server error later appears in ChatError.
        /// </summary>
        internal bool SendChat(string text, bool publicChat)
        {
            if (!Ready || Busy || Room == null || string.IsNullOrWhiteSpace(text)
                || text.Length > 300)
            {
                return false;
            }
            foreach (var character in text)
            {
                if (char.IsControl(character))
                {
                    return false;
                }
            }
            ChatError = null;
            text = text.Trim();
            // Lobby chat must send an explicit JSON null for matchId. Substring(1) drops the
            // serializer's opening brace and the literal prefix takes its place. Example:
            // {"roomId":"r","text":"hi"} becomes {"matchId":null,"roomId":"r","text":"hi"}.
            var payload = string.IsNullOrEmpty(Room.matchId)
                ? "{\"matchId\":null," + JsonUtility.ToJson(new LobbyChatPayload
                { roomId = Room.roomId, text = text }).Substring(1)
                : JsonUtility.ToJson(new MatchChatPayload
                { roomId = Room.roomId, matchId = Room.matchId, text = text });
            SendJson(publicChat ? "SEND_PUBLIC_CHAT" : "SEND_CHAT", payload);
            return true;
        }

        /// <summary>
        /// Voice is not tracked as a pending command, so it is sent even while Busy.
        /// </summary>
        internal void SendVoice(byte[] frame)
        {
            if (VoiceReady && Ready && Room != null && socket != null)
            {
                socket.SendVoice(frame);
            }
        }

        /// <summary>
        /// Final handshake step: with no tracked room the client lists servers and is ready at
        /// once; otherwise Ready waits for the SYNC acknowledgement.
        /// </summary>
        private void FinishHandshake()
        {
            if (roomId == null) { Ready = true; ListRooms(); }
            else { Sync(); }
        }

        private void SetLanguage()
        {
            Send("SET_LANGUAGE", new LanguagePayload { language = Language });
        }

        /// <summary>
        /// Accepts a payload only for the tracked room and when it is not older than the held
        /// snapshot. ChatError is cleared when the room or match changes. If startsAt or serverTime
        /// fails to parse, CountdownEnd keeps its previous value.
        /// </summary>
        private void Apply(WirePayload payload)
        {
            if (string.IsNullOrEmpty(payload.roomId) || payload.roomId != roomId
                || (Room != null && payload.revision < Room.revision))
            {
                return;
            }
            if (Room?.roomId != payload.roomId
                || (Room?.matchId ?? "") != (payload.matchId ?? ""))
            {
                ChatError = null;
            }
            Room = payload;
            PhaseClock.Apply(payload, now);
            if (DateTimeOffset.TryParse(payload.startsAt, out var starts)
                && DateTimeOffset.TryParse(payload.serverTime, out var served))
            {
                CountdownEnd = now + Math.Max(0, (starts - served).TotalSeconds);
            }
        }

        /// <summary>
        /// Keeps token and roomId, so the next connection resumes and re-syncs the same room.
        /// Example delays: 0.5, 1, 2, 4, 5, 5 s.
        /// </summary>
        private void Reconnect(string status)
        {
            Ready = VoiceReady = false; ChatError = null;
            pendingId = pendingType = null;
            socket?.Dispose(); socket = null;
            Status = status;
            reconnectAt = now + backoff;
            backoff = Math.Min(5, backoff * 2);
        }

        internal void ListRooms() { Send("LIST_SERVERS", new EmptyPayload { }); }

        /// <summary>
        /// Room is cleared only when the LEAVE_ROOM acknowledgement arrives.
        /// </summary>
        internal void Leave()
        {
            if (Ready && Room != null)
            {
                Send("LEAVE_ROOM", new RoomPayload { roomId = roomId });
            }
        }

        /// <summary>
        /// roomId is set before the reply, so ROOM_STATE pushes for that room are applied while the
        /// join is pending.
        /// </summary>
        internal void Join(string id)
        {
            if (!Ready || Busy || roomId != null) { return; }
            roomId = id;
            Send("JOIN_ROOM", new RoomPayload { roomId = id });
        }

        internal void Sync()
        {
            if (roomId != null)
                Send("SYNC", new RoomPayload { roomId = roomId });
        }

        /// <summary>
        /// Request bodies serialized by JsonUtility; their field names are the JSON keys the server
        /// reads.
        /// </summary>
        [Serializable]
        private struct BallotPayload
        {
            public string roomId;
            public string matchId;
            public string turnId;
            public VoteChoice[] votes;
        }
        [Serializable]
        private struct EmptyPayload { }
        [Serializable]
        private struct LanguagePayload { public string language; }
        [Serializable]
        private struct LobbyChatPayload { public string roomId; public string text; }
        [Serializable]
        private struct MatchChatPayload
        { public string roomId; public string matchId; public string text; }
        [Serializable]
        private struct NamePayload { public string displayName; }
        [Serializable]
        private struct RoomPayload { public string roomId; }
        [Serializable]
        private struct TextPayload
        {
            public string roomId;
            public string matchId;
            public string turnId;
            public string text;
        }
        [Serializable]
        private struct TokenPayload { public string token; }
        [Serializable]
        private struct TurnPayload
        { public string roomId; public string matchId; public string turnId; }
        [Serializable]
        private struct VoicePayload { public bool enabled; }

        /// <summary>
        /// CAST_VOTE is refused here so that votes go only through CastBallot and its checks. The
        /// question and answer commands also need the phase clock to allow them. A command issued
        /// while Busy is silently dropped by SendJson.
        /// </summary>
        internal void TurnCommand(string command, string value = null)
        {
            if (!Ready || Room?.match == null || string.IsNullOrEmpty(Room.matchId)
                || command == "CAST_VOTE")
            {
                return;
            }
            if ((command == "ASK_QUESTION" || command == "SUBMIT_ANSWER")
                && !CanSubmitText)
            {
                return;
            }
            var match = Room.matchId;
            var turn = Room.match.turnId;
            if (command == "ASK_QUESTION" || command == "SUBMIT_ANSWER")
            {
                Send(command, new TextPayload
                { roomId = roomId, matchId = match, turnId = turn, text = value });
            }
            else
            {
                Send(command, new TurnPayload
                { roomId = roomId, matchId = match, turnId = turn });
            }
        }

        /// <summary>
        /// One ballot per turn, and only during VOTE. ShipBallotRules.Complete has to accept the
        /// votes against the respondents before anything is sent.
        /// </summary>
        internal bool CastBallot(VoteChoice[] votes)
        {
            if (!Ready || Busy || Room?.phase != "VOTE" || Room.match?.ownVotes?.Length > 0
                || !ShipBallotRules.Complete(Room.match.respondents, votes))
            {
                return false;
            }
            Send("CAST_VOTE", new BallotPayload
            {
                roomId = roomId, matchId = Room.matchId, turnId = Room.match.turnId,
                votes = votes
            });
            return true;
        }

        private void Send<T>(string command, T payload)
        {
            SendJson(command, JsonUtility.ToJson(payload));
        }

        /// <summary>
        /// Does nothing when there is no socket or a command is already pending. The envelope is
        /// built by string concatenation, so payload must already be valid JSON. The reply deadline
        /// is 8 s from now.
        /// </summary>
        private void SendJson(string command, string payload)
        {
            if (socket == null || Busy) { return; }
            pendingId = Guid.NewGuid().ToString("N");
            pendingType = command; deadline = now + 8;
            var json = "{\"v\":1,\"type\":\"" + command + "\",\"requestId\":\""
                + pendingId + "\",\"payload\":" + payload + "}";
            socket.Send(json);
        }

        /// <summary>
        /// Permanent stop: Tick returns early afterwards and no reconnect is scheduled. Status is
        /// left as it was.
        /// </summary>
        public void Dispose()
        {
            PhaseClock.Apply(null, now);
            stopped = true; Ready = VoiceReady = false;
            ChatError = null;
            pendingId = pendingType = null;
            socket?.Dispose(); socket = null;
        }
    }
}
