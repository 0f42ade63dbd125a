using System.Threading;
using SimOs.Models.Ffb;

namespace SimOs.Core;

/// <summary>
/// Bounded ring buffer for FFB frames. The HID dispatch thread writes via
/// Enqueue() (evicting the oldest entry when full); the UI thread reads the most
/// recent entry via TryGetLatest().
/// Capacity is 4 frames — small enough to bound memory, large enough to
/// absorb a USB OUT transfer or UI heartbeat stall.
/// </summary>
[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(IFfbFrameQueue))]
public sealed class FfbFrameQueue : IFfbFrameQueue
{
	/// <summary>
	/// Capacity of 4; once full, each Enqueue overwrites the oldest frame.
	/// </summary>
	private const int BufferSize = 4;
	private readonly FfbFrame?[] _buffer = new FfbFrame?[BufferSize];

	/// <summary src="docs/SimOs.Core/Threading/FfbFrameQueue.xml" path="//member[@name='F:SimOs.Core.FfbFrameQueue._sync']/*" />
	/// <remarks>Guards <c>_buffer</c>, <c>_writeIndex</c> and <c>_count</c>.</remarks>
	private readonly Lock _sync = new();

	/// <summary src="docs/SimOs.Core/Threading/FfbFrameQueue.xml" path="//member[@name='F:SimOs.Core.FfbFrameQueue._writeIndex']/*" />
	/// <remarks>
	/// Write pointer, modulo <see cref="BufferSize"/>. Read and written under <c>_sync</c>.
	/// </remarks>
	private int _writeIndex;
	private int _count;

	/// <inheritdoc cref="IFfbFrameQueue.Count" />
	public int Count
	{
		get { lock (_sync) { return _count; } }
	}

	/// <inheritdoc cref="IFfbFrameQueue.Enqueue" />
	public void Enqueue(FfbFrame frame)
	{
		lock (_sync)
		{
			_buffer[_writeIndex] = frame;
			_writeIndex = (_writeIndex + 1) % BufferSize;
			// _count saturates at BufferSize while _writeIndex keeps wrapping.
			if (_count < BufferSize)
				_count++;
		}
	}

	/// <inheritdoc cref="IFfbFrameQueue.TryGetLatest" />
	public bool TryGetLatest(out FfbFrame? frame)
	{
		lock (_sync)
		{
			if (_count == 0)
			{
				frame = null;
				return false;
			}
			// The slot just behind the write pointer. Example: _writeIndex 0 after a wrap gives
			// slot 3.
			var latestIndex = (_writeIndex - 1 + BufferSize) % BufferSize;
			frame = _buffer[latestIndex];
			// Reports false if that slot holds null.
			return frame != null;
		}
	}

	/// <inheritdoc cref="IFfbFrameQueue.Clear" />
	public void Clear()
	{
		lock (_sync)
		{
			// Slots are nulled so cleared frames are not kept referenced.
			for (var i = 0; i < BufferSize; i++)
				_buffer[i] = null;
			_writeIndex = 0;
			_count = 0;
		}
	}
}
