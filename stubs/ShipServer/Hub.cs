// Stand-in of the game's server: participants, requests, rooms list, chat and voice relay.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ShipServer
{
    internal sealed class Player
    {
        internal string Id, Token, Name, Nickname, Language = "original";
        internal int[] Appearance;
        internal Connection Connection;
        internal Room Room;
        internal DateTimeOffset? AwaySince;
        internal string DisplayName => Nickname ?? Name;
    }

    internal sealed class Hub
    {
        // How long a player's connection may stay closed (RESUME keeps the seat) before he leaves his room.
        internal static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);
        internal static readonly string[] AppearanceFields =
            { "head", "miniSkin", "miniHair", "miniFace", "miniGlasses", "miniHat", "miniMask", "miniHairColor" };
        private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly HashSet<string> TurnCommands =
            new() { "ASK_QUESTION", "SUBMIT_ANSWER", "CAST_VOTE", "DEV_NEXT_TURN", "DEV_RETRY_AI", "DEV_RESET_ROOM" };
        private static readonly HashSet<string> Commands = new(TurnCommands)
        {
            "AUTH_DEV", "RESUME", "SET_PROFILE", "SET_LANGUAGE", "SET_VOICE", "LIST_SERVERS", "JOIN_ROOM",
            "LEAVE_ROOM", "SYNC", "SEND_CHAT", "SEND_PUBLIC_CHAT"
        };
        internal readonly Settings Settings;
        internal bool AiReady;
        private readonly object gate = new();
        private readonly Dictionary<string, Player> tokens = new();
        private readonly List<Room> rooms = new();
        private readonly HashSet<Room> dirty = new();

        internal Hub(Settings settings)
        {
            Settings = settings;
            AiReady = !settings.AiDown;
            rooms.Add(new Room(this, "100001"));
        }

        internal static string Iso(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
        internal static string NewId() => Guid.NewGuid().ToString();
        internal static string Str(JsonObject o, string name)
            => o?[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        internal static JsonArray Array<T>(IEnumerable<T> items, Func<T, JsonNode> map)
            => new JsonArray(items.Select(map).ToArray());
        internal void MarkDirty(Room room) => dirty.Add(room);

        private static void Send(Connection connection, string type, string requestId, JsonObject payload)
        {
            if (connection == null) return;
            var envelope = new JsonObject { ["v"] = 1, ["type"] = type };
            if (requestId != null) envelope["requestId"] = requestId;
            envelope["payload"] = payload;
            connection.SendText(envelope.ToJsonString(Json));
        }

        internal void Request(Connection connection, string text)
        {
            JsonObject message = null;
            try { message = JsonNode.Parse(text) as JsonObject; }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidOperationException) { }
            string requestId = Str(message, "requestId"), type = Str(message, "type");
            lock (gate)
            {
                string code;
                JsonObject ack = null;
                if (message == null || type == null || message["v"] is not JsonValue version
                    || !version.TryGetValue(out int v) || v != 1
                    || (message["payload"] != null && message["payload"] is not JsonObject))
                {
                    code = "INVALID_PAYLOAD";
                }
                else
                {
                    try { code = Dispatch(connection, type, message["payload"] as JsonObject ?? new JsonObject(), out ack); }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException)
                    {
                        code = "INVALID_PAYLOAD";
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(type + " failed: " + ex);
                        code = "INTERNAL";
                    }
                }
                if (code == null) Send(connection, "ACK", requestId, ack ?? new JsonObject());
                else Send(connection, "ERROR", requestId, new JsonObject { ["code"] = code });
                Flush();
            }
        }

        internal void Disconnected(Connection connection)
        {
            lock (gate)
            {
                var player = connection.Player;
                connection.Player = null;
                if (player == null || player.Connection != connection) return;
                player.Connection = null;
                player.Room?.ConnectionChanged();
                Flush();
            }
        }

        internal void Tick()
        {
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var room in rooms)
                {
                    foreach (var member in room.Members.ToList())
                    {
                        if (member.Connection != null) member.AwaySince = null;
                        else if ((member.AwaySince ??= now) <= now - Grace)
                        {
                            // As LEAVE_ROOM: a side left with no present human loses by abandonment.
                            member.AwaySince = null;
                            room.Remove(member);
                        }
                    }
                    if (room.Tick(now)) room.Changed();
                }
                Flush();
            }
        }

        private void Flush()
        {
            foreach (var room in dirty)
            {
                foreach (var member in room.Members)
                    Send(member.Connection, "ROOM_STATE", null, room.Snapshot(member));
            }
            dirty.Clear();
        }

        private void Attach(Connection connection, Player player)
        {
            if (connection.Player != null && connection.Player != player)
            {
                var previous = connection.Player;
                previous.Connection = null;
                previous.Room?.ConnectionChanged();
            }
            connection.Player = player;
            if (player.Connection == connection) return;
            player.Connection = connection;
            player.Room?.ConnectionChanged();
        }

        private string Dispatch(Connection connection, string type, JsonObject p, out JsonObject ack)
        {
            ack = null;
            if (!Commands.Contains(type)) return "UNKNOWN_COMMAND";
            var player = connection.Player;
            if (type == "AUTH_DEV")
            {
                var name = Str(p, "displayName")?.Trim();
                if (string.IsNullOrEmpty(name) || name.Length > 64) return "UNAUTHENTICATED";
                int colon = name.IndexOf(':');
                player = new Player
                {
                    Id = NewId(), Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"),
                    Name = colon > 0 ? name.Substring(0, colon).Trim() : name
                };
                tokens[player.Token] = player;
                Attach(connection, player);
                ack = new JsonObject { ["token"] = player.Token, ["participantId"] = player.Id };
                return null;
            }
            if (type == "RESUME")
            {
                var token = Str(p, "token");
                if (token == null || !tokens.TryGetValue(token, out player)) return "UNAUTHENTICATED";
                var older = player.Connection;
                if (older != null && older != connection && older.Open)
                {
                    // The older connection goes away; the client resumes again on its next attempt.
                    older.Player = null;
                    player.Connection = null;
                    older.Close();
                    player.Room?.ConnectionChanged();
                    return "SESSION_IN_USE";
                }
                Attach(connection, player);
                ack = new JsonObject { ["participantId"] = player.Id };
                return null;
            }
            if (player == null) return "UNAUTHENTICATED";
            switch (type)
            {
                case "SET_PROFILE":
                    return SetProfile(player, p, out ack);
                case "SET_LANGUAGE":
                    var language = Str(p, "language")?.Trim();
                    if (string.IsNullOrEmpty(language) || language.Length > 16) return "INVALID_PAYLOAD";
                    player.Language = language;
                    ack = player.Room?.Snapshot(player) ?? new JsonObject { ["language"] = language };
                    return null;
                case "SET_VOICE":
                    if (p["enabled"] is not JsonValue enabled || !enabled.TryGetValue(out bool on)) return "INVALID_PAYLOAD";
                    connection.Voice = on;
                    ack = new JsonObject { ["enabled"] = on };
                    return null;
                case "LIST_SERVERS":
                    ack = new JsonObject
                    {
                        ["servers"] = Array(rooms, r => new JsonObject
                        {
                            ["roomId"] = r.Id, ["name"] = "Nava " + r.Id, ["phase"] = r.Phase, ["players"] = r.Members.Count,
                            ["maxPlayers"] = Room.MaxPlayers, ["joinable"] = r.Joinable
                        })
                    };
                    return null;
            }
            var roomId = Str(p, "roomId");
            if (roomId == null) return "INVALID_PAYLOAD";
            var room = rooms.FirstOrDefault(r => r.Id == roomId);
            if (room == null) return "ROOM_NOT_FOUND";
            if (type == "JOIN_ROOM")
            {
                if (player.Room != room)
                {
                    if (!room.Joinable) return "ROOM_FULL";
                    player.Room?.Remove(player);
                    room.Add(player);
                }
                ack = room.Snapshot(player);
                return null;
            }
            if (player.Room != room) return "NOT_IN_ROOM";
            switch (type)
            {
                case "LEAVE_ROOM":
                    room.Remove(player);
                    ack = new JsonObject { ["roomId"] = room.Id };
                    return null;
                case "SYNC":
                    ack = room.Snapshot(player);
                    return null;
                case "SEND_CHAT":
                case "SEND_PUBLIC_CHAT":
                    return Chat(player, room, type == "SEND_PUBLIC_CHAT", p, out ack);
            }
            var match = room.Match;
            if (match == null) return "INVALID_PHASE";
            string matchId = Str(p, "matchId"), turnId = Str(p, "turnId");
            if (matchId == null || turnId == null) return "INVALID_PAYLOAD";
            if (matchId != match.Id || turnId != match.TurnId) return "STALE_TURN";
            string code = type switch
            {
                "ASK_QUESTION" => room.Ask(player, Str(p, "text")),
                "SUBMIT_ANSWER" => room.Answer(player, Str(p, "text")),
                "CAST_VOTE" => room.Vote(player, p["votes"] as JsonArray),
                "DEV_NEXT_TURN" => room.NextTurn(),
                "DEV_RETRY_AI" => room.RetryAi(),
                _ => room.Reset()
            };
            if (code == null) ack = room.Snapshot(player);
            return code;
        }

        private static string SetProfile(Player player, JsonObject p, out JsonObject ack)
        {
            ack = null;
            var nickname = Str(p, "nickname");
            if (string.IsNullOrWhiteSpace(nickname) || nickname.Length > 32) return "INVALID_PAYLOAD";
            var appearance = p["appearance"] as JsonObject;
            if (appearance == null) return "INVALID_APPEARANCE";
            if (appearance["version"] is not JsonValue version || !version.TryGetValue(out int v) || v != 1)
                return "UNSUPPORTED_APPEARANCE_VERSION";
            var values = new int[AppearanceFields.Length];
            for (int i = 0; i < values.Length; i++)
            {
                if (appearance[AppearanceFields[i]] is not JsonValue field || !field.TryGetValue(out values[i]))
                    return "INVALID_APPEARANCE";
            }
            int head = values[0], hair = values[2], hat = values[5];
            // The ranges WireAppearance.FromLocal produces; hair depends on the head, hats skip 2.
            bool hairOk = head == 1 ? hair >= 1 && hair <= 3 : hair == 0 || hair == 3 || hair == 4;
            bool hatOk = hat == 0 || hat == 1 || hat >= 3 && hat <= 5;
            if (head < 0 || head > 1 || values[1] < 0 || values[1] > 4 || !hairOk || values[3] < 0 || values[3] > 19
                || values[4] < 0 || values[4] > 3 || !hatOk || values[6] < 0 || values[6] > 1 || values[7] < 0 || values[7] > 7)
            {
                return "INVALID_APPEARANCE";
            }
            player.Nickname = nickname.Trim();
            player.Appearance = values;
            player.Room?.Changed();
            ack = new JsonObject { ["participantId"] = player.Id, ["nickname"] = player.Nickname };
            return null;
        }

        private static string Chat(Player player, Room room, bool everyone, JsonObject p, out JsonObject ack)
        {
            ack = null;
            var match = room.Match;
            if ((Str(p, "matchId") ?? "") != (match?.Id ?? "")) return "STALE_CHANNEL";
            var text = Str(p, "text");
            if (string.IsNullOrWhiteSpace(text) || text.Length > 300 || text.Any(char.IsControl)) return "INVALID_PAYLOAD";
            if (everyone && match == null) return "INVALID_PHASE";
            string channel = match == null ? "LOBBY" : everyone ? "ALL" : "TEAM";
            string team = room.SeatOf(player.Id)?.Team;
            string messageId = Guid.NewGuid().ToString("N");
            var message = new JsonObject
            {
                ["roomId"] = room.Id, ["matchId"] = match?.Id, ["channel"] = channel, ["messageId"] = messageId,
                ["senderId"] = player.Id, ["senderName"] = player.DisplayName, ["text"] = text.Trim()
            };
            foreach (var member in room.Members)
            {
                if (channel == "TEAM" && room.SeatOf(member.Id)?.Team != team) continue;
                Send(member.Connection, "CHAT_MESSAGE", null, (JsonObject)message.DeepClone());
            }
            ack = new JsonObject { ["messageId"] = messageId };
            return null;
        }

        internal void Voice(Connection connection, byte[] frame)
        {
            lock (gate)
            {
                var player = connection.Player;
                var room = player?.Room;
                // VoiceWire.Encode: version byte, six room digits, sixteen match bytes in "N" text order, 320 samples.
                if (room == null || frame.Length != 663 || frame[0] != 1) return;
                var header = new byte[23];
                header[0] = 1;
                for (int i = 0; i < 6; i++) header[1 + i] = (byte)room.Id[i];
                if (room.Match != null) Convert.FromHexString(Guid.Parse(room.Match.Id).ToString("N")).CopyTo(header, 7);
                if (!frame.AsSpan(0, 23).SequenceEqual(header)) return;
                var relayed = new byte[679];
                frame.AsSpan(0, 23).CopyTo(relayed);
                Convert.FromHexString(Guid.Parse(player.Id).ToString("N")).CopyTo(relayed, 23);
                frame.AsSpan(23).CopyTo(relayed.AsSpan(39));
                string team = room.Match == null ? null : room.SeatOf(player.Id)?.Team;
                foreach (var member in room.Members)
                {
                    if (member == player || member.Connection is not { Voice: true } listener) continue;
                    if (room.Match != null && room.SeatOf(member.Id)?.Team != team) continue;
                    listener.SendVoice(relayed);
                }
            }
        }
    }
}
