/*
 * Runs the online shared-bridge game from a single MonoBehaviour: the main menu (a UI canvas when
 * one exists, otherwise an immediate-mode fallback), the connection, the lobby, and each match
 * turn shown on two team terminals, seat holograms and camera moves. Awake loads saved
 * preferences, Start finds or builds the menu canvas, and Connect validates input before creating
 * the terminals and a ShipSession. Update ticks the session and calls Present whenever
 * session.Room is a different object from the one last shown. Present decides the local player's
 * pending action (primaryAction and primaryTeam), which Submit, Vote and LateUpdate then read. The
 * renderedTurn, renderedPhase and mappedMatch fields control when seats are remapped and when
 * PresentPhase restages the crew, and ReturnToMenu and ResetVisuals clear that state again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyneDex.Presentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace CyneDex.Online
{
    /// <summary>
    /// Runtime orchestrator for the seated shared bridge.
    /// </summary>
    public sealed partial class ShipOnlineController : MonoBehaviour
    {
        /// <summary>
        /// Address used when no address has been saved yet; the one-time migration in Awake also
        /// switches to it.
        /// </summary>
        private const string DefaultServerAddress = "ws://192.168.0.102:8081/ws";
        /// <summary>
        /// Only read by the migration in Awake: a saved address equal to this value is replaced by
        /// the current default.
        /// </summary>
        private const string PreviousDefaultServerAddress = "ws://127.0.0.1:8081/ws";

        /// <summary>
        /// Language codes passed to ShipSession; the saved `language` index selects one, and
        /// LanguageLabels lists the same entries in the same order for the settings dropdown.
        /// </summary>
        private static readonly string[] Languages = { "original", "ro", "en", "de", "ru" };
        private static readonly string[] LanguageLabels =
        {
            "Text original", "Română", "English", "Deutsch", "Русский"
        };
        /// <summary>
        /// The index matches appearanceDraft.head; DrawCharacter treats head 1 as feminine when it
        /// picks the hair list.
        /// </summary>
        private static readonly string[] HeadLabels = { "Masculin", "Feminin" };
        private static readonly string[] MiniSkinLabels = { "Deschis", "Natural", "Măsliniu", "Bronzat", "Închis" };
        /// <summary>
        /// Wardrobe choice labels; the chosen index is stored through FeminineHairIds at the same
        /// position, e.g. choice 2 stores hair id 3.
        /// </summary>
        private static readonly string[] FeminineHairLabels = { "Păr lung", "Codițe", "Dreaduri" };
        private static readonly int[] FeminineHairIds = { 1, 2, 3 };
        /// <summary>
        /// Masculine hair choices map through MasculineHairIds; choice 0 stores id 0, and
        /// DrawCharacter disables the hair-colour chooser for that id.
        /// </summary>
        private static readonly string[] MasculineHairLabels = { "Fără păr", "Dreaduri", "Scurt" };
        private static readonly int[] MasculineHairIds = { 0, 3, 4 };
        private static readonly string[] MiniGlassesLabels = { "Fără ochelari", "Model 1", "Model 2", "Model 3" };
        private static readonly string[] MiniHatLabels = { "Fără", "Model 1", "Model 2", "Model 3", "Model 4" };
        /// <summary>
        /// The hat chooser works in indices and stores the id at the same position, e.g. choice 2
        /// stores hat id 3.
        /// </summary>
        private static readonly int[] MiniHatIds = { 0, 1, 3, 4, 5 };
        /// <summary>
        /// Shown as the only hair option while a hat is worn, so the disabled chooser can display
        /// index 0.
        /// </summary>
        private static readonly string[] HiddenHairLabel = { "Fără păr" };
        private static readonly string[] MiniMaskLabels = { "Fără mască", "Mască" };
        private static readonly string[] MiniHairColorLabels =
        {
            "Original", "Negru", "Șaten", "Blond", "Arămiu", "Argintiu", "Roz", "Albastru"
        };

        /// <summary>
        /// Participant id to seat transform, filled by MapSeats for the current match; holograms,
        /// the turn marker and the reveal look seats up here.
        /// </summary>
        private readonly Dictionary<string, Transform> seatsByActor = new Dictionary<string, Transform>();
        /// <summary>
        /// Match and turn pairs whose reveal has already been handled, so a later Present for the
        /// same turn does not replay the reveal.
        /// </summary>
        private readonly HashSet<(string match, string turn)> reveals = new HashSet<(string, string)>();
        /// <summary>
        /// Index 0 is the BLUE terminal and index 1 the RED one, matching TeamIndex; Connect
        /// creates both on first use.
        /// </summary>
        private readonly CrewTerminalView[] terminals = new CrewTerminalView[2];
        /// <summary>
        /// Keys of the form "matchId/turnId" whose half notice has been raised, so each notice
        /// appears only once.
        /// </summary>
        private readonly HashSet<string> halfNotices = new HashSet<string>();
        private ShipPreviewController ship;
        private ShipAudioDirector shipAudio;
        private CrewTurnMarker turnMarker;
        private ShipMenuDance menuDance;
        private ShipSession session;
        private ShipCommunication communication;
        /// <summary>
        /// Room object last passed through Present; Update compares it with session.Room by
        /// reference.
        /// </summary>
        private WirePayload displayed;
        /// <summary>
        /// Running camera or reveal coroutine, stopped before any other staging starts.
        /// </summary>
        private Coroutine cameraMove;
        private CrewGroupReveal groupReveal;
        private CrewResponseHolograms responseHolograms;
        /// <summary>
        /// Set by Present together with halfNoticeUntil; OnGUI shows it until that realtime
        /// deadline unless the session has its own phase notice.
        /// </summary>
        private string halfNotice;
        private double halfNoticeUntil;
        /// <summary>
        /// True while Reshuffle runs; Update does not call Present then and DrawMatch draws
        /// nothing.
        /// </summary>
        private bool reshuffling;
        /// <summary>
        /// Turn whose vote-locked sound has already played.
        /// </summary>
        private string confirmedVoteTurn;
        private string displayName = "Unity";
        private string address = DefaultServerAddress;
        /// <summary>
        /// Sent in place of the nickname when it is not blank; SaveSettings does not write it, so
        /// it lasts only for the running process.
        /// </summary>
        private string playtestCredential = "";
        private string connectionError;
        private int language;
        private bool settingsOpen;
        private bool leavingLobby;
        private ShipWardrobeStage wardrobe;
        private AvatarAppearance appearanceDraft;
        private string characterNameDraft;
        private Vector2 wardrobeScroll;
        /// <summary>
        /// Upper bound used by the name check and by the name and credential fields.
        /// </summary>
        private const int DisplayNameLimit = 32;
        /// <summary>
        /// Counts the trimmed length, with null counting as 0; "  Rex  " passes with length 3,
        /// while an empty or all-space name fails.
        /// </summary>
        private static bool IsValidDisplayName(string name)
        {
            int length = name?.Trim().Length ?? 0;
            return length >= 1 && length <= DisplayNameLimit;
        }
        private string characterError;
        private int settingsTab;
        private readonly ShipFrontMenu menu = new ShipFrontMenu();
        private readonly MatchHologram hologram = new MatchHologram();
        private ShipMenuCanvasView menuCanvas;
        /// <summary>
        /// Terminal index that has a pending local action, or -1; set again on each Present.
        /// </summary>
        private int primaryTeam = -1;
        /// <summary>
        /// Realtime at which the next room-list request may be sent; requests are spaced 4 seconds
        /// apart.
        /// </summary>
        private double nextSearch;
        /// <summary>
        /// Set by the Offline command; nothing in this class clears it, and it turns off terminal
        /// updates in LateUpdate and all drawing in OnGUI.
        /// </summary>
        private bool offline;
        private bool lastPending;
        /// <summary>
        /// True while the Reveal coroutine runs; the next-half buttons stay disabled until it ends.
        /// </summary>
        private bool revealing;
        /// <summary>
        /// Phase and turn from the last Present that reached the end; Reshuffle and ResetVisuals
        /// set them to null to force a full redraw.
        /// </summary>
        private string renderedPhase;
        private string renderedTurn;
        /// <summary>
        /// Match id whose seats are currently mapped.
        /// </summary>
        private string mappedMatch;
        /// <summary>
        /// Holds "ASK_QUESTION", "SUBMIT_ANSWER", "CAST_VOTE" or null; Submit sends the first two
        /// to the server as the command name.
        /// </summary>
        private string primaryAction;
        /// <summary>
        /// Both become true when a reveal finishes, or at once when there is nothing to reveal;
        /// they control the verdict text and the score.
        /// </summary>
        private bool verdictVisible;
        private bool scoreVisible;
        /// <summary>
        /// Room id last announced with the match-found sound, shared by the canvas and fallback
        /// menus so the sound plays once per new candidate.
        /// </summary>
        private string announcedRoomId;

        /// <summary>
        /// Collects sibling components, adds the turn marker, group reveal and response holograms,
        /// and loads preferences, including two one-time migrations.
        /// </summary>
        private void Awake()
        {
            ship = GetComponent<ShipPreviewController>();
            communication = new ShipCommunication(transform);
            shipAudio = GetComponent<ShipAudioDirector>();
            menu.ClickAudio = shipAudio;
            turnMarker = gameObject.AddComponent<CrewTurnMarker>();
            groupReveal = gameObject.AddComponent<CrewGroupReveal>();
            responseHolograms = gameObject.AddComponent<CrewResponseHolograms>();
            // A confirmed hologram ballot goes to Vote for the current primary team, and Vote
            // checks the action again.
            responseHolograms.Confirmed += votes =>
            {
                if (primaryTeam >= 0)
                    Vote(primaryTeam, votes);
            };
            if (shipAudio != null)
                shipAudio.ShowQuickControls = false;

            displayName = PlayerPrefs.GetString("ShipMenu.DisplayName", "Unity");
            // One-time migration: a saved name in "Name:code" form, with the colon neither first
            // nor last, becomes the credential and is cut to the part before the colon; "Pilot:42"
            // gives the name "Pilot". The flag is set either way, so this runs once.
            if (PlayerPrefs.GetInt("ShipMenu.ProfileMigration", 0) == 0)
            {
                int colon = displayName.IndexOf(':');
                if (colon > 0 && colon < displayName.Length - 1)
                {
                    playtestCredential = displayName;
                    displayName = displayName.Substring(0, colon).Trim();
                    PlayerPrefs.SetString("ShipMenu.DisplayName", displayName);
                }
                PlayerPrefs.SetInt("ShipMenu.ProfileMigration", 1);
                PlayerPrefs.Save();
            }
            address = PlayerPrefs.GetString("ShipMenu.Address", DefaultServerAddress);
            // One-time migration that replaces only the previous default address; any other saved
            // address is kept.
            if (PlayerPrefs.GetInt("ShipMenu.LanAddressMigration", 0) == 0)
            {
                if (address == PreviousDefaultServerAddress)
                {
                    address = DefaultServerAddress;
                    PlayerPrefs.SetString("ShipMenu.Address", address);
                }
                PlayerPrefs.SetInt("ShipMenu.LanAddressMigration", 1);
                PlayerPrefs.Save();
            }
            // Clamping guards against an out-of-range saved index, e.g. a stored 9 becomes 4.
            language = Mathf.Clamp(PlayerPrefs.GetInt("ShipMenu.Language", 0), 0, Languages.Length - 1);
        }

        /// <summary>
        /// Checks that the address is an absolute ws or wss URI with a host, and that the name is
        /// valid. On failure it sets connectionError and stops; on success it saves settings,
        /// delays the first room search by 4 seconds, prepares the terminals and starts the
        /// session.
        /// </summary>
        private void Connect()
        {
            if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out Uri serverAddress)
                || (serverAddress.Scheme != "ws" && serverAddress.Scheme != "wss")
                || string.IsNullOrEmpty(serverAddress.Host))
            {
                connectionError = "Introdu o adresă WebSocket validă (ws:// sau wss://).";
                return;
            }
            if (!IsValidDisplayName(displayName))
            {
                connectionError = "Alege un nume pentru sesiune.";
                return;
            }

            connectionError = null;
            SaveSettings();
            nextSearch = Time.realtimeSinceStartupAsDouble + 4d;
            ship.OnlineMode = true;
            // Terminals are built once and reused; ReturnToMenu only hides their parent, so a
            // second Connect shows them again.
            for (int index = 0; index < terminals.Length; index++)
            {
                if (terminals[index] != null)
                {
                    terminals[index].Screen.parent.gameObject.SetActive(true);
                    terminals[index].Waiting("Conectare la server...");
                    continue;
                }
                // The loop variable is copied so that each handler captures its own team index
                // rather than the shared loop counter.
                int team = index;
                var terminal = gameObject.AddComponent<CrewTerminalView>();
                terminals[index] = terminal;
                terminal.Build(ship.previewCamera, index, true, shipAudio);
                terminal.Waiting("Conectare la server...");
                terminal.SubmitRequested += () => Submit(team);
                terminal.BallotRequested += votes => Vote(team, votes);
            }
            string nickname = displayName.Trim();
            // With no credential, the trimmed nickname is used as the credential.
            string credential = string.IsNullOrWhiteSpace(playtestCredential)
                ? nickname : playtestCredential.Trim();
            var profile = new ShipProfile
            {
                nickname = nickname,
                appearance = WireAppearance.FromLocal(AvatarAppearance.Load())
            };
            // The language code given here is later compared with room.translation.language in
            // Present.
            session = new ShipSession(serverAddress, credential, Languages[language], profile);
            communication.Bind(session);
        }

        /// <summary>
        /// Uses a canvas already in the scene, including inactive ones, or else loads one from
        /// Resources. It then subscribes to its commands and volume changes, and starts the menu
        /// backdrop.
        /// </summary>
        private void Start()
        {
            menuCanvas = FindAnyObjectByType<ShipMenuCanvasView>(FindObjectsInactive.Include);
            if (menuCanvas == null)
            {
                var prefab = Resources.Load<GameObject>("UI/MainMenuCanvas");
                if (prefab != null)
                    menuCanvas = Instantiate(prefab).GetComponent<ShipMenuCanvasView>();
            }
            if (menuCanvas != null)
            {
                menuCanvas.Requested += CanvasCommand;
                menuCanvas.VolumesChanged += (music, ambient, effects) =>
                    shipAudio?.SetVolumes(music, ambient, effects);
                // The canvas needs an EventSystem to receive clicks; one with the Input System UI
                // module is created only when none exists.
                if (EventSystem.current == null)
                {
                    var input = new GameObject("Menu input", typeof(EventSystem),
                        typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
                    input.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>().AssignDefaultActions();
                }
            }
            menuDance = gameObject.AddComponent<ShipMenuDance>();
            // Layout version 2 or higher on the canvas asks for the centred backdrop.
            menuDance.CenteredMenu = menuCanvas != null && menuCanvas.homeLayoutVersion >= 2;
            menuDance.Show(ship);
        }

        /// <summary>
        /// Pushes the phase countdown to each terminal, then drives the canvas menu: backdrop feed,
        /// portrait, match-found sound, live settings and Escape handling.
        /// </summary>
        private void LateUpdate()
        {
            if (!offline && terminals != null)
            {
                WirePayload terminalRoom = session?.Room;
                ShipPhaseClock clock = session?.PhaseClock;
                double terminalNow = Time.realtimeSinceStartupAsDouble;
                for (int index = 0; index < terminals.Length; index++)
                {
                    CrewTerminalView terminal = terminals[index];
                    if (terminal == null) continue;
                    // The final flag is true only for the primary terminal while it holds an ask
                    // or answer action and the session is ready to send.
                    terminal.SetPhaseCountdown(
                        terminalRoom?.phase, clock?.Remaining(terminalNow) ?? 0d,
                        clock?.Fraction(terminalNow) ?? 0f, !offline && (clock?.Active ?? false),
                        session != null && !offline && !session.Busy
                            && primaryTeam == index
                            && primaryAction is "ASK_QUESTION" or "SUBMIT_ANSWER");
                }
            }
            if (menuCanvas == null)
                return;
            // The canvas counts as the main menu only online, with no room and no wardrobe open.
            bool mainMenu = !offline && session?.Room == null && wardrobe == null;
            if (mainMenu && menuCanvas.background != null)
                menuDance?.CanvasFeed(menuCanvas.background);
            if (mainMenu && menuCanvas.profilePortrait != null && menuDance != null)
            {
                menuCanvas.profilePortrait.texture = menuDance.ProfilePortrait;
                menuCanvas.profilePortrait.uvRect = new Rect(0f, 0f, 1f, 1f);
            }
            RoomListing candidate = session?.Ready == true
                ? session.Servers.FirstOrDefault(entry => entry.joinable)
                : null;
            // The sound plays only when the candidate changes to a new room; null to "A7" plays,
            // "A7" to "A7" does not, and "A7" to null just resets, so the same room can be
            // announced again later.
            if (mainMenu && candidate?.roomId != announcedRoomId)
            {
                announcedRoomId = candidate?.roomId;
                if (candidate != null)
                    shipAudio?.MatchFound();
            }
            // While settings are open, the canvas fields are copied every frame, so a Play pressed
            // before saving uses the edited values.
            if (settingsOpen && menuCanvas.settings.activeSelf)
            {
                displayName = menuCanvas.nickname.text;
                address = menuCanvas.serverAddress.text;
                playtestCredential = menuCanvas.credential.text;
                language = menuCanvas.language.value;
            }
            // The status line shows SearchStatus while a session exists, and the last connection
            // error otherwise.
            menuCanvas.Present(
                mainMenu, displayName.Trim(), session != null,
                session != null && !session.JoiningRoom, session != null ? SearchStatus() : connectionError,
                settingsOpen, candidate != null,
                candidate == null ? "" : $"{candidate.name} · {candidate.roomId}\n"
                    + $"{candidate.players} / {candidate.maxPlayers} conectați\n{session.Status}",
                session != null && !session.Busy && !session.JoiningRoom,
                session != null && !session.JoiningRoom, address, playtestCredential, language,
                shipAudio?.MusicVolume ?? 0f, shipAudio?.AmbientVolume ?? 0f,
                shipAudio?.EffectsVolume ?? 0f);
            if (mainMenu)
            {
                // Keyboard is the input system's own and always current-frame; do NOT read
                // UnityEngine.Event.current here — LateUpdate has no current event, so any
                // use of it in an input read warns every frame.
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                {
                    // Escape first closes settings, then an open friends panel, and only then
                    // cancels the search, unless a room join is in progress.
                    if (settingsOpen)
                    {
                        settingsOpen = false;
                    }
                    else if (!menuCanvas.CloseFriendsIfOpen()
                        && session != null && !session.JoiningRoom)
                    {
                        ReturnToMenu();
                    }
                }
            }
        }

        /// <summary>
        /// Plays the menu click, then maps each canvas command to the same actions the fallback
        /// menu uses.
        /// </summary>
        private void CanvasCommand(ShipMenuCanvasView.Command command)
        {
            shipAudio?.MenuClick();
            switch (command)
            {
                case ShipMenuCanvasView.Command.Play:
                    Connect();
                    break;
                case ShipMenuCanvasView.Command.Cancel:
                    ReturnToMenu();
                    break;
                case ShipMenuCanvasView.Command.Settings:
                    settingsOpen = true;
                    break;
                case ShipMenuCanvasView.Command.Character:
                    OpenCharacter();
                    break;
                case ShipMenuCanvasView.Command.Exit:
                    ExitGame();
                    break;
                case ShipMenuCanvasView.Command.Offline:
                    // Offline mode hides the menu backdrop, shows the quick audio controls and
                    // starts the local demo; from then on OnGUI draws nothing.
                    offline = true;
                    menuDance?.Hide();
                    if (shipAudio != null)
                        shipAudio.ShowQuickControls = true;
                    ship.StartOfflineDemo();
                    break;
                case ShipMenuCanvasView.Command.Accept:
                    // Accept checks busy and joining again, because the click can arrive after the
                    // session state has changed.
                    RoomListing candidate = session?.Servers.FirstOrDefault(entry => entry.joinable);
                    if (candidate != null && session?.Busy == false && session?.JoiningRoom == false)
                        session.Join(candidate.roomId);
                    break;
                case ShipMenuCanvasView.Command.Decline:
                    ReturnToMenu();
                    break;
                case ShipMenuCanvasView.Command.SaveSettings:
                    // Copies the canvas fields, persists them, closes the panel and clears any
                    // earlier connection error.
                    displayName = menuCanvas.nickname.text;
                    address = menuCanvas.serverAddress.text;
                    playtestCredential = menuCanvas.credential.text;
                    language = menuCanvas.language.value;
                    SaveSettings();
                    settingsOpen = false;
                    connectionError = null;
                    break;
            }
        }

        /// <summary>
        /// Hides the canvas together with this component.
        /// </summary>
        private void OnDisable()
        {
            if (menuCanvas != null)
                menuCanvas.canvas.enabled = false;
        }

        /// <summary>
        /// Ticks the session each frame, finishes a pending lobby leave, polls the room list,
        /// re-presents when the room object changes, and keeps typing and pending state in sync.
        /// </summary>
        private void Update()
        {
            if (session == null) return;
            double now = Time.realtimeSinceStartupAsDouble;
            session.Tick(now);
            // After Leave, waits until the session is ready and idle; if no room is left by then,
            // the whole session is torn down.
            if (leavingLobby && !session.Busy && session.Ready)
            {
                leavingLobby = false;
                if (session.Room == null)
                {
                    ReturnToMenu();
                    return;
                }
            }
            // Room polling runs only outside a room; a request at t=10 s allows the next one at
            // t=14 s.
            if (session.Room == null && session.Ready && !session.Busy && now >= nextSearch)
            {
                nextSearch = now + 4d;
                session.ListRooms();
            }
            if (shipAudio != null)
                shipAudio.ShowQuickControls = session.Room?.match != null && !string.IsNullOrEmpty(session.Room.matchId);

            // Any new Room object triggers Present, and the same object does not; during a
            // reshuffle the Reshuffle callback calls Present itself.
            if (!reshuffling && !ReferenceEquals(session.Room, displayed))
            {
                // Entering a room hides the menu backdrop, and losing the room brings it back.
                if (session.Room != null && displayed == null)
                    menuDance?.Hide();
                else if (session.Room == null)
                    menuDance?.Show(ship);
                Present(session.Room);
            }
            // Typing at the primary terminal is passed to communication, and typing in either
            // place blocks the seated look.
            bool typing = primaryTeam >= 0 && terminals[primaryTeam].IsTyping;
            communication.Tick(typing);
            // Seated look is blocked while you type or speak over the radio.
            ship.SetSeatedLookBlocked(typing || communication.IsTyping);
            // Input counts as pending while the session is not ready or busy, or during text
            // phases when it cannot accept text. The terminal is told only when this value
            // changes.
            bool inputPending = (!session.Ready || session.Busy)
                || (session.Room?.phase is "QUESTION" or "ANSWER" && !session.CanSubmitText);
            responseHolograms.SetPending(!session.Ready || session.Busy);
            if (inputPending != lastPending)
            {
                lastPending = inputPending;
                if (primaryTeam >= 0)
                    terminals[primaryTeam].SetOnlinePending(inputPending);
            }
        }

        /// <summary>
        /// Maps a team name to its terminal index; any other value, including null, gives -1.
        /// </summary>
        private static int TeamIndex(string team)
        {
            if (team == "BLUE")
                return 0;
            if (team == "RED")
                return 1;
            return -1;
        }

        /// <summary>
        /// Finds the local participant by selfId; with no selfId or no match it returns null.
        /// </summary>
        private static CrewMember Self(ShipMatch match)
        {
            if (string.IsNullOrEmpty(match?.selfId))
                return null;
            return match.participants?.FirstOrDefault(person => person.participantId == match.selfId);
        }

        /// <summary>
        /// Turns the latest room state into terminal text, seat holograms and staging. It also
        /// decides the local player's single pending action for this turn and phase.
        /// </summary>
        private void Present(WirePayload room)
        {
            // A room counts as in a match only when matchId is non-empty.
            var match = string.IsNullOrEmpty(room?.matchId) ? null : room.match;
            // When the same match moves to another turn, the seats reshuffle first. Reshuffle
            // clears renderedTurn and then calls Present again, so the second pass skips this
            // branch; for example, rendered "t1" with incoming "t2" starts Reshuffle.
            if (match != null && mappedMatch == room.matchId
                && renderedTurn != null && renderedTurn != match.turnId)
            {
                if (!reshuffling)
                    StartCoroutine(Reshuffle());
                return;
            }
            displayed = room;
            communication.SetVoteLayout(room?.phase == "VOTE");
            ship.CleanCapture = match != null;
            shipAudio?.SetMatchMusic(match != null);
            // Without a match, any mapped match is cleared and both terminals show a waiting text,
            // naming the room when in a lobby.
            if (match == null)
            {
                if (mappedMatch != null)
                    ResetVisuals();
                primaryTeam = -1;
                primaryAction = null;
                foreach (CrewTerminalView t in terminals)
                {
                    t?.SetRetracted(false);
                    t?.Waiting(room == null ? "Alege o cameră." : "Camera " + room.roomId + Environment.NewLine + "Așteptăm echipajul.");
                }
                return;
            }
            // Only the THREE_RESPONDENTS mode is presented; any other mode puts an error on both
            // terminals.
            if (match.mode != "THREE_RESPONDENTS")
            {
                primaryTeam = -1;
                primaryAction = null;
                connectionError = "Actualizează backendul pentru mecanica THREE_RESPONDENTS.";
                foreach (CrewTerminalView t in terminals)
                    t?.Waiting(connectionError);
                return;
            }
            // A new match, or a redraw after a reset, clears the visuals and maps participants to
            // seats again.
            if (mappedMatch != room.matchId || renderedTurn == null)
            {
                ResetVisuals();
                mappedMatch = room.matchId;
                MapSeats(match);
            }

            // Uses the server's lastHalf report, or else builds one from a timeout result for the
            // current turn.
            LastHalf half = match.lastHalf ??
                (match.result is { outcome: "QUESTION_TIMEOUT" or "AI_TIMEOUT" } ? new LastHalf
                {
                    turnId = match.turnId,
                    askingTeam = match.askingTeam,
                    outcome = match.result.outcome,
                    teamPoints = match.result.teamPoints
                } : null);
            // HashSet.Add returns false for a key it already holds, so each match and turn sets
            // the notice at most once, for 6 seconds. Other outcomes store the key with a null
            // notice.
            if (half != null && halfNotices.Add($"{room.matchId}/{half.turnId}"))
            {
                halfNotice = half.outcome == "QUESTION_TIMEOUT"
                    ? $"Întrebarea nu a fost trimisă · {MatchHologram.TeamName(half.askingTeam)} −1 punct"
                    : half.outcome == "AI_TIMEOUT" ? "Tura anulată din cauza unei probleme tehnice" : null;
                halfNoticeUntil = Time.realtimeSinceStartupAsDouble + 6d;
            }

            // A turn or phase change triggers PresentPhase at the end and stops the terminals from
            // being treated as a silent refresh.
            bool turnChanged = renderedTurn != match.turnId || renderedPhase != room.phase;
            CrewMember self = Self(match);
            int ownSeat = TeamIndex(self?.team);
            string previousAction = primaryAction;
            primaryAction = null;
            primaryTeam = -1;
            // Only a human participant gets an action: the questioner in QUESTION, a listed
            // respondent from the other team who has not answered yet in ANSWER, and an
            // asking-team member with no votes in VOTE.
            if (self?.identity == "HUMAN")
            {
                if (room.phase == "QUESTION" && match.selfId == match.questionerId)
                    primaryAction = "ASK_QUESTION";
                if (room.phase == "ANSWER" && self.team != match.askingTeam
                    && Array.Exists(match.respondents ?? Array.Empty<RespondentAnswer>(), respondent =>
                        respondent.respondentId == match.selfId) && !match.ownAnswerSubmitted)
                    primaryAction = "SUBMIT_ANSWER";
                if (room.phase == "VOTE" && self.team == match.askingTeam
                    && match.ownVotes is not { Length: > 0 })
                    primaryAction = "CAST_VOTE";
                if (primaryAction != null) primaryTeam = ownSeat;
            }

            string question = match.question ?? "";
            // A translation is used only when it is in the language this session asked for;
            // otherwise the original text stays.
            TranslatedText translation = room.translation?.language == session.Language
                ? room.translation.text : null;
            if (!string.IsNullOrEmpty(translation?.question))
                question = translation.question;
            // Answers stay hidden during ANSWER; later, each uses its translation when one exists
            // and the original answer otherwise.
            var localizedRespondents = (match.respondents ?? Array.Empty<RespondentAnswer>())
                .Select(response => new RespondentAnswer
                {
                    respondentId = response.respondentId,
                    voteEligible = response.voteEligible,
                    answer = room.phase == "ANSWER" ? null :
                        translation?.Answer(response.respondentId, response.answer) ?? response.answer
                }).ToArray();
            var respondentNames = localizedRespondents
                .Select(respondent => SeatName(match, respondent.respondentId)).ToArray();
            // With the same turn, phase and action, the terminal is refreshed instead of having
            // its editor reopened.
            bool silentAction = !turnChanged && previousAction == primaryAction;

            for (int index = 0; index < terminals.Length; index++)
            {
                CrewTerminalView terminal = terminals[index];
                // Once the local seat is known, the other team's terminal is retracted.
                terminal.SetRetracted(ownSeat >= 0 && index != ownSeat);
                // Reveal phases control opacity and score themselves, so these are set only in the
                // other phases.
                if (room.phase is not "REVEAL" and not "FINISHED")
                {
                    terminal.SetPresentationOpacity(1f);
                    terminal.SetScore(CompactScore(match.scoreboard));
                }
                if (index != ownSeat)
                {
                    terminal.Waiting("Terminalul echipei adverse.");
                    continue;
                }
                switch (room.phase)
                {
                    case "QUESTION" when primaryAction == "ASK_QUESTION":
                        if (!silentAction)
                            terminal.EditQuestion();
                        break;
                    case "QUESTION":
                        terminal.Waiting("Echipa " + MatchHologram.TeamName(match.askingTeam) + " pregătește întrebarea.");
                        break;
                    case "ANSWER" when primaryAction == "SUBMIT_ANSWER":
                        if (silentAction)
                            terminal.UpdateOnlineQuestion(question);
                        else
                            terminal.EditAnswer(question);
                        break;
                    case "ANSWER":
                        terminal.Waiting("ÎNTREBARE" + Environment.NewLine + question
                            + Environment.NewLine + Environment.NewLine
                            + (match.ownAnswerSubmitted ? "Răspunsul tău a fost trimis.\n" : "")
                            + "Așteptăm răspunsurile…");
                        break;
                    case "VOTE":
                        terminal.Waiting("Citește hologramele deasupra astronauților.");
                        break;
                    // Covers REVEAL and FINISHED: the terminal waits until the verdict becomes
                    // visible, then shows the result.
                    default:
                        if (!verdictVisible)
                            terminal.Waiting("Privește cei trei astronauți.");
                        else
                            terminal.Result(ResultText(match));
                        break;
                }
                // Text phases also count as pending when the session cannot accept text, matching
                // the check in Update.
                if (room.phase is "QUESTION" or "ANSWER" or "VOTE")
                    terminal.SetOnlinePending(!session.Ready || session.Busy
                        || ((room.phase is "QUESTION" or "ANSWER")
                            && !session.CanSubmitText));
            }

            // In VOTE the monitors are hidden, and the answers float above the respondents' seats.
            // Only a human on the asking team may vote, and early reveals are shown as well.
            if (room.phase == "VOTE")
            {
                foreach (CrewTerminalView terminal in terminals)
                    terminal.SetMonitorVisible(false);
                responseHolograms.Show(ship.previewCamera, match.turnId, question,
                    localizedRespondents, respondentNames,
                    actorId => seatsByActor.TryGetValue(actorId, out Transform seat) ? seat : null,
                    match.ownVotes, self?.team == match.askingTeam && self.identity == "HUMAN",
                    match.earlyReveals);
                groupReveal.ShowEarly(ship, match.earlyReveals, actorId =>
                    seatsByActor.TryGetValue(actorId, out Transform seat) ? seat : null);
            }
            else
            {
                responseHolograms.Hide();
            }
            // The vote-locked sound plays once per turn, when the local votes first appear.
            if (match.ownVotes is { Length: > 0 } && confirmedVoteTurn != match.turnId)
            {
                confirmedVoteTurn = match.turnId;
                shipAudio?.VoteLocked();
            }
            // The rendered turn and phase are stored before staging; turnChanged was already
            // computed from the old values.
            renderedTurn = match.turnId;
            renderedPhase = room.phase;
            if (turnChanged)
                PresentPhase(room, ownSeat);
        }

        /// <summary>
        /// Stops staging, closes the reveal and holograms, and locks the terminals. It then waits
        /// for the ship reshuffle, whose callback clears the seat map and rendered state and
        /// presents the latest room.
        /// </summary>
        private IEnumerator Reshuffle()
        {
            reshuffling = true;
            if (cameraMove != null)
                StopCoroutine(cameraMove);
            cameraMove = null;
            groupReveal.Close();
            responseHolograms.Clear();
            foreach (CrewTerminalView terminal in terminals)
                terminal?.LockInput();
            yield return ship.Reshuffle(() =>
            {
                seatsByActor.Clear();
                renderedTurn = renderedPhase = null;
                Present(session?.Room);
            });
            reshuffling = false;
        }

        /// <summary>
        /// Splits the seats by the sign of z, with z &gt;= 0 going to team 1 (RED) and z &lt; 0 to
        /// team 0 (BLUE). Each side is ordered by x and filled with that team's participants in
        /// list order; for example, three seats and two participants fill the two leftmost, and
        /// participants beyond the seat count get no seat.
        /// </summary>
        private void MapSeats(ShipMatch match)
        {
            seatsByActor.Clear();
            foreach (int team in new[] { 0, 1 })
            {
                Transform[] sideSeats = ship.seats
                    .Where(seat => seat != null && (seat.position.z >= 0f ? 1 : 0) == team)
                    .OrderBy(seat => seat.position.x)
                    .ToArray();
                CrewMember[] participants = (match.participants ?? Array.Empty<CrewMember>())
                    .Where(person => TeamIndex(person.team) == team).ToArray();
                for (int index = 0; index < Math.Min(sideSeats.Length, participants.Length); index++)
                    seatsByActor[participants[index].participantId] = sideSeats[index];
            }
        }

        /// <summary>
        /// Builds "n · name", where n is the 1-based position of the seat by x on its side of z=0.
        /// An unseated id gets only the name, and an unknown id gets "Astronaut".
        /// </summary>
        private string SeatName(ShipMatch match, string id)
        {
            string name = (match.participants ?? Array.Empty<CrewMember>())
                .FirstOrDefault(member => member.participantId == id)?.displayName ?? "Astronaut";
            if (!seatsByActor.TryGetValue(id, out Transform seat))
                return name;
            Transform[] side = ship.seats
                .Where(entry => entry != null && entry.position.z < 0f == seat.position.z < 0f)
                .OrderBy(entry => entry.position.x).ToArray();
            return $"{Array.IndexOf(side, seat) + 1} · {name}";
        }

        /// <summary>
        /// Restages crew and camera after a turn or phase change. Reveal phases start the reveal at
        /// most once per match and turn, while other phases point at the questioner, frame the
        /// voting row or frame the local terminal.
        /// </summary>
        private void PresentPhase(WirePayload room, int ownSeat)
        {
            var match = room.match;
            bool revealPhase = room.phase is "REVEAL" or "FINISHED";
            // A reveal already handled for this match and turn is left as it is instead of being
            // stopped and restarted.
            if (revealPhase && reveals.Contains((room.matchId, match.turnId)))
                return;
            if (cameraMove != null)
                StopCoroutine(cameraMove);
            cameraMove = null;
            revealing = false;

            if (revealPhase)
            {
                StageCrew(null);
                // Reveals.Add succeeds only the first time; without respondent results the verdict
                // and score appear at once.
                if (match.result?.respondents?.Length > 0 && reveals.Add((room.matchId, match.turnId)))
                {
                    cameraMove = StartCoroutine(Reveal(match));
                }
                else
                {
                    scoreVisible = true;
                    verdictVisible = true;
                }
                return;
            }

            StageCrew(room.phase == "QUESTION" ? match.questionerId : null);
            if (room.phase == "VOTE")
                shipAudio?.MessageSent();
            if (room.phase == "VOTE")
            {
                // Frames row 1 when BLUE asks and row 0 otherwise, which is the other team's side,
                // where the respondents sit.
                ship.FrameCrewVotingRow(match.askingTeam == "BLUE" ? 1 : 0);
                return;
            }
            RestoreMonitors();
            ship.SetTableHologramVisible(true);
            // With a known seat the camera frames that team's terminal, closer when there is text
            // to type; spectators get the overview.
            if (ownSeat >= 0)
            {
                if (primaryTeam >= 0)
                    shipAudio?.TerminalReady();
                ship.FrameCrewTerminal(terminals[ownSeat].Screen,
                    primaryAction is "ASK_QUESTION" or "SUBMIT_ANSWER");
            }
            else
            {
                ship.Overview();
            }
        }

        /// <summary>
        /// With a null or unknown actor nobody is the asker, and the marker gets a null target.
        /// </summary>
        private void StageCrew(string actorId)
        {
            Transform asker = null;
            if (!string.IsNullOrEmpty(actorId))
                seatsByActor.TryGetValue(actorId, out asker);
            turnMarker.PointAt(asker, ship.previewCamera, false);
            // Their eyes follow whichever crewmate is speaking. While one seat holds the
            // stage, the others look at it and do not fidget; everyone is back by the vote.
            Transform speakerHead = asker?.GetComponent<SpaceBuddySeatPreview>()?.Head;
            foreach (Transform seat in ship.seats)
            {
                SpaceBuddySeatedIdle idle = seat?.GetComponent<SpaceBuddySeatPreview>()?.Idle;
                if (idle == null)
                    continue;
                // The speaker gets no attention target; everyone else looks at the speaker's head.
                // With no asker, speakerHead is null and all seats go idle.
                idle.Attention = seat == asker ? null : speakerHead;
                idle.SetActivity(asker == null ? CrewActivity.Idle
                    : seat == asker ? CrewActivity.Speaking : CrewActivity.Listening);
            }
        }

        /// <summary>
        /// Hides the monitors, plays the group reveal for each seat, then shows the verdict and
        /// score. If ResetVisuals stops it early, the final lines do not run and ResetVisuals
        /// clears the flags instead.
        /// </summary>
        private IEnumerator Reveal(ShipMatch match)
        {
            revealing = true;
            ship.StopSeatedLook();
            foreach (CrewTerminalView terminal in terminals)
                terminal?.SetMonitorVisible(false);
            yield return groupReveal.Play(ship, shipAudio, match,
                actorId => seatsByActor.TryGetValue(actorId, out Transform seat) ? seat : null);
            verdictVisible = scoreVisible = true;
            shipAudio?.RevealComplete();
            revealing = false;
            cameraMove = null;
        }

        /// <summary>
        /// Brings the terminal monitors back at full opacity after VOTE or a reveal has hidden or
        /// faded them.
        /// </summary>
        private void RestoreMonitors()
        {
            foreach (CrewTerminalView terminal in terminals)
            {
                terminal?.SetMonitorVisible(true);
                terminal?.SetPresentationOpacity(1f);
            }
        }

        /// <summary>
        /// Clears all visual state and bookkeeping tied to a match, including the reveal history
        /// and seat map, so the next Present maps the seats again from scratch.
        /// </summary>
        private void ResetVisuals()
        {
            if (cameraMove != null)
                StopCoroutine(cameraMove);
            cameraMove = null;
            StageCrew(null);
            verdictVisible = false;
            scoreVisible = false;
            RestoreMonitors();
            groupReveal.Close();
            responseHolograms.Clear();
            confirmedVoteTurn = null;
            reveals.Clear();
            seatsByActor.Clear();
            renderedTurn = renderedPhase = mappedMatch = null;
            revealing = false;
            shipAudio?.SetRevealFocus(false);
            ship.Overview();
        }

        /// <summary>
        /// Sends the trimmed draft as the current ask or answer command, only from the primary
        /// terminal when the session can accept text; an empty draft is ignored. Setting
        /// lastPending keeps Update from resending the same state.
        /// </summary>
        private void Submit(int team)
        {
            if (team != primaryTeam || session.Busy || !session.Ready || !session.CanSubmitText
                || primaryAction is not ("ASK_QUESTION" or "SUBMIT_ANSWER")) return;
            string draft = terminals[team].Draft.Trim();
            if (draft.Length == 0)
                return;
            session.TurnCommand(primaryAction, draft);
            lastPending = true;
            terminals[team].SetOnlinePending(true);
        }

        /// <summary>
        /// Does nothing unless this team holds CAST_VOTE and the session accepts the ballot.
        /// </summary>
        private void Vote(int team, VoteChoice[] votes)
        {
            if (team != primaryTeam || primaryAction != "CAST_VOTE" || !session.CastBallot(votes))
                return;
            lastPending = true;
            terminals[team].SetOnlinePending(true);
        }

        /// <summary>
        /// A team with no scoreboard row counts as 0 points; with no rows at all the text is empty.
        /// </summary>
        private static string CompactScore(Scoreboard board)
        {
            if (board?.rows == null)
                return "";
            float blue = board.rows.FirstOrDefault(row => row.team == "BLUE")?.points ?? 0;
            float red = board.rows.FirstOrDefault(row => row.team == "RED")?.points ?? 0;
            return $"Albastru {MatchHologram.Points(blue)} · Roșu {MatchHologram.Points(red)}";
        }

        /// <summary>
        /// Timeout outcomes get fixed texts; otherwise the asking team's points for this half are
        /// shown.
        /// </summary>
        private static string ResultText(ShipMatch match)
        {
            if (match.result == null)
                return "Meci încheiat.";
            if (match.result.outcome == "AI_TIMEOUT")
                return "Tura anulată din cauza unei probleme tehnice";
            if (match.result.outcome == "QUESTION_TIMEOUT")
                return "Întrebarea nu a fost trimisă · −1 punct pentru echipă";
            string teamName = MatchHologram.TeamName(match.askingTeam);
            return $"{teamName}  {MatchHologram.Points(match.result.teamPoints)} puncte";
        }

        /// <summary>
        /// Stores the name, address and language index; the playtest credential is not stored.
        /// </summary>
        private void SaveSettings()
        {
            PlayerPrefs.SetString("ShipMenu.DisplayName", displayName);
            PlayerPrefs.SetString("ShipMenu.Address", address);
            PlayerPrefs.SetInt("ShipMenu.Language", language);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Disposes the session and resets all match state. It hides the terminals, stops match
        /// music, unbinds communication and shows the menu backdrop again.
        /// </summary>
        private void ReturnToMenu()
        {
            session?.Dispose();
            session = null;
            displayed = null;
            leavingLobby = false;
            primaryTeam = -1;
            primaryAction = null;
            lastPending = false;
            ResetVisuals();
            foreach (CrewTerminalView terminal in terminals)
                if (terminal != null)
                    terminal.Screen.parent.gameObject.SetActive(false);
            ship.OnlineMode = false;
            shipAudio?.SetMatchMusic(false);
            if (shipAudio != null)
                shipAudio.ShowQuickControls = false;
            communication.Bind(null);
            menuDance?.Show(ship);
        }

        private static void ExitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Draws the immediate-mode layers inside the theme scope. It shows the main menu without a
        /// room, the lobby panel while a room has no match, and otherwise the match overlay, phase
        /// timer, notices and final scoreboard.
        /// </summary>
        private void OnGUI()
        {
            using (CrewUiTheme.Use())
            {
            if (offline)
                return;
            WirePayload room = session?.Room;
            if (room == null)
            {
                DrawMainMenu();
                return;
            }
            if (string.IsNullOrEmpty(room.matchId) || room.match == null)
            {
                menu.Begin("Lobby", "CREW LINK / ECHIPAJ", false, false, false);
                menu.Lobby(room, session.ParticipantId, session.CountdownEnd);
                menu.Label(session.Status);
                GUI.enabled = session.Ready && !session.Busy;
                if (menu.Button("Părăsește lobby-ul", false, true))
                {
                    leavingLobby = true;
                    session.Leave();
                }
                GUI.enabled = true;
                menu.End();
                communication.Draw(room, menu);
                return;
            }
            DrawMatch(room);
            communication.Draw(room, menu);
            if (room.phase is "QUESTION" or "ANSWER")
                CrewPhaseTimer.Draw(room.phase, session.PhaseClock.Remaining(Time.realtimeSinceStartupAsDouble),
                    session.PhaseClock.Fraction(Time.realtimeSinceStartupAsDouble),
                    session.PhaseClock.Active);
            // The session's own phase notice takes priority over the half notice.
            string notice = session.PhaseNotice
                ?? (Time.realtimeSinceStartupAsDouble < halfNoticeUntil ? halfNotice : null);
            if (!string.IsNullOrEmpty(notice))
            {
                var style = new GUIStyle(GUI.skin.box) { fontSize = 17, wordWrap = true };
                GUI.Box(new Rect(Screen.width / 2f - 280f, 118f, 560f, 48f), notice, style);
            }
            // The final scoreboard appears only after the reveal makes the score visible, and its
            // rematch button sends DEV_RESET_ROOM.
            if (room.phase == "FINISHED" && scoreVisible && room.match.scoreboard != null)
                hologram.Final(room.match.scoreboard, Self(room.match)?.team, session.Ready && !session.Busy,
                    () => session.TurnCommand("DEV_RESET_ROOM", null),
                    "Revanșă");
            }
        }

        /// <summary>
        /// The wardrobe takes priority, and the fallback menu draws only when there is no canvas.
        /// It repeats the canvas flow: announce a candidate, handle Escape and actions, then layer
        /// settings over the match-found prompt.
        /// </summary>
        private void DrawMainMenu()
        {
            if (wardrobe != null)
            {
                DrawCharacter();
                return;
            }
            if (menuCanvas != null)
                return;
            menuDance?.DrawFeed();
            bool searching = session != null;
            RoomListing candidate = session?.Ready == true
                ? session.Servers.FirstOrDefault(entry => entry.joinable) : null;
            if (candidate?.roomId != announcedRoomId)
            {
                announcedRoomId = candidate?.roomId;
                if (candidate != null)
                    shipAudio?.MatchFound();
            }
            bool modal = candidate != null || settingsOpen;
            bool canCancel = searching && session?.JoiningRoom != true;
            string status = searching ? SearchStatus() : connectionError;
            ShipFrontMenu.Action action = menu.Home(displayName.Trim(), searching, modal,
                canCancel, status);
            // Escape cancels, never accepts.
            if (canCancel && Event.current.type == EventType.KeyDown
                && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                ReturnToMenu();
                return;
            }
            switch (action)
            {
                case ShipFrontMenu.Action.Play:
                    Connect();
                    break;
                case ShipFrontMenu.Action.Exit:
                    ExitGame();
                    break;
                case ShipFrontMenu.Action.Cancel:
                    ReturnToMenu();
                    break;
                case ShipFrontMenu.Action.Settings:
                    menu.ResetSettingsPanel();
                    settingsOpen = true;
                    break;
                case ShipFrontMenu.Action.Character:
                    OpenCharacter();
                    break;
                case ShipFrontMenu.Action.Offline:
                    offline = true;
                    menuDance?.Hide();
                    if (shipAudio != null)
                        shipAudio.ShowQuickControls = true;
                    ship.StartOfflineDemo();
                    break;
            }
            if (settingsOpen)
                DrawSettings();
            else if (candidate != null)
                DrawMatchFound(candidate);
        }

        private void OpenCharacter()
        {
            // Face and jalvaza are reset for the wardrobe and hat and hair are normalized before
            // the preview is applied.
            appearanceDraft = AvatarAppearance.Load();
            appearanceDraft.miniFace = 0;
            appearanceDraft.useJalvaza = false;
            appearanceDraft.miniHat = AvatarAppearance.NormalizeMiniHat(appearanceDraft.miniHat);
            NormalizeMiniHair();
            menuDance?.Hide();
            wardrobe = new ShipWardrobeStage(ship);
            // If the wardrobe cannot show the draft, the error is reported on the menu and the
            // wardrobe closes at once.
            if (wardrobe.Helmet == null || !wardrobe.Helmet.ApplyAppearance(appearanceDraft))
            {
                connectionError = "Vestiarul nu a putut încărca personajul.";
                CloseCharacter();
                return;
            }
            // The name is edited as a draft and is copied to displayName only on save.
            characterNameDraft = displayName;
            wardrobeScroll = Vector2.zero;
            characterError = null;
            wardrobe.Helmet.SetOpen(1f, true);
        }

        /// <summary>
        /// Runs for every GUI event. The appearance is re-applied only when a choice differs from
        /// `before`, and a failed apply blocks saving until a later choice applies.
        /// </summary>
        private void DrawCharacter()
        {
            wardrobe.DrawPreview(ShipFrontMenu.WardrobePanelEdge);
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                CloseCharacter();
                return;
            }
            // The avatar dominates the stage; the option column is the smaller, scrolling card.
            menu.Begin("Personaj", "VESTIARUL ECHIPAJULUI", true, false, true);
            characterNameDraft = menu.Field("Nume în meci", characterNameDraft, DisplayNameLimit);
            GUILayout.Space(8f);
            AvatarAppearance before = appearanceDraft;
            wardrobeScroll = GUILayout.BeginScrollView(wardrobeScroll,
                GUILayout.ExpandHeight(true));
            menu.WardrobeSection("FAȚĂ");
            appearanceDraft.head = menu.Choice("Față", appearanceDraft.head, HeadLabels);
            // Normalising right after the head choice keeps the stored hair valid for that head
            // before it is looked up in the head's id list.
            NormalizeMiniHair();
            appearanceDraft.miniSkin = menu.Choice("Piele", appearanceDraft.miniSkin, MiniSkinLabels);

            menu.WardrobeSection("PĂR");
            bool feminine = appearanceDraft.head == 1;
            int[] hairIds = feminine ? FeminineHairIds : MasculineHairIds;
            string[] hairLabels = feminine ? FeminineHairLabels : MasculineHairLabels;
            int hairIndex = Array.IndexOf(hairIds, appearanceDraft.miniHair);
            // The outer enabled state is remembered and restored, so disabling the hair choosers
            // does not affect the rest of the panel.
            bool editorStateAllowsEditing = GUI.enabled;
            // While a hat is worn, the hair stays unchanged and its chooser is disabled; hair
            // colour is also disabled when the hair id is 0.
            bool hatHidesHair = appearanceDraft.miniHat != 0;
            GUI.enabled = editorStateAllowsEditing && !hatHidesHair;
            int hairChoice = menu.Choice("Freză", hatHidesHair ? 0 : hairIndex,
                hatHidesHair ? HiddenHairLabel : hairLabels);
            if (!hatHidesHair)
                appearanceDraft.miniHair = hairIds[hairChoice];
            GUI.enabled = editorStateAllowsEditing && !hatHidesHair && appearanceDraft.miniHair != 0;
            appearanceDraft.miniHairColor = menu.Choice("Culoare",
                appearanceDraft.miniHairColor, MiniHairColorLabels);
            GUI.enabled = editorStateAllowsEditing;

            menu.WardrobeSection("ACCESORII");
            appearanceDraft.miniGlasses = menu.Choice("Ochelari", appearanceDraft.miniGlasses,
                MiniGlassesLabels);
            int hatIndex = Array.IndexOf(MiniHatIds, appearanceDraft.miniHat);
            appearanceDraft.miniHat = MiniHatIds[menu.Choice("Pălărie", hatIndex, MiniHatLabels)];
            appearanceDraft.miniMask = menu.Choice("Mască", appearanceDraft.miniMask, MiniMaskLabels);
            GUILayout.EndScrollView();
            if (!appearanceDraft.Equals(before))
                characterError = wardrobe.Helmet.ApplyAppearance(appearanceDraft) ? null
                    : "Opțiunea nu a putut fi afișată.";

            GUILayout.Space(10f);
            menu.Label("Trage astronautul cu mouse-ul pentru a-l roti.");
            if (menu.Button(wardrobe.CloseUp ? "Vedere completă" : "Apropie fața", false, true))
                wardrobe.SetCloseUp(!wardrobe.CloseUp);
            if (characterError != null)
                menu.Label(characterError);
            else if (!IsValidDisplayName(characterNameDraft))
                menu.Label("Introdu un nume de 1–32 de caractere.");
            GUILayout.Space(10f);
            // Cancel stays reachable however long the option column scrolls.
            GUILayout.BeginHorizontal();
            bool cancel = menu.Button("Înapoi", false, true);
            // Save is enabled only with no apply error and a valid name.
            GUI.enabled = editorStateAllowsEditing && characterError == null
                && IsValidDisplayName(characterNameDraft);
            bool save = menu.Button("Salvează personajul", true, false);
            GUI.enabled = editorStateAllowsEditing;
            GUILayout.EndHorizontal();
            menu.End();
            // Saving trims and stores the name, writes the settings and the appearance, and closes
            // the wardrobe.
            if (save)
            {
                displayName = characterNameDraft.Trim();
                SaveSettings();
                appearanceDraft.Save();
                shipAudio?.ProfileSaved();
                CloseCharacter();
            }
            else if (cancel)
            {
                CloseCharacter();
            }
        }

        private void NormalizeMiniHair()
        {
            // Asks AvatarAppearance for a hair id that suits the current head.
            appearanceDraft.miniHair = AvatarAppearance.NormalizeMiniHair(
                appearanceDraft.head, appearanceDraft.miniHair);
        }

        /// <summary>
        /// Disposes the wardrobe stage and brings the menu backdrop back.
        /// </summary>
        private void CloseCharacter()
        {
            wardrobe?.Dispose();
            wardrobe = null;
            menuDance?.Show(ship);
        }

        /// <summary>
        /// Edits the fields directly. Escape closes the panel without calling SaveSettings, so the
        /// edits stay in memory but are not stored.
        /// </summary>
        private void DrawSettings()
        {
            if (Event.current.type == EventType.KeyDown
                && Event.current.keyCode == KeyCode.Escape)
            {
                Event.current.Use();
                settingsOpen = false;
                return;
            }
            menu.Begin("Setări", "PREFERINȚELE TALE", false, true);
            settingsTab = menu.SettingsTabs(settingsTab);
            switch (settingsTab)
            {
                // Tab 0 is the mixer, tab 1 the profile, and any other value the server section.
                case 0:
                    menu.BeginSettingsSection("MIXAJ",
                        "Modificările de volum se aud imediat.");
                    menu.Audio(shipAudio);
                    break;
                case 1:
                    menu.BeginSettingsSection("PROFIL",
                        "Numele apare în lobby și la reveal.");
                    displayName = menu.Field("Numele jucătorului", displayName, DisplayNameLimit);
                    GUILayout.Space(8f);
                    language = menu.Dropdown("Limba întrebărilor și răspunsurilor", language, LanguageLabels);
                    break;
                default:
                    menu.BeginSettingsSection("SERVER",
                        "Adresă pentru testarea conexiunii.");
                    menu.Label("Regiune   ·   Auto");
                    GUILayout.Space(8f);
                    address = menu.Field("Adresă WebSocket", address, 200);
                    GUILayout.Space(8f);
                    playtestCredential = menu.PasswordField(
                        "Acces playtest (Nickname:cod)", playtestCredential, DisplayNameLimit);
                    menu.Label("Codul rămâne în memorie până închizi jocul.");
                    break;
            }
            menu.EndSettingsSection();
            if (menu.Button("Salvează și revino", true, true))
            {
                SaveSettings();
                settingsOpen = false;
                connectionError = null;
            }
            menu.End();
        }

        /// <summary>
        /// Accept is disabled while the session is busy or joining, and Decline only while joining;
        /// Decline tears the session down.
        /// </summary>
        private void DrawMatchFound(RoomListing candidate)
        {
            menu.Begin("Echipaj găsit", "PREGĂTIT DE ÎMBARCARE?", false, true);
            menu.Label(candidate.name + "  ·  Camera " + candidate.roomId);
            menu.Label(candidate.players + " / " + candidate.maxPlayers + " conectați");
            if (session.JoiningRoom) menu.Label("Se intră în lobby…");
            else if (session.Status != "Conectat") menu.Label(session.Status);
            GUI.enabled = !session.Busy && !session.JoiningRoom;
            if (menu.Button("Acceptă", true, true))
                session.Join(candidate.roomId);
            GUI.enabled = !session.JoiningRoom;
            if (menu.Button("Refuză", false, true))
                ReturnToMenu();
            GUI.enabled = true;
            menu.End();
        }

        /// <summary>
        /// Checks in order: joining, stopped with an error code turned into a message, not ready,
        /// then the state of the best room. A non-joinable room in play with 0 players, for
        /// example, gets the stale-match message.
        /// </summary>
        private string SearchStatus()
        {
            if (session.JoiningRoom) return "Se intră în lobby…";
            if (session.Stopped)
            {
                return session.Status switch
                {
                    "UNAUTHENTICATED" => "Acces refuzat. Anulează și verifică Nickname:cod în Setări → Conexiune.",
                    "UNKNOWN_COMMAND" => "Serverul nu acceptă profiluri. Pornește backendul actualizat.",
                    "INVALID_PAYLOAD" => "Serverul a respins numele profilului.",
                    "INVALID_APPEARANCE" or "UNSUPPORTED_APPEARANCE_VERSION" =>
                        "Serverul a respins aspectul personajului.",
                    _ => session.Status,
                };
            }
            if (!session.Ready) return session.Status;
            // The joinable room the prompt offers comes first, so the status never contradicts it.
            RoomListing candidate = session.Servers.FirstOrDefault(entry => entry.joinable)
                ?? session.Servers.FirstOrDefault();
            if (candidate == null) return "Se caută o cameră disponibilă.";
            if (candidate.joinable) return "Cameră disponibilă.";
            // Any phase other than LOBBY or COUNTDOWN counts as a room already in a match.
            bool inActiveMatch = candidate.phase != "LOBBY" && candidate.phase != "COUNTDOWN";
            if (inActiveMatch && candidate.players == 0)
                return $"Camera {candidate.roomId} are un meci vechi fără jucători. Reia meciul din "
                    + "sesiunea browser sau repornește backendul de test.";
            return inActiveMatch ? $"Camera {candidate.roomId} este în meci. Așteptăm lobby-ul."
                : $"Camera {candidate.roomId} este plină.";
        }

        /// <summary>
        /// Draws nothing once the final score shows, during a reshuffle or in VOTE. Reveal phases
        /// get a small verdict box, and other phases get seat labels plus a status hologram.
        /// </summary>
        private void DrawMatch(WirePayload room)
        {
            var match = room.match;
            var self = Self(match);
            bool revealPhase = room.phase is "REVEAL" or "FINISHED";
            if (room.phase == "FINISHED" && scoreVisible)
                return;
            if (reshuffling)
                return;
            if (room.phase == "VOTE")
                return;
            if (revealPhase)
            {
                GUILayout.BeginArea(new Rect(Screen.width / 2f - 230f, Screen.height - 124f,
                    460f, 115f), GUI.skin.box);
                GUILayout.Label(verdictVisible ? ResultText(match) : "Se deschid vizierele…");
                if (scoreVisible) GUILayout.Label(CompactScore(match.scoreboard));
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && session.Ready && !session.Busy && !revealing;
                if (room.phase == "REVEAL" && GameButton("Jumătatea următoare"))
                    session.TurnCommand("DEV_NEXT_TURN", null);
                GUI.enabled = enabled;
                GUILayout.EndArea();
                return;
            }

            string title = room.phase switch
            {
                "QUESTION" => "ÎNTREBARE",
                "ANSWER" => "TREI RĂSPUNSURI",
                "VOTE" => "VOTEAZĂ CEI TREI ASTRONAUȚI",
                "REVEAL" => "DEZVĂLUIRE",
                "FINISHED" => "FINAL",
                _ => room.phase
            };
            string instruction = room.phase switch
            {
                "QUESTION" when primaryAction == "ASK_QUESTION"
                    => "Pune o întrebare pentru toți cei trei adversari.",
                "QUESTION" => $"Echipa {MatchHologram.TeamName(match.askingTeam)} pregătește întrebarea.",
                "ANSWER" when match.ownAnswerSubmitted => "Răspuns trimis. Așteptăm răspunsurile…",
                "ANSWER" when primaryAction == "SUBMIT_ANSWER" => "Scrie răspunsul tău la terminal.",
                "ANSWER" => "Așteptăm răspunsurile…",
                "VOTE" when match.ownVotes is { Length: > 0 } => "Buletinul tău a fost înregistrat.",
                "VOTE" when primaryAction == "CAST_VOTE" =>
                    "Alege OM sau AI pentru fiecare. Confirmă după toate cele trei alegeri.",
                "VOTE" => "Echipa adversă votează.",
                _ when verdictVisible => ResultText(match),
                _ => "Privește cei trei astronauți."
            };

            if (room.phase == "QUESTION" && seatsByActor.TryGetValue(
                match.questionerId ?? "", out Transform asker))
                hologram.Seat(ship.previewCamera, asker, SeatName(match, match.questionerId), "Întreabă");
            if (room.phase is "ANSWER" or "VOTE")
            {
                foreach (RespondentAnswer respondent in match.respondents ?? Array.Empty<RespondentAnswer>())
                    if (seatsByActor.TryGetValue(respondent.respondentId, out Transform t))
                        hologram.Seat(ship.previewCamera, t, SeatName(match, respondent.respondentId),
                            room.phase == "ANSWER" ? "Răspunde" : "A răspuns");
            }
            // Assumes 3 rounds when the scoreboard is missing.
            hologram.Status($"{title} · Runda {match.round}/{match.scoreboard?.totalRounds ?? 3} · Jumătatea {match.half}/2",
                instruction,
                (!revealPhase || scoreVisible) ? CompactScore(match.scoreboard) : "",
                () =>
                {
                    if (!session.Ready || session.Busy)
                        GUILayout.Label(session.Status);
                    if (self != null && !revealPhase)
                        GUILayout.Label("Echipa ta · " + MatchHologram.TeamName(self.team));
                    bool enabled = GUI.enabled;
                    GUI.enabled = enabled && session.Ready && !session.Busy && !revealing;
                    if (room.phase == "REVEAL" && GameButton("Jumătatea următoare"))
                        session.TurnCommand("DEV_NEXT_TURN", null);
                    // The AI retry appears in ANSWER when AI answers are unavailable, only for a
                    // player on the answering team.
                    if (room.phase == "ANSWER" && match.aiStatus == "UNAVAILABLE"
                        && self != null && self.team != match.askingTeam
                        && GameButton("Reîncearcă răspunsurile AI"))
                        session.TurnCommand("DEV_RETRY_AI", null);
                    GUI.enabled = enabled;
                });
        }

        /// <summary>
        /// Plays the game click only when the button was actually pressed.
        /// </summary>
        private bool GameButton(string label)
        {
            if (!GUILayout.Button(label))
                return false;
            shipAudio?.GameClick();
            return true;
        }

        private void OnApplicationFocus(bool focused)
        {
            // A microphone indicator must reflect the live application state.
            if (!focused)
                communication?.StopCapture();
        }

        /// <summary>
        /// Releases the wardrobe, communication, session and both GUI helpers when the component is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            wardrobe?.Dispose();
            communication?.Dispose();
            session?.Dispose();
            menu.Release();
            hologram.Release();
        }
    }
}
