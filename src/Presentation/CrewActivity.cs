/*
 * Declares ten crew activity values, from Idle to Wave, with no behaviour.
 */
namespace CyneDex.Presentation
{
    public enum CrewActivity
    {
        Idle,
        Listening,
        Thinking,
        Speaking,
        Reveal,
        Celebrate,
        Puzzled,
        Angry,
        HandsUp,
        Wave
    }
}
