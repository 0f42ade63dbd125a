namespace SimOs.Core.GameTelemetry.Feeds
{
	using System;

	/// <summary>
	/// Decides whether a renderer-feed tick may push another frame, given the
	/// renderer's target rate. A push is allowed once 75% of the renderer's
	/// frame period has elapsed since the last passing tick; otherwise the frame is
	/// coalesced and the next tick tries again.
	///
	/// Rate semantics: values at or below zero mean unthrottled — every tick
	/// passes. Time is injected as raw ticks so the gate is pure and unit-testable.
	/// </summary>
	internal sealed class TelemetryFeedRateGate {
		private const double PassThreshold = 0.75;

		private long _lastPassTicks;
		private bool _hasPassed;

		/// <summary>
		/// Evaluates whether the renderer tick at <paramref name="nowTicks"/>
		/// (in <see cref="TimeSpan"/> ticks) may push a frame. The first call
		/// passes unconditionally.
		/// </summary>
		public bool ShouldPass(long nowTicks, int rateHz)
		{
			if (rateHz <= 0)
				return true;

			// Example at 60 Hz: 10,000,000 / 60 = 166,666 (integer division), times 0.75 gives
			// 124,999 ticks, about 12.5 ms.
			var periodTicks = (long)(TimeSpan.TicksPerSecond / rateHz * PassThreshold);

			// Ticks that arrive too early do not move the reference point, so the next allowed
			// push is measured from the last one that passed.
			if (_hasPassed && nowTicks - _lastPassTicks < periodTicks)
				return false;

			// The reference is the actual pass time, not the ideal slot, so pushes drift with tick
			// jitter rather than catching up.
			_lastPassTicks = nowTicks;
			_hasPassed = true;
			return true;
		}
	}
}
