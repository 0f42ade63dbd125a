/*
 * Shows WPF-UI snackbars from any thread by posting each display to the SynchronizationContext
 * captured in Initialize, which must run on the UI thread before the first Show. A presenter must
 * be set through SetSnackbarPresenter before a posted display runs. One Snackbar is created on the
 * first display and reused, so a new toast overwrites the title, content and icon of the previous
 * one. Every Show overload and ShowWithAction go through Present, which builds the content on the
 * UI thread from a factory and fixes the appearance to Secondary. The requested severity is
 * expressed only by the icon that CreateSeverityIcon returns.
 */
using System.Windows;
using System.Windows.Controls;
using SimOs.Models.Interfaces;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace SimOs.Services;

/// <summary>
///     Implements <see cref="ISnackbarService" /> so snackbars can be shown from any thread, and adds the
///     clickable action toast <see cref="IThreadContextAwareSnackbarService.ShowWithAction" />.
/// </summary>
public class ThreadContextAwareSnackbarService : IThreadContextAwareSnackbarService, ISnackbarService
{
    // Foreground brushes for the recognised severities — the standard WPF-UI informational set.
    private const string SuccessBrushKey = "SystemFillColorSuccessBrush";
    private const string CautionBrushKey = "SystemFillColorCautionBrush";
    private const string CriticalBrushKey = "SystemFillColorCriticalBrush";
    private const string AttentionBrushKey = "SystemFillColorAttentionBrush";

    /// <summary>
    /// Stays null until Initialize runs; Present throws while it is null.
    /// </summary>
    private SynchronizationContext _context;
    private SnackbarPresenter _presenter;
    /// <summary>
    /// A single instance shared by every toast and by the action button's dismiss.
    /// </summary>
    private Snackbar _snackbar;

    /// <summary>
    /// Used by the overloads that take no timeout, and in place of any timeout of exactly zero.
    /// </summary>
    public TimeSpan DefaultTimeOut { get; set; } = TimeSpan.FromSeconds(5);

    public void SetSnackbarPresenter(SnackbarPresenter contentPresenter)
    {
        _presenter = contentPresenter;
    }

    public void Initialize()
    {
        // Repeated calls keep the first context, so a later call from another thread does not
        // replace it.
        if (_context != null) return;

        _context = SynchronizationContext.Current ?? throw new InvalidOperationException(
            "The SynchronizationContext is not available. Ensure that Initialize is called from the UI thread.");
    }

    public SnackbarPresenter GetSnackbarPresenter()
    {
        return _presenter ?? throw new ArgumentNullException("The SnackbarPresenter didn't set previously.");
    }

    public void Show(
        string title,
        string message,
        ControlAppearance appearance,
        IconElement icon,
        TimeSpan timeout)
    {
        // The message is wrapped in a factory so that Present evaluates it inside the posted
        // callback.
        Present(title, () => message, appearance, icon, timeout);
    }

    public void ShowWithAction(
        string title,
        string message,
        ControlAppearance appearance,
        string actionLabel,
        Action action,
        TimeSpan timeout)
    {
        // The button and panel are WPF elements bound to the thread that creates them, so the
        // factory builds them inside the posted callback on the UI thread, not on the caller's
        // thread.
        Present(title, () => BuildActionContent(message, actionLabel, action), appearance, null, timeout);
    }

