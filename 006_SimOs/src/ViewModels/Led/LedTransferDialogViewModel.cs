/*
 * Declares immutable choice records that pair a scope value or an id with a display label for LED
 * transfer options.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led.Profiles.Authoring;

namespace SimOs.ViewModels.Led;

public sealed record LedTransferScopeChoice(
    LedAssignmentTransferScope Value,
    string Label);

public sealed record LedTransferRuleChoice(string Id, string Label);

public sealed record LedTransferGroupChoice(string Id, string Label, int LedCount);
