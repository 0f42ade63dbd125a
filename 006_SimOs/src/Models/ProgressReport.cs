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
    bool IsBackgroundTask = false,
    bool RemoveAfterCompletion = false,
    bool MatchTotal = false)
{
    // The installer steps' form; bool? keeps the six-argument positional calls on the main form.
    public ProgressReport(double current, double total, string leftText, string rightText, bool? isIndeterminate, bool showAsHighlighted)
        : this(current, total, leftText, rightText, isIndeterminate == true)
    {
        ShowAsHighlighted = showAsHighlighted;
    }

    public bool ShowAsHighlighted { get; init; }
}
