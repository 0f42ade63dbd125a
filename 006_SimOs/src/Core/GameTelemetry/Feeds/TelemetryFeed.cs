namespace SimOs.Core.GameTelemetry.Feeds
{
    /// <summary>
    /// One telemetry feed per device: an owned async queue, a telemetry source
    /// feeding it, and a dispatcher that fans the frames out to the renderers.
    ///
    /// The feed owns its source. Expo produces feeds through
    /// <see cref="ExpoFeedResolver"/>; a source can be swapped while
    /// preserving the queue and the dispatcher.
    /// </summary>
    public sealed class TelemetryFeed : IAsyncDisposable
    {
        /// <summary>
        /// Construct a feed around its owned async queue and initial source; the
        /// source is kept on <c>Source</c> for later swap/dispose.
        /// </summary>
        public TelemetryFeed(IAsyncFrameAwareQueue<Models.TelemetryData> queue, ITelemetryFeedSource source)
        {
            ArgumentNullException.ThrowIfNull(queue);
            ArgumentNullException.ThrowIfNull(source);

            Queue = queue;
            Source = source;
            // The dispatcher reads from the same queue the source writes, which is what lets a
            // source swap keep renderers fed.
            Dispatcher = new TelemetryDispatcher(queue);
        }

        /// <summary>The per-device renderer fan-out coordinator.</summary>
        public TelemetryDispatcher Dispatcher { get; }

        /// <summary>The currently attached source.</summary>
        public ITelemetryFeedSource Source { get; private set; }

        /// <summary>The async queue this feed owns.</summary>
        public IAsyncFrameAwareQueue<Models.TelemetryData> Queue { get; }

        /// <summary>Resolved per-feed renderer rates.</summary>
        public TelemetryFeedRates Rates => Dispatcher.FeedRates;

        /// <summary>
        /// Convenience factory: creates the feed's owned async queue, lets the
        /// caller construct a source that can feed it, and wires them into a feed.
        /// </summary>
        public static TelemetryFeed Create(
            Func<IAsyncFrameAwareQueue<Models.TelemetryData>, ITelemetryFeedSource> sourceFactory)
        {
            ArgumentNullException.ThrowIfNull(sourceFactory);

            var queue = new AsyncFrameAwareQueue<Models.TelemetryData>();
            // The source receives the queue before the feed exists, so a throwing factory leaves
            // nothing for the feed to clean up.
            var source = sourceFactory(queue);
            return new TelemetryFeed(queue, source);
        }

        /// <summary>Start the dispatcher coordinator loop and the source tasks.</summary>
        public Task StartAsync(CancellationToken cancellationToken) =>
            StartAsync(TimeSpan.Zero, cancellationToken);

        /// <summary>
        /// Start the dispatcher coordinator loop and the source tasks from a
        /// source position. Lap-style sources map the offset into their
        /// lap; Playback maps it into the recording timeline.
        /// </summary>
        public async Task StartAsync(TimeSpan startOffset, CancellationToken cancellationToken)
        {
            // The dispatcher starts before the source so the first emitted frame already has a
            // consumer.
            Dispatcher.Start();
            await Source.StartAsync(startOffset, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Replace the feed's current source with another one while keeping the
        /// feed's own queue and dispatcher intact.
        /// </summary>
        /// <returns>
        /// The previously attached source, returned undisposed so the caller
        /// can restore or dispose it.
        /// </returns>
        public ITelemetryFeedSource ReplaceSource(ITelemetryFeedSource source)
        {
            ArgumentNullException.ThrowIfNull(source);

            // The old source is not stopped; it keeps writing to the shared queue until the caller
            // pauses or disposes it.
            var old = Source;
            Source = source;
            return old;
        }

        /// <summary>Dispose the source first (it stops feeding frames), then the feed's queue and dispatcher.</summary>
        public async ValueTask DisposeAsync()
        {
            // Only the current source is disposed; one removed by ReplaceSource belongs to the
            // caller.
            await Source.DisposeAsync().ConfigureAwait(false);
            // Release any pending wait on the queue so the dispatcher loop can exit before it is
            // disposed.
            Queue.CancelPendingWait();
            await Dispatcher.DisposeAsync()
                .ConfigureAwait(false);
            // Clearing last drops frames left over after both producer and consumer have stopped.
            Queue.Clear();
        }
    }
}
