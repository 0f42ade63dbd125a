/*
 * Turns device status reports and exception messages into text for display. Describe trims the
 * report, takes the text between "(reason: " and the next ")" when both are present, and looks it
 * up in a fixed table of localized strings. It falls back to the trimmed report when there is no
 * reason or no match. AsSentence uses an exception's message, or its type name when the message is
 * blank, and adds a period unless the text already ends in ".", "!" or "?".
 */
using SimOs.Resources.Strings;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Human-readable descriptions of reported firmware status reasons.
/// </summary>
internal static class DfuStatusText
{
    private const string ReasonPrefix = "(reason: ";

    /// <summary>
    /// Converts a device status/error payload into human-readable text.
    /// </summary>
    internal static string Describe(string report)
    {
        if (string.IsNullOrWhiteSpace(report))
        {
            return string.Empty;
        }

        var trimmed = report.Trim();
        // Example: "Failed (reason: Write)" gives the key "Write". Without the prefix, the whole
        // trimmed report is the key.
        var reason = ExtractReason(trimmed) ?? trimmed;

        // Map returns null for unknown keys, so the caller gets the trimmed report rather than a
        // blank.
        return Map(reason) ?? trimmed;
    }

    /// <summary>
    /// Normalizes an exception message into a sentence-like status message.
    /// </summary>
    internal static string AsSentence(Exception exception)
    {
        var text = exception.Message.Trim();
        if (text.Length == 0)
        {
            // A blank message yields, for example, "InvalidOperationException." after the period
            // is added.
            text = exception.GetType().Name;
        }

        return text.EndsWith(".", StringComparison.Ordinal)
            || text.EndsWith("!", StringComparison.Ordinal)
            || text.EndsWith("?", StringComparison.Ordinal)
            ? text
            : text + ".";
    }

    private static string? ExtractReason(string report)
    {
        var prefixIndex = report.IndexOf(ReasonPrefix, StringComparison.Ordinal);
        if (prefixIndex < 0)
        {
            return null;
        }

        var start = prefixIndex + ReasonPrefix.Length;
        // The search for ")" starts after the prefix. If there is no closing parenthesis, this
        // returns null.
        var end = report.IndexOf(')', start);
        return end < 0 ? null : report[start..end];
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "ok" or " Ok" returns null.
    /// </summary>
    private static string? Map(string status) =>
        status switch
        {
            "Ok" => DeviceFirmwareStrings.DfuStatus_None,
            "Target" => DeviceFirmwareStrings.DfuStatus_Target,
            "File" => DeviceFirmwareStrings.DfuStatus_File,
            "Write" => DeviceFirmwareStrings.DfuStatus_Write,
            "Erase" => DeviceFirmwareStrings.DfuStatus_Erase,
            "CheckErased" => DeviceFirmwareStrings.DfuStatus_CheckErased,
            "Prog" => DeviceFirmwareStrings.DfuStatus_Program,
            "Verify" => DeviceFirmwareStrings.DfuStatus_Verify,
            "Address" => DeviceFirmwareStrings.DfuStatus_Address,
            "NotDone" => DeviceFirmwareStrings.DfuStatus_NotDone,
            "Firmware" => DeviceFirmwareStrings.DfuStatus_Firmware,
            "USB" => DeviceFirmwareStrings.DfuStatus_Usb,
            "POR" => DeviceFirmwareStrings.DfuStatus_PowerOnReset,
            "Unknown" => DeviceFirmwareStrings.DfuStatus_Unknown,
            "StalledPkt" => DeviceFirmwareStrings.DfuStatus_StalledPacket,
            _ => null,
        };
}
