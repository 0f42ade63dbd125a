/*
 * Asks the person for a target path, builds a share package from the dashboard layout on a
 * background task, and asks for confirmation when fonts were substituted or images left out. It
 * then writes the package and reports the result through the snackbar. Image bytes come from a
 * FileDashboardImageSource built in the constructor with IsLocalFilePath passed to it, and
 * ReadLocalImage turns an unreadable image into null instead of throwing. When the picker or the
 * confirmation is cancelled, the outcome has both members null; refusals and write errors show a
 * danger snackbar and also return their message.
 */
using System.Security;
using SimOs.Content.Dashboard.Sharing;
using SimOs.Core;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Models.Interfaces;
using Wpf.Ui.Controls;

namespace SimOs.Services.Sharing;

/// <summary>
///     Exports a dashboard layout for sharing, reading its local images from the file system and
///     reporting refusals and failures through a snackbar.
/// </summary>
[ServiceRegistration(ServiceType = typeof(IDashboardExportService))]
public sealed partial class DashboardExportService : IDashboardExportService
{
    /// <summary>
    /// Used for every snackbar this service shows, on success and on failure.
    /// </summary>
    private static readonly TimeSpan SnackbarTimeout = TimeSpan.FromSeconds(4);

    private readonly IDashboardSharePrompts _pickers;
    private readonly IConfirmationDialogService _confirm;
    private readonly IThreadContextAwareSnackbarService _snackbar;
    private readonly ILoggerAdapter<DashboardExportService> _logger;
    private readonly FileDashboardImageSource _images;
    /// <summary>
    /// Kept as a delegate, so the version is read at each export, not once at construction.
    /// </summary>
    private readonly Func<string> _version;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Binds the application base directory, the current user's dashboards folder, the
    /// ApplicationCore version and the system clock, then forwards to the internal constructor that
    /// takes each of them as a parameter.
    /// </summary>
    public DashboardExportService(
        IDashboardSharePrompts pickers,
        IConfirmationDialogService confirm,
        IThreadContextAwareSnackbarService snackbar,
        ILoggerAdapter<DashboardExportService> logger,
        DashboardAssetStore assets,
        ApplicationCore applicationCore)
        : this(pickers, confirm, snackbar, logger,
            AppContext.BaseDirectory, DashboardsFolder.ForCurrentUser(), assets,
            () => applicationCore.Version, TimeProvider.System)
    {
    }

    internal DashboardExportService(
        IDashboardSharePrompts pickers,
        IConfirmationDialogService confirm,
        IThreadContextAwareSnackbarService snackbar,
        ILoggerAdapter<DashboardExportService> logger,
        string appBaseDirectory,
        string dashboardsDirectory,
        DashboardAssetStore assets,
        Func<string> version,
        TimeProvider timeProvider)
    {
        _pickers = pickers;
        _confirm = confirm;
        _snackbar = snackbar;
        _logger = logger;
        // The image source gets both directories, the asset store, the logger and IsLocalFilePath.
        _images = new FileDashboardImageSource(
            appBaseDirectory, dashboardsDirectory, logger, assets,
            IsLocalFilePath);
        _version = version;
        _timeProvider = timeProvider;
    }

    private static bool IsSeparator(char character) => character == '/' || character == '\\';

