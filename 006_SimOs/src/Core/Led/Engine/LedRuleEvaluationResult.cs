/*
 * Carries the rule ids from one evaluation, split into matched and unavailable rules, and the
 * per-frame diagnostics: owning rules and presentations, colors, contributions, rule-id groups,
 * and the profile, map and timing of the frame. Every list property here defaults to an empty
 * array, so readers can enumerate it without a null check when an initializer leaves it out.
 */
namespace SimOs.Core.Led.Engine;

public sealed record LedRuleEvaluationResult(
    IReadOnlyList<string> MatchedRuleIds,
    IReadOnlyList<string> UnavailableRuleIds)
{
    /// <summary>
    /// For callers with no unavailable rules, this fills UnavailableRuleIds with an empty array
    /// rather than null.
    /// </summary>
    public LedRuleEvaluationResult(IReadOnlyList<string> matchedRuleIds)
        : this(matchedRuleIds, Array.Empty<string>())
    {
    }
}

public sealed record LedRuleFrameDiagnostics(
    IReadOnlyList<string> OwnerRuleIds,
    IReadOnlyList<string> OwnerPresentationIds)
{
    public IReadOnlyList<SimOs.Models.Data.Commands.Led.RgbColor> Colors { get; init; } =
        Array.Empty<SimOs.Models.Data.Commands.Led.RgbColor>();

    public IReadOnlyList<LedRuleContribution> Contributions { get; init; } =
        Array.Empty<LedRuleContribution>();

    public IReadOnlyList<string> MatchedRuleIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> UnavailableRuleIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> StaleRuleIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> WaitingRuleIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When these are not set, they keep Guid.Empty and the default DateTimeOffset, and MapId is an
    /// empty string.
    /// </summary>
    public Guid ProfileId { get; init; }

    public string MapId { get; init; } = string.Empty;

    public DateTimeOffset EvaluatedAt { get; init; }

    public TimeSpan EffectTime { get; init; }
}
