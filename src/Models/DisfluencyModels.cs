/*
 * Enumerations classifying disfluencies, tracked phrases, and live or recorded sessions.
 */
namespace Goaheadinator.Models;

public enum DisfluencyCategory
{
    GoAhead,
    Filler,
    HabitPhrase
}

public enum PhraseCategory
{
    Disfluency,
    HabitPhrase
}

public enum SessionSource
{
    Live,
    Recording
}
