using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SimOs.Core.Logging;
using SimOs.ViewModels.Library;

namespace SimOs.Services.Library;

/// <summary>The Library's off-dispatcher preview queue: where a card's image comes from.
/// Renders run one after another on a background pump and finished images are cached.</summary>
/// <remarks>
/// <para>
/// Flow: the tool asks for a row's preview with a priority. While the work is pending the
/// row keeps its placeholder; <see cref="PreviewReady"/> raises once the image is known.
/// A row asked for twice keeps a single pending entry.
/// </para>
/// <para>
/// One pending entry per row. The cache is bounded; an evicted entry is only ever slower,
/// never wrong. A lower priority number is drawn first.
/// </para>
/// </remarks>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class LibraryPreviewService
{
    /// <summary>The row the user selected; drawn first.</summary>
    public const int Selected = 0;

    /// <summary>A card the user can see now.</summary>
    public const int Visible = 1;

    /// <summary>Rendered previews kept alive. Eviction costs a re-render, never a wrong
    /// image.</summary>
    internal const int CacheCapacity = 256;

    private readonly ILoggerAdapter<LibraryPreviewService> _logger;
    private readonly Lock                                  _gate    = new();
    private readonly List<Pending>                         _pending = [];
    private readonly Dictionary<string, BitmapSource>      _cache   = new(StringComparer.Ordinal);
    private readonly Queue<string>                         _cacheOrder = new();
    private long                                           _sequence;
    private bool                                           _pumping;

    public LibraryPreviewService(ILoggerAdapter<LibraryPreviewService> logger)
    {
        _logger = logger;
    }

    /// <summary>Raised by the pump once the queue is empty and it stops.</summary>
    internal Action? QueueEmptied { get; set; }

    /// <summary>Raised once a row's preview is known. <c>preview</c> is null when the row
    /// names no cache entry, or its preview could not be drawn: the row's placeholder,
    /// unchanged.</summary>
    public event Action<LibraryRow, BitmapSource?>? PreviewReady;

    /// <summary>Ask for <paramref name="row"/>'s preview; the answer arrives on
    /// <see cref="PreviewReady"/> whether it was already cached or not.</summary>
    public void Request(LibraryRow row, int priority)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The payload carries the cache entry's key.
        var key = row.Payload switch
        {
            LibraryCandidate candidate => candidate.ContentKey,
            LibraryItem      item      => item.ContentKey,
            _                          => null,
        };
        if (key is null)
        {
            PreviewReady?.Invoke(row, null);
            return;
        }

        var startPump = false;
        BitmapSource? cached;
        lock (_gate)
        {
            if (!_cache.TryGetValue(key, out cached))
            {
                // Rows are matched by reference, not by key, so two rows sharing a key keep two
                // entries until the pump drains them together.
                var index = _pending.FindIndex(pending => ReferenceEquals(pending.Row, row));
                if (index < 0)
                {
                    _pending.Add(new(row, key, priority, _sequence++));
                }
                else if (priority < _pending[index].Priority)
                {
                    // Priority is only ever raised, never lowered; the sequence is kept, so the
                    // row keeps its place among equals.
                    _pending[index] = _pending[index] with { Priority = priority };
                }

                // Set inside the lock so that only one caller sees the pump idle and starts it.
                startPump = !_pumping;
                _pumping  = true;
            }
        }

        // A cached image is raised on the calling thread, while rendered ones arrive on a pool
        // thread.
        if (cached is not null)
        {
            PreviewReady?.Invoke(row, cached);
            return;
        }

        // One pump at a time: renders run one after another.
        if (startPump)
        {
            _ = Task.Run(PumpAsync);
        }
    }

    /// <summary>Forget a row that is no longer on screen before it was drawn (a reused
    /// container still waiting on the queue must not get a neighbour's preview).</summary>
    public void Cancel(LibraryRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        lock (_gate)
        {
            _pending.RemoveAll(pending => ReferenceEquals(pending.Row, row));
        }
    }

    /// <summary>
    /// Requests made after the pump drains start a new pump, because _pumping is cleared under the
    /// same lock.
    /// </summary>
    private async Task PumpAsync()
    {
        // A crash must not strand the queue: a pump that still has work starts again.
        try
        {
            await PumpPendingAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("The library preview queue stopped: {0}", ex.Message);
            bool restart;
            lock (_gate)
            {
                // If the queue is empty after a crash, _pumping is cleared so that the next
                // Request starts a fresh pump.
                restart  = _pending.Count > 0;
                _pumping = restart;
            }

            if (restart)
            {
                _ = Task.Run(PumpAsync);
            }
        }
    }

    private async Task PumpPendingAsync()
    {
        while (true)
        {
            Pending?     next   = null;
            List<LibraryRow> rows = [];
            BitmapSource? cached = null;
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    _pumping = false;
                    break;
                }

                // Orders by priority and then by arrival, so among equals the earliest request is
                // drawn first. For example, (1,5) is drawn before (1,9), and (0,12) before both.
                next = _pending.MinBy(pending => (pending.Priority, pending.Sequence));
                var key = next.Key;
                // Every row waiting on the same key is answered by this one render.
                rows = _pending.Where(pending => pending.Key == key).Select(pending => pending.Row).ToList();
                _pending.RemoveAll(pending => pending.Key == key);
                // The key may have been cached since the entry was queued, so the render is
                // skipped.
                _cache.TryGetValue(key, out cached);
            }

            BitmapSource? preview;
            if (cached is not null)
            {
                preview = cached;
            }
            else
            {
                // Runs outside the lock so that Request and Cancel are not blocked by drawing.
                preview = await RenderAsync(next.Row);   // null on any failure; nothing is stored
            }

            if (cached is null && preview is not null)
            {
                lock (_gate)
                {
                    Remember(next.Key, preview);
                }
            }

            // Rows removed by Cancel before the lock above was taken are not answered; once taken
            // out here, they are answered even if cancelled during the render.
            foreach (var item in rows)
            {
                _dispatch(item, preview);
            }
        }

        QueueEmptied?.Invoke();
    }

    /// <summary>
    /// Each handler is called on its own, so one that throws neither stops the rest nor kills the
    /// pump.
    /// </summary>
    private void _dispatch(LibraryRow row, BitmapSource? preview)
    {
        var handlers = PreviewReady;
        if (handlers is null)
        {
            return;
        }
        foreach (var handler in handlers.GetInvocationList().Cast<Action<LibraryRow, BitmapSource?>>())
        {
            try
            {
                handler(row, preview);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("A library preview handler failed for '{0}': {1}", row.Title, ex.Message);
            }
        }
    }

    private async Task<BitmapSource?> RenderAsync(LibraryRow row)
    {
        try
        {
            return row.Payload switch
            {
                LibraryCandidate    candidate => await candidate.Kind.RenderCandidatePreviewAsync(candidate, CancellationToken.None),
                LibraryItem         item      => await item.Kind.RenderItemPreviewAsync(item, CancellationToken.None),
                _                             => null,
            };
        }
        catch (Exception ex)
        {
            // A drawing either succeeds or the row keeps the placeholder.
            _logger.LogWarning("Library preview of '{0}' could not be drawn: {1}", row.Title, ex.Message);
            return null;
        }
    }

    private void Remember(string key, BitmapSource preview)
    {
        // A key that is already cached keeps its first image and keeps its place in the eviction
        // order.
        if (!_cache.TryAdd(key, preview))
        {
            return;
        }

        _cacheOrder.Enqueue(key);
        // Eviction is first-in, first-out by insertion, not by use. With a capacity of 256, the
        // 257th image drops the first one ever stored, even if it is shown often.
        while (_cache.Count > CacheCapacity)
        {
            _cache.Remove(_cacheOrder.Dequeue());
        }
    }

    private sealed record Pending(
        LibraryRow Row,
        string     Key,
        int        Priority,
        long       Sequence);
}
