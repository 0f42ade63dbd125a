/*
 * Reads ACC's broadcasting settings from a documents folder. When they are read successfully, it
 * builds a client whose transport is created for the configured port. Otherwise it returns null
 * and passes the reason back through problem.
 */
using SimOs.Core.Logging;

namespace SimOs.Core.GameTelemetry.AccBroadcasting;

/// <summary>Builds an <see cref="AccBroadcastingClient"/> from ACC's own settings. When they cannot be
/// read, no client is built and the problem says why.</summary>
internal sealed class AccBroadcastingClientFactory
{
    /// <summary>
    /// The shared default uses the user's documents folder, a UDP transport and the system clock.
    /// </summary>
    public static AccBroadcastingClientFactory Default { get; } = new(
        static () => UserDocuments.Folder,
        static port => new UdpAccBroadcastingTransport(port),
        TimeProvider.System);

    private readonly Func<string> _documentsFolder;
    private readonly Func<int, IAccBroadcastingTransport> _createTransport;
    private readonly TimeProvider _timeProvider;

    public AccBroadcastingClientFactory(Func<string> documentsFolder, Func<int, IAccBroadcastingTransport> createTransport, TimeProvider timeProvider)
    {
        _documentsFolder = documentsFolder;
        _createTransport = createTransport;
        _timeProvider = timeProvider;
    }

    public AccBroadcastingClient? TryCreate(ILoggerAdapter logger, out string? problem)
    {
        // Both the folder lookup and the settings read run on every call, so each attempt sees the
        // current settings.
        var settings = AccBroadcastingSettings.Read(_documentsFolder(), out problem);

        return settings is null
            ? null
            : new AccBroadcastingClient(_createTransport(settings.Port), settings, _timeProvider, logger);
    }
}
