/*
 * Turns server snapshots of a QUESTION or ANSWER phase into a local countdown. Each snapshot's
 * deadline minus its server time gives the seconds left, and that is added to the caller's local
 * time, so the client's clock never has to agree with the server's. A match/turn/phase/deadline
 * key decides whether a snapshot starts a new countdown or refines the current one.
 */
using System;
using System.Globalization;

namespace CyneDex.Online
{
    // Phase deadline clock: the first authoritative snapshot of a question or
    // answer phase fixes the deadline, later snapshots can only tighten it.
    internal sealed class ShipPhaseClock
    {
        /// <summary>
        /// Joined matchId, turnId, phase and deadline text; any change among them starts a fresh
        /// countdown.
        /// </summary>
        private string key;
        /// <summary>
        /// Local time, in the same timebase as the now values passed in, at which the phase ends.
        /// </summary>
        private double end;
        /// <summary>
        /// Largest remaining time seen for the current key, used as the denominator of Fraction.
        /// </summary>
        private double span;
        private DateTimeOffset lastServerTime;

        internal bool Active { get; private set; }

        internal double Remaining(double now)
        {
            return Active ? Math.Max(0, end - now) : 0;
        }

        internal float Fraction(double now)
        {
            return Active && span > 0
                ? (float)Math.Min(1, Remaining(now) / span)
                : 0;
        }

        internal bool CanSubmit(double now)
        {
            return Active && Remaining(now) > 0;
        }

        internal void Apply(WirePayload snapshot, double now)
        {
            // By operator precedence this reads: no match, or a phase that is neither of the two
            // timed ones; clearing key makes the next timed snapshot fresh.
            if (snapshot?.match == null || snapshot.phase != "QUESTION"
                && snapshot.phase != "ANSWER")
            {
                Active = false;
                key = null;
                return;
            }
            var next = snapshot.matchId + "/" + snapshot.match.turnId + "/"
                + snapshot.phase + "/" + snapshot.match.phaseDeadline;
            DateTimeOffset deadline, serverTime;
            if (!DateTimeOffset.TryParse(
                    snapshot.match.phaseDeadline, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out deadline)
                || !DateTimeOffset.TryParse(snapshot.serverTime,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                    out serverTime))
            {
                Active = false;
                return;
            }
            // Same key and a server time that is not newer means a repeated or out-of-order
            // snapshot.
            if (key == next && Active && serverTime <= lastServerTime)
            {
                return;
            }
            var remaining = Math.Max(0, (deadline - serverTime).TotalSeconds);
            var fresh = key != next || !Active;
            // Example: a fresh snapshot at now 100 with 30 s left gives end 130 and span 30; a
            // same-key one at now 112 with 10 s left moves end to 122, while one with 20 s left
            // keeps 130.
            end = fresh ? now + remaining : Math.Min(end, now + remaining);
            span = fresh ? remaining : Math.Max(span, remaining);
            key = next;
            lastServerTime = serverTime;
            Active = true;
        }
    }
}
