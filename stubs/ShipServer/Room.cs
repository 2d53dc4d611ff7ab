// Stand-in of the game's server: a room, its lobby countdown, the match state machine and the snapshot.
using System.Text.Json.Nodes;

namespace ShipServer
{
    internal sealed class Seat
    {
        internal string Id, AiName, Team;
        internal Player Player;
        internal int Order, Points, Correct, Incorrect, Timeouts;
        internal bool Human => Player != null;
        internal string Name => Player?.DisplayName ?? AiName;
    }

    internal sealed class Outcome
    {
        internal string TurnId, AskingTeam, Kind;
        internal double Points;
        internal List<(Seat seat, bool identified, bool timedOut)> Respondents = new();
    }

    internal sealed class Match
    {
        internal readonly string Id = Hub.NewId();
        internal string TurnId, QuestionerId, Question, Winner, FinishReason;
        internal List<Seat> Seats = new();
        internal int HalfIndex, Completed;
        internal DateTimeOffset? Deadline;
        internal readonly Dictionary<string, string> Answers = new();
        internal readonly List<string> TimedOut = new();
        internal readonly Dictionary<string, Dictionary<string, string>> Votes = new();
        internal readonly Dictionary<string, double> TeamPoints = new() { ["BLUE"] = 0, ["RED"] = 0 };
        internal readonly Dictionary<string, int> Asked = new() { ["BLUE"] = 0, ["RED"] = 0 };
        internal readonly HashSet<string> HumanTeams = new();
        internal List<(string nickname, int wins)> Winners = new();
        internal Outcome Result, LastHalf;
        internal string AskingTeam => HalfIndex % 2 == 0 ? "BLUE" : "RED";
        internal IEnumerable<Seat> Respondents => Seats.Where(s => s.Team != AskingTeam);
    }

    internal sealed class Room
    {
        internal const int MaxPlayers = 6, Halves = 6;
        private static readonly string[] AiNames = { "Nova", "Orion", "Vega", "Lyra", "Atlas", "Echo" };
        private static readonly string[] AiQuestions =
        {
            "Ce ai mâncat azi la micul dejun?", "Care e primul lucru pe care îl faci dimineața?",
            "Ce ți-ar lipsi cel mai mult de pe Pământ?", "Care e cea mai ciudată amintire din copilărie?",
            "Ce melodie ți-a rămas în minte săptămâna asta?", "Ce ai face cu o zi liberă pe stație?"
        };
        private static readonly string[] AiAnswers =
        {
            "Cafea și o felie de pâine prăjită.", "Mă uit pe geam la stele, apoi verific senzorii.",
            "Ploaia de vară și mirosul de iarbă.", "Am construit o rachetă din cutii de carton.",
            "Un refren vechi pe care îl fredonez fără să vreau.", "Aș dormi până târziu și aș citi o carte."
        };
        private readonly Hub hub;
        internal readonly string Id;
        internal readonly List<Player> Members = new();
        internal string Phase = "LOBBY";
        internal long Revision = 1;
        internal DateTimeOffset? StartsAt;
        internal Match Match;
        private readonly Dictionary<string, int> wins = new();

        internal Room(Hub hub, string id)
        {
            this.hub = hub;
            Id = id;
        }

        internal bool Joinable => Phase is "LOBBY" or "COUNTDOWN" && Members.Count < MaxPlayers;
        internal Seat SeatOf(string id) => Match?.Seats.FirstOrDefault(s => s.Id == id);
        private bool Present(Seat seat) => !seat.Human || seat.Player.Room == this;
        private static DateTimeOffset Now => DateTimeOffset.UtcNow;

        internal void Changed()
        {
            Revision++;
            hub.MarkDirty(this);
        }

        internal void Add(Player player)
        {
            Members.Add(player);
            player.Room = this;
            UpdateLobby();
            Changed();
        }

        internal void Remove(Player player)
        {
            Members.Remove(player);
            player.Room = null;
            if (Members.Count == 0)
            {
                // An empty room starts over as a lobby.
                Phase = "LOBBY";
                Match = null;
                StartsAt = null;
                Revision++;
                return;
            }
            if (Match != null && Phase != "FINISHED")
            {
                var gone = Match.HumanTeams.FirstOrDefault(team =>
                    !Match.Seats.Any(s => s.Team == team && s.Human && Present(s)));
                if (gone != null) Finish(gone);
                else Settle();
            }
            UpdateLobby();
            Changed();
        }

