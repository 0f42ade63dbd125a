namespace SimOs.Core.Diagnostics.Models;

/// <summary>
/// Snapshot of which companion components are installed.
/// </summary>
public sealed record ComponentStatusReport(
bool VoCoreInstalled,
bool Usbd480Installed,
bool SimHubInstalled,
DateTime CheckedAt);
