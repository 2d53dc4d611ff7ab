/*
 * Tracks a match's current phase and lets it move only along a fixed cycle of phases. The cycle
 * starts at Lobby, the enum's default value, and ends at Finished.
 */
using System;

namespace CyneDex.Match
{
    public enum MatchPhase
    {
        Lobby,
        TeamSetup,
        Question,
        RespondentSelection,
        Answer,
        Voting,
        Reveal,
        Results,
        Blackout,
        Reshuffle,
        Finished
    }

    public sealed class MatchFlow
    {
        public MatchPhase Phase { get; private set; }

        public bool CanTransitionTo(MatchPhase next)
        {
            // Results can branch to another Question, to Blackout or to Finished. Blackout reaches
            // Question again only through Reshuffle. Finished has no way out, and a move to the
            // current phase is always rejected.
            return (Phase, next) is
                (MatchPhase.Lobby, MatchPhase.TeamSetup) or
                (MatchPhase.TeamSetup, MatchPhase.Question) or
                (MatchPhase.Question, MatchPhase.RespondentSelection) or
                (MatchPhase.RespondentSelection, MatchPhase.Answer) or
                (MatchPhase.Answer, MatchPhase.Voting) or
                (MatchPhase.Voting, MatchPhase.Reveal) or
                (MatchPhase.Reveal, MatchPhase.Results) or
                (MatchPhase.Results, MatchPhase.Question or MatchPhase.Blackout or MatchPhase.Finished) or
                (MatchPhase.Blackout, MatchPhase.Reshuffle) or
                (MatchPhase.Reshuffle, MatchPhase.Question);
        }

        public void TransitionTo(MatchPhase next)
        {
            // An invalid move throws and leaves Phase as it was.
            if (!CanTransitionTo(next)) throw new InvalidOperationException($"Invalid match transition: {Phase} -> {next}.");
            Phase = next;
        }
    }
}
