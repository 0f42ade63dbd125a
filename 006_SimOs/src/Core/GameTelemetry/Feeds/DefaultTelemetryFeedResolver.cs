namespace SimOs.Core.GameTelemetry.Feeds
{
	using SimOs.Core.Devices.Core;


	/// <summary>
	/// Content-less <see cref="ITelemetryFeedResolver"/> that hands every adapter
	/// the same <see cref="TelemetryDispatcher"/> injected at construction time.
	/// </summary>
	[ServiceRegistration(
	    Lifetime.Singleton,
	    ServiceType = typeof(ITelemetryFeedResolver))]
	public sealed class DefaultTelemetryFeedResolver : ITelemetryFeedResolver
	{
	    /// <summary>
	    /// The adapter argument is ignored, so every device shares this one dispatcher and sees the
	    /// same frames.
	    /// </summary>
	    private readonly TelemetryDispatcher _dispatcher;

	    public DefaultTelemetryFeedResolver(TelemetryDispatcher dispatcher)
	    {
	        // Fails at construction so DispatcherFor can never hand out null.
	        ArgumentNullException.ThrowIfNull(dispatcher);
	        _dispatcher = dispatcher;
	    }

	    /// <inheritdoc />
	    public TelemetryDispatcher DispatcherFor(IUsbDeviceAdapter adapter) => _dispatcher;
	}
}
