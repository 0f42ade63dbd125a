using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// One row on the Diagnostics screen: the most recent verdict for a check.
/// </summary>
public sealed partial class DiagnosticCheck : ObservableObject
{
    public DiagnosticCheck(
        DiagnosticCheckId id,
        DiagnosticSubsystem subsystem,
        string title,
        string source,
        string reading)
    {
        // Series starts empty so Apply can compare against it before any result arrives.
        Series = [];
        Id = id;
        Subsystem = subsystem;
        Title = title;
        Source = source;
        Reading = reading;
    }

    /// <summary>The check this row reports on.</summary>
    public DiagnosticCheckId Id { get; }

    public DiagnosticSubsystem Subsystem { get; }

    public string Title { get; }

    [ObservableProperty]
    public partial string Source { get; set; }

    [ObservableProperty]
    public partial DiagnosticCheckStatus Status { get; set; }

    /// <summary>The full statistic, with its exact figures.</summary>
    [ObservableProperty]
    public partial string Reading { get; set; }

    /// <summary>The short form, for the spot where the statistic has to fit on one line.</summary>
    [ObservableProperty]
    public partial string ShortReading { get; set; }

    /// <summary>
    /// The statistic as an itemised list for the expanded card; <see cref="Reading"/> remains
    /// the full statement.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<DiagnosticCardFact> CardFacts { get; set; }

    /// <summary>
    /// The name the card gives the trace and its reading.
    /// </summary>
    [ObservableProperty]
    public partial string SignalCaption { get; set; }

    /// <summary>The signal's recent values, for checks that chart one.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<DiagnosticSample> Series { get; set; }

    [ObservableProperty]
    public partial DiagnosticCertainty Certainty { get; set; }

    /// <summary>
    /// Copies a new verdict onto this row; Id, Subsystem and Title stay fixed.
    /// </summary>
    public void Apply(DiagnosticCheckResult result)
    {
        Status = result.Status;
        Reading = result.Reading;
        ShortReading = result.ShortReading;
        SignalCaption = result.SignalCaption;
        CardFacts = result.CardFacts;
        Certainty = result.Certainty;

        // Series is replaced only when a sample differs, so a poll that repeats the same trace
        // raises no change notification and the chart is not redrawn; every other field is
        // assigned on each call.
        if (!SeriesEqual(Series, result.Series))
            Series = result.Series;
    }

    private static bool SeriesEqual(IReadOnlyList<DiagnosticSample> left, IReadOnlyList<DiagnosticSample> right)
    {
        // Differing counts end the comparison early; two empty series are equal.
        if (left.Count != right.Count)
            return false;

        for (var i = 0; i < left.Count; i++)
        {
            // Uses the element type's != operator, so equality depends on how DiagnosticSample
            // defines it.
            if (left[i] != right[i])
                return false;
        }

        return true;
    }
}
