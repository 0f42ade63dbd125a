// Stand-in for WPF-UI: ContentDialog, shown inside a ContentDialogHost of the window, and its
// closing arguments with deferrals.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>What a host does with a dialog asked to show while it already shows one.</summary>
public enum ContentDialogAdmissionPolicy
{
    /// <summary>The dialog waits until the one shown has closed.</summary>
    Queue,

    /// <summary>The dialog is not shown and its result is <see cref="ContentDialogResult.None"/>.</summary>
    Reject,
}

/// <summary>The layer of a window in which dialogs are shown, one at a time.</summary>
public class ContentDialogHost : ContentControl
{
    private readonly SemaphoreSlim _turn = new(1, 1);

    public ContentDialogHost()
    {
        Visibility = Visibility.Collapsed;
    }

    public ContentDialogAdmissionPolicy AdmissionPolicy { get; set; }

    internal async Task<bool> EnterAsync(CancellationToken cancellationToken)
    {
        if (AdmissionPolicy == ContentDialogAdmissionPolicy.Reject)
            return false;
        await _turn.WaitAsync(cancellationToken);
        return true;
    }

    internal void Present(ContentDialog dialog)
    {
        Content = dialog;
        Visibility = Visibility.Visible;
    }

    internal void Leave(ContentDialog dialog)
    {
        if (ReferenceEquals(Content, dialog))
        {
            Content = null;
            Visibility = Visibility.Collapsed;
        }

        _turn.Release();
    }
}

public sealed class ContentDialogClosingDeferral
{
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal Task Completion => _completion.Task;

    public void Complete() => _completion.TrySetResult();
}

public class ContentDialogClosingEventArgs : EventArgs
{
    internal readonly List<ContentDialogClosingDeferral> Deferrals = [];

    public ContentDialogClosingEventArgs(ContentDialogResult result) => Result = result;

    public ContentDialogResult Result { get; }

    public bool Cancel { get; set; }

    /// <summary>Holds the close until <see cref="ContentDialogClosingDeferral.Complete"/>.</summary>
    public ContentDialogClosingDeferral GetDeferral()
    {
        var deferral = new ContentDialogClosingDeferral();
        Deferrals.Add(deferral);
        return deferral;
    }
}

