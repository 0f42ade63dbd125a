namespace SimOs.Models;

/// <summary>
/// One step of a long task, as a progress bar shows it: Current of Total (0 of 0 shows no
/// measure), a title on the left and a detail on the right.
/// </summary>
public sealed record ProgressReport(
    double Current,
    double Total,
    string LeftText,
    string RightText,
    bool IsIndeterminate = false,
    bool IsVisible = true,
    bool IsBackgroundTask = false);
