namespace SimOs.Core.Content.ContextualHelp;

/// <summary>
/// The single effective state shared by Help Center text muting and conditional Markdown blocks.
/// </summary>
public enum ContextualHelpState
{
    /// <summary>
    /// Exactly one of these states applies at a time.
    /// </summary>
    NoDevice,
    Disconnected,
    Applies,
    DoesNotApply,
    NotSupported,
    NotConfigured
}
