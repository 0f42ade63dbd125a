using System;
using System.Threading;
using SimOs.Core.Diagnostics;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using Wpf.Ui.Controls;

namespace SimOs.Services.Library;

/// <summary>Safe mode's refusal, as the Library sees it: an import is refused while safe
/// mode is on, the first refusal shows a toast and later ones refuse silently.</summary>
[ServiceRegistration(Lifetime.Transient)]
public sealed class SafeModeImportNotice
{
    /// <summary>
    /// How long the one refusal toast stays up.
    /// </summary>
    private static readonly TimeSpan NoticeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Null means no safe-mode state is known, so imports are never refused.
    /// </summary>
    private readonly SafeModeState? _safeMode;
    private readonly Action         _show;
    /// <summary>
    /// Is 0 until the toast has shown, and 1 afterwards; it is never reset, so the toast appears
    /// once per instance. Because the service is registered as transient, each resolved instance
    /// can show it once.
    /// </summary>
    private int                     _shown;

    /// <summary>Default: the process's own safe-mode state and the shell's toast.</summary>
    public SafeModeImportNotice(
        IThreadContextAwareSnackbarService snackbar,
        SafeModeState?                     safeMode = null)
        : this(safeMode, () => snackbar.Show(
            ShellStrings.SafeMode_Import_RefusedTitle,
            SharingStrings.Library_SafeMode_Refused,
            ControlAppearance.Caution,
            null,
            NoticeTimeout))
    { }

    /// <summary>The snackbar, swapped for a test's closure.</summary>
    internal SafeModeImportNotice(SafeModeState? safeMode, Action show)
    {
        _safeMode = safeMode;
        _show     = show;
    }

    /// <summary>True when safe mode is on and the caller must not import: toasts the
    /// refusal unless one was already shown.</summary>
    public bool Refuses()
    {
        // A null state and an inactive state are treated alike: the import goes ahead.
        if (_safeMode?.IsActive != true)
        {
            return false;
        }

        // First caller wins and is the only one that shows; the others still refuse.
        if (Interlocked.Exchange(ref _shown, 1) == 0)
        {
            _show();
        }

        return true;
    }
}
