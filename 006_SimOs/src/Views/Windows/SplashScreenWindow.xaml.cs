using System;
using System.Windows;
using System.Windows.Controls;

using SimOs.Helpers;
using SimOs.Models;
using SimOs.ViewModels;

namespace SimOs.Views.Windows;

/// <summary>
///     The <see cref="SplashScreenWindow"/> define the startup screen this software, giving user feedback on the
///     loading progress while this software starts.
/// </summary>
public partial class SplashScreenWindow
{
    public SplashScreenWindow(SplashScreenViewModel viewModel)
    {
        // The Progress is created on the UI thread, so reports posted from background loading code
        // run the handler there.
        _progress = new Progress<ProgressReport>();
        _progress.ProgressChanged += ProgressOnProgressChanged;
        ViewModel = viewModel;
        ViewModel.Progress = _progress;
        // The bindings go through the window itself, for example ViewModel.X, rather than through
        // the view model directly.
        DataContext = this; // required for all data binding to work
        InitializeComponent();
    }

    /// <summary>
    ///     Gets the <see cref="SplashScreenViewModel"/> that this window is bound to.
    /// </summary>
    public SplashScreenViewModel ViewModel { get; }

    private void ProgressOnProgressChanged(object? sender, ProgressReport e)
    {
        ProgressContainer.Visibility = e.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgressBar.IsIndeterminate = e.IsIndeterminate;
        // The tolerance skips reassigning Maximum when only rounding differs.
        if (Math.Abs(UpdateProgressBar.Maximum - e.Total) > 0.0001)
        {
            UpdateProgressBar.Maximum = e.Total;
        }

        // Value is set after Maximum, because ProgressBar coerces Value into the range that
        // Maximum allows.
        UpdateProgressBar.Value = e.Current;
        UpdateLeftText.Text = e.LeftText;
        UpdateRightText.Text = e.RightText;
    }

    private readonly Progress<ProgressReport> _progress;

    /// <summary>
    /// The bitmap is reloaded whenever the size changes, so it is decoded at the size it is shown.
    /// </summary>
    private void BackgroundImageOnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var image = (Image)sender;
        double width = image.ActualWidth;
        double height = image.ActualHeight;
        image.Source = BitmapHelper.LoadOptimizedBitmap("pack://application:,,,/LandeTor;component/Assets/splash-simos.png", width, height, this);
    }

    /// <summary>
    /// Loaded is handled too, so the image has a source once its first real size is known.
    /// </summary>
    private void BackgroundImageOnLoaded(object sender, RoutedEventArgs e)
    {
        var image = (Image)sender;
        double width = image.ActualWidth;
        double height = image.ActualHeight;
        image.Source = BitmapHelper.LoadOptimizedBitmap("pack://application:,,,/LandeTor;component/Assets/splash-simos.png", width, height, this);
    }
}
