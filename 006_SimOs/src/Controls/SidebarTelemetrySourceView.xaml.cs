/*
 * Code-behind for a view whose picker is refreshed from the view model both when the view loads
 * and each time it is opened. Option and turn-on clicks close the picker first, then start the
 * matching view-model command. The picker's Closed event records a timestamp, and a source click
 * within the guard window of it is ignored, so a click arriving just as the picker closes does not
 * reopen it straight away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SimOs.ViewModels;

namespace SimOs.Controls;

public partial class SidebarTelemetrySourceView
{
    /// <summary>
    /// Guard window in milliseconds. It is compared against Environment.TickCount64 differences, so
    /// 250 means a source click up to 249 ms after Closed is swallowed.
    /// </summary>
    private const long ReopenGuardMilliseconds = 250;
    private long? _closedAt;

    public SidebarTelemetrySourceView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        SidebarTelemetryPicker.Closed += OnPickerClosed;
    }

    private SidebarTelemetrySourceViewModel? Source => DataContext as SidebarTelemetrySourceViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Source?.Refresh();
    }

    private void OnPickerClosed(object? sender, EventArgs e)
    {
        _closedAt = Environment.TickCount64;
    }

    private void OnSourceClick(object sender, RoutedEventArgs e)
    {
        // Example: if the picker closed at tick 10,000, a click at tick 10,200 (200 < 250)
        // returns, but a click at 10,300 opens it. A null _closedAt never blocks.
        if (_closedAt is { } closedAt && Environment.TickCount64 - closedAt < ReopenGuardMilliseconds)
        {
            return;
        }

        Source?.Refresh();
        SidebarTelemetryPicker.IsOpen = true;
    }

    private void ClosePicker()
    {
        SidebarTelemetryPicker.IsOpen = false;
        // Clearing happens after closing, so a close made from code here never blocks the next
        // source click.
        _closedAt = null;
    }

    private void OnOptionClick(object sender, RoutedEventArgs e)
    {
        ClosePicker();
        if (sender is FrameworkElement element &&
            element.DataContext is SidebarTelemetrySourceOption option)
        {
            Source?.SelectSourceCommand.ExecuteAsync(option.Key);
        }
    }

    private void OnTurnOnClick(object sender, RoutedEventArgs e)
    {
        ClosePicker();
        Source?.TurnOnCommand.ExecuteAsync(null);
    }
}
