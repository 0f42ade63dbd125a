/*
 * Immutable record of one rule's effect on one LED's color, with alpha and reason.
 */
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Engine;

/// <summary>
/// RawOpacity is zero when a caller omits it.
/// </summary>
public sealed record LedRuleContribution(
	string RuleId,
	int LedIndex,
	RgbColor RawColor,
	RgbColor ColorBefore,
	RgbColor ColorAfter,
	float Alpha,
	LedContributionReason Reason,
	float RawOpacity = 0f);
