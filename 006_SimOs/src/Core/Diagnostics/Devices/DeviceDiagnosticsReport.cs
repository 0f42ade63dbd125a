/*
 * Assembles a plain-text diagnostics report from a DeviceDiagnosticsModel, made of a title, a
 * checked-at line and a summary line of counts, then one block per subsystem with a numbered
 * heading, a count pill and one line per check. All text comes from localized resource format
 * strings, formatted with the current culture. Build uses the public helpers for subsystem names,
 * group labels, pills, status labels and plurals, and callers can also use them on their own.
 */
using System.Text;

using SimOs.Resources.Strings;

namespace SimOs.Core.Diagnostics.Devices;

/// <summary>
/// Builds the device diagnostics report in canonical order from localized resource text.
/// </summary>
public static class DeviceDiagnosticsReport
{
    public static string Build(string deviceName, DeviceDiagnosticsModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        StringBuilder report = new();
        // CheckedAt is optional. When it is set, the DateTimeOffset is converted to local time and
        // its DateTime is passed to the format. When it is absent, the not-checked summary text is
        // used instead.
        string checkedAt = model.CheckedAt is { } checkedTime
            ? Format(DeviceDiagnosticsStrings.Report_CheckedFormat, checkedTime.ToLocalTime().DateTime)
            : DeviceDiagnosticsStrings.Summary_NotChecked;
        string problems = Plural(model.ProblemCount,
            DeviceDiagnosticsStrings.Summary_ProblemOneFormat,
            DeviceDiagnosticsStrings.Summary_ProblemOtherFormat);
        string warnings = Plural(model.WarningCount,
            DeviceDiagnosticsStrings.Summary_WarningOneFormat,
            DeviceDiagnosticsStrings.Summary_WarningOtherFormat);
        // The healthy count uses a single format rather than Plural, so it has no one/other
        // distinction.
        string healthy = Format(DeviceDiagnosticsStrings.Summary_PassedFormat, model.HealthyCount);
        string firmware = Plural(model.NeedsFirmwareCount,
            DeviceDiagnosticsStrings.Summary_NeedsFirmwareOneFormat,
            DeviceDiagnosticsStrings.Summary_NeedsFirmwareOtherFormat);

        // The header order is fixed: title, checked line, then problems, warnings, passed and
        // firmware joined by the localized list separator.
        _ = report
            .AppendLine(Format(DeviceDiagnosticsStrings.Report_TitleFormat, deviceName))
            .AppendLine(checkedAt)
            .AppendLine(string.Join(
                DeviceDiagnosticsStrings.ListSeparator,
                problems,
                warnings,
                healthy,
                firmware));

        // An index loop is used because i + 1 supplies the one-based group number, so the third
        // entry in model.Subsystems is labelled 3 whatever its subsystem value.
        for (int i = 0; i < model.Subsystems.Count; i++)
        {
            DiagnosticSubsystemSummary summary = model.Subsystems[i];
            // A blank line separates each group from the previous block.
            _ = report.AppendLine();
            _ = report.AppendLine(Format(DeviceDiagnosticsStrings.Report_GroupFormat,
                GroupLabel(summary.Subsystem, i + 1),
                GroupPillText(summary)));
            foreach (DiagnosticCheck check in summary.Checks)
            {
                string line = Format(DeviceDiagnosticsStrings.Report_CheckFormat,
                    StatusLabel(check.Status),
                    check.Title,
                    check.Reading,
                    check.Source);
                // Only Likely certainty appends the suffix after a single space. Every other
                // certainty leaves the line unchanged.
                _ = report.AppendLine(check.Certainty == DiagnosticCertainty.Likely
                    ? line + " " + DeviceDiagnosticsStrings.Report_Likely
                    : line);
            }
        }

        return report.ToString();
    }

    /// <summary>Console names group results without turning implementation roles into player-facing headings.</summary>
    public static string SubsystemName(DiagnosticSubsystem subsystem) => subsystem switch
    {
        DiagnosticSubsystem.Inputs => DeviceDiagnosticsStrings.Subsystem_Inputs,
        DiagnosticSubsystem.ConnectionAndFirmware => DeviceDiagnosticsStrings.Subsystem_ConnectionAndFirmware,
        DiagnosticSubsystem.Clutch => DeviceDiagnosticsStrings.Subsystem_Clutch,
        DiagnosticSubsystem.LightsAndScreen => DeviceDiagnosticsStrings.Subsystem_LightsAndScreen,
        _ => DeviceDiagnosticsStrings.Subsystem_UltraLink,
    };

    /// <summary>Prefixes one console group with its one-based position in the standardized report order.</summary>
    public static string GroupLabel(DiagnosticSubsystem subsystem, int position)
        => Format(DeviceDiagnosticsStrings.SubsystemLabelFormat, position, SubsystemName(subsystem));

    /// <summary>
    /// Builds the correct count pill for a rollup. A group without problems or warnings that is not healthy displays
    /// not checked, so it never reads as passed merely because its explicit buckets are empty.
    /// </summary>
    public static string GroupPillText(DiagnosticSubsystemSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Both plural strings are built up front, even on paths that return neither.
        string problems = Plural(summary.ProblemCount,
            DeviceDiagnosticsStrings.Summary_ProblemOneFormat,
            DeviceDiagnosticsStrings.Summary_ProblemOtherFormat);
        string warnings = Plural(summary.WarningCount,
            DeviceDiagnosticsStrings.Summary_WarningOneFormat,
            DeviceDiagnosticsStrings.Summary_WarningOtherFormat);
        // When both counts are positive they are combined into one pill. For example, 2 problems
        // and 1 warning passes the other-format problem text and the one-format warning text into
        // the counts format.
        if (summary.ProblemCount > 0 && summary.WarningCount > 0)
        {
            return Format(DeviceDiagnosticsStrings.GroupPill_CountsFormat, problems, warnings);
        }

        if (summary.ProblemCount > 0)
        {
            return problems;
        }

        if (summary.WarningCount > 0)
        {
            return warnings;
        }

        // With no problems or warnings, only a Healthy status yields all-passed. Warning, Problem,
        // NeedsFirmware and any other status show not checked.
        return summary.Status != DiagnosticCheckStatus.Healthy
            ? DeviceDiagnosticsStrings.GroupPill_NotChecked
            : DeviceDiagnosticsStrings.GroupPill_AllPassed;
    }

    /// <summary>
    /// Any status value not listed, including a not-run value, falls through to the not-run label.
    /// </summary>
    public static string StatusLabel(DiagnosticCheckStatus status) => status switch
    {
        DiagnosticCheckStatus.Healthy => DeviceDiagnosticsStrings.Status_Healthy,
        DiagnosticCheckStatus.Warning => DeviceDiagnosticsStrings.Status_Warning,
        DiagnosticCheckStatus.Problem => DeviceDiagnosticsStrings.Status_Problem,
        DiagnosticCheckStatus.NeedsFirmware => DeviceDiagnosticsStrings.Status_NeedsFirmware,
        _ => DeviceDiagnosticsStrings.Status_NotRun,
    };

    /// <summary>
    /// The one-format is chosen only when count is exactly 1. So 0, negative values and 2 or more
    /// all use the other-format; for example, 0 warnings reads through the other-format.
    /// </summary>
    public static string Plural(int count, string one, string other)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture,
            count == 1 ? one : other,
            count);

    /// <summary>
    /// The current culture governs number and date rendering, so the report follows the user's
    /// locale settings.
    /// </summary>
    private static string Format(string format, params object?[] values)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, format, values);
}
