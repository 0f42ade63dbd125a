using System.Text.Json;

namespace SimOs.Core.Content.ContextualHelp;

/// <summary>
/// The customer-facing condition a contextual Help announcement or conditional Markdown block needs.
/// </summary>
public enum ContextualHelpFeatureStatus
{
    /// <summary>
    /// Available means the feature needs nothing further.
    /// </summary>
    Available,
    NoHardware,
    NeedsFirmware,
    SwitchedOff
}
