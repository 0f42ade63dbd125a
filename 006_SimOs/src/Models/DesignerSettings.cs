namespace SimOs.Models;

/// <summary>
/// The dashboard designer's per-PC settings, saved with the configuration.
/// </summary>
public sealed class DesignerSettings
{
}
