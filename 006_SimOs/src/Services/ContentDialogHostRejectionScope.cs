/*
 * Switches the dialog host's admission policy to Reject while an operation runs, then restores
 * whatever policy was there before. When no host is found, the operation runs unchanged.
 */
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services;

/// <summary>
/// Runs a fully wired UI workflow while the application dialog host rejects nested dialogs.
/// </summary>
public static class ContentDialogHostRejectionScope
{
    public static async Task RunAsync(IContentDialogService contentDialogService, Func<Task> operation)
    {
        var host = contentDialogService.GetDialogHostEx();
        if (host is null)
        {
            await operation();
            return;
        }

        // The previous policy is captured so nested scopes unwind correctly. For example, the
        // outer scope saves X and sets Reject, the inner one saves Reject and restores Reject, and
        // the outer finally restores X.
        var originalPolicy = SetPolicy(host, ContentDialogAdmissionPolicy.Reject);
        try
        {
            await operation();
        }
        finally
        {
            SetPolicy(host, originalPolicy);
        }
    }

    private static ContentDialogAdmissionPolicy SetPolicy(
        ContentDialogHost host,
        ContentDialogAdmissionPolicy policy)
    {
        var dispatcher = host.Dispatcher;
        // The policy is read and written on the host's own dispatcher. From any other thread, the
        // swap is marshalled there synchronously.
        if (!dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => Apply(host, policy));
        }

        return Apply(host, policy);
    }

    private static ContentDialogAdmissionPolicy Apply(
        ContentDialogHost host,
        ContentDialogAdmissionPolicy policy)
    {
        var original = host.AdmissionPolicy;
        host.AdmissionPolicy = policy;
        return original;
    }
}
