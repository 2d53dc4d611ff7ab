/*
 * Defines the JSON message shapes exchanged with the server, plus the avatar conversion used on
 * both sides. The classes are Serializable with public fields, so Unity's JsonUtility maps each
 * field name to a JSON key of the same name. WireMessage is the envelope around every message.
 * WirePayload is a single shape shared by all message types, so a given message fills only some of
 * its fields and the rest keep their defaults. WireAppearance converts the local avatar into a
 * range-checked wire form and turns a received one back into a local avatar.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CyneDex.Presentation;

namespace CyneDex.Online
{
    /// <summary>
    /// Envelope; ShipSession drops anything whose v is not 1 and pairs replies with its outstanding
    /// command through requestId.
    /// </summary>
    [Serializable]
    internal sealed class WireMessage
    {
        public int v;
        public string type;
        public string requestId;
        public WirePayload payload;
    }

    /// <summary>
    /// Union of every field any message type carries; readers must treat absent fields as null,
    /// zero or false.
    /// </summary>
    [Serializable]
    internal sealed class WirePayload
    {
        public string token;
        public string participantId;
        public string code;
        public string roomId;
        public string phase;
        public string matchId;
        /// <summary>
        /// Server clock text; ShipPhaseClock and ShipSession subtract it from phaseDeadline or
        /// startsAt so only durations, not absolute times, reach the local clock.
        /// </summary>
        public string serverTime;
        public string startsAt;
        public string channel;
        public string messageId;
        public string senderId;
        public string senderName;
        public string text;
        public bool enabled;
        /// <summary>
        /// ShipSession.Apply rejects a room snapshot whose revision is lower than the one it holds;
        /// an equal revision is accepted.
        /// </summary>
        public long revision;
        public int maxPlayers;
        /// <summary>
        /// Filled by the LIST_SERVERS acknowledgement; ShipSession substitutes an empty array when
        /// it is absent.
        /// </summary>
        public RoomListing[] servers;
        /// <summary>
        /// ShipSession searches these for its own participantId to adopt a room it was not
        /// tracking.
        /// </summary>
        public CrewMember[] members;
        public ShipMatch match;
        public Translation translation;
    }

    [Serializable]
    internal sealed class RoomListing
    {
        public string roomId;
        public string name;
        public string phase;
        public int players;
        public int maxPlayers;
        public bool joinable;
    }

    [Serializable]
    internal sealed class CrewMember
    {
        public string participantId;
        public string displayName;
        public string team;
        public string identity;
        public bool connected;
    }

    [Serializable]
    internal sealed class ShipMatch
    {
        public string mode;
        public string turnId;
        public string askingTeam;
        public string questionerId;
        public string question;
        public string selfId;
        public string aiStatus;
        /// <summary>
        /// Parsed with the invariant culture, and treated as UTC when it carries no offset.
        /// </summary>
        public string phaseDeadline;
        public int round;
        public int half;
        public bool ownAnswerSubmitted;
        public CrewMember[] participants;
        public RespondentAnswer[] respondents;
        /// <summary>
        /// A non-empty array means this client already voted this turn, so CastBallot refuses a
        /// second ballot.
        /// </summary>
        public VoteChoice[] ownVotes;
        public TurnResult result;
        public LastHalf lastHalf;
        public RespondentResult[] earlyReveals;
        public Scoreboard scoreboard;
    }

    [Serializable]
    internal sealed class RespondentAnswer
    {
        public string respondentId;
        public string answer;
        public bool voteEligible;
    }

    [Serializable]
    internal sealed class VoteChoice
    {
        public string respondentId;
        public string choice;
    }

    [Serializable]
    internal sealed class RespondentResult
    {
        public string respondentId;
        public string identity;
        public string nickname;
        public bool identified;
        public bool timedOut;
        public WireAppearance appearance;
    }

    [Serializable]
    internal sealed class TurnResult
    {
        public string outcome;
        public float teamPoints;
        public RespondentResult[] respondents;
    }

    [Serializable]
    internal sealed class LastHalf
    {
        public string turnId;
        public string askingTeam;
        public string outcome;
        public float teamPoints;
    }

    [Serializable]
    internal sealed class ShipProfile
    {
        public string nickname;
        public WireAppearance appearance;
    }

    [Serializable]
    internal sealed class WireAppearance
    {
        public int version;
        public int head;
        public int miniSkin;
        public int miniHair;
        public int miniFace;
        public int miniGlasses;
        public int miniHat;
        public int miniMask;
        public int miniHairColor;

        /// <summary>
        /// Clamps every field into a fixed range before sending. Head is clamped first because the
        /// hair normalization is given the clamped head. Example: head 3 and miniSkin -2 are sent
        /// as 1 and 0.
        /// </summary>
        internal static WireAppearance FromLocal(AvatarAppearance appearance)
        {
            var head = Mathf.Clamp(appearance.head, 0, 1);
            return new WireAppearance
            {
                version = 1,
                head = head,
                miniSkin = Mathf.Clamp(appearance.miniSkin, 0, 4),
                miniHair = AvatarAppearance.NormalizeMiniHair(head, appearance.miniHair),
                miniFace = Mathf.Clamp(appearance.miniFace, 0, 19),
                miniGlasses = Mathf.Clamp(appearance.miniGlasses, 0, 3),
                miniHat = AvatarAppearance.NormalizeMiniHat(appearance.miniHat),
                miniMask = Mathf.Clamp(appearance.miniMask, 0, 1),
                miniHairColor = Mathf.Clamp(appearance.miniHairColor, 0, 7)
            };
        }

        /// <summary>
        /// Only version 1 is understood; any other version yields the default avatar. Received
        /// values are copied without clamping them again.
        /// </summary>
        internal AvatarAppearance ForReveal()
        {
            if (version != 1)
            {
                return AvatarAppearance.DefaultMini;
            }
            return new AvatarAppearance
            {
                head = head,
                miniSkin = miniSkin,
                miniHair = miniHair,
                miniFace = miniFace,
                miniGlasses = miniGlasses,
                miniHat = miniHat,
                miniMask = miniMask,
                miniHairColor = miniHairColor
            };
        }
    }

    [Serializable]
    internal sealed class Scoreboard
    {
        public string winnerTeam;
        public string finishReason;
        public WinnerRow[] winners;
        public PlayerScoreRow[] players;
        public int totalRounds;
        public int completedHalves;
        public ScoreRow[] rows;
    }

    [Serializable]
    internal sealed class PlayerScoreRow
    {
        public string nickname;
        public string team;
        public int points;
        public int correctGuesses;
        public int incorrectGuesses;
        public int timeoutPenalties;
    }

    [Serializable]
    internal sealed class WinnerRow
    {
        public string nickname;
        public int wins;
    }

    [Serializable]
    internal sealed class ScoreRow
    {
        public string team;
        public float points;
    }

    [Serializable]
    internal sealed class Translation
    {
        public string language;
        public TranslatedText text;
    }

    [Serializable]
    internal sealed class TranslatedText
    {
        public string question;
        /// <summary>
        /// JsonUtility skips this field, so it stays null until something assigns it.
        /// </summary>
        [NonSerialized] internal Dictionary<string, string> answers;

        /// <summary>
        /// Returns the translated answer for a respondent id, or the fallback when no dictionary is
        /// set or the id has no entry. Once a dictionary is set, a null id throws
        /// ArgumentNullException.
        /// </summary>
        internal string Answer(string id, string fallback)
        {
            return answers != null && answers.TryGetValue(id, out var value) ? value : fallback;
        }
    }
}
