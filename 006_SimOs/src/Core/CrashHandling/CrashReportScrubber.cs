using Sentry;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// Takes the user's name and profile folder out of crash reports and breadcrumbs before they
/// leave the machine.
/// </summary>
public sealed class CrashReportScrubber
{
    private const string ProfilePlaceholder = "%USERPROFILE%";
    private const string UserPlaceholder = "<user>";

    private readonly string _profileFolder;
    private readonly string _userName;

    public CrashReportScrubber(string profileFolder, string userName)
    {
        _profileFolder = profileFolder;
        _userName = userName;
    }

    public static CrashReportScrubber ForCurrentUser() =>
        new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.UserName);

    public SentryEvent? Scrub(SentryEvent sentryEvent)
    {
        sentryEvent.ServerName = null;
        if (sentryEvent.Message is { } message)
        {
            message.Message = Scrub(message.Message);
            message.Formatted = Scrub(message.Formatted);
        }

        foreach (var exception in sentryEvent.SentryExceptions ?? [])
        {
            exception.Value = Scrub(exception.Value);
            foreach (var frame in exception.Stacktrace?.Frames ?? [])
            {
                frame.FileName = Scrub(frame.FileName);
                frame.AbsolutePath = Scrub(frame.AbsolutePath);
            }
        }

        return sentryEvent;
    }

    /// <summary>
    /// Runs as the breadcrumb is recorded, so the copy's new timestamp is the moment it was made.
    /// </summary>
    public Breadcrumb? Scrub(Breadcrumb breadcrumb) =>
        new(Scrub(breadcrumb.Message) ?? string.Empty,
            breadcrumb.Type ?? string.Empty,
            breadcrumb.Data?.ToDictionary(pair => pair.Key, pair => Scrub(pair.Value) ?? string.Empty),
            breadcrumb.Category,
            breadcrumb.Level);

    /// <summary>
    /// The profile folder goes first, so the user name inside it is replaced as part of the path.
    /// </summary>
    internal string? Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        if (_profileFolder.Length > 0)
            text = text.Replace(_profileFolder, ProfilePlaceholder, StringComparison.OrdinalIgnoreCase);
        if (_userName.Length > 1)
            text = text.Replace(_userName, UserPlaceholder, StringComparison.OrdinalIgnoreCase);
        return text;
    }
}
