/*
 * Shows native file and folder pickers and WPF-UI content dialogs for importing and exporting
 * shared items, turning each user choice into a plain return value. The pickers are synchronous
 * and return a path, or null or an empty array when dismissed. Import confirmation builds one
 * dialog from a ShareImportSummary and, on a name collision, may chain into a second dialog that
 * asks for a copy name. The static internal builders create controls without the service, while
 * the async methods show them through the injected content dialog service.
 */
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using System.Windows;
using SimOs.Resources.Strings;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace SimOs.Services.Sharing;

/// <summary>
/// Dashboard's WPF-UI prompts for sharing: the native pickers and the single import confirmation.
/// The caution colour uses the WPF-UI <c>SystemFillColorCautionBrush</c> key.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ISharePrompts))]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling")]
public sealed class SharePrompts : ISharePrompts
{
    /// <summary>
    /// Kept with its leading dot because it serves both as the save dialog's DefaultExt and,
    /// prefixed with "*", as a filter pattern.
    /// </summary>
    private const string ProfileExtension = ".simosled";
    /// <summary>
    /// Semicolon-separated patterns in one filter entry, so the open dialog lists both profile
    /// files and .json files together.
    /// </summary>
    private const string ImportFilterPattern = "*" + ProfileExtension + ";*.json";
    private const string ExportFilterPattern = "*" + ProfileExtension;
    /// <summary>
    /// Applied through SetResourceReference rather than a fixed brush, so the caution colour
    /// follows theme changes while a dialog is open.
    /// </summary>
    internal const string CautionBrushKey = "SystemFillColorCautionBrush";
    private const string PreviewBorderBrushKey = "HairlineOverlayBrush";
    private const string MutedTextBrushKey = "MutedTextBrush";

    /// <summary>
    /// Only the async dialog methods use this and dereference it with "!", so those methods need a
    /// non-null service; the pickers do not.
    /// </summary>
    private readonly IContentDialogService? _contentDialogService;

    public SharePrompts(IContentDialogService? contentDialogService)
    {
        this._contentDialogService = contentDialogService;
    }

    public string? PickLedProfileImportFile()
    {
        // Filter syntax is "label (pattern)|pattern": the part before the bar is shown, the part
        // after is matched.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{SharingStrings.Dialog_LedProfileFileFilter_Label} ({ImportFilterPattern})|{ImportFilterPattern}",
            Title = SharingStrings.Dialog_ImportLedProfile_Title,
        };

        // ShowDialog returns bool?, and only true counts as a pick; false or null yields null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickLedProfileExportPath(string suggestedName)
    {
        // With AddExtension and DefaultExt set, a typed name without an extension gets ".simosled"
        // appended.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = $"{SharingStrings.Dialog_LedProfileFileFilter_Label} ({ExportFilterPattern})|{ExportFilterPattern}",
            DefaultExt = ProfileExtension,
            FileName = suggestedName,
            AddExtension = true,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> PickImportFiles(IReadOnlyList<string> extensions)
    {
        // Extensions are expected with their leading dot, so [".a", ".b"] becomes "*.a;*.b"; an
        // empty list gives an empty pattern.
        var filter = string.Join(";", extensions.Select(static extension => "*" + extension));
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = $"{SharingStrings.Library_Dialog_FileFilter_Label} ({filter})|{filter}",
            Title = SharingStrings.Library_Dialog_ImportFiles_Title,
            Multiselect = true,
        };

        // Returns every selected path, or an empty array on cancel rather than null.
        return dialog.ShowDialog() == true ? dialog.FileNames : Array.Empty<string>();
    }

    public string? PickImportFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = SharingStrings.Library_Dialog_ImportFolder_Title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public string? PickExportFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = SharingStrings.Library_Dialog_ExportFolder_Title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public async Task<ShareImportChoice> ConfirmImportAsync(ShareImportSummary summary)
    {
        // A collision is signalled only by ExistingName being non-null.
        var collides = summary.ExistingName is not null;
        ContentDialog dialog = BuildConfirmDialog(summary);
        // ConfigureAwait(true) keeps the continuation on the UI thread, which AskCopyNameAsync
        // needs because it creates WPF controls.
        var result = await this._contentDialogService!.ShowAsync(dialog, CancellationToken.None).ConfigureAwait(true);

        if (result == ContentDialogResult.Primary)
        {
            // On a collision the primary button is either "Overwrite" or, when overwriting is not
            // allowed, "Import as copy", so the latter case goes on to ask for a name.
            return collides
                ? (summary.CanOverwrite ? new ShareImportChoice.Overwrite() : await this.AskCopyNameAsync(summary).ConfigureAwait(true))
                : new ShareImportChoice.Import();
        }

        // "Import a copy" is only a secondary button when the name is taken and can be overwritten,
        // so a secondary result on such a collision picked that option; anything else cancels.
        return collides && result == ContentDialogResult.Secondary && summary.CanOverwrite
            ? await this.AskCopyNameAsync(summary).ConfigureAwait(true)
            : new ShareImportChoice.Cancel();
    }

