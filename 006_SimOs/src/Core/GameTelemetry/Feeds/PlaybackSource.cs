namespace SimOs.Core.GameTelemetry.Feeds
{
	using Core.GameTelemetry.Playback;
	using Models.Enums;

	/// <summary>
	/// Playback feed source. Owns the segment-spooled <see cref="RecordingSpool"/>
	/// and the <see cref="PlaybackEngine"/> that drives it against the queue the
	/// <see cref="TelemetryFeed"/> supplies.
	///
	/// Implements <see cref="ITelemetryFeedSource"/>: the owning
	/// <see cref="TelemetryFeed"/> sets this up as its initial source and disposes it
	/// with the feed; a caller that substitutes another source via
	/// <see cref="TelemetryFeed.ReplaceSource"/> disposes this one itself.
	/// </summary>
	public sealed class PlaybackSource : ITelemetryFeedSource
	{
		private readonly PlaybackEngine _engine;
		private readonly RecordingSpool _spool;
		private CancellationTokenRegistration _cancellationRegistration;
		private bool _stopped;
        private readonly object _stopGate = new();

        /// <inheritdoc />
        public event EventHandler? Looped;

        /// <summary>The recording folder this source serves.</summary>
        public string RecordingFolder => _spool.RootDir!;

        /// <summary>Decoded segments currently resident (for diagnostics/tests).</summary>
        public int ResidentSegmentCount => _spool.ResidentSegmentCount;

        /// <inheritdoc />
        public bool IsRunning => _engine.CurrentState == PlaybackState.Playing;

        /// <inheritdoc />
        /// <remarks>Current playback position.</remarks>
        public TimeSpan Position => _engine.CurrentPosition;

        /// <inheritdoc />
        /// <remarks>Total recording duration.</remarks>
        public TimeSpan Duration => _engine.Duration;

        /// <param name="recordingFolder">Recording folder to open (opened eagerly so start errors surface immediately).</param>
        /// <param name="telemetryQueue">The async frame-aware queue the owning feed feeds decoded frames into.</param>
        /// <param name="timeProvider">Optional time provider forwarded to <see cref="PlaybackEngine"/>; pass a fake in tests to advance playback time deterministically.</param>
        public PlaybackSource(string recordingFolder, IAsyncFrameAwareQueue<Models.TelemetryData> telemetryQueue, TimeProvider? timeProvider = null)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(recordingFolder);
            ArgumentNullException.ThrowIfNull(telemetryQueue);

			// Opening eagerly means a bad folder throws from the constructor, not from StartAsync.
			_spool = RecordingSpool.Open(recordingFolder);
            _engine = new PlaybackEngine(telemetryQueue, timeProvider);
            // If this throws, the spool just opened is not disposed here.
            _engine.LoadRecording(_spool);

			_engine.PlaybackCompleted += OnPlaybackCompleted;
		}

		/// <inheritdoc />
        public Task StartAsync(TimeSpan startOffset, CancellationToken cancellationToken)
		{
            cancellationToken.ThrowIfCancellationRequested();

            // A new start makes the source live again after an earlier stop.
            lock (_stopGate)
            {
                _stopped = false;
            }

            // Pause before seeking so the engine does not emit frames from the old position while
            // jumping.
            _engine.Pause();
            _engine.Seek(startOffset);
            _engine.Play();

            // Replace any registration from a prior start so an old token cannot stop this run.
            _cancellationRegistration.Dispose();
            _cancellationRegistration = cancellationToken.Register(Stop);

            // The engine plays on its own; nothing here waits for playback to end.
            return Task.CompletedTask;
        }

		/// <inheritdoc />
        public void Pause()
		{
			if (_stopped) return;
            _engine.Pause();
		}

		/// <inheritdoc />
        public void Resume()
		{
			if (_stopped) return;
            _engine.Play();
		}

		/// <inheritdoc />
        public void Seek(TimeSpan position)
		{
            if (_stopped) return;

            // Capture the state first because the pause below would hide whether playback was
            // running.
            var wasPlaying = _engine.CurrentState == PlaybackState.Playing;
            _engine.Pause();
            _engine.Seek(position);
            if (wasPlaying)
                _engine.Play();
		}

		/// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            // Stop before unsubscribing so a completion raised during shutdown still reaches the
            // owner.
            Stop();
            _engine.PlaybackCompleted -= OnPlaybackCompleted;

            // Engine before spool, so the engine stops reading segments before they are released.
            await _engine.DisposeAsync().ConfigureAwait(false);
            await _spool.DisposeAsync().ConfigureAwait(false);
        }

		/// <summary>Tear the engine down (idempotent).</summary>
		private void Stop()
		{
			// Both dispose and the token callback can call Stop; the gate lets only one through.
			lock (_stopGate)
			{
				if (_stopped) return;
				_stopped = true;
			}

			_cancellationRegistration.Dispose();
			_cancellationRegistration = default;
			// Stop only halts the engine; the engine and spool are disposed in DisposeAsync.
			_engine.Stop();
		}

		/// <summary>
		/// Recording end: raise <see cref="Looped"/> for the owner.
		/// </summary>
		private void OnPlaybackCompleted(object? sender, EventArgs e) =>
			Looped?.Invoke(this, EventArgs.Empty);
	}
}
