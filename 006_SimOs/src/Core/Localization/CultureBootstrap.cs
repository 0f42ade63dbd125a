using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using SimOs.Models;

namespace SimOs.Core.Localization;

/// <summary>
/// Start-up culture settings: WPF formats with the user's culture, and new configurations take
/// their units from it.
/// </summary>
public static class CultureBootstrap
{
    /// <summary>
    /// WPF bindings format with en-US unless the language is set; this sets it to the current
    /// culture for every element. Runs once, before the first window.
    /// </summary>
    public static void Apply()
    {
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
    }

    /// <summary>
    /// Metric units, or US units where the culture's region does not use the metric system.
    /// A culture without a region counts as metric.
    /// </summary>
    public static IReadOnlyDictionary<MeasurementDimension, MeasurementUnit> SeedMeasurementUnits(CultureInfo culture)
    {
        var metric = true;
        try
        {
            if (!culture.IsNeutralCulture && culture.Name.Length > 0)
                metric = new RegionInfo(culture.Name).IsMetric;
        }
        catch (ArgumentException)
        {
        }

        return new Dictionary<MeasurementDimension, MeasurementUnit>
        {
            [MeasurementDimension.Temperature] = metric ? MeasurementUnit.Celsius : MeasurementUnit.Fahrenheit,
            [MeasurementDimension.Distance] = metric ? MeasurementUnit.Kilometres : MeasurementUnit.Miles,
            [MeasurementDimension.Volume] = metric ? MeasurementUnit.Litres : MeasurementUnit.UsGallons,
            [MeasurementDimension.Speed] = metric ? MeasurementUnit.KilometresPerHour : MeasurementUnit.MilesPerHour,
        };
    }
}