    public async Task<Guid?> ChooseLedProfileToExportAsync(LedProfileExportRequest request)
    {
        (ContentDialog dialog, var profiles) = BuildExportChoiceDialog(request);
        var result = await this._contentDialogService!.ShowAsync(dialog, CancellationToken.None).ConfigureAwait(true);
        // Null when the dialog is cancelled or nothing is selected, for example when the request
        // lists no profiles.
        return result == ContentDialogResult.Primary
            && profiles.SelectedItem is LedProfileExportCandidate selected
                ? selected.ProfileId
                : null;
    }

    /// <summary>
    /// The export-profile choice dialog; the combo box is named after the label so the choice is
    /// announced in context when it takes focus. <paramref name="host"/>, when given, hosts the dialog.
    /// </summary>
    internal static (ContentDialog Dialog, ComboBox Profiles) BuildExportChoiceDialog(LedProfileExportRequest request, ContentDialogHost? host = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(Line(request.ProfileLabel));
        // Preselects the profile matching DefaultProfileId, else the first one, else nothing when
        // the list is empty.
        var profiles = new ComboBox
        {
            ItemsSource = request.Profiles,
            DisplayMemberPath = nameof(LedProfileExportCandidate.Name),
            SelectedItem = request.Profiles.FirstOrDefault(profile => profile.ProfileId == request.DefaultProfileId)
                ?? request.Profiles.FirstOrDefault(),
        };
        AutomationProperties.SetName(profiles, request.ProfileLabel);
        panel.Children.Add(profiles);

        // The host overload places the dialog in a given ContentDialogHost instead of the default
        // one.
        ContentDialog dialog = host == null
            ? new ContentDialog()
            : new ContentDialog(host);
        dialog.Title = request.Title;
        dialog.Content = panel;
        dialog.PrimaryButtonText = SharingStrings.Dialog_ExportLedProfile_Primary;
        dialog.CloseButtonText = CommonStrings.Cancel;
        dialog.DefaultButton = ContentDialogButton.Primary;

        return (dialog, profiles);
    }

    /// <summary>
    /// A copy name is usable when it is non-blank and not already taken.
    /// </summary>
    internal static bool IsCopyNameAcceptable(string name, Func<string, bool>? isNameTaken)
    {
        // Whitespace-only names fail; the callback sees the trimmed name, so "  Copy  " is checked
        // as "Copy". A null callback accepts any non-blank name.
        var trimmed = name.Trim();
        return trimmed.Length > 0 && (isNameTaken is null || !isNameTaken(trimmed));
    }

    /// <summary>
    /// The single import dialog: preview, metadata, detail, collision line, warnings.
    /// </summary>
    internal static ContentDialog BuildConfirmDialog(ShareImportSummary summary)
    {
        var collides = summary.ExistingName is not null;
        var body = new StackPanel();

        // OffersPreview decides whether the preview area appears at all; when it is offered but no
        // bitmap exists, a muted "unavailable" line takes its place.
        if (summary.OffersPreview)
        {
            body.Children.Add(summary.Preview is { } preview
                ? PreviewFrame(preview)
                : PreviewUnavailableLine());
        }

        body.Children.Add(Line(summary.Name, FontWeights.SemiBold));
        // The author line is skipped when the author is null, empty or blank.
        if (!string.IsNullOrWhiteSpace(summary.Author))
        {
            body.Children.Add(Line(summary.Author!, FontWeights.Normal));
        }

        body.Children.Add(Line(summary.Detail));

        if (collides)
        {
            // Summary-supplied formats override the defaults, and ExistingName fills the format's
            // first placeholder.
            var format = !summary.CanOverwrite
                ? summary.ExistsCannotOverwriteFormat ?? SharingStrings.Dialog_Import_ExistsOtherWheelFormat
                : summary.ExistsFormat ?? SharingStrings.Dialog_Import_ExistsFormat;
            body.Children.Add(Line(string.Format(System.Globalization.CultureInfo.CurrentCulture, format, summary.ExistingName)));
        }

        AddWarningLines(body, summary.WarningLines);

        // Three cases: no collision gives Import and Cancel; a collision that can be overwritten
        // gives Overwrite, a default "As copy" secondary and Cancel; otherwise "As copy" is
        // primary and the secondary text is empty.
        return new ContentDialog
        {
            Title = summary.Title,
            Content = body,
            PrimaryButtonText = !collides ? SharingStrings.Dialog_Import_Primary : summary.CanOverwrite ? SharingStrings.Dialog_Import_Overwrite : SharingStrings.Dialog_Import_AsCopy,
            SecondaryButtonText = collides && summary.CanOverwrite ? SharingStrings.Dialog_Import_AsCopy : string.Empty,
            CloseButtonText = CommonStrings.Cancel,
            DefaultButton = collides && summary.CanOverwrite ? ContentDialogButton.Secondary : ContentDialogButton.Primary,
        };
    }

