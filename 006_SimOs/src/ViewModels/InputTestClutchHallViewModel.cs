/*
 * Keeps the display text for one clutch Hall channel. SetDeadzones writes the channel detail line,
 * SetStops the learned-stop line, and Record the latest raw count. Hide blanks the reading and
 * stops but leaves the detail text. HasReading and HasStops simply test whether their text is
 * non-empty, and the generated setters re-raise them when that text changes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Resources.Strings;
using SimOs.Shared.Devices;

namespace SimOs.ViewModels;

/// <summary>
/// The device's separate clutch Hall channel, which is deliberately not part of
/// its analog-button profile.
/// </summary>
public sealed partial class InputTestClutchHallViewModel : ObservableObject
{
    public InputTestClutchHallViewModel(int adcChannel)
    {
        AdcChannel = adcChannel;
    }

    public int AdcChannel { get; }

    public int? Current { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReading))]
    public partial string ReadingText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string DetailText { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStops))]
    public partial string StopsText { get; private set; } = string.Empty;

    public bool HasReading => ReadingText.Length > 0;

    public bool HasStops => StopsText.Length > 0;

    public void SetStops(ClutchStopHealth? stops)
    {
        // A null report hides the stops row entirely. A report that is learned but has no known
        // direction still shows the not-learned text, because printing released and pressed values
        // needs both flags set.
        StopsText = stops is null
            ? string.Empty
            : stops.Learned && stops.DirectionKnown
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    DeviceInputTestStrings.Hall_ClutchStopsFormat,
                    stops.Released,
                    stops.Pressed)
                : DeviceInputTestStrings.Hall_ClutchStopsNotLearned;
    }

    public void SetDeadzones(int? deadzoneMinimum, int? deadzoneMaximum)
    {
        // Both deadzone bounds must be present to show the detailed line. If either one is null,
        // only the channel number is shown.
        DetailText = deadzoneMinimum is { } minimum && deadzoneMaximum is { } maximum
            ? string.Format(
                CultureInfo.CurrentCulture,
                DeviceInputTestStrings.Hall_ClutchDetailFormat,
                AdcChannel,
                minimum,
                maximum)
            : string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hall_ClutchChannelFormat, AdcChannel);
    }

    public void Record(int counts)
    {
        Current = counts;
        ReadingText = string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hall_ReadingFormat, counts);
    }

    public void Hide()
    {
        // Current is not cleared here, so it keeps the last recorded count after the reading text
        // disappears.
        ReadingText = string.Empty;
        StopsText = string.Empty;
    }
}
