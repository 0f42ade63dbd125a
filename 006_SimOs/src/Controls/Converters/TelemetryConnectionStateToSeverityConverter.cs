/*
 * A one-way WPF value converter. Besides the mapped states, a null value or any value that is not
 * a TelemetryConnectionState also yields Informational instead of throwing.
 */
namespace SimOs.Controls.Converters;

using System;
using System.Globalization;
using System.Windows.Data;
using Wpf.Ui.Controls;
using SimOs.Core.GameTelemetry;

/// <summary>
/// Maps <see cref="TelemetryConnectionState"/> to an <see cref="InfoBarSeverity"/>.
/// Connected = Success, Error = Error, everything else = Informational.
/// </summary>
[ValueConversion(typeof(TelemetryConnectionState), typeof(InfoBarSeverity))]
public class TelemetryConnectionStateToSeverityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is TelemetryConnectionState state
            ? state switch
            {
                TelemetryConnectionState.Connected => InfoBarSeverity.Success,
                TelemetryConnectionState.Error => InfoBarSeverity.Error,
                _ => InfoBarSeverity.Informational,
            }
            : InfoBarSeverity.Informational;
    }

    /// <summary>
    /// Conversion is one-way, so a binding that writes back through this converter throws here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
