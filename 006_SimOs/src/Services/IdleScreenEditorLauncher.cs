/*
 * Opens an editor window for one idle-screen document. Its view model gets the shared library, a
 * resolution option built from the device's pixel size, and a file-picker callback. The window is
 * parented to the main window when possible, registered with the exit coordinator if one was
 * supplied, and then displayed through ShowWindow.
 */
using SimOs.Core.Display.IdleScreens;
using SimOs.ViewModels.IdleScreens;
using SimOs.Views.Windows;
using System.Windows;

namespace SimOs.Services
{
    [ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IIdleScreenEditorLauncher))]
    public sealed class IdleScreenEditorLauncher : IIdleScreenEditorLauncher
    {
        private readonly IdleScreenLibrary _library;
        /// <summary>
        /// Optional; when it is null, the editor window is shown without being tracked.
        /// </summary>
        private readonly ApplicationExitCoordinator? _exitCoordinator;

        // Seam so tests can stub window display; production shows the window normally.
        internal Action<Window> ShowWindow { get; set; } = window => window.Show();

        public IdleScreenEditorLauncher(IdleScreenLibrary library, ApplicationExitCoordinator? exitCoordinator = null)
        {
            _library = library;
            _exitCoordinator = exitCoordinator;
        }

        /// <summary>
        /// Each call builds a new view model and window, so repeated calls open separate editors.
        /// </summary>
        public void Open(IdleScreenDocument screen, int deviceWidth, int deviceHeight)
        {
            var viewModel = new IdleScreenEditorViewModel(
                _library,
                screen,
                IdleScreenResolutionOption.ForDevice(deviceWidth, deviceHeight),
                PickImage);

            var window = new IdleScreenEditorWindow(viewModel);

            // Application.Current is null when no WPF application is running, and then the window
            // opens without an owner.
            var parent = Application.Current?.MainWindow;
            // WPF rejects an owner that has never been shown and rejects a window owning itself,
            // so Owner is set only for a visible main window that is a different window.
            if (parent is not null && parent.IsVisible && !ReferenceEquals(parent, window))
            {
                window.Owner = parent;
            }

            _exitCoordinator?.Track(window);

            ShowWindow(window);
        }

        /// <summary>
        /// Passed to the view model as a callback. It returns the chosen file path, or null when
        /// the dialog is cancelled.
        /// </summary>
        private static string? PickImage()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Resources.Strings.DeviceDisplayStrings.IdleEditor_ImagePicker_Title,
                Filter = Resources.Strings.DeviceDisplayStrings.IdleEditor_ImagePicker_Filter,
                CheckFileExists = true
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as a selection.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