    /// <summary>
    ///     Whether an image reference may be read from the local file system for an export: not a UNC
    ///     or device path, and not a URI of another scheme.
    /// </summary>
    internal static bool IsLocalFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // Two leading separators, as in \\server\share or //host, mark a UNC or device path, which
        // is refused before any URI parsing.
        if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]))
            return false;
        // A string that is not an absolute URI, such as images/bg.png, is accepted. An absolute
        // one passes only if its scheme is file: C:\pics\bg.png parses as a file URI and passes,
        // while an https address fails.
        return !Uri.TryCreate(path, UriKind.Absolute, out Uri? uri) || uri.IsFile;
    }

    /// <inheritdoc />
    public async Task<DashboardExportOutcome> ExportAsync(DashboardLayout layout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // A null or blank answer from the picker counts as cancelled, so nothing is shown and
        // nothing is written.
        string? path = _pickers.PickDashboardExportPath(ShareFileNames.SuggestedExportFileName(layout.Name, DashboardShare.Extension));
        if (string.IsNullOrWhiteSpace(path))
            return new DashboardExportOutcome(null, null);

        string exportedBy = ShareExportedBy.Label(_version());
        DateTimeOffset exportedAt = _timeProvider.GetUtcNow();
        // The token only stops the task from starting if it is already cancelled; Export itself is
        // not given the token. Each image reference is resolved through ReadLocalImage.
        DashboardExportResult result = await Task.Run(
            () => DashboardShare.Export(layout, reference => ReadLocalImage(_images, _logger, reference), exportedBy, exportedAt),
            cancellationToken);
        // A missing package counts as a failure even with no refusal; DescribeRefusal(null) then
        // yields the TooComplex message.
        if (result.Package is null || result.Refusal is not null)
            return Fail(DescribeRefusal(result.Refusal));

        // Anything the package had to change or leave out is shown before the file is written.
        List<string> changes = DescribeChanges(result);
        // The dialog appears only when there is at least one change. If the person declines, the
        // outcome is null/null and no snackbar is shown.
        if (changes.Count > 0
            && !await _confirm.ConfirmAsync(
                SharingStrings.Dashboard_Export_Title,
                SharingStrings.Dashboard_Export_ChangesIntro + Environment.NewLine + string.Join(Environment.NewLine, changes),
                SharingStrings.Dashboard_Export_Primary))
        {
            return new DashboardExportOutcome(null, null);
        }

        try
        {
            await SafeFile.WriteAllBytesAtomicAsync(path, result.Package);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Only these three exception types become a failure message; any other exception
            // propagates to the caller.
            _logger.LogWarning("The dashboard export could not be written: {0}", error.Message);
            return Fail(SharingStrings.Dashboard_Snackbar_ExportFailed);
        }

        // Only the file name, not the full path, goes into the success message, formatted with the
        // current culture.
        string message = string.Format(System.Globalization.CultureInfo.CurrentCulture, SharingStrings.Snackbar_ExportedFormat, Path.GetFileName(path));
        _snackbar.Show(SharingStrings.Dashboard_Export_Title, message, ControlAppearance.Success, null, SnackbarTimeout);
        return new DashboardExportOutcome(path, message);
    }

    /// <summary>
    /// Returns a null path together with the message, so the caller has the same text the snackbar
    /// showed.
    /// </summary>
    private DashboardExportOutcome Fail(string message)
    {
        _snackbar.Show(SharingStrings.Dashboard_Export_Title, message,
            ControlAppearance.Danger, null, SnackbarTimeout);
        return new DashboardExportOutcome(null, message);
    }

    /// <summary>
    /// Any value other than TooLarge, including null, maps to the TooComplex text.
    /// </summary>
    internal static string DescribeRefusal(DashboardExportRefusal? refusal) => refusal switch
    {
        DashboardExportRefusal.TooLarge => SharingStrings.Dashboard_Export_TooLarge,
        _ => SharingStrings.Dashboard_Export_TooComplex
    };

    /// <summary>
    /// Font substitutions come first, then left-out images, one sentence each in result order. A
    /// substitution whose To is null uses the glyph-font sentence with only From; otherwise the
    /// sentence names both fonts.
    /// </summary>
    internal static List<string> DescribeChanges(DashboardExportResult result)
    {
        var changes = new List<string>();
        foreach (var substitution in result.FontSubstitutions)
        {
            changes.Add(substitution.To == null
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    SharingStrings.Dashboard_Warning_GlyphFontFormat, substitution.From)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    SharingStrings.Dashboard_Warning_FontFormat, substitution.From, substitution.To));
        }
        foreach (var leftOut in result.LeftOutImages)
        {
            // Any reason without its own case, including ones added later, falls back to the
            // missing-image sentence.
            var sentence = leftOut.Reason switch
            {
                DashboardLeftOutReason.UnsupportedFormat => SharingStrings.Dashboard_Export_ImageUnsupportedFormat,
                DashboardLeftOutReason.TooLarge => SharingStrings.Dashboard_Export_ImageTooLargeFormat,
                DashboardLeftOutReason.Remote => SharingStrings.Dashboard_Export_ImageRemoteFormat,
                _ => SharingStrings.Dashboard_Export_ImageMissingFormat
            };
            changes.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, sentence, leftOut.Key));
        }
        return changes;
    }

    /// <summary>
    ///     Reads one local image for the export, or null when it cannot be read: deleted since the dashboard
    ///     was saved, on removable media that has been disconnected, or denied by the operating system.
    ///     The kind of the reference decides whether the background or the component store is read.
    /// </summary>
    internal static byte[] ReadLocalImage(FileDashboardImageSource images, ILoggerAdapter logger, DashboardImageReference reference)
    {
        var key = reference.Key;
        try
        {
            // Only BackgroundImage reads the background store; every other kind reads the
            // component store.
            var payload = reference.Kind == DashboardImageKind.BackgroundImage
                ? images.ReadBackgroundImage(key)
                : images.ReadComponentImage(key);
            return payload;
        }
        catch (Exception error) when (
            error is ArgumentException or IOException or UnauthorizedAccessException or SecurityException or NotSupportedException)
        {
            // The logger may be null. Other exception types are not caught here and surface from
            // Export's background task at the await in ExportAsync.
            logger?.LogWarning("Dashboard image '{0}' could not be read for the export: {1}", key, error.Message);
            return null;
        }
    }
}
