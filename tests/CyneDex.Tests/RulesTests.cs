/*
 * Unit tests for match rules and wire helpers: when a ballot is complete, how the phase clock
 * follows server snapshots, which phase transitions are allowed, the voice frame layout, JSON
 * decoding and clamping a look for the wire. Each test builds its inputs directly and checks one
 * helper in isolation, with no server or game client. Small builders create respondents, votes and
 * snapshots, so each case shows only the fields that matter to it.
 */
using System;
using System.Linq;
using CyneDex.Match;
using CyneDex.Online;
using CyneDex.Presentation;
using Xunit;

namespace CyneDex.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Respondents are vote-eligible unless told otherwise.
        /// </summary>
        static RespondentAnswer R(string id, bool eligible = true) => new RespondentAnswer { respondentId = id, voteEligible = eligible };
        static VoteChoice V(string id, string choice) => new VoteChoice { respondentId = id, choice = choice };

        [Fact]
        public void BallotNeedsOneValidChoicePerEligibleRespondent()
        {
            // Only a and b are eligible. The ballot fails on a missing vote for b, a second vote
            // for a, a vote for the ineligible c, or a choice other than HUMAN or AI.
            var respondents = new[] { R("a"), R("b"), R("c", false) };
            Assert.True(ShipBallotRules.Complete(respondents, new[] { V("a", "HUMAN"), V("b", "AI") }));
            Assert.False(ShipBallotRules.Complete(respondents, new[] { V("a", "HUMAN") }));
            Assert.False(ShipBallotRules.Complete(respondents, new[] { V("a", "HUMAN"), V("a", "AI") }));
            Assert.False(ShipBallotRules.Complete(respondents, new[] { V("a", "HUMAN"), V("c", "AI") }));
            Assert.False(ShipBallotRules.Complete(respondents, new[] { V("a", "HUMAN"), V("b", "MAYBE") }));
            // A ballot with no eligible respondent is never complete, even with no votes.
            Assert.False(ShipBallotRules.Complete(new[] { R("a", false) }, new VoteChoice[0]));
        }

        /// <summary>
        /// A snapshot gives a deadline and the server's time; phase and turn tell a new phase apart
        /// from a resend.
        /// </summary>
        static WirePayload Snapshot(string deadline, string serverTime, string phase = "ANSWER", string turn = "t1") => new WirePayload
        {
            phase = phase, matchId = "m", serverTime = serverTime,
            match = new ShipMatch { turnId = turn, phaseDeadline = deadline }
        };

        [Fact]
        public void PhaseClockStartsFreshThenOnlyTightens()
        {
            var clock = new ShipPhaseClock();
            // Deadline 12:00:30 minus server time 12:00:10 gives 20 s, counted from local time
            // 100, so the clock ends at 120.
            clock.Apply(Snapshot("2026-01-01T12:00:30Z", "2026-01-01T12:00:10Z"), 100);
            Assert.Equal(20, clock.Remaining(100), 3);
            Assert.True(clock.CanSubmit(119));
            // A later snapshot with more time left cannot stretch the deadline; one with less tightens it.
            clock.Apply(Snapshot("2026-01-01T12:00:30Z", "2026-01-01T12:00:11Z"), 110);
            Assert.Equal(10, clock.Remaining(110), 3);
            // Here the server says 5 s and the local count gives 9, so the clock tightens to 5;
            // Fraction is 5 of the phase's 20 s, which is 0.25.
            clock.Apply(Snapshot("2026-01-01T12:00:30Z", "2026-01-01T12:00:25Z"), 111);
            Assert.Equal(5, clock.Remaining(111), 3);
            Assert.Equal(0.25f, clock.Fraction(111), 3);
            // A new phase starts fresh.
            clock.Apply(Snapshot("2026-01-01T12:01:30Z", "2026-01-01T12:01:00Z", "QUESTION", "t2"), 200);
            Assert.Equal(30, clock.Remaining(200), 3);
            // At local 230 the 30 s phase that began at 200 has reached its deadline, so
            // submitting is refused.
            Assert.False(clock.CanSubmit(230));
        }

        [Fact]
        public void PhaseClockIgnoresResendsAndBadDeadlines()
        {
            var clock = new ShipPhaseClock();
            var first = Snapshot("2026-01-01T12:00:30Z", "2026-01-01T12:00:10Z");
            clock.Apply(first, 100);
            // An identical snapshot at local 115 leaves the clock running from 100 and does not
            // restart it at 115.
            clock.Apply(Snapshot("2026-01-01T12:00:30Z", "2026-01-01T12:00:10Z"), 115);
            Assert.Equal(20, clock.Remaining(100), 3);
            // A deadline that cannot be parsed turns the clock off.
            clock.Apply(Snapshot("soon", "2026-01-01T12:00:10Z"), 120);
            Assert.False(clock.Active);
            Assert.False(clock.CanSubmit(120));
            clock.Apply(Snapshot("2026-01-01T12:00:30Z", "2026-01-01T12:00:10Z", "VOTE"), 120);
            Assert.False(clock.Active);
        }

        [Fact]
        public void MatchFlowFollowsItsTransitions()
        {
            // A full turn of legal steps, ending back at Question for the next half.
            var flow = new MatchFlow();
            foreach (var phase in new[] { MatchPhase.TeamSetup, MatchPhase.Question, MatchPhase.RespondentSelection, MatchPhase.Answer,
                MatchPhase.Voting, MatchPhase.Reveal, MatchPhase.Results, MatchPhase.Blackout, MatchPhase.Reshuffle, MatchPhase.Question })
                flow.TransitionTo(phase);
            Assert.Equal(MatchPhase.Question, flow.Phase);
            // Repeating the current phase is rejected, and so is skipping ahead to Reveal.
            Assert.Throws<InvalidOperationException>(() => flow.TransitionTo(MatchPhase.Question));
            Assert.Throws<InvalidOperationException>(() => flow.TransitionTo(MatchPhase.Reveal));
            Assert.False(flow.CanTransitionTo(MatchPhase.Finished));
        }

        [Fact]
        public void VoiceFramesCarryRoomMatchAndSender()
        {
            const string match = "0123456789abcdef0123456789abcdef";
            Assert.True(VoiceWire.TryHeader("100001", match, out var header));
            // The header starts with byte 1, then the six room digits as ASCII, then bytes read
            // from the match id hex, beginning 0x01 0x23.
            Assert.Equal(new byte[] { 1, (byte)'1', (byte)'0', (byte)'0', (byte)'0', (byte)'0', (byte)'1', 0x01, 0x23 }, header.Take(9));
            // The room has to be six digits; here a five-digit room, and a non-digit room with a
            // null match id, are both refused.
            Assert.False(VoiceWire.TryHeader("10001", match, out _));
            Assert.False(VoiceWire.TryHeader("10000a", null, out _));
            var pcm = Enumerable.Range(0, VoiceWire.Samples).Select(i => i % 2 == 0 ? 0.5f : -1f).ToArray();
            var sent = VoiceWire.Encode(header, pcm);
            Assert.Equal(663, sent.Length);
            var sender = Guid.NewGuid();
            // A received frame holds the sender's 16-byte id after the first 23 bytes, so the test
            // inserts one there.
            var frame = sent.Take(23).Concat(Convert.FromHexString(sender.ToString("N"))).Concat(sent.Skip(23)).ToArray();
            var decoded = new float[VoiceWire.Samples];
            Assert.True(VoiceWire.TryDecode(header, frame, out var from, decoded));
            Assert.Equal(sender.ToString(), from);
            // 0.5 comes back as 16384/32768, the 16-bit sample value, while -1 comes back exactly.
            Assert.Equal(16384 / 32768f, decoded[0]);
            Assert.Equal(-1f, decoded[1]);
            VoiceWire.TryHeader("100002", match, out var other);
            // A frame for another room fails to decode, and so does the frame as sent, since it
            // has no sender id.
            Assert.False(VoiceWire.TryDecode(other, frame, out _, decoded));
            Assert.False(VoiceWire.TryDecode(header, sent, out _, decoded));
        }

        [Fact]
        public void WireJsonReadsTranslationsAndEmptyVotes()
        {
            // An empty ownVotes array decodes to null, and translated answers are keyed
            // "answer.<id>".
            var message = ShipWireJson.Decode("{\"v\":1,\"type\":\"ROOM_STATE\",\"payload\":{\"roomId\":\"100001\",\"match\":{\"round\":2,\"ownVotes\":[]},"
                + "\"translation\":{\"language\":\"en\",\"text\":{\"question\":\"[en] Q\",\"answer.p1\":\"[en] \\\"hi\\\"\",\"answer.p2\":\"x\"}}}}");
            Assert.Equal("100001", message.payload.roomId);
            Assert.Equal(2, message.payload.match.round);
            Assert.Null(message.payload.match.ownVotes);
            Assert.Equal("[en] Q", message.payload.translation.text.question);
            Assert.Equal("[en] \"hi\"", message.payload.translation.text.Answer("p1", "fallback"));
            // An answer id with no translation falls back to the given text.
            Assert.Equal("fallback", message.payload.translation.text.Answer("p3", "fallback"));
            // Truncated JSON throws ArgumentException.
            Assert.Throws<ArgumentException>(() => ShipWireJson.Decode("{\"v\":1,\"payload\":{"));
        }

        [Fact]
        public void AppearanceIsClampedForTheWire()
        {
            // Traced: head 3 to 1, skin -2 to 0, face 40 to 19, glasses 9 to 3, hat 2 to 0, mask 4
            // to 1, hair colour 12 to 7.
            var wire = WireAppearance.FromLocal(new AvatarAppearance { head = 3, miniSkin = -2, miniHair = 5, miniFace = 40, miniGlasses = 9, miniHat = 2, miniMask = 4, miniHairColor = 12 });
            Assert.Equal((1, 1, 0, 19, 3, 0, 1, 7), (wire.version, wire.head, wire.miniSkin, wire.miniFace, wire.miniGlasses, wire.miniHat, wire.miniMask, wire.miniHairColor));
            Assert.Equal(1, wire.miniHair);
            // Hair 5 becomes 1 under head 1 and 4 under head 0, as the hair table below also
            // checks.
            Assert.Equal(4, WireAppearance.FromLocal(new AvatarAppearance { head = 0, miniHair = 5 }).miniHair);
            // A wire look with a version other than 1 is shown as the default mini look, while
            // version 1 keeps its fields.
            Assert.Equal(AvatarAppearance.DefaultMini, new WireAppearance { version = 2, head = 1, miniFace = 5 }.ForReveal());
            Assert.Equal(5, new WireAppearance { version = 1, miniFace = 5 }.ForReveal().miniFace);
        }

        /// <summary>
        /// Under head 1, hair 0 and 4 become 1. Under head 0, hair 1 becomes 0 and 5 becomes 4;
        /// hair 2 and 3 are kept.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 1)] [InlineData(1, 2, 2)] [InlineData(1, 4, 1)] [InlineData(0, 1, 0)] [InlineData(0, 3, 3)] [InlineData(0, 5, 4)]
        public void MiniHairFollowsTheHead(int head, int hair, int expected) => Assert.Equal(expected, AvatarAppearance.NormalizeMiniHair(head, hair));

        /// <summary>
        /// Hats 0, 1 and 5 are kept; hats 2 and 6 become 0.
        /// </summary>
        [Theory]
        [InlineData(0, 0)] [InlineData(1, 1)] [InlineData(2, 0)] [InlineData(5, 5)] [InlineData(6, 0)]
        public void OnlySomeHatsAreWorn(int hat, int expected) => Assert.Equal(expected, AvatarAppearance.NormalizeMiniHat(hat));
    }
}