/// <summary>A dialog with a title, content and up to three buttons. <see cref="ShowAsync"/> shows it in
/// its host and returns the button pressed; a Closing handler may cancel or defer the close.</summary>
public class ContentDialog : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(object), typeof(ContentDialog), new PropertyMetadata(null));

    public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
        nameof(PrimaryButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SecondaryButtonTextProperty = DependencyProperty.Register(
        nameof(SecondaryButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
        nameof(CloseButtonText), typeof(string), typeof(ContentDialog), new PropertyMetadata("Close"));

    public static readonly DependencyProperty IsPrimaryButtonEnabledProperty = DependencyProperty.Register(
        nameof(IsPrimaryButtonEnabled), typeof(bool), typeof(ContentDialog), new PropertyMetadata(true));

    public static readonly DependencyProperty IsSecondaryButtonEnabledProperty = DependencyProperty.Register(
        nameof(IsSecondaryButtonEnabled), typeof(bool), typeof(ContentDialog), new PropertyMetadata(true));

    public static readonly DependencyProperty IsFooterVisibleProperty = DependencyProperty.Register(
        nameof(IsFooterVisible), typeof(bool), typeof(ContentDialog), new PropertyMetadata(true));

    public static readonly DependencyProperty PrimaryButtonAppearanceProperty = DependencyProperty.Register(
        nameof(PrimaryButtonAppearance), typeof(ControlAppearance), typeof(ContentDialog), new PropertyMetadata(ControlAppearance.Primary));

    public static readonly DependencyProperty DefaultButtonProperty = DependencyProperty.Register(
        nameof(DefaultButton), typeof(ContentDialogButton), typeof(ContentDialog), new PropertyMetadata(ContentDialogButton.Primary));

    private TaskCompletionSource<ContentDialogResult>? _shown;
    private bool _closing;

    static ContentDialog()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ContentDialog), new FrameworkPropertyMetadata(typeof(ContentDialog)));
    }

    public ContentDialog()
    {
    }

    public ContentDialog(ContentDialogHost? dialogHost)
    {
        DialogHost = dialogHost;
    }

    public event TypedEventHandler<ContentDialog, ContentDialogClosingEventArgs>? Closing;

    public ContentDialogHost? DialogHost { get; set; }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string PrimaryButtonText
    {
        get => (string)GetValue(PrimaryButtonTextProperty);
        set => SetValue(PrimaryButtonTextProperty, value);
    }

    public string SecondaryButtonText
    {
        get => (string)GetValue(SecondaryButtonTextProperty);
        set => SetValue(SecondaryButtonTextProperty, value);
    }

    public string CloseButtonText
    {
        get => (string)GetValue(CloseButtonTextProperty);
        set => SetValue(CloseButtonTextProperty, value);
    }

    public bool IsPrimaryButtonEnabled
    {
        get => (bool)GetValue(IsPrimaryButtonEnabledProperty);
        set => SetValue(IsPrimaryButtonEnabledProperty, value);
    }

    public bool IsSecondaryButtonEnabled
    {
        get => (bool)GetValue(IsSecondaryButtonEnabledProperty);
        set => SetValue(IsSecondaryButtonEnabledProperty, value);
    }

    public bool IsFooterVisible
    {
        get => (bool)GetValue(IsFooterVisibleProperty);
        set => SetValue(IsFooterVisibleProperty, value);
    }

    public ControlAppearance PrimaryButtonAppearance
    {
        get => (ControlAppearance)GetValue(PrimaryButtonAppearanceProperty);
        set => SetValue(PrimaryButtonAppearanceProperty, value);
    }

    public ContentDialogButton DefaultButton
    {
        get => (ContentDialogButton)GetValue(DefaultButtonProperty);
        set => SetValue(DefaultButtonProperty, value);
    }

    /// <summary>Shows the dialog in its host and waits for it to close.</summary>
    public async Task<ContentDialogResult> ShowAsync(CancellationToken cancellationToken = default)
    {
        var host = DialogHost ?? throw new InvalidOperationException("The ContentDialog has no DialogHost.");
        if (!await host.EnterAsync(cancellationToken))
            return ContentDialogResult.None;

        _shown = new TaskCompletionSource<ContentDialogResult>();
        try
        {
            await using var registration = cancellationToken.Register(() => Dispatcher.BeginInvoke(() => Hide()));
            host.Present(this);
            return await _shown.Task;
        }
        finally
        {
            host.Leave(this);
        }
    }

    /// <summary>Closes the dialog with the result given, without asking the Closing handlers.</summary>
    public void Hide(ContentDialogResult result = ContentDialogResult.None)
    {
        _shown?.TrySetResult(result);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Hook("PART_PrimaryButton", ContentDialogResult.Primary);
        Hook("PART_SecondaryButton", ContentDialogResult.Secondary);
        Hook("PART_CloseButton", ContentDialogResult.None);
    }

    /// <summary>A button was pressed: the Closing handlers may cancel, or defer until they are done.</summary>
    protected virtual async void OnButtonClick(ContentDialogResult result)
    {
        if (_closing)
            return;
        _closing = true;
        try
        {
            var args = new ContentDialogClosingEventArgs(result);
            Closing?.Invoke(this, args);
            await Task.WhenAll(args.Deferrals.Select(deferral => deferral.Completion));
            if (!args.Cancel)
                Hide(result);
        }
        finally
        {
            _closing = false;
        }
    }

    private void Hook(string partName, ContentDialogResult result)
    {
        if (GetTemplateChild(partName) is ButtonBase button)
            button.Click += (_, _) => OnButtonClick(result);
    }
}