    /// <summary>
    /// The "import a copy under another name" dialog. <paramref name="host"/>, when given, hosts the dialog.
    /// </summary>
    internal static (ContentDialog Dialog, TextBox Box, TextBlock Message) BuildCopyNameDialog(ShareImportSummary summary, ContentDialogHost? host = null)
    {
        // Prefilled with the suggested name so the user can accept it as is.
        var box = new TextBox { Text = summary.SuggestedCopyName };
        var message = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 4),
        };
        // The error line stays collapsed until a primary close is rejected.
        message.SetResourceReference(TextBlock.ForegroundProperty, CautionBrushKey);

        var body = new StackPanel();
        body.Children.Add(Line(SharingStrings.Dialog_Import_CopyName_Label));
        body.Children.Add(box);
        body.Children.Add(message);

        ContentDialog dialog = host == null
            ? new ContentDialog()
            : new ContentDialog(host);
        dialog.Title = summary.Title;
        dialog.Content = body;
        dialog.PrimaryButtonText = SharingStrings.Dialog_Import_Primary;
        dialog.CloseButtonText = CommonStrings.Cancel;
        dialog.DefaultButton = ContentDialogButton.Primary;
        // Any edit hides the previous error so a stale message never sits beside new text.
        box.TextChanged += (_, _) => message.Visibility = Visibility.Collapsed;

        // ContentDialog has no built-in validation, so the name is checked here before the dialog
        // takes the primary result.
        dialog.Closing += (_, args) =>
        {
            // Only the primary result is validated; Cancel closes without checks.
            if (args.Result != ContentDialogResult.Primary)
            {
                return;
            }

            // The trimmed text only picks which message to show; IsCopyNameAcceptable trims on its
            // own.
            var typed = box.Text.Trim();
            if (IsCopyNameAcceptable(box.Text, summary.IsNameTaken))
            {
                return;
            }

            message.Text = typed.Length == 0
                ? SharingStrings.Dialog_Import_CopyName_Empty
                : summary.CopyNameTakenMessage ?? SharingStrings.Dialog_Import_CopyName_Taken;
            message.Visibility = Visibility.Visible;
            // Cancelling the closing keeps the dialog open with the error visible, so a primary
            // result only comes back with an acceptable name.
            args.Cancel = true;
        };

        return (dialog, box, message);
    }

    internal static void AddWarningLines(Panel body, IReadOnlyList<string> lines)
    {
        // The first warning gets a 10-unit top margin to separate the group from the body; later
        // warnings keep the default spacing.
        for (var index = 0; index < lines.Count; index++)
        {
            TextBlock line = Line(lines[index]);
            line.SetResourceReference(TextBlock.ForegroundProperty, CautionBrushKey);
            if (index == 0)
            {
                line.Margin = new Thickness(0, 10, 0, 2);
            }

            body.Children.Add(line);
        }
    }

    /// <summary>
    /// Shared wrapping text factory; callers adjust margin or brush on the returned block.
    /// </summary>
    internal static TextBlock Line(string text, FontWeight? weight = null) => new()
    {
        Text = text,
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2),
    };

    private static TextBlock PreviewUnavailableLine()
    {
        var line = Line(SharingStrings.Dashboard_Import_PreviewUnavailable);
        // The 10-unit bottom margin matches the preview frame's, so the lines below are spaced the
        // same with or without a preview.
        line.Margin = new Thickness(0, 2, 0, 10);
        line.SetResourceReference(TextBlock.ForegroundProperty, MutedTextBrushKey);
        return line;
    }

    private static Border PreviewFrame(BitmapSource preview)
    {
        // Capping the size at the bitmap's pixel dimensions stops it being enlarged beyond its
        // native size, while Uniform keeps the aspect ratio when it shrinks.
        var image = new Image
        {
            Source = preview,
            Stretch = System.Windows.Media.Stretch.Uniform,
            MaxWidth = preview.PixelWidth,
            MaxHeight = preview.PixelHeight,
        };
        AutomationProperties.SetName(image, SharingStrings.Dashboard_Import_PreviewName);
        // High-quality scaling keeps a shrunken preview smooth.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);

        var border = new Border
        {
            Child = image,
            Background = System.Windows.Media.Brushes.Black,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The border brush is a resource reference, so it also follows theme changes.
        border.SetResourceReference(Border.BorderBrushProperty, PreviewBorderBrushKey);
        border.BorderThickness = new Thickness(1);
        return border;
    }

    private async Task<ShareImportChoice> AskCopyNameAsync(ShareImportSummary summary)
    {
        (ContentDialog dialog, TextBox box, _) = BuildCopyNameDialog(summary);
        var result = await this._contentDialogService!.ShowAsync(dialog, CancellationToken.None).ConfigureAwait(true);

        // The name is checked again after closing and passed on trimmed, so " Copy 2 " yields
        // ImportAsCopy("Copy 2").
        return result == ContentDialogResult.Primary && IsCopyNameAcceptable(box.Text, summary.IsNameTaken)
            ? new ShareImportChoice.ImportAsCopy(box.Text.Trim())
            : new ShareImportChoice.Cancel();
    }
}
