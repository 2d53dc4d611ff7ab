using System;
using System.Linq;

namespace CyneDex.Online
{
    internal static class ShipBallotRules
    {
        /// <summary>Only a respondent whose terminal delivered its payload remains on the round ballot.</summary>
        internal static RespondentAnswer[] Targets(RespondentAnswer[] respondents)
            => (respondents??Array.Empty<RespondentAnswer>()).Where(r=>r!=null&&r.voteEligible).ToArray();

        /// <summary>Every eligible hologram has one valid suspect assignment.</summary>
        internal static bool Complete(RespondentAnswer[] respondents, VoteChoice[] votes)
        {
            var targets=Targets(respondents);
            // A ballot needs one to three targets and exactly one vote per target.
            if(targets.Length<1||targets.Length>3||votes?.Length!=targets.Length)return false;
            var ids=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Ordinal id tracking rejects a second vote for the same respondent, and votes for
            // respondents off the ballot also fail.
            return votes.All(v=>v!=null&&v.choice is "HUMAN" or "AI"&&ids.Add(v.respondentId)&&targets.Any(t=>t.respondentId==v.respondentId));
        }
    }
}