        internal void ConnectionChanged()
        {
            UpdateLobby();
            Changed();
        }

        private void UpdateLobby()
        {
            int connected = Members.Count(m => m.Connection != null);
            if (Phase == "LOBBY" && connected >= hub.Settings.MinPlayers)
            {
                Phase = "COUNTDOWN";
                StartsAt = Now.AddSeconds(hub.Settings.CountdownSeconds);
            }
            else if (Phase == "COUNTDOWN" && connected < hub.Settings.MinPlayers)
            {
                Phase = "LOBBY";
                StartsAt = null;
            }
        }

        internal bool Tick(DateTimeOffset now)
        {
            if (Phase == "COUNTDOWN" && now >= StartsAt)
            {
                StartMatch();
                return true;
            }
            if (Match?.Deadline == null || now < Match.Deadline) return false;
            if (Phase == "QUESTION")
            {
                var questioner = SeatOf(Match.QuestionerId);
                if (questioner != null) { questioner.Points--; questioner.Timeouts++; }
                EndHalf("QUESTION_TIMEOUT", -1);
            }
            else if (Match.Respondents.Any(s => !s.Human && !Match.Answers.ContainsKey(s.Id)))
            {
                EndHalf("AI_TIMEOUT", 0);
            }
            else
            {
                foreach (var seat in Match.Respondents.Where(s => s.Human && !Match.Answers.ContainsKey(s.Id)))
                    TimeOut(seat);
                StartVote();
            }
            return true;
        }

        private void StartMatch()
        {
            var match = new Match();
            for (int i = 0; i < Members.Count; i++)
            {
                var player = Members[i];
                match.Seats.Add(new Seat { Id = player.Id, Player = player, Team = i % 2 == 0 ? "BLUE" : "RED", Order = i });
            }
            int ai = 0;
            foreach (var team in new[] { "BLUE", "RED" })
            {
                if (match.Seats.Any(s => s.Team == team)) match.HumanTeams.Add(team);
                while (match.Seats.Count(s => s.Team == team) < 3)
                {
                    match.Seats.Add(new Seat { Id = Hub.NewId(), AiName = AiNames[ai], Team = team, Order = MaxPlayers + ai });
                    ai++;
                }
            }
            Match = match;
            StartsAt = null;
            StartHalf();
        }

        private void StartHalf()
        {
            var match = Match;
            match.TurnId = Hub.NewId();
            match.Question = null;
            match.Result = null;
            match.Answers.Clear();
            match.TimedOut.Clear();
            match.Votes.Clear();
            // The crew changes seats every half (the client reshuffles on a new turn).
            var blue = match.Seats.Where(s => s.Team == "BLUE").ToArray();
            var red = match.Seats.Where(s => s.Team == "RED").ToArray();
            Random.Shared.Shuffle(blue);
            Random.Shared.Shuffle(red);
            match.Seats = blue.Concat(red).ToList();
            string team = match.AskingTeam;
            var askers = match.Seats.Where(s => s.Team == team && s.Human && Present(s)).OrderBy(s => s.Order).ToList();
            if (askers.Count > 0)
            {
                match.QuestionerId = askers[match.Asked[team] % askers.Count].Id;
                match.Asked[team]++;
                Phase = "QUESTION";
                match.Deadline = Now.AddSeconds(hub.Settings.PhaseSeconds);
                return;
            }
            // No human asker: an AI of the asking team asks at once.
            var asker = match.Seats.Where(s => s.Team == team).OrderBy(s => s.Human).First();
            match.QuestionerId = asker.Id;
            match.Question = AiQuestions[match.HalfIndex % AiQuestions.Length];
            StartAnswer();
        }

        private void StartAnswer()
        {
            Phase = "ANSWER";
            Match.Deadline = Now.AddSeconds(hub.Settings.PhaseSeconds);
            Settle();
        }

        private void TimeOut(Seat seat)
        {
            Match.TimedOut.Add(seat.Id);
            seat.Points--;
            seat.Timeouts++;
        }

        private void StartVote()
        {
            Phase = "VOTE";
            Match.Deadline = null;
            if (Eligible().Count == 0) Reveal();
            else Settle();
        }

