/*
 * End-to-end tests that drive one or two game clients against a test server, reading each client's
 * rendered screen and waiting for text to appear. Three server fixtures start the server with
 * different options, and xUnit builds one fixture per test class and hands it to the constructor,
 * so every test in a class shares that server. Where a test must see or steer the traffic, a
 * `Relay` stands between a client and the server: the client is given the relay's address, and the
 * test reads the logged requests and acknowledgements by index. The tests follow one path: sign
 * in, search for a room, accept it, use the lobby, then chat and translation inside a match.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace CyneDex.Tests
{
    /// <summary>
    /// Starts the server so two players are enough to begin an eight-second boarding countdown.
    /// </summary>
    public class CountdownServer : Server
    {
        public CountdownServer() : base("--min-players", "2", "--countdown-seconds", "8") { }
    }

    /// <summary>
    /// With a minimum of three players, the two clients in the voice test never start a match, so
    /// both stay in the lobby for the whole test.
    /// </summary>
    public class QuietLobbyServer : Server
    {
        public QuietLobbyServer() : base("--min-players", "3") { }
    }

    /// <summary>
    /// Shared steps for tests that need a client already sitting in a lobby.
    /// </summary>
    static class OnlinePlayer
    {
        public static Game Join(string address, string name, Action<Game> before = null)
        {
            var game = Game.Join(address, name, before);
            // Waits for the leave-lobby button, so the caller only gets the client back once it is
            // inside the lobby.
            game.WaitFor("Părăsește lobby-ul");
            return game;
        }

        /// <summary>
        /// Text goes into input field 1, and Enter sends it.
        /// </summary>
        public static void Say(Game game, string text)
        {
            game.Do("type 1 " + text);
            game.Do("press enter");
        }

        /// <summary>
        /// Holds the push-to-talk key for one second, so at least some voice frames can go out
        /// before the key is released.
        /// </summary>
        public static void Speak(Game game)
        {
            game.Do("hold f");
            game.Do("wait 1");
            game.Do("release f");
        }
    }

    // Play (A3): the handshake, the room search, the offer with Accept / Refuse, Escape, the search statuses.
    public class OnlineLobbyTests : IClassFixture<Server>
    {
        /// <summary>
        /// The default server fixture, shared by every test in this class.
        /// </summary>
        readonly Server server;
        public OnlineLobbyTests(Server server) => this.server = server;

        [Fact]
        public void PlaySignsInWithTheSavedLookSearchesRoomsAndOffersTheRoom()
        {
            // Binding port 0 makes the OS pick a free port, and stopping the listener at once
            // leaves that port with nothing listening, so the first search is certain to fail.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The relay lets the test read exactly what the client sends after sign-in.
            using var relay = new Relay(server.Address);
            // The saved preferences point at the closed port and hold an out-of-range look, which
            // the assertions further down expect to see clamped.
            using var game = new Game(prefs: new Dictionary<string, string>
            {
                ["ShipMenu.Address"] = $"ws://127.0.0.1:{closed}/ws", ["ShipMenu.DisplayName"] = "Ana",
                ["Ship.AvatarAppearance"] = "{\"head\":0,\"miniSkin\":9,\"miniHair\":2,\"miniFace\":7,\"miniHat\":2,\"miniHairColor\":3}"
            });

            // No server there: the search says so, and Escape cancels it.
            game.Click("JOACĂ");
            game.WaitFor("Conexiune intrerupta. Reconectare...");
            game.Do("press escape");
            Assert.Contains("[button] JOACĂ\n", game.Screen());

            // The server's address and a playtest code (the sign-in name), from Settings → Conexiune.
            game.Click("SETĂRI");
            game.Click("Conexiune");
            game.Do("type 1 " + relay.Address);
            game.Do("type 2 Zed:42");
            game.Click("Salvează și revino");
            game.Click("JOACĂ");
            // The five requests sent after JOACĂ, in this order, each acknowledged; any change to
            // the sign-in sequence breaks this list.
            Assert.Equal(new[] { "AUTH_DEV ACK", "SET_PROFILE ACK", "SET_LANGUAGE ACK", "SET_VOICE ACK", "LIST_SERVERS ACK" }, relay.Since(game, 0, 5));
            // The sign-in name is the playtest code typed in Settings, while the profile nickname
            // is still the saved display name.
            Assert.Equal("Zed:42", relay.Field(0, "displayName", request: true));
            Assert.Equal("Ana", relay.Field(1, "nickname", request: true));
            // The saved look goes out as WireAppearance.FromLocal makes it: clamped, hair and hat normalised.
            var look = JsonSerializer.Deserialize<Dictionary<string, int>>(relay.Field(1, "appearance", request: true));
            // Traced from the saved values: miniSkin 9 is clamped to 4, miniHair 2 under head 0
            // becomes 0, miniHat 2 is not a worn hat and so becomes 0, and the fields missing from
            // the saved JSON go out as 0 with version 1.
            Assert.Equal(new Dictionary<string, int>
            {
                ["version"] = 1, ["head"] = 0, ["miniSkin"] = 4, ["miniHair"] = 0, ["miniFace"] = 7, ["miniGlasses"] = 0,
                ["miniHat"] = 0, ["miniMask"] = 0, ["miniHairColor"] = 3
            }, look);
            // With no language chosen, the client asks for the original text.
            Assert.Equal("original", relay.Field(2, "language", request: true));
            Assert.True(bool.Parse(relay.Field(3, "enabled", request: true)));
            var offer = game.WaitFor("[button] Acceptă");
            foreach (var text in new[] { "Echipaj găsit", "PREGĂTIT DE ÎMBARCARE?", "Nava 100001  ·  Camera 100001", "0 / 6 conectați", "[button] Refuză" })
                Assert.Contains(text, offer);
            // The search goes on every 4 s while the offer stands.
            Assert.Equal(new[] { "LIST_SERVERS ACK" }, relay.Since(game, 5, 1));

            // Refuse and Escape both go back to the menu without joining.
            foreach (var refuse in new[] { "click Refuză", "press escape" })
            {
                // Each pass searches again after leaving, so the next pass and the Accept step
                // start from a fresh offer.
                game.Do(refuse);
                var menu = game.Screen();
                Assert.Contains("[button] JOACĂ\n", menu);
                Assert.DoesNotContain("Echipaj găsit", menu);
                game.Click("JOACĂ");
                game.WaitFor("[button] Acceptă");
            }

            // Accept joins: the lobby shows the profile's nickname, not the sign-in name.
            int mark = relay.Count;
            game.Click("Acceptă");
            Assert.Equal("JOIN_ROOM ACK", relay.Since(game, mark, 1)[0]);
            var lobby = game.WaitFor("Părăsește lobby-ul");
            Assert.Contains("Camera 100001   •   1 / 6 conectați", lobby);
            // The lobby lists the nickname "Ana", not the sign-in name "Zed:42".
            Assert.Contains("Ana  ·  tu\n", lobby);
            Assert.Contains("Ține F ca să vorbești", lobby);
        }
    }

    // The lobby (A7): members, the countdown, a member who drops, leaving.
    public class LobbyCountdownTests : IClassFixture<CountdownServer>
    {
        readonly Server server;
        public LobbyCountdownTests(CountdownServer server) => this.server = server;

        [Fact]
        public void TheLobbyCountsMembersCountsDownAndLeaves()
        {
            // Ana is alone, below the two-player minimum, so the lobby shows the waiting line and
            // no countdown.
            using var ana = OnlinePlayer.Join(server.Address, "Ana");
            var alone = ana.Screen();
            foreach (var text in new[] { "Lobby", "Camera 100001   •   1 / 6 conectați", "Așteptăm al doilea jucător.", "Ana  ·  tu\n● Conectat" })
                Assert.Contains(text, alone);
            Assert.DoesNotContain("ÎMBARCARE ÎN", alone);

            // Bob is created outside a using block because disposing him is the event under test,
            // and the finally below does that even if an assertion fails.
            var bob = new Game(prefs: server.Prefs("Bob"));
            try
            {
                bob.Click("JOACĂ");
                Assert.Contains("1 / 6 conectați", bob.WaitFor("[button] Acceptă"));
                bob.Click("Acceptă");
                var counting = ana.WaitFor("ÎMBARCARE ÎN");
                Assert.Contains("Camera 100001   •   2 / 6 conectați", counting);
                // The countdown shows two digits; with eight seconds configured it has to read 01
                // to 08 when Ana sees it.
                Assert.Matches(new Regex("ÎMBARCARE ÎN\n0[1-8] s\n"), counting);
                Assert.Contains("Bob\n● Conectat", counting);
                Assert.DoesNotContain("Așteptăm al doilea jucător.", counting);
            }
            finally { bob.Dispose(); }

            // Bob's game is gone: he is reconnecting, the countdown stops.
            var dropped = ana.WaitFor("○ Reconectare…");
            Assert.Contains("Bob\n○ Reconectare…", dropped);
            Assert.Contains("1 / 6 conectați", dropped);
            Assert.Contains("Așteptăm al doilea jucător.", dropped);

            ana.Click("Părăsește lobby-ul");
            var menu = ana.WaitFor("[button] JOACĂ\n");
            // Leaving returns Ana to the main menu with no lobby left on screen.
            Assert.DoesNotContain("Lobby", menu);
        }
    }

    // Lobby chat, a refused message, push-to-talk and Mute (A8), two players who stay in the lobby.
    public class LobbyVoiceTests : IClassFixture<QuietLobbyServer>
    {
        readonly Server server;
        public LobbyVoiceTests(QuietLobbyServer server) => this.server = server;

        [Fact]
        public void LobbyChatVoiceAndMuteReachTheOtherPlayer()
        {
            // Only Ana goes through the relay, so the test can refuse her chat sends while Bob
            // stays connected directly.
            using var relay = new Relay(server.Address);
            using var ana = OnlinePlayer.Join(relay.Address, "Ana");
            using var bob = OnlinePlayer.Join(server.Address, "Bob");

            OnlinePlayer.Say(ana, "Salut");
            Assert.Contains("Ana: Salut", bob.WaitFor("Ana: Salut"));
            foreach (var (code, text) in new[] { ("INVALID_PAYLOAD", "Mesajul a fost refuzat (INVALID_PAYLOAD)."), ("STALE_CHANNEL", "Canal schimbat. Trimite din nou.") })
            {
                // Each refusal code comes back as its own status line, and the refused text never
                // appears in Ana's chat.
                relay.Refuse("SEND_CHAT", code);
                OnlinePlayer.Say(ana, "Refuzat");
                Assert.DoesNotContain("Ana: Refuzat", ana.WaitFor(text));
            }

            // F does nothing while the chat field has focus; folding the panel drops the focus.
            OnlinePlayer.Speak(ana);
            Assert.Contains("Ana\n[button] Mute", bob.Screen());
            // Folding and unfolding the communication panel takes focus off the chat field so F
            // works as push-to-talk again.
            ana.Click("Comunicare   ▾");
            ana.Click("Comunicare   ▸");

            // Holding F: Ana's microphone is live and Bob's roster marks her as speaking.
            ana.Do("hold f");
            ana.Do("wait 0.5");
            var talking = ana.Screen();
            Assert.Contains("● Microfon activ", talking);
            Assert.Contains("Ana  ● (tu)", talking);
            ana.Do("release f");
            // After the key is released, Bob's roster still shows Ana's speaking mark.
            Assert.Contains("Ana  ●\n[button] Mute", bob.Screen());

            // Muted, her voice is not played (no mark); unmuted, it is again.
            bob.Click("Mute");
            OnlinePlayer.Speak(ana);
            // While Bob has Ana muted, her speech leaves no mark in his roster.
            Assert.Contains("Ana\n[button] Unmute", bob.Screen());
            bob.Click("Unmute");
            OnlinePlayer.Speak(ana);
            Assert.Contains("Ana  ●\n[button] Mute", bob.Screen());
            Assert.Contains("Ține F ca să vorbești", ana.Screen());
        }
    }

    // In a match: team and public chat (A8) and the server's translation for a chosen language.
    public class MatchChatTests : IClassFixture<Server>
    {
        readonly Server server;
        public MatchChatTests(Server server) => this.server = server;

        [Fact]
        public void MatchChatGoesToTeamOrAllAndEnglishShowsTheTranslation()
        {
            // The callback runs before the join, so Ana enters already set to English.
            using var ana = OnlinePlayer.Join(server.Address, "Ana", game =>
            {
                game.Click("SETĂRI");
                game.Click("Joc");
                game.Click("Text original   ▾");
                game.Click("English");
                game.Click("Salvează și revino");
            });
            // English is stored as the integer 2 among the int preferences.
            Assert.Equal(2, Game.ReadPrefs(ana.Data, "int")["ShipMenu.Language"].GetInt32());
            using var bob = OnlinePlayer.Join(server.Address, "Bob");
            ana.WaitFor("Pune o întrebare pentru toți cei trei adversari.");

            // The team message goes out first; once the public one reaches Bob, his chat without
            // it shows the team message was not sent to him.
            ana.Click("Echipa");
            OnlinePlayer.Say(ana, "Doar noi");
            ana.Click("Toți");
            OnlinePlayer.Say(ana, "Pentru toti");
            var bobChat = bob.WaitFor("Ana: Pentru toti");
            Assert.DoesNotContain("Doar noi", bobChat);
            var anaChat = ana.WaitFor("Ana: Pentru toti");
            Assert.Contains("[Echipă] Ana: Doar noi", anaChat);

            // Ana (English) asks; Bob (original) sees the question as written, Ana the server's translation.
            ana.Do("type 2 Ce culoare are cerul?");
            ana.Do("press enter");
            // Bob, still on original text, gets the question exactly as Ana typed it.
            Assert.Contains("\nCe culoare are cerul?\n", bob.WaitFor("E RÂNDUL TĂU SĂ RĂSPUNZI"));
            Assert.Contains("ÎNTREBARE\\n[en] Ce culoare are cerul?", ana.WaitFor("[en] Ce culoare"));
            bob.Do("type 2 Albastru.");
            bob.Do("press enter");
            var ballot = ana.WaitFor("CONFIRMĂ");
            Assert.Contains("\n[en] Ce culoare are cerul?\n", ballot);
            Assert.Contains("\n[en] Albastru.\n", ballot);
            // The ballot has exactly four lines with the English prefix, the question and Bob's
            // answer among them.
            Assert.Equal(4, Regex.Matches(ballot, @"\n\[en\] ").Count);
        }
    }
}
