using SimOs.Models;

namespace SimOs.Core.Devices.DeviceApis;

/// <summary>
/// One dedicated thread owns all transport I/O for a device's address. Window and button handling only submits
/// work and awaits a bounded result, so its availability can't depend on a device finishing or failing.
/// </summary>
public sealed class HidTransportQueue : IDisposable {
	/// <summary>
	/// Each queue owns one background thread for its whole life. Being a background thread, it
	/// never keeps the process alive on exit.
	/// </summary>
	public HidTransportQueue( string name, int capacity = DefaultCapacity ) {
		ArgumentException.ThrowIfNullOrWhiteSpace( name );
		ArgumentOutOfRangeException.ThrowIfLessThan( capacity, 1 );

		Name = name;
		Capacity = capacity;

		_thread = new Thread( Serve ) {
			IsBackground = true,
			Name = "HID transport " + name
		};
		_thread.Start();
	}

	public string Name { get; }
	public int Capacity { get; }

	/// <summary>
	/// Incremented under _gate but read without it, so the read is volatile.
	/// </summary>
	public int SupersededCount => Volatile.Read( ref _supersededCount );

	public int PendingCount {
		get {
			lock( _gate ) {
				return _waiting.Count;
			}
		}
	}

	/// <summary>
	/// Queues one exchange. When full, the oldest waiter completes Superseded and this one is admitted - so the
	/// queue converges on its most recent intent instead of growing without bound.
	/// </summary>
	public Task<UsbCommandResult> RunAsync( Func<UsbCommandResult> request, CancellationToken cancellationToken = default ) {
		ArgumentNullException.ThrowIfNull( request );

		// An already-cancelled request never enters the queue, so it cannot evict an older waiter.
		if( cancellationToken.IsCancellationRequested ) {
			return Task.FromCanceled<UsbCommandResult>( cancellationToken );
		}

		var exchange = new Request( request, cancellationToken );

		Request? evicted = null;
		lock( _gate ) {
			if( _closed ) {
				// After Dispose, new work resolves as unavailable instead of waiting on a thread
				// that has stopped.
				return Task.FromResult( UsbCommandResult.DeviceUnavailable() );
			}

			// Example: with Capacity 64 and 64 waiting, the 65th request evicts the oldest, and
			// the count stays at 64.
			if( _waiting.Count >= Capacity ) {
				evicted = _waiting.First!.Value;
				_waiting.RemoveFirst();
				_supersededCount++;
			}

			_waiting.AddLast( exchange );
			Monitor.Pulse( _gate );
		}

		// Completed after leaving _gate, so no completion work runs while the lock is held.
		evicted?.Complete( UsbCommandResult.Fail( SupersededMessage ) );

		return exchange.Completion;
	}

	public void Dispose() {
		var abandoned = new List<Request>();

		lock( _gate ) {
			if( _closed ) {
				return;
			}
			_closed = true;
			foreach( var exchange in _waiting ) {
				abandoned.Add( exchange );
			}
			_waiting.Clear();
			Monitor.PulseAll( _gate );
		}

		// Waiters the device will never serve resolve to unavailable rather than hanging; the thread finishes its
		// current exchange on its own since the device's own time limit bounds it.
		foreach( var exchange in abandoned ) {
			exchange.Complete( UsbCommandResult.DeviceUnavailable() );
		}
	}

	private void Serve() {
		while( true ) {
			Request exchange;

			lock( _gate ) {
				while( _waiting.Count == 0 && !_closed ) {
					Monitor.Wait( _gate );
				}
				// The queue is empty here only once it is closed. Dispose clears the queue, so the
				// thread stops after the exchange it was running.
				if( _waiting.Count == 0 ) {
					return;
				}
				exchange = _waiting.First!.Value;
				_waiting.RemoveFirst();
			}

			exchange.Run();
		}
	}

	internal const string SupersededMessage = "Request superseded by a newer one.";

	public const int DefaultCapacity = 64;

	private sealed class Request {
		public Request( Func<UsbCommandResult> work, CancellationToken cancellationToken ) {
			_work = work;
			_cancellationToken = cancellationToken;
			// Awaiting code resumes off the transport thread, so a caller's continuation cannot
			// delay the next exchange.
			_completion = new TaskCompletionSource<UsbCommandResult>( TaskCreationOptions.RunContinuationsAsynchronously );
		}

		public Task<UsbCommandResult> Completion => _completion.Task;

		public void Complete( UsbCommandResult result ) {
			_completion.TrySetResult( result );
		}

		public void Run() {
			// Checked at dequeue, not while waiting: only this request's own exchange is cut short, and only when it
			// still carries a token.
			if( _cancellationToken.IsCancellationRequested ) {
				_completion.TrySetCanceled( _cancellationToken );
				return;
			}

			try {
				_completion.TrySetResult( _work() );
			} catch( OperationCanceledException ex ) when( ex.CancellationToken == _cancellationToken ) {
				_completion.TrySetCanceled( _cancellationToken );
			} catch( Exception ex ) {
				_completion.TrySetException( ex );
			}
		}

		private readonly Func<UsbCommandResult> _work;
		private readonly CancellationToken _cancellationToken;
		private readonly TaskCompletionSource<UsbCommandResult> _completion;
	}
	private readonly Thread _thread;
	private bool _closed;
	private int _supersededCount;
	private readonly LinkedList<Request> _waiting = new();
	private readonly object _gate = new();
}