    private object BuildActionContent(string message, string actionLabel, Action action)
    {
        var button = new Button
        {
            Content = actionLabel,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // The app's small button style, resolved as a resource.
        button.SetResourceReference(FrameworkElement.StyleProperty, "AtlasButtonSmallStyle");
        // By the time this handler runs, Present has already created _snackbar, because the
        // factory is called after the ??= assignment. The action runs on the UI thread.
        button.Click += (_, _) =>
        {
            // Dismiss the toast before running the action, so an action that throws or shows
            // another toast does not leave this one open.
            _snackbar?.SetCurrentValue(Snackbar.IsShownProperty, false);
            action();
        };

        return new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap
                },
                button
            }
        };
    }

    private void Present(
        string title,
        Func<object> contentFactory,
        ControlAppearance appearance,
        IconElement icon,
        TimeSpan timeout)
    {
        // Checked before posting, so a missing Initialize throws to the caller synchronously. The
        // presenter check below runs inside the callback and throws on the UI thread instead.
        if (_context == null)
            throw new InvalidOperationException(
                "The SynchronizationContext is not available. Ensure that Initialize is called from the UI thread.");

        _context.Post(_ =>
        {
            if (_presenter == null)
                throw new ArgumentNullException("The SnackbarPresenter didn't set previously.");

            // Bound to the presenter present at the first display; a presenter set later does not
            // rebind this instance.
            _snackbar ??= new Snackbar(_presenter);

            _snackbar.SetCurrentValue(Snackbar.TitleProperty, title);
            _snackbar.SetCurrentValue(ContentControl.ContentProperty, contentFactory());
            // Always Secondary whatever appearance was passed; the argument only chooses the icon.
            _snackbar.SetCurrentValue(Snackbar.AppearanceProperty, ControlAppearance.Secondary);
            _snackbar.SetCurrentValue(Snackbar.IconProperty, icon ?? CreateSeverityIcon(appearance));
            // For example, TimeSpan.Zero becomes DefaultTimeOut, 5 seconds unless changed; any
            // non-zero value, negative included, is passed through unchanged.
            _snackbar.SetCurrentValue(Snackbar.TimeoutProperty, timeout.TotalSeconds == 0 ? DefaultTimeOut : timeout);

            _snackbar.Show(true);
        }, null);
    }

    public void Show(string title, string message)
    {
        // With Secondary and no icon, CreateSeverityIcon returns null, so these plain toasts have
        // no icon.
        Show(title, message, ControlAppearance.Secondary, null, DefaultTimeOut);
    }

    public void Show(string title, string message, ControlAppearance appearance)
    {
        Show(title, message, appearance, null, DefaultTimeOut);
    }

    public void Show(string title, string message, IconElement icon)
    {
        Show(title, message, ControlAppearance.Secondary, icon, DefaultTimeOut);
    }

    public void Show(string title, string message, TimeSpan timeout)
    {
        Show(title, message, ControlAppearance.Secondary, null, timeout);
    }

    public void Show(string title, string message, ControlAppearance appearance, TimeSpan timeout)
    {
        Show(title, message, appearance, null, timeout);
    }

    public void Show(string title, string message, IconElement icon, TimeSpan timeout)
    {
        Show(title, message, ControlAppearance.Secondary, icon, timeout);
    }

    /// <summary>
    ///     Maps a <see cref="ControlAppearance" /> severity onto a leading status icon: Success → tick,
    ///     Caution → warning/triangle, Danger → X/circle-slash, Info → alert/info. Null for
    ///     <see cref="ControlAppearance.Secondary" /> (and <see cref="ControlAppearance.Primary" />, the
    ///     unset default), which leaves the snackbar icon absent.
    /// </summary>
    internal static IconElement CreateSeverityIcon(ControlAppearance appearance)
    {
        // Unmatched values yield a null brush key, which marks that there is no icon.
        var (symbol, brushKey) = appearance switch
        {
            ControlAppearance.Success => (SymbolRegular.CheckmarkCircle24, SuccessBrushKey),
            ControlAppearance.Caution => (SymbolRegular.Warning24, CautionBrushKey),
            ControlAppearance.Danger => (SymbolRegular.DismissCircle24, CriticalBrushKey),
            ControlAppearance.Info => (SymbolRegular.AlertUrgent24, AttentionBrushKey),
            _ => (default, (string)null)
        };

        if (brushKey == null) return null;

        var symbolIcon = new SymbolIcon { Symbol = symbol };
        // A resource reference rather than a fixed brush, so the icon colour follows later
        // resource changes such as a theme switch.
        symbolIcon.SetResourceReference(SymbolIcon.ForegroundProperty, brushKey);
        return symbolIcon;
    }
}
