using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SimOs.Core.Content.ContextualHelp;

/// <summary>
/// Evaluates a consumer article's <c>&lt;applicability&gt;</c> against the connected device,
/// producing the <see cref="ContextualHelpNotice"/> the Help surface shows.
///
/// With no device, the notice says that none is connected, or that the one the operator had has
/// gone. Each of the following gets its own notice:
/// <list type="bullet">
/// <item>the article lists wheel types and the device is none of them;</item>
/// <item>the device lacks the hardware for a required feature;</item>
/// <item>the device's firmware is too old for a required feature;</item>
/// <item>a configurable feature is switched off.</item>
/// </list>
/// Anything else confirms that the article applies to the device.
/// </summary>
internal static class ContextualHelpEvaluator
{
    private const string FirmwareRoute = "/device/{deviceId}/firmware";

    /// <summary>
    /// Resolves what to say for <paramref name="applicability"/> on the connected
    /// <paramref name="selected"/> device. <paramref name="lost"/> is the device the operator had just
    /// before the current one dropped, so the bar can say why it went away.
    /// </summary>
    internal static ContextualHelpNotice Evaluate(
        ContentArticleApplicability? applicability,
        ContextualHelpDevice? selected,
        ContextualHelpDevice? lost)
    {
        // Disconnected outranks NoDevice only when a previous device is known; its title names the
        // lost device, not the current one.
        if (selected is null)
        {
            return lost is not null
                ? Notice(ContextualHelpState.Disconnected, ContextualHelpText.Format(Resources.Strings.SupportStrings.ContextualHelp_Notice_Disconnected_Title, lost.Name), Plain(Resources.Strings.SupportStrings.ContextualHelp_Notice_Disconnected_Body))
                : Notice(ContextualHelpState.NoDevice, Plain(Resources.Strings.SupportStrings.ContextualHelp_Notice_NoDevice_Title), Plain(Resources.Strings.SupportStrings.ContextualHelp_Notice_NoDevice_Body));
        }

        var name = selected.Name;

        // An article that lists wheel types applies only to a device whose wheel type is one of them.
        var wheels = applicability?.Wheels.Where(wheel => !string.IsNullOrWhiteSpace(wheel)).ToList() ?? [];
        // Blank entries are dropped first, so a list holding only blanks places no wheel
        // restriction. A device with no wheel type compares against null and never matches a
        // non-empty list.
        if (wheels.Count > 0 &&
            !wheels.Any(wheel => string.Equals(wheel.Trim(), selected.WheelType?.ToString(), StringComparison.OrdinalIgnoreCase)))
            return DoesNotApply(JoinWheels(wheels), name);

        // An unknown or blank feature name yields null, so the article is treated as applying
        // instead of being rejected.
        var feature = ContextualHelpFeature.Find(applicability?.Feature);
        if (feature is null)
            return Applies(name);

        // The wheel check runs before the feature check, so a wrong wheel type is reported even
        // when the feature would also fail.
        switch (selected.StatusOf(feature))
        {
            case ContextualHelpFeatureStatus.NoHardware:
                return DoesNotApply(feature.HardwareDescription, name);
            case ContextualHelpFeatureStatus.NeedsFirmware:
                return NotSupported(feature, selected);
            case ContextualHelpFeatureStatus.SwitchedOff:
            {
                // A switched-off feature with no setting to point at falls back to Applies, since
                // there is no control to offer.
                var setting = feature.Setting;
                return setting is null
                    ? Applies(name)
                    : Notice(
                        ContextualHelpState.NotConfigured,
                        Plain(Resources.Strings.SupportStrings.ContextualHelp_Notice_NotConfigured_Title),
                        Plain(string.Format(CultureInfo.CurrentCulture, setting.Body, name)),
                        setting.ActionLabel,
                        setting.Target);
            }
            default:
                return Applies(name);
        }
    }

    // Joins the distinct wheel names into one readable list.
    internal static string JoinWheels(IReadOnlyList<string> wheels)
    {
        // Distinct runs on display names, so "GT" and "gt" that map to the same name appear once.
        var names = wheels.Select(ContextualHelpDevice.WheelName).Distinct(StringComparer.Ordinal)
            .Select(wheel => string.Format(CultureInfo.CurrentCulture, Resources.Strings.SupportStrings.ContextualHelp_Wheel_Definite, wheel)).ToList();

        // Two or more names join as "A, B and C" through the localized separators; a single name
        // is used as is, and an empty list gives an empty string.
        return names.Count > 1
            ? string.Join(Resources.Strings.SupportStrings.ContextualHelp_List_Separator, names.Take(names.Count - 1)) +
              Resources.Strings.SupportStrings.ContextualHelp_List_LastSeparator + names[^1]
            : string.Concat(names);
    }

    private static ContextualHelpNotice Applies(string name) =>
        Notice(ContextualHelpState.Applies, ContextualHelpText.Format(Resources.Strings.SupportStrings.ContextualHelp_Notice_Applies, name), []);

    private static ContextualHelpNotice DoesNotApply(string covered, string name) =>
        Notice(
            ContextualHelpState.DoesNotApply,
            Plain(Resources.Strings.SupportStrings.ContextualHelp_Notice_DoesNotApply_Title),
            Plain(string.Format(CultureInfo.CurrentCulture, Resources.Strings.SupportStrings.ContextualHelp_Notice_DoesNotApply_Body, covered, name)));

    private static ContextualHelpNotice NotSupported(ContextualHelpFeature feature, ContextualHelpDevice device)
    {
        // Kept separate from the fallback text so that only a real reported version can keep value
        // styling below.
        var reported = device.FirmwareVersion;
        var unknown = reported ?? Resources.Strings.SupportStrings.ContextualHelp_Notice_NotSupported_FirmwareUnknown;
        // Three components, so a minimum of 2.1.0 reads "2.1.0" whatever the Version object
        // carries.
        var minimum = feature.MinimumFirmware?.ToString(3);

        // Only the firmware versions stay marked as values.
        var body = (minimum is null
            ? ContextualHelpText.Format(Resources.Strings.SupportStrings.ContextualHelp_Notice_NotSupported_BodyNoMinimum, feature.DisplayName, device.Name, unknown)
            : ContextualHelpText.Format(Resources.Strings.SupportStrings.ContextualHelp_Notice_NotSupported_Body, feature.DisplayName, minimum, device.Name, unknown))
                .Select(run => run with { IsValue = run.IsValue && (run.Text == minimum || run.Text == reported) })
                .ToList();

        return Notice(
            ContextualHelpState.NotSupported,
            Plain(Resources.Strings.SupportStrings.ContextualHelp_Notice_NotSupported_Title),
            body,
            Resources.Strings.SupportStrings.ContextualHelp_Notice_NotSupported_Action,
            FirmwareRoute);
    }

    private static IReadOnlyList<ContextualHelpText> Plain(string text) =>
        [new ContextualHelpText(text, IsValue: false)];

    private static ContextualHelpNotice Notice(
        ContextualHelpState state,
        IReadOnlyList<ContextualHelpText> title,
        IReadOnlyList<ContextualHelpText> body,
        string? actionLabel = null,
        string? actionTarget = null) => new(state, title, body, actionLabel, actionTarget);
}
