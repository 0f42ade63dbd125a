/*
 * Closes an open ComboBox dropdown when the things around it move. With the attached flag set,
 * each opening builds a HostSubscription. It hooks ScrollChanged on every ScrollViewer ancestor
 * and the owning window's Deactivated, LocationChanged and SizeChanged events, and any of these
 * sets IsDropDownOpen to false. The subscription is stored in a private attached property and is
 * disposed on close, unload, flag change or reopening, so one ComboBox holds at most one live
 * subscription.
 */
namespace SimOs.Controls.Behaviors;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Closes a descendant-portaled ComboBox dropdown popup when its host scrolls or resizes.
/// </summary>
public static class ComboBoxDismissBehavior
{
    public static readonly DependencyProperty ClosesOnHostChangeProperty = DependencyProperty.RegisterAttached(
        "ClosesOnHostChange",
        typeof(bool),
        typeof(ComboBoxDismissBehavior),
        new PropertyMetadata(false, OnClosesOnHostChangeChanged));

    /// <summary>
    /// Holds the live HostSubscription for each ComboBox, so the static handlers can find and
    /// dispose the subscription from the last opening.
    /// </summary>
    private static readonly DependencyProperty SubscriptionProperty = DependencyProperty.RegisterAttached(
        "Subscription",
        typeof(HostSubscription),
        typeof(ComboBoxDismissBehavior));

    public static bool GetClosesOnHostChange(DependencyObject element) => (bool)element.GetValue(ClosesOnHostChangeProperty);

    public static void SetClosesOnHostChange(DependencyObject element, bool value) => element.SetValue(ClosesOnHostChangeProperty, value);

    private static void OnClosesOnHostChangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox comboBox)
        {
            return;
        }

        // Detaching first means that toggling the flag, or setting it to true twice, never leaves
        // duplicate handlers. Removing a handler that is not attached does nothing.
        comboBox.DropDownOpened -= OnDropDownOpened;
        comboBox.DropDownClosed -= OnDropDownClosed;
        comboBox.Unloaded -= OnUnloaded;
        Unsubscribe(comboBox);

        if ((bool)e.NewValue)
        {
            comboBox.DropDownOpened += OnDropDownOpened;
            comboBox.DropDownClosed += OnDropDownClosed;
            comboBox.Unloaded += OnUnloaded;
        }
    }

    private static void OnDropDownOpened(object? sender, EventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        Unsubscribe(comboBox);
        comboBox.SetValue(SubscriptionProperty, HostSubscription.Create(comboBox));
    }

    private static void OnDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            Unsubscribe(comboBox);
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            Unsubscribe(comboBox);
        }
    }

    private static void Unsubscribe(ComboBox comboBox)
    {
        if (comboBox.GetValue(SubscriptionProperty) is HostSubscription subscription)
        {
            subscription.Dispose();
            // Clearing the value returns it to null, so a later Unsubscribe call on the same
            // ComboBox does nothing.
            comboBox.ClearValue(SubscriptionProperty);
        }
    }

    private sealed class HostSubscription : IDisposable
    {
        private readonly ComboBox comboBox;
        private readonly Window? window;
        private readonly List<ScrollViewer> scrollViewers = [];

        private HostSubscription(ComboBox comboBox)
        {
            this.comboBox = comboBox;
            this.window = Window.GetWindow(comboBox);

            // Walks up to the root of the visual tree and hooks every enclosing ScrollViewer, not
            // only the nearest one, so scrolling any outer viewer closes the dropdown.
            for (DependencyObject? parent = VisualTreeHelper.GetParent(comboBox); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is not ScrollViewer scrollViewer)
                {
                    continue;
                }

                scrollViewer.ScrollChanged += this.OnScrollChanged;
                this.scrollViewers.Add(scrollViewer);
            }

            if (this.window is not null)
            {
                this.window.Deactivated += this.OnWindowChanged;
                this.window.LocationChanged += this.OnWindowChanged;
                this.window.SizeChanged += this.OnWindowSizeChanged;
            }
        }

        public static HostSubscription Create(ComboBox comboBox) => new(comboBox);

        public void Dispose()
        {
            foreach (ScrollViewer scrollViewer in this.scrollViewers)
            {
                scrollViewer.ScrollChanged -= this.OnScrollChanged;
            }

            scrollViewers.Clear();

            if (this.window is not null)
            {
                this.window.Deactivated -= this.OnWindowChanged;
                this.window.LocationChanged -= this.OnWindowChanged;
                this.window.SizeChanged -= this.OnWindowSizeChanged;
            }
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles, so a ScrollViewer nested inside a hooked one also reaches
            // this handler. Only changes whose original source is one of the hooked ancestors
            // count. Events where both deltas are zero are ignored, such as when only the extent
            // or viewport size changes.
            if (e.OriginalSource is ScrollViewer scrollViewer &&
                this.scrollViewers.Contains(scrollViewer) &&
                (e.VerticalChange != 0 || e.HorizontalChange != 0))
            {
                Close();
            }
        }

        private void OnWindowChanged(object? sender, EventArgs e) => Close();

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => Close();

        /// <summary>
        /// SetCurrentValue leaves any binding on IsDropDownOpen in place. Closing raises
        /// DropDownClosed, which disposes this subscription through Unsubscribe.
        /// </summary>
        private void Close() => comboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
    }
}