        private List<Seat> Eligible()
            => Match.Respondents.Where(s => Match.Answers.ContainsKey(s.Id) && !Match.TimedOut.Contains(s.Id)).ToList();

        // Moves on as far as what is already in allows: AI answers, answers complete, votes complete.
        private void Settle()
        {
            var match = Match;
            if (Phase == "ANSWER")
            {
                if (hub.AiReady)
                {
                    foreach (var seat in match.Respondents.Where(s => !s.Human && !match.Answers.ContainsKey(s.Id)))
                        match.Answers[seat.Id] = AiAnswers[(seat.Order + match.HalfIndex) % AiAnswers.Length];
                }
                if (!match.Respondents.All(s => match.Answers.ContainsKey(s.Id) || s.Human && !Present(s))) return;
                // Respondents who left the room count as silent.
                foreach (var seat in match.Respondents.Where(s => !match.Answers.ContainsKey(s.Id)))
                    TimeOut(seat);
                StartVote();
                return;
            }
            if (Phase != "VOTE") return;
            var voters = match.Seats.Where(s => s.Team == match.AskingTeam && s.Human && Present(s)).ToList();
            if (voters.Count == 0)
            {
                // No human voter: the asking team's AI votes with fixed choices.
                var targets = Eligible();
                foreach (var seat in match.Seats.Where(s => s.Team == match.AskingTeam && !s.Human))
                    match.Votes[seat.Id] = targets.Select((t, i) => (t.Id, i % 2 == 0 ? "AI" : "HUMAN"))
                        .ToDictionary(x => x.Item1, x => x.Item2);
                Reveal();
            }
            else if (voters.All(v => match.Votes.ContainsKey(v.Id)))
            {
                Reveal();
            }
        }

        private void Reveal()
        {
            var match = Match;
            var ballots = match.Votes.ToList();
            double total = 0;
            foreach (var (voterId, choices) in ballots)
            {
                var voter = SeatOf(voterId);
                int sum = 0;
                foreach (var (respondentId, choice) in choices)
                {
                    bool right = choice == (SeatOf(respondentId).Human ? "HUMAN" : "AI");
                    sum += right ? 1 : -1;
                    if (right) voter.Correct++; else voter.Incorrect++;
                }
                voter.Points += sum;
                total += sum;
            }
            EndHalf("VOTED", ballots.Count == 0 ? 0 : total / ballots.Count);
            foreach (var seat in match.Respondents)
            {
                bool timedOut = match.TimedOut.Contains(seat.Id);
                string identity = seat.Human ? "HUMAN" : "AI";
                int right = ballots.Count(b => b.Value.TryGetValue(seat.Id, out var c) && c == identity);
                match.Result.Respondents.Add((seat, timedOut || right * 2 > ballots.Count, timedOut));
            }
        }

        private void EndHalf(string kind, double points)
        {
            var match = Match;
            Phase = "REVEAL";
            match.Deadline = null;
            match.TeamPoints[match.AskingTeam] += points;
            match.Completed++;
            match.Result = match.LastHalf = new Outcome
            { TurnId = match.TurnId, AskingTeam = match.AskingTeam, Kind = kind, Points = points };
        }

        private void Finish(string abandonedBy)
        {
            var match = Match;
            Phase = "FINISHED";
            match.Deadline = null;
            double blue = match.TeamPoints["BLUE"], red = match.TeamPoints["RED"];
            if (abandonedBy != null)
            {
                match.FinishReason = "ABANDONMENT";
                string other = abandonedBy == "BLUE" ? "RED" : "BLUE";
                match.Winner = match.Seats.Any(s => s.Team == other && s.Human && Present(s)) ? other : null;
            }
            else
            {
                match.Winner = Math.Abs(blue - red) < 1e-6 ? null : blue > red ? "BLUE" : "RED";
                match.FinishReason = match.Winner == null ? "DRAW" : "ROUNDS";
            }
            if (match.Winner == null) return;
            foreach (var seat in match.Seats.Where(s => s.Team == match.Winner && s.Human).OrderBy(s => s.Order))
            {
                wins[seat.Id] = wins.GetValueOrDefault(seat.Id) + 1;
                match.Winners.Add((seat.Name, wins[seat.Id]));
            }
        }

