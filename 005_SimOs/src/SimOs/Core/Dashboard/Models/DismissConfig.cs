namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Controls how a popup pod is dismissed.
/// It is immutable and safe to reference from multiple pod definitions.
/// </summary>
public sealed record DismissConfig
{
    /// <summary>
    /// What triggers the pod's return to <see cref="PopupState.Hidden"/>.
    /// </summary>
    public required DismissBehavior Behavior { get; init; }

    /// <summary>
    /// Milliseconds before the pod auto-dismisses.
    /// Required when <see cref="Behavior"/> is <see cref="DismissBehavior.AutoDismiss"/>;
    /// ignored for all other behaviors.
    /// </summary>
    public int? AutoDismissMs { get; init; }
}
