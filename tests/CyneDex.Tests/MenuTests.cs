/*
 * Drives the main menu of one offline client per test through console commands and checks both the
 * screen text and what lands in prefs.json. The settings test seeds a temporary data folder, then
 * reopens it in a second client to prove which values survive a restart and which stay only in
 * memory. Other tests cover validation on Play, the demo's quick audio panel, and the party dock's
 * invites, chat and guide pages. Every command goes through After, which fails at once if a click
 * or a typing command did not land.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CyneDex.Tests
{
    public class MenuTests
    {
        // Runs the commands, then returns the screen they left.
        static string After(Game game, params string[] commands)
        {
            // Only the reply's last line is checked; it must end in clicked, typed, moved or ok,
            // so a click that finds no button stops the test there.
            foreach (var command in commands) Assert.Matches(": (clicked|typed|moved|ok)$", game.Do(command).TrimEnd().Split('\n')[^1]);
            return game.Screen();
        }

        /// <summary>
        /// Reads the "string" section of prefs.json in this client's data folder.
        /// </summary>
        static string Prefs(Game game, string key) => Game.ReadPrefs(game.Data, "string")[key].GetString();

        [Fact]
        public void SettingsSaveNameLanguageAndAddressButKeepTheCodeInMemory()
        {
            var data = Directory.CreateTempSubdirectory("cynedex-").FullName;
            // Seeded volumes 0.2, 0 and 1 show as 20%, 0% and 100% in the audio tab.
            File.WriteAllText(Path.Combine(data, "prefs.json"),
                "{\"int\":{},\"float\":{\"ShipAudio.Music\":0.2,\"ShipAudio.Ambient\":0,\"ShipAudio.Effects\":1},\"string\":{}}");
            using (var game = new Game(data: data))
            {
                var screen = After(game, "click SETĂRI");
                foreach (var text in new[] { "[button] Audio", "[button] Joc", "[button] Conexiune", "Muzică\n20%\n[slider #1 0.2]", "Ambient\n0%", "Efecte\n100%" })
                    Assert.Contains(text, screen);
                Assert.Contains("Muzică\n40%", After(game, "slide 1 0.4"));
                screen = After(game, "click Joc", "type 1 Ana", "click Text original   ▾", "click English");
                Assert.Contains("[button] English   ▾", screen);
                screen = After(game, "click Conexiune", "type 1 ws://127.0.0.1:1/ws", "type 2 Ana:cod7");
                // The code "Ana:cod7" has eight characters and shows as eight dots.
                Assert.Contains("Acces playtest (Nickname:cod)\n{#2 ••••••••}", screen);
                screen = After(game, "click Salvează și revino");
                Assert.Contains("BUN VENIT LA BORD, Ana", screen);
                Assert.DoesNotContain("PREFERINȚELE TALE", screen);
                Assert.Equal("Ana", Prefs(game, "ShipMenu.DisplayName"));
                Assert.Equal("ws://127.0.0.1:1/ws", Prefs(game, "ShipMenu.Address"));
                // English is stored as the integer 2 in the "int" section.
                Assert.Equal(2, Game.ReadPrefs(data, "int")["ShipMenu.Language"].GetInt32());
                Assert.Equal(0.4, Game.ReadPrefs(data, "float")["ShipAudio.Music"].GetDouble(), 3);
                // The access code is never written to prefs.json.
                Assert.DoesNotContain("cod7", File.ReadAllText(Path.Combine(data, "prefs.json")));
                // The code stays for this run; Escape closes the settings.
                Assert.Contains("{#2 ••••••••}", After(game, "click SETĂRI"));
                screen = After(game, "press escape");
                Assert.DoesNotContain("PREFERINȚELE TALE", screen);
                Assert.Contains("[button] SETĂRI\n", screen);
            }
            // A second client on the same folder gets back the saved address and language, but the
            // code field is empty.
            using (var game = new Game(data: data))
            {
                var screen = After(game, "click SETĂRI", "click Conexiune");
                Assert.Contains("{#1 ws://127.0.0.1:1/ws}", screen);
                Assert.Contains("{#2 }", screen);
                Assert.Contains("[button] English   ▾", After(game, "click Joc"));
            }
        }

        [Fact]
        public void PlayRejectsABadAddressThenABlankNameAndSavesNeither()
        {
            using var game = new Game(prefs: Server.Prefs("ws://127.0.0.1:1/ws", "Ana"));
            var screen = After(game, "click SETĂRI", "click Conexiune", "type 1 http://127.0.0.1:1/ws", "press escape", "click JOACĂ");
            Assert.Contains("Introdu o adresă WebSocket validă (ws:// sau wss://).", screen);
            Assert.Contains("[button] JOACĂ\n", screen);
            screen = After(game, "click SETĂRI", "type 1 wss://127.0.0.1:1/ws", "click Joc", "type 1", "press escape", "click JOACĂ");
            Assert.Contains("Alege un nume pentru sesiune.", screen);
            Assert.Contains("[button] JOACĂ\n", screen);
            Assert.Equal("ws://127.0.0.1:1/ws", Prefs(game, "ShipMenu.Address"));
            Assert.Equal("Ana", Prefs(game, "ShipMenu.DisplayName"));
        }

        [Fact]
        public void QuickAudioPanelSetsTheVolumesInTheOfflineDemoOnly()
        {
            // The quick audio button appears only once the offline demo is open; its defaults are
            // 55%, 28% and 65%.
            using var game = new Game();
            Assert.DoesNotContain("Audio / volum", game.Screen());
            var screen = After(game, "click Demo offline", "click Audio / volum");
            foreach (var text in new[] { "[button] Închide audio", "Sunetele navei", "Muzica  55%", "Ambient  28%", "Efecte  65%" })
                Assert.Contains(text, screen);
            Assert.Contains("Efecte  10%", After(game, "slide 3 0.1"));
            screen = After(game, "click Închide audio");
            Assert.Contains("[button] Audio / volum", screen);
            Assert.DoesNotContain("Sunetele navei", screen);
            // The effects volume of 0.1 is found in prefs once Quit has returned true.
            Assert.True(game.Quit());
            Assert.Equal(0.1, Game.ReadPrefs(game.Data, "float")["ShipAudio.Effects"].GetDouble(), 3);
        }

        [Fact]
        public void PartyDockInvitesAcceptsRemovesChatsAndPagesTips()
        {
            using var game = new Game();
            var screen = After(game, "click +  Invită un prieten", "type 1 Ioana", "click Invită de probă");
            Assert.Contains("Ioana\n●  INVITAȚIE ÎN AȘTEPTARE\n[button] Acceptă de probă\n[button] Anulează", screen);
            screen = After(game, "click Acceptă de probă");
            Assert.Contains("2 / 3 locuri ocupate", screen);
            Assert.Contains("Ioana\n●  ÎN ECHIPĂ (SIMULAT)\n[button] Scoate", screen);
            Assert.Contains("Sistem: Ioana a intrat în echipă (simulat).", screen);
            screen = After(game, "click Scoate");
            Assert.Contains("1 / 3 locuri ocupate", screen);
            Assert.Contains("Sistem: Ioana a ieșit din echipă.", screen);
            Assert.Contains("Unity: salut", After(game, "type 1 salut", "press enter"));
            Assert.Contains("Unity: gata", After(game, "type 1 gata", "click Trimite"));
            Assert.Contains("GHID DE BORD   1/4\nTrei răspunsuri", After(game, "click CUM SE JOACĂ  +"));
            // The guide wraps around: going back from page 1 shows page 4, and forward from page 4
            // shows page 1.
            Assert.Contains("GHID DE BORD   4/4\nTrei runde", After(game, "click ‹"));
            Assert.Contains("GHID DE BORD   1/4", After(game, "click ›"));
            Assert.Contains("GHID DE BORD   2/4\nPrivește în jur", After(game, "click ›"));
            Assert.DoesNotContain("GHID DE BORD", After(game, "click CUM SE JOACĂ  −"));
        }

        [Fact]
        public void InviteRejectsBlankAndTakenNamesAndTwoInvitesFillTheDock()
        {
            using var game = new Game();
            Assert.Contains("Scrie nickname-ul prietenului.", After(game, "click +  Invită un prieten", "click Invită de probă"));
            // Names are compared without case, so "UNITY" clashes with the local player and "mara"
            // with the pending "Mara".
            Assert.Contains("Numele este deja în echipă sau în lista de invitații.", After(game, "type 1 UNITY", "click Invită de probă"));
            After(game, "type 1 Mara", "click Invită de probă", "click +  Invită un prieten");
            Assert.Contains("Numele este deja în echipă", After(game, "type 1 mara", "click Invită de probă"));
            var screen = After(game, "type 1 Dinu", "click Invită de probă");
            Assert.Contains("Dinu\n●  INVITAȚIE ÎN AȘTEPTARE", screen);
            // Two pending invites fill the dock, so the invite button goes away, yet only one of
            // three seats counts as taken.
            Assert.DoesNotContain("Invită un prieten", screen);
            Assert.Contains("1 / 3 locuri ocupate", screen);
            // Cancelling a pending invite frees its slot without a chat line; a blank draft sends nothing.
            screen = After(game, "click Anulează", "click Trimite");
            Assert.DoesNotContain("Mara", screen);
            Assert.Contains("[button] +  Invită un prieten", screen);
            Assert.Contains("CHAT DE ECHIPĂ\nSistem: bine ai venit în Party.\n{#1 }", screen);
        }
    }
}
