namespace SimOs.Models.Enums;

/// <summary>
/// Release type enumeration for SimOS (qualifies the semantic version)
/// </summary>
public enum ReleaseType
{
    /// <summary>
    /// Stable is the default value 0. Add new types at the end so that stored values keep their
    /// meaning.
    /// </summary>
    Stable,     // Production release (no qualifier appended to version)
    Alpha,      // Early development, untested (appends -alpha.N)
    Beta,       // Feature complete, testing (appends -beta.N)
    ReleaseCandidate, // Production ready (appends -rc.N)
    Dev         // Development only, never uploaded (appends -dev)
}
