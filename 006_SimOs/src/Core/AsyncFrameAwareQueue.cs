using System;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core;

/// <summary>
/// An asynchronous queue that only retains the <strong>latest</strong> enqueued item,
/// discarding intermediate values on every batched flush. This bounds the number of
/// dispatch continuations scheduled on the thread pool to at most one per producer
/// signal, regardless of how fast the producer enqueues items.
/// </summary>
/// <typeparam name="T">The type of items that will be enqueued.</typeparam>
/// <remarks>
/// <para>
/// Life-Cycle: Designed for FRAME-AWARE scenarios (e.g. <c>VisualDesignerControl</c> redraws).
/// Dispatcher scheduling work is at most one continuation per producer signal; Clear() resets
/// to a clean state.
/// </para>
/// <para>
/// While the consumer is processing, newer items replace the pending one; CompleteProcessing()
/// makes the latest pending item available again.
/// </para>
/// </remarks>
/// <seealso cref="FfbFrameQueue"/>
[ServiceRegistration(Lifetime.Transient, ServiceType = typeof(IAsyncFrameAwareQueue<>))]
public sealed class AsyncFrameAwareQueue<T> : IAsyncFrameAwareQueue<T>
{
	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='F:SimOs.Core.AsyncFrameAwareQueue`1._sync']/*" />
	private readonly Lock _sync = new();
	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='F:SimOs.Core.AsyncFrameAwareQueue`1._currentItem']/*" />
	private T? _currentItem;
	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='F:SimOs.Core.AsyncFrameAwareQueue`1._pendingItem']/*" />
	private T? _pendingItem;
	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='F:SimOs.Core.AsyncFrameAwareQueue`1._waitingTcs']/*" />
	private TaskCompletionSource<T>? _waitingTcs;
	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='F:SimOs.Core.AsyncFrameAwareQueue`1._isProcessing']/*" />
	private bool _isProcessing;
	private bool _hasCurrentItem;
	private bool _hasPendingItem;

	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='M:SimOs.Core.AsyncFrameAwareQueue`1.AddOrUpdate(`0)']/*" />
	public void AddOrUpdate(T newItem)
	{
		// One lock guards all seven fields, so a producer and a consumer never see a half-updated
		// hand-off.
		lock (_sync)
		{
			// While a consumer holds an item, each new item overwrites _pendingItem, so only the
			// last one survives. Example: A, B, C arriving during processing leave only C.
			if (_isProcessing)
			{
				// Processing in progress: remember as further pending, applied on next dequeue.
				_pendingItem = newItem;
				_hasPendingItem = true;
				return;
			}

			if (_waitingTcs is not null)
			{
				// Consumer is waiting: claim _isProcessing under lock BEFORE releasing the
				// waiter, so a concurrent second producer's AddOrUpdate sees the flag and coalesces.
				_isProcessing = true;
				// The task was created with RunContinuationsAsynchronously, so completing it here
				// does not run the consumer's code inline while _sync is held.
				_waitingTcs.TrySetResult(newItem);
				_waitingTcs = null;
			}
			else
			{
				// Nothing in progress, no one is waiting: queue for next dequeue.
				_currentItem = newItem;
				_hasCurrentItem = true;
			}
		}
	}

	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='M:SimOs.Core.AsyncFrameAwareQueue`1.DequeueAsync(System.Threading.CancellationToken)']/*" />
	public async Task<T> DequeueAsync(CancellationToken cancellationToken = default)
	{
		// Checked before touching state, so a call that is already canceled never takes an item.
		cancellationToken.ThrowIfCancellationRequested();

		Task<T>? waitingTask = null;

		lock (_sync)
		{
			// Check for already queued items (also catches coalesced pending items).
			if (_hasCurrentItem && _currentItem is not null)
			{
				// An item equal to null counts as no item in these checks.
				var item = _currentItem;
				_currentItem = default;
				_hasCurrentItem = false;
				// Until CompleteProcessing runs, AddOrUpdate only fills _pendingItem and never
				// releases a waiter.
				_isProcessing = true;
				return item;
			}
			if (_hasPendingItem && _pendingItem is not null)
			{
				var item = _pendingItem;
				_pendingItem = default;
				_hasPendingItem = false;
				_isProcessing = true;
				return item;
			}

			// Already canceled? Don't block.
			if (cancellationToken.IsCancellationRequested)
			{
				throw new OperationCanceledException(cancellationToken);
			}

			// Nothing available - wait for the producer.
			_waitingTcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			// Only one waiter is tracked; a second concurrent DequeueAsync replaces the first
			// one's source.
			waitingTask = _waitingTcs.Task;
		}

		// Await outside of lock BUT with cancellation support
		return await WaitWithCancellationAsync(waitingTask, cancellationToken).ConfigureAwait(false);
	}

	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='M:SimOs.Core.AsyncFrameAwareQueue`1.CompleteProcessing']/*" />
	public void CompleteProcessing()
	{
		lock (_sync)
		{
			// Cleared first and set again below only if the pending item goes straight to a
			// waiter.
			_isProcessing = false;

			// If new items arrived during processing, make them available again
			if (_hasPendingItem && _pendingItem is not null)
			{
				if (_waitingTcs is not null)
				{
					// Directly hand off to waiting consumer - keep _isProcessing := true!
					_isProcessing = true;
					_waitingTcs.TrySetResult(_pendingItem);
					_pendingItem = default;
					_hasPendingItem = false;
					_waitingTcs = null;
				}
				else
				{
					// Move to current for next DequeueAsync call
					_currentItem = _pendingItem;
					_hasCurrentItem = true;
					_pendingItem = default;
					_hasPendingItem = false;
				}
			}
		}
	}

	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='M:SimOs.Core.AsyncFrameAwareQueue`1.TryGetLatest(`0@)']/*" />
	public bool TryGetLatest(out T item)
	{
		lock (_sync)
		{
			// _pendingItem is newer than _currentItem, so it is checked first. Nothing is removed,
			// so this only peeks.
			if (_hasPendingItem && _pendingItem is not null)
			{
				item = _pendingItem;
				return true;
			}
			if (_hasCurrentItem && _currentItem is not null)
			{
				item = _currentItem;
				return true;
			}
		}

		item = default!;
		return false;
	}

	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='M:SimOs.Core.AsyncFrameAwareQueue`1.CancelPendingWait']/*" />
	public void CancelPendingWait()
	{
		lock (_sync)
		{
			// Only the waiter is canceled; queued items stay available.
			_waitingTcs?.TrySetCanceled();
			_waitingTcs = null;
		}
	}

	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='M:SimOs.Core.AsyncFrameAwareQueue`1.Clear']/*" />
	public void Clear()
	{
		lock (_sync)
		{
			_currentItem = default;
			_pendingItem = default;
			_hasCurrentItem = false;
			_hasPendingItem = false;
			_isProcessing = false;
			// A consumer blocked in DequeueAsync sees cancellation rather than waiting forever on
			// a cleared queue.
			_waitingTcs?.TrySetCanceled();
			_waitingTcs = null;
		}
	}

	/// <summary src="docs/SimOs.Core/Threading/AsyncFrameAwareQueue.xml" path="//member[@name='M:SimOs.Core.AsyncFrameAwareQueue`1.WaitWithCancellationAsync(System.Threading.Tasks.Task{`0},System.Threading.CancellationToken)']/*" />
	private async Task<T> WaitWithCancellationAsync(Task<T> waitingTask, CancellationToken cancellationToken)
	{
		// Disposing the registration when the wait ends stops a later cancel of this token from
		// canceling a newer waiter.
		await using var _ = cancellationToken.Register(() =>
		{
			lock (_sync)
			{
				// If a producer already handed an item over, _waitingTcs is null here and the
				// await below still returns that item.
				_waitingTcs?.TrySetCanceled();
				_waitingTcs = null;
			}
		});

		return await waitingTask.ConfigureAwait(false);
	}
}
