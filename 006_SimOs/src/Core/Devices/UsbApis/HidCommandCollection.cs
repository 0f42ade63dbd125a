/*
 * Decides whether a HID device path is the command collection. A path without a COLxx segment
 * qualifies outright, and one with such a segment qualifies only if its output report is 64 bytes.
 * ReadOutputReportByteLength is the usual length source: it opens the device with no read or write
 * access, reads its capabilities from preparsed data, and yields 0 on any failure.
 */
using System.Text.RegularExpressions;
using Windows.Win32;
using Windows.Win32.Devices.HumanInterfaceDevice;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

namespace SimOs.Core.Devices.UsbApis;

internal static partial class HidCommandCollection
{
    public const int CommandOutputReportByteLength = 64;
    private const int HidpStatusSuccess = unchecked((int)0x00110000);

    public static bool IsCommandCollection(string path, Func<string, int> readOutputReportByteLength)
        => !CollectionSegment().IsMatch(path) ||
           readOutputReportByteLength(path) == CommandOutputReportByteLength;

    public static int ReadOutputReportByteLength(string path)
    {
        using var handle = PInvoke.CreateFile(
            path,
            0,
            FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
            null,
            FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            FILE_FLAGS_AND_ATTRIBUTES.SECURITY_ANONYMOUS,
            null);
        if (handle.IsInvalid)
        {
            return 0;
        }

        if (!PInvoke.HidD_GetPreparsedData(handle, out var preparsedData))
        {
            return 0;
        }

        try
        {
            return PInvoke.HidP_GetCaps(preparsedData, out var caps).Value == HidpStatusSuccess
                ? caps.OutputReportByteLength
                : 0;
        }
        finally
        {
            PInvoke.HidD_FreePreparsedData(preparsedData);
        }
    }

    /// <summary>
    /// Matches COL plus two hex digits in any case, but only when bounded by the path start or end
    /// or by &amp;, #, _ or \. For example, "&amp;col02#" matches, but "COLOR" does not because O
    /// is not a hex digit.
    /// </summary>
    [GeneratedRegex(
        @"(?:^|[&#_\\])COL[0-9A-F]{2}(?=[&#_\\]|$)",
        RegexOptions.IgnoreCase)]
    private static partial Regex CollectionSegment();
}
