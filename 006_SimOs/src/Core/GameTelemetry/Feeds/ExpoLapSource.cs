namespace SimOs.Core.GameTelemetry.Feeds
{
    using Led.Profiles;
    using Core.Logging;
    using Logging;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Expo lap feed source. Constructs the <see cref="DebugTelemetryApi"/>
    /// listing plus the <see cref="DebugTelemetryAnimator"/> against the queue
    /// the <see cref="TelemetryFeed"/> supplies, then drives them with lap semantics.
    ///
    /// Implements <see cref="ITelemetryFeedSource"/>: the owning
    /// <see cref="TelemetryFeed"/> sets this up as its initial source and disposes it
    /// with the feed; a caller that substitutes another source via
    /// <see cref="TelemetryFeed.ReplaceSource"/> disposes this one itself.
    /// </summary>
    public sealed class ExpoLapSource : ITelemetryFeedSource
	{
		private readonly DebugTelemetryApi _api;
		private readonly DebugTelemetryAnimator _animator;
		private CancellationTokenRegistration _cancellationRegistration;
		private bool _stopped;
		private bool _running;
        /// <summary>
        /// Only the stopped flag is guarded; _running is read and written without the gate.
        /// </summary>
        private readonly object _stopGate = new();

        /// <inheritdoc />
        public event EventHandler? Looped;

        /// <inheritdoc />
        public bool IsRunning => _running;

        /// <inheritdoc />
        /// <remarks>Current position of the animator's looping lap playback.</remarks>
        public TimeSpan Position => _animator.LapPosition;

        /// <inheritdoc />
        public TimeSpan Duration => _animator.LapDuration;

        /// <param name="telemetryQueue">The async queue the owning feed feeds frames into.</param>
        public ExpoLapSource(
            IAsyncFrameAwareQueue<Models.TelemetryData> telemetryQueue,
            ILoggerFactory loggerFactory,
            LovelyCarDataProfileLoader? profileLoader = null)
		{
            ArgumentNullException.ThrowIfNull(telemetryQueue);
            ArgumentNullException.ThrowIfNull(loggerFactory);
            _api = new DebugTelemetryApi(new LoggerAdapter<DebugTelemetryApi>(loggerFactory), telemetryQueue);
            _animator = new DebugTelemetryAnimator(
				_api,
				new LoggerAdapter<DebugTelemetryAnimator>(loggerFactory),
				profileLoader ?? new LovelyCarDataProfileLoader());
			// Unsubscribed in DisposeAsync so the animator no longer holds this source through the
			// handler.
			_animator.LapCompleted += OnLapCompleted;
		}

		/// <inheritdoc />
        public Task StartAsync(TimeSpan startOffset, CancellationToken ct)
		{
            ct.ThrowIfCancellationRequested();
            // Seek first and emit the frame at that offset so renderers show the start position
            // before the lap resumes.
            _animator.SeekLap(startOffset);
            _api.EmitCurrentFrame();
            _animator.ResumeLapSimulation();
            _running = true;
            // Drop any registration from an earlier start so a stale token cannot stop this run.
            _cancellationRegistration.Dispose();
            // If the token is already cancelled, Register runs Stop synchronously here.
            _cancellationRegistration = ct.Register(Stop);
            return _api.StartListing();
        }

		/// <inheritdoc />
        public void Pause()
        {
            // After Stop the animator and API are disposed, so every control returns early rather
            // than touching them.
            if (_stopped || !_running) return;
            _animator.StopAnimation();
            _api.StopListing();
            _running = false;
        }

		/// <inheritdoc />
        public void Resume()
        {
            if (_stopped || _running) return;
            // Re-seeking to the current position re-primes the animator before the current frame
            // is emitted again.
            _animator.SeekLap(_animator.LapPosition);
            _api.EmitCurrentFrame();
            _animator.ResumeLapSimulation();
            _api.StartListing();
            _running = true;
        }

		/// <inheritdoc />
        public void Seek(TimeSpan position)
        {
            if (_stopped) return;
            _animator.SeekLap(position);
            _api.EmitCurrentFrame();
            // A seek while paused only shows the new frame; it does not restart the lap.
            if (_running)
                _animator.ResumeLapSimulation();
        }

		/// <inheritdoc />
        public ValueTask DisposeAsync()
        {
            // Stop is idempotent, so disposing after the token already fired is harmless.
            Stop();
            _animator.LapCompleted -= OnLapCompleted;
            return ValueTask.CompletedTask;
        }

		/// <summary>Tear the listing and animator down (idempotent).</summary>
		private void Stop()
		{
			// The gate makes sure only one caller, dispose or token callback, runs the teardown.
			lock (_stopGate)
			{
				if (_stopped) return;
				_stopped = true;
			}

			_running = false;
			// Disposing a registration from inside its own callback is allowed and does not
			// deadlock.
			_cancellationRegistration.Dispose();
			_cancellationRegistration = default;
			_animator.Dispose();
			_api.Dispose();
		}


		private void OnLapCompleted(object? sender, EventArgs e) => Looped?.Invoke(this, EventArgs.Empty);
	}
}
