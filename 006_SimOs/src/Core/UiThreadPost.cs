/*
 * Runs an action on a dispatcher's thread. The action runs inline when there is no dispatcher or
 * the caller is already on that thread; otherwise it is queued without waiting.
 */
using System.Windows.Threading;
using SimOs.Core.Logging;

namespace SimOs.Core;

/// <summary>Post work to the UI thread without waiting for completion.</summary>
public sealed class UiThreadPost
{
    private UiThreadPost()
    {
    }

    public static void Run(Dispatcher dispatcher, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = dispatcher.InvokeAsync(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // When it is queued, a failure is only logged, and the log line is skipped if no
                // logger resolves.
                App.GetService<ILoggerAdapter<UiThreadPost>>()?.LogError("Queued UI work failed: {0}", ex);
            }
        });
    }
}