        private string Expired() => Match.Deadline != null && Now >= Match.Deadline ? "PHASE_EXPIRED" : null;

        private static bool ValidText(string text, int limit) => !string.IsNullOrWhiteSpace(text) && text.Trim().Length <= limit;

        internal string Ask(Player player, string text)
        {
            if (Phase != "QUESTION") return "INVALID_PHASE";
            if (Expired() is string expired) return expired;
            if (player.Id != Match.QuestionerId) return "INVALID_PHASE";
            if (!ValidText(text, 1000)) return "INVALID_PAYLOAD";
            Match.Question = text.Trim();
            StartAnswer();
            Changed();
            return null;
        }

        internal string Answer(Player player, string text)
        {
            if (Phase != "ANSWER") return "INVALID_PHASE";
            if (Expired() is string expired) return expired;
            if (!Match.Respondents.Any(s => s.Id == player.Id) || Match.Answers.ContainsKey(player.Id)) return "INVALID_PHASE";
            if (!ValidText(text, 2000)) return "INVALID_PAYLOAD";
            Match.Answers[player.Id] = text.Trim();
            Settle();
            Changed();
            return null;
        }

        internal string Vote(Player player, JsonArray votes)
        {
            if (Phase != "VOTE") return "INVALID_PHASE";
            var seat = SeatOf(player.Id);
            if (seat == null || seat.Team != Match.AskingTeam || Match.Votes.ContainsKey(player.Id)) return "INVALID_PHASE";
            // As ShipBallotRules.Complete: one HUMAN/AI choice for each eligible respondent, nothing else.
            var targets = Eligible().Select(s => s.Id).ToHashSet();
            var choices = new Dictionary<string, string>();
            foreach (var node in votes ?? new JsonArray())
            {
                string id = Hub.Str(node as JsonObject, "respondentId"), choice = Hub.Str(node as JsonObject, "choice");
                if (id == null || !targets.Contains(id) || choice is not ("HUMAN" or "AI") || !choices.TryAdd(id, choice))
                    return "INVALID_PAYLOAD";
            }
            if (choices.Count != targets.Count) return "INVALID_PAYLOAD";
            Match.Votes[player.Id] = choices;
            Settle();
            Changed();
            return null;
        }

        internal string NextTurn()
        {
            if (Phase != "REVEAL") return "INVALID_PHASE";
            if (Match.HalfIndex + 1 >= Halves) Finish(null);
            else
            {
                Match.HalfIndex++;
                StartHalf();
            }
            Changed();
            return null;
        }

        internal string RetryAi()
        {
            if (Phase != "ANSWER") return "INVALID_PHASE";
            hub.AiReady = true;
            Settle();
            Changed();
            return null;
        }

        internal string Reset()
        {
            if (Phase != "FINISHED") return "INVALID_PHASE";
            StartMatch();
            Changed();
            return null;
        }

        internal JsonObject Snapshot(Player recipient)
        {
            var room = new JsonObject
            {
                ["roomId"] = Id, ["phase"] = Phase, ["revision"] = Revision, ["serverTime"] = Hub.Iso(Now),
                ["startsAt"] = StartsAt is DateTimeOffset starts ? Hub.Iso(starts) : null, ["maxPlayers"] = MaxPlayers,
                ["members"] = Hub.Array(Members, m => new JsonObject
                {
                    ["participantId"] = m.Id, ["displayName"] = m.DisplayName, ["team"] = SeatOf(m.Id)?.Team,
                    ["connected"] = m.Connection != null
                }),
                ["matchId"] = Match?.Id
            };
            if (Match == null) return room;
            room["match"] = MatchJson(recipient);
            if (recipient.Language is not (null or "" or "original"))
            {
                string tag = "[" + recipient.Language + "] ";
                var text = new JsonObject();
                if (Match.Question != null) text["question"] = tag + Match.Question;
                if (Phase is "VOTE" or "REVEAL" or "FINISHED")
                {
                    foreach (var (id, answer) in Match.Answers) text["answer." + id] = tag + answer;
                }
                room["translation"] = new JsonObject { ["language"] = recipient.Language, ["text"] = text };
            }
            return room;
        }

