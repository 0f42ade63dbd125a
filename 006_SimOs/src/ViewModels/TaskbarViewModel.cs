/*
 * Three immutable records with value-based equality, each pairing a theme, flag or history index
 * with display text.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Flags;
namespace SimOs.ViewModels;

public sealed record ThemePresetItem(string Name, DashboardTheme Theme);


public sealed record FlagPreviewItem(FlagType Flag, string DisplayName);


public sealed record HistoryPanelEntry(int Index, string Label, bool IsCurrent);
