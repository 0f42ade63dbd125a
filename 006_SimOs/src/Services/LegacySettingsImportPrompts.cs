/*
 * Shows the legacy-settings import prompts as content dialogs: a restart confirmation, a firmware
 * update offer, a nothing-to-import notice, and a confirmation that lists the settings found. The
 * confirming methods return true only when the primary button was chosen. RunOnDispatcherAsync
 * runs a dialog inline when already on the UI thread or when no application exists.
 * ShowDialogAsync turns an InvalidOperationException from the dialog service into a plain
 * dismissal, so callers get false instead of an exception.
 */
using SimOs.Resources.Strings;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace SimOs.Services
{
    /// <summary>
    /// <see cref="ILegacySettingsImportPrompts"/> shown as WPF-UI content dialogs. Every call
    /// marshals onto the dispatcher before showing its dialog.
    /// </summary>
    [ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ILegacySettingsImportPrompts))]
    public sealed class LegacySettingsImportPrompts : ILegacySettingsImportPrompts
    {
        private readonly IContentDialogService _dialogs;

        public LegacySettingsImportPrompts(IContentDialogService dialogs)
        {
            ArgumentNullException.ThrowIfNull(dialogs);

            _dialogs = dialogs;
        }

        /// <summary>
        /// Shares ShowAsync with OfferFirmwareUpdateAsync. Only the message and button text differ.
        /// </summary>
        public Task<bool> ConfirmRestartAsync()
            => ShowAsync(DeviceFirmwareStrings.LegacyImport_Header, DeviceFirmwareStrings.LegacyImport_Restart_Message,
                DeviceFirmwareStrings.LegacyImport_Restart_Button);

        public Task<bool> OfferFirmwareUpdateAsync()
            => ShowAsync(DeviceFirmwareStrings.LegacyImport_Header, DeviceFirmwareStrings.LegacyImport_Firmware_Message,
                DeviceFirmwareStrings.LegacyImport_Firmware_Button);

        /// <summary>
        /// The lambda returns true only to fit RunOnDispatcherAsync's generic signature. The value
        /// is discarded because the method returns a plain Task.
        /// </summary>
        public Task ShowNothingToImportAsync(string message)
            => RunOnDispatcherAsync(async () =>
            {
                await ShowDialogAsync(new ContentDialog
                {
                    Title = DeviceFirmwareStrings.LegacyImport_Nothing_Title,
                    Content = message,
                    CloseButtonText = CommonStrings.Close,
                    DefaultButton = ContentDialogButton.Close
                });

                return true;
            });

        public Task<bool> ConfirmImportAsync(IReadOnlyList<LegacySettingRow> rows)
        {
            // Checked synchronously before dispatching, so a null list throws to the caller rather
            // than faulting the returned task.
            ArgumentNullException.ThrowIfNull(rows);

            return RunOnDispatcherAsync(async () =>
            {
                var result = await ShowDialogAsync(new ContentDialog
                {
                    Title = DeviceFirmwareStrings.LegacyImport_Found_Title,
                    Content = BuildSettingsList(rows),
                    PrimaryButtonText = DeviceFirmwareStrings.LegacyImport_Found_Button,
                    PrimaryButtonAppearance = ControlAppearance.Primary,
                    CloseButtonText = CommonStrings.Cancel,
                    DefaultButton = ContentDialogButton.Primary
                });

                return result == ContentDialogResult.Primary;
            });
        }

        /// <remarks>
        /// A two-column grid of labels and values followed by a footnote. The text uses the
        /// theme's text brushes through resource references so it follows the active theme.
        /// </remarks>
        internal static FrameworkElement BuildSettingsList(IReadOnlyList<LegacySettingRow> rows)
        {
            // The label column sizes to its content, and the value column takes the remaining
            // width above the 360-unit minimum.
            var grid = new System.Windows.Controls.Grid { MinWidth = 360 };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Each row adds one grid row holding a label in column 0 and a value in column 1. An
            // empty list leaves only the footnote.
            for (var index = 0; index < rows.Count; index++)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

                var label = new System.Windows.Controls.TextBlock
                {
                    Text = rows[index].Label,
                    Margin = new Thickness(0, 0, 24, 8)
                };
                // SetResourceReference looks the brush up by key when the resource is resolved
                // rather than copying it now.
                label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

                System.Windows.Controls.Grid.SetRow(label, index);
                grid.Children.Add(label);

                var value = new System.Windows.Controls.TextBlock
                {
                    Text = rows[index].Value,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                value.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

                System.Windows.Controls.Grid.SetRow(value, index);
                // Labels stay in the default column 0, so only the value needs an explicit column.
                System.Windows.Controls.Grid.SetColumn(value, 1);
                grid.Children.Add(value);
            }

            var footnote = new System.Windows.Controls.TextBlock
            {
                Text = DeviceFirmwareStrings.LegacyImport_Found_NotImported,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            footnote.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");

            // The footnote sits below the grid and wraps, so long text does not widen the dialog.
            return new System.Windows.Controls.StackPanel { Children = { grid, footnote } };
        }

        private static async Task<T> RunOnDispatcherAsync<T>(Func<Task<T>> operation)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Runs inline when there is no application, as in code without WPF, or when the caller
            // is already on the dispatcher thread.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                return await operation();
            }

            // InvokeAsync on an async delegate produces a task of a task. Unwrap makes the caller
            // wait for the dialog to finish, not merely to start.
            return await dispatcher.InvokeAsync(operation).Task.Unwrap();
        }

        private Task<bool> ShowAsync(string title, string message, string affirmativeText)
            => RunOnDispatcherAsync(async () =>
            {
                var result = await ShowDialogAsync(new ContentDialog
                {
                    Title = title,
                    Content = message,
                    PrimaryButtonText = affirmativeText,
                    PrimaryButtonAppearance = ControlAppearance.Primary,
                    CloseButtonText = CommonStrings.Cancel,
                    DefaultButton = ContentDialogButton.Primary
                });

                return result == ContentDialogResult.Primary;
            });

        /// <summary>
        /// Every dialog in this class goes through here, so the InvalidOperationException handling
        /// applies to all the prompts.
        /// </summary>
        private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
        {
            try
            {
                return await _dialogs.ShowAsync(dialog, default);
            }
            catch (InvalidOperationException)
            {
                // A dialog that cannot be shown is treated as a dismissal.
                return ContentDialogResult.None;
            }
        }
    }
}
