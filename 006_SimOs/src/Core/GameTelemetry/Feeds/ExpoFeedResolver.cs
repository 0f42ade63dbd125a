namespace SimOs.Core.GameTelemetry.Feeds
{
    using SimOs.Core.Devices.Core;

    /// <summary>
    /// Manages one lazily-created <see cref="TelemetryFeed"/> per device adapter.
    /// Consumers can keep using DispatcherFor while callers that need source
    /// controls can resolve the richer feed object.
    /// </summary>
    public sealed class ExpoFeedResolver : ITelemetryFeedResolver, IAsyncDisposable
    {
        private readonly Func<IUsbDeviceAdapter, TelemetryFeed> _feedFactory;
        /// <summary>
        /// Keyed by adapter Id, so two adapter objects with the same Id share one feed.
        /// </summary>
        private readonly Dictionary<Guid, TelemetryFeed> _feeds = [];
        private readonly Lock _sync = new();

        public ExpoFeedResolver(Func<IUsbDeviceAdapter, TelemetryFeed> feedFactory)
        {
            ArgumentNullException.ThrowIfNull(feedFactory);
            _feedFactory = feedFactory;
        }

        /// <inheritdoc />
        public TelemetryDispatcher DispatcherFor(IUsbDeviceAdapter adapter)
            => FeedFor(adapter).Dispatcher;

        /// <summary>
        /// Returns the stable feed assigned to this device, creating it through
        /// the injected factory on first use.
        /// </summary>
        public TelemetryFeed FeedFor(IUsbDeviceAdapter adapter)
        {
            ArgumentNullException.ThrowIfNull(adapter);
            // The factory runs inside the lock, so concurrent first calls for one device create
            // exactly one feed; a slow factory blocks every other lookup meanwhile.
            using (_sync.EnterScope())
            {
                if (_feeds.TryGetValue(adapter.Id, out var feed)) return feed;

                // If the factory throws, nothing is stored and the next call tries again.
                var created = _feedFactory(adapter);
                _feeds[adapter.Id] = created;
                return created;
            }
        }

        /// <summary>
        /// Gets an already-created feed without allocating one for an otherwise
        /// unclaimed device.
        /// </summary>
        public TelemetryFeed? TryGetFeed(IUsbDeviceAdapter adapter)
        {
            ArgumentNullException.ThrowIfNull(adapter);
            using (_sync.EnterScope())
                return _feeds.GetValueOrDefault(adapter.Id);
        }

        /// <summary>
        /// Releases and disposes the feed for a device that is no longer bound.
        /// Unknown devices are deliberately ignored.
        /// </summary>
        public async ValueTask ReleaseAsync(IUsbDeviceAdapter adapter)
        {
            ArgumentNullException.ThrowIfNull(adapter);

            TelemetryFeed? feed;
            // Removal happens under the lock but disposal outside it, so an awaited dispose never
            // holds the lock.
            using (_sync.EnterScope())
                if (!_feeds.Remove(adapter.Id, out feed)) return;

            // A later FeedFor for the same device creates a fresh feed rather than returning this
            // disposed one.
            await feed.DisposeAsync().ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            TelemetryFeed[] feeds;
            using (_sync.EnterScope())
            {
                // Snapshot and clear under the lock, then dispose outside it; feeds created after
                // this point are not disposed here.
                feeds = [.. _feeds.Values];
                _feeds.Clear();
            }

			// Feeds are disposed one at a time; an exception stops the loop and leaves the rest
			// undisposed.
			foreach (var feed in feeds)
				await feed.DisposeAsync().ConfigureAwait(false);
		}
	}
}
