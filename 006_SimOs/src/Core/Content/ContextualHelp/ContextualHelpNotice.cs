using System.Collections.Generic;
using System.Linq;

namespace SimOs.Core.Content.ContextualHelp;

/// <summary>
/// Describes explanatory context around a target or live dialog without enabling
/// or disabling that target.
/// </summary>
public sealed record ContextualHelpNotice(
    ContextualHelpState State,
    IReadOnlyList<ContextualHelpText> Title,
    IReadOnlyList<ContextualHelpText> Body,
    string? ActionLabel,
    string? ActionTarget)
{
    /// <summary>
    /// Concatenates the run texts, so substituted values appear inline with no separators or
    /// markers.
    /// </summary>
    public string TitleText => ContextualHelpText.Join(Title);

    public string BodyText => ContextualHelpText.Join(Body);

    public bool HasBody => Body.Count > 0;

    /// <summary>
    /// An action needs both a label and a target; either one alone is treated as no action.
    /// </summary>
    public bool HasAction => ActionLabel is not null && ActionTarget is not null;
}