        private JsonObject MatchJson(Player recipient)
        {
            var match = Match;
            var self = SeatOf(recipient.Id);
            bool answersShown = Phase is "VOTE" or "REVEAL" or "FINISHED";
            var json = new JsonObject
            {
                ["mode"] = "THREE_RESPONDENTS", ["turnId"] = match.TurnId, ["round"] = match.HalfIndex / 2 + 1,
                ["half"] = match.HalfIndex % 2 + 1, ["askingTeam"] = match.AskingTeam, ["questionerId"] = match.QuestionerId,
                ["question"] = match.Question, ["selfId"] = recipient.Id,
                ["participants"] = Hub.Array(match.Seats, s =>
                {
                    var person = new JsonObject
                    {
                        ["participantId"] = s.Id, ["displayName"] = s.Name, ["team"] = s.Team,
                        ["connected"] = !s.Human || Present(s) && s.Player.Connection != null
                    };
                    if (self?.Team == s.Team) person["identity"] = s.Human ? "HUMAN" : "AI";
                    return person;
                }),
                ["respondents"] = Hub.Array(match.Respondents, s => new JsonObject
                {
                    ["respondentId"] = s.Id, ["answer"] = answersShown ? match.Answers.GetValueOrDefault(s.Id) : null,
                    ["voteEligible"] = match.Answers.ContainsKey(s.Id) && !match.TimedOut.Contains(s.Id)
                }),
                ["ownAnswerSubmitted"] = match.Answers.ContainsKey(recipient.Id),
                ["ownVotes"] = Hub.Array(match.Votes.GetValueOrDefault(recipient.Id) ?? new Dictionary<string, string>(),
                    v => new JsonObject { ["respondentId"] = v.Key, ["choice"] = v.Value }),
                ["phaseDeadline"] = Phase is "QUESTION" or "ANSWER" && match.Deadline is DateTimeOffset d ? Hub.Iso(d) : null,
                ["aiStatus"] = hub.AiReady ? "READY" : "UNAVAILABLE",
                ["earlyReveals"] = Hub.Array(match.TimedOut.Select(SeatOf), s => Reveal(s, true, true)),
                ["scoreboard"] = Scoreboard()
            };
            if (match.Result != null)
            {
                json["result"] = new JsonObject
                {
                    ["outcome"] = match.Result.Kind, ["teamPoints"] = (float)match.Result.Points,
                    ["respondents"] = Hub.Array(match.Result.Respondents, r => Reveal(r.seat, r.identified, r.timedOut))
                };
            }
            if (match.LastHalf is Outcome last)
            {
                json["lastHalf"] = new JsonObject
                {
                    ["turnId"] = last.TurnId, ["askingTeam"] = last.AskingTeam, ["outcome"] = last.Kind,
                    ["teamPoints"] = (float)last.Points
                };
            }
            return json;
        }

        private static JsonNode Reveal(Seat seat, bool identified, bool timedOut)
        {
            var json = new JsonObject
            {
                ["respondentId"] = seat.Id, ["identity"] = seat.Human ? "HUMAN" : "AI", ["nickname"] = seat.Name,
                ["identified"] = identified, ["timedOut"] = timedOut
            };
            if (seat.Player?.Appearance is int[] values)
            {
                var appearance = new JsonObject { ["version"] = 1 };
                for (int i = 0; i < values.Length; i++) appearance[Hub.AppearanceFields[i]] = values[i];
                json["appearance"] = appearance;
            }
            return json;
        }

        private JsonObject Scoreboard()
        {
            var match = Match;
            return new JsonObject
            {
                ["totalRounds"] = Halves / 2, ["completedHalves"] = match.Completed,
                ["rows"] = Hub.Array(match.TeamPoints, t => new JsonObject { ["team"] = t.Key, ["points"] = (float)t.Value }),
                ["players"] = Hub.Array(match.Seats.OrderBy(s => s.Order), s => new JsonObject
                {
                    ["nickname"] = s.Name, ["team"] = s.Team, ["points"] = s.Points, ["correctGuesses"] = s.Correct,
                    ["incorrectGuesses"] = s.Incorrect, ["timeoutPenalties"] = s.Timeouts
                }),
                ["winnerTeam"] = match.Winner, ["finishReason"] = match.FinishReason,
                ["winners"] = Hub.Array(match.Winners, w => new JsonObject { ["nickname"] = w.nickname, ["wins"] = w.wins })
            };
        }
    }
}
