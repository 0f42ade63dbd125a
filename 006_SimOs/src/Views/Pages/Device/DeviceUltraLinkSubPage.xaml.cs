/*
 * A WPF page that passes navigation and application-exit hooks to its view model, and scrolls the
 * nearest DynamicScrollViewer ancestor so the lighting panel's top comes into view when the view
 * model raises its lighting-editor-opened event. Entering the page registers it with the exit
 * coordinator and subscribes to that event. Leaving, suspending or releasing the page stops the
 * scroll and unsubscribes. A revision counter shared by these paths cancels any scroll already
 * queued on the dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls;
using SimOs.Services;
using SimOs.ViewModels;
using SimOs.ViewModels.Led;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using WpfUiButton = Wpf.Ui.Controls.Button;

namespace SimOs.Views.Pages.Device
{
    [INotifyPropertyChanged]
    [ServiceRegistration(Lifetime.Transient)]
    public partial class DeviceUltraLinkSubPage : SimOsPage, INavigableView<DeviceUltraLinkSubPageViewModel>, INavigationParameterAware, Wpf.Ui.Abstractions.Controls.INavigationAware, IExitParticipant
    {
        private readonly ApplicationExitCoordinator? _exitCoordinator;
        /// <summary>
        /// Incremented on every editor open and every stop; a queued scroll runs only if the value
        /// it captured is still current.
        /// </summary>
        private long _lightingScrollRevision;

        public DeviceUltraLinkSubPage(
            DeviceUltraLinkSubPageViewModel viewModel,
            ApplicationExitCoordinator? exitCoordinator = null)
        {
            ViewModel = viewModel;
            _exitCoordinator = exitCoordinator;
            // The page is its own DataContext, so XAML bindings reach the view model through the
            // ViewModel property.
            DataContext = this;
            InitializeComponent();
        }

        [ObservableProperty]
        public partial DeviceUltraLinkSubPageViewModel ViewModel { get; set; }

        /// <summary>
        /// An unsaved lighting draft is what the exit coordinator treats as unsaved changes for
        /// this page.
        /// </summary>
        bool IExitParticipant.HasUnsavedChanges => ViewModel.HasLightingDraft;

        Task<bool> IExitParticipant.ConfirmExitAsync() => ViewModel.ConfirmLightingLeaveAsync();

        public Task<bool> CanNavigateAwayAsync() => ViewModel.ConfirmLightingLeaveAsync();

        public Task OnNavigatedToAsync()
        {
            RegisterLightingPage();
            return Task.CompletedTask;
        }

        public async Task OnNavigatedToAsync(object parameter)
        {
            RegisterLightingPage();
            ViewModel.DeviceViewModel = parameter as DeviceViewModel;
            await ViewModel.InitializeAsync();
        }

        public async Task OnNavigatedFromAsync()
        {
            StopLightingScroll();
            await ViewModel.CleanupAsync();
            // Runs after cleanup so the page leaves the exit coordinator and the lighting state is
            // released last.
            ReleaseRetainedState();
        }

        public Task SuspendForRetainedNavigationAsync()
        {
            StopLightingScroll();
            return ViewModel.SuspendLightingForRetainedNavigationAsync();
        }

        public void ReleaseRetainedState()
        {
            StopLightingScroll();
            _exitCoordinator?.Unregister(this);
            ViewModel.ReleaseLightingState();
        }

        private void RegisterLightingPage()
        {
            _exitCoordinator?.Register(this);
            // Removing before adding keeps a single subscription, even when navigation enters the
            // page more than once.
            ViewModel.LightingEditorOpened -= OnLightingEditorOpened;
            ViewModel.LightingEditorOpened += OnLightingEditorOpened;
        }

        private void StopLightingScroll()
        {
            // Bumping the revision makes any callback already queued by BeginInvoke return at its
            // first check.
            _lightingScrollRevision++;
            ViewModel.LightingEditorOpened -= OnLightingEditorOpened;
        }

        private void OnLightingEditorOpened(object? sender, EventArgs e)
        {
            var revision = ++_lightingScrollRevision;
            // Captured so the callback skips the scroll if another editor instance has replaced
            // this one meanwhile.
            var editor = ViewModel.LightingEditor;
            // Deferred to Loaded priority so the panel is laid out before its position is
            // measured.
            Dispatcher.BeginInvoke(() =>
            {
                if (revision != _lightingScrollRevision
                    || !IsLoaded
                    || !IsVisible
                    || !ViewModel.IsLightingEditorOpen
                    || !ReferenceEquals(editor, ViewModel.LightingEditor))
                {
                    return;
                }
                var panel = UltraLinkEditHost.UltraLinkLightingPanel;
                panel.UpdateLayout();
                for (DependencyObject? parent = VisualTreeHelper.GetParent(panel);
                    parent != null;
                    parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is DynamicScrollViewer scrollViewer)
                    {
                        var top = panel.TranslatePoint(new Point(0, 0), scrollViewer);
                        // Example: an offset of 200 with the panel top 150 below the viewport
                        // gives 350, clamped to [0, ScrollableHeight], so a panel near the end
                        // scrolls only as far as it can.
                        var target = Math.Clamp(
                            scrollViewer.VerticalOffset + top.Y,
                            0,
                            scrollViewer.ScrollableHeight);
                        scrollViewer.ScrollToVerticalOffset(target);
                        // Only the nearest DynamicScrollViewer ancestor is scrolled.
                        break;
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
