namespace SimOs.Services.Sharing;

/// <summary>
/// What the share dialog is shown for one choice.
///
/// The caller has already filtered the catalog down to the rules this install
/// would accept a share of, so every candidate here is selectable; a rule whose
/// origin already is a share never reaches the dialog.
///
/// <paramref name="SuggestedName"/> is the conventionally filled-in name, not an
/// echo of the chosen rule: the dialog offers it once and then leaves it alone
/// while the selection changes around it.
/// </summary>
public sealed record RuleSetShareRequest(
    string SuggestedName,
    IReadOnlyList<RuleSetShareCandidate> Candidates,
    IReadOnlySet<string> Preselected)
{
    /// <summary>Per-dialog text; one shared type serves every launcher.</summary>
    public RuleSetShareLabels? Labels { get; init; }
}

/// <summary>The strings a share dialog is built from.</summary>
/// <param name="Title">
/// What the share is being created from, for the title.
/// </param>
/// <param name="PrimaryText">The qualifier above the options.</param>
public sealed record RuleSetShareLabels(string Title, string PrimaryText);
