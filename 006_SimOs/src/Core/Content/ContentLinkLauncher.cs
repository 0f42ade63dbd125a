using System;
using SimOs.Core.Logging;
using SimOs.Core.Native;

namespace SimOs.Core.Content;

/// <summary>
/// Opens a help content link with the default browser.
/// </summary>
public static class ContentLinkLauncher
{
    /// <summary>
    /// Opens the exact absolute HTTP or HTTPS address, or does nothing and reports the failure.
    /// </summary>
    public static bool Open(string url, ILoggerAdapter? logger)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address))
        {
            logger?.LogWarning("A help content link is not an absolute address: {0}", url ?? string.Empty);
            return false;
        }

        return Open(address, logger);
    }

    /// <summary>
    /// Opens a validated absolute address.
    /// </summary>
    public static bool Open(Uri address, ILoggerAdapter? logger)
    {
        // The scheme comparison is ordinal, which works because Uri normalises the scheme to
        // lowercase.
        if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
        {
            logger?.LogWarning(
                "A help content link uses an unsupported scheme: {0}",
                address.Scheme);
            return false;
        }

        // Without a default browser path the link is not opened at all.
        var preferredBrowser = SimOs.Helpers.BrowserHelper.GetDefaultBrowserPath(logger);
        if (string.IsNullOrWhiteSpace(preferredBrowser))
        {
            logger?.LogWarning("No default browser was found for a help content link.");
            return false;
        }

        try
        {
            // Launching as the desktop user gives the browser the user's own context rather than
            // this process's.
            NativeMethods.RunAsDesktopUser(preferredBrowser, address.AbsoluteUri);
            return true;
        }
        catch (Exception exception)
        {
            // Launch failures are logged and reported as false; they are never rethrown to the
            // caller.
            logger?.LogError("A help content link could not be opened: {0}", exception.Message);
            return false;
        }
    }
}
