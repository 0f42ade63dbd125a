/*
 * A WPF user control that lets the user search a property registry and choose one property name,
 * showing optional leading entries above fuzzy-matched registry results. Each keystroke restarts a
 * 120 ms debounce timer, and its tick rebuilds the result list. Focus, arrow keys, Enter, Escape
 * and clicks drive highlighting, selection and closing of the popup. The _isUpdatingSelection flag
 * is shared between the text-changed handler and the selected-name callback, so writing a label
 * into the search box neither starts a search nor relabels again. A window-level PreviewMouseDown
 * handler is attached on focus and detached when the popup closes or the control unloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Data;
using PropertyMetadata = System.Windows.PropertyMetadata;

namespace SimOs.Controls.Designer
{
    /// <summary>
    /// Property picker control: a searchable dropdown with fuzzy search,
    /// grouped results, value previews, and keyboard navigation.
    /// </summary>
    public partial class PropertyPickerControl : UserControl
    {
        /// <summary>
        /// Set while the control writes the search box text or the selected name itself;
        /// OnSearchTextChanged and OnSelectedPropertyNameChanged check it, so these writes neither
        /// start a search nor overwrite the label just written.
        /// </summary>
        private bool _isUpdatingSelection;
        /// <summary>
        /// Created on the first keystroke and reused after that; stopped on unload so a pending
        /// tick cannot rebuild results afterwards.
        /// </summary>
        private DispatcherTimer _searchDebounce;
        /// <summary>
        /// The window that currently carries the outside-click handler, or null; Attach uses it to
        /// avoid subscribing twice, and Detach uses it to unsubscribe from that same window.
        /// </summary>
        private Window _outsideClickWindow;
        /// <summary>
        /// Index into _currentResults of the keyboard-highlighted row; -1 means no row, and
        /// UpdateResults resets it to -1 whenever it rebuilds the list.
        /// </summary>
        private int _highlightedIndex = -1;
        /// <summary>
        /// The rows being shown: leading entries first, then registry matches. Enter and the arrow
        /// keys index into this list.
        /// </summary>
        private List<PropertyResultItem> _currentResults = new();

        public PropertyPickerControl()
        {
            InitializeComponent();
            // The popup can close in several ways (Escape, a selection, an outside click, losing
            // focus); this one handler detaches the window hook for all of them.
            ResultsPopup.Closed += OnResultsPopupClosed;
            Unloaded += OnUnloaded;
        }

        private void OnResultsPopupClosed(object sender, EventArgs e)
        {
            DetachOutsideClickHandler();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _searchDebounce?.Stop();
            DetachOutsideClickHandler();
        }

        /// <summary>
        /// The property registry providing all metadata for search and grouping.
        /// </summary>
        public PropertyRegistry PropertyRegistry
        {
            get => (PropertyRegistry)GetValue(PropertyRegistryProperty);
            set => SetValue(PropertyRegistryProperty, value);
        }
        /// <summary>
        /// Changing the registry refreshes open results, the shown label and the advisory state.
        /// </summary>
        public static readonly DependencyProperty PropertyRegistryProperty =
            DependencyProperty.Register(
                nameof(PropertyRegistry),
                typeof(PropertyRegistry),
                typeof(PropertyPickerControl),
                new PropertyMetadata(null, OnRegistryOrFilterChanged));

        /// <summary>
        /// The currently selected property name (two-way bindable).
        /// </summary>
        public string SelectedPropertyName
        {
            get => (string)GetValue(SelectedPropertyNameProperty);
            set => SetValue(SelectedPropertyNameProperty, value);
        }
        /// <summary>
        /// BindsTwoWayByDefault lets a plain binding receive selections made through
        /// SetCurrentValue in SelectResult without setting Mode.
        /// </summary>
        public static readonly DependencyProperty SelectedPropertyNameProperty =
            DependencyProperty.Register(
                nameof(SelectedPropertyName),
                typeof(string),
                typeof(PropertyPickerControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedPropertyNameChanged));

        /// <summary>
        /// Optional lookup for resolving live simulator values (numeric).
        /// Used to show current value in the preview area.
        /// </summary>
        public Func<string, double?> NumericLookup
        {
            get => (Func<string, double?>)GetValue(NumericLookupProperty);
            set => SetValue(NumericLookupProperty, value);
        }
        /// <summary>
        /// Has no change callback; a new lookup takes effect the next time UpdateResults builds
        /// rows.
        /// </summary>
        public static readonly DependencyProperty NumericLookupProperty =
            DependencyProperty.Register(
                nameof(NumericLookup),
                typeof(Func<string, double?>),
                typeof(PropertyPickerControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Optional lookup for resolving live simulator string values.
        /// </summary>
        public Func<string, string> StringLookup
        {
            get => (Func<string, string>)GetValue(StringLookupProperty);
            set => SetValue(StringLookupProperty, value);
        }
        public static readonly DependencyProperty StringLookupProperty =
            DependencyProperty.Register(
                nameof(StringLookup),
                typeof(Func<string, string>),
                typeof(PropertyPickerControl),
                new PropertyMetadata(null));

        /// <summary>
        /// When set to "numeric", only numeric properties appear in results.
        /// When set to "boolean", only non-numeric (string) properties appear.
        /// When null or any other value, all properties are shown.
        /// </summary>
        public string TypeFilter
        {
            get => (string)GetValue(TypeFilterProperty);
            set => SetValue(TypeFilterProperty, value);
        }
        public static readonly DependencyProperty TypeFilterProperty =
            DependencyProperty.Register(
                nameof(TypeFilter),
                typeof(string),
                typeof(PropertyPickerControl),
                new PropertyMetadata(null, OnRegistryOrFilterChanged));

        /// <summary>
        /// Optional non-telemetry choices rendered in a separated section above telemetry results.
        /// </summary>
        public IReadOnlyList<PropertyPickerEntry> LeadingEntries
        {
            get => (IReadOnlyList<PropertyPickerEntry>)GetValue(LeadingEntriesProperty);
            set => SetValue(LeadingEntriesProperty, value);
        }
        public static readonly DependencyProperty LeadingEntriesProperty =
            DependencyProperty.Register(nameof(LeadingEntries),
                typeof(IReadOnlyList<PropertyPickerEntry>),
                typeof(PropertyPickerControl),
                new PropertyMetadata(null, OnLeadingEntriesChanged));

        /// <summary>
        /// Optional curated property allowlist. Search/fuzzy/all results are limited
        /// to this set while leading actions remain visible.
        /// </summary>
        public IReadOnlyCollection<string> AllowedProperties
        {
            get => (IReadOnlyCollection<string>)GetValue(AllowedPropertiesProperty);
            set => SetValue(AllowedPropertiesProperty, value);
        }
        public static readonly DependencyProperty AllowedPropertiesProperty =
            DependencyProperty.Register(nameof(AllowedProperties),
                typeof(IReadOnlyCollection<string>),
                typeof(PropertyPickerControl),
                new PropertyMetadata(null, OnRegistryOrFilterChanged));

        /// <summary>
        /// When true, gaining focus populates the popup with all matching properties
        /// immediately instead of waiting for typed input.
        /// </summary>
        public bool ListsAllOnFocus
        {
            get => (bool)GetValue(ListsAllOnFocusProperty);
            set => SetValue(ListsAllOnFocusProperty, value);
        }
        /// <summary>
        /// Read only in OnSearchGotFocus, so changing it while the box has focus waits until the
        /// next focus.
        /// </summary>
        public static readonly DependencyProperty ListsAllOnFocusProperty =
            DependencyProperty.Register(nameof(ListsAllOnFocus),
                typeof(bool),
                typeof(PropertyPickerControl),
                new PropertyMetadata(false));

        /// <summary>
        /// Placeholder text shown in the search box when no selection is made.
        /// </summary>
        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(
                nameof(PlaceholderText),
                typeof(string),
                typeof(PropertyPickerControl),
                new PropertyMetadata("Search properties..."));

        /// <summary>
        /// Routed event fired when the user selects a property.
        /// </summary>
        public static readonly RoutedEvent PropertySelectedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(PropertySelected),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(PropertyPickerControl));

        /// <summary>
        /// The event bubbles, so ancestors can handle selections from any picker below them.
        /// </summary>
        public event RoutedEventHandler PropertySelected
        {
            add => AddHandler(PropertySelectedEvent, value);
            remove => RemoveHandler(PropertySelectedEvent, value);
        }

        /// <summary>
        /// Shared callback for PropertyRegistry, TypeFilter and AllowedProperties, and also called
        /// from OnLeadingEntriesChanged. Results are rebuilt only while the popup is open;
        /// otherwise the next focus or keystroke builds them.
        /// </summary>
        private static void OnRegistryOrFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PropertyPickerControl ctrl)
            {
                return;
            }

            if (ctrl.ResultsPopup.IsOpen)
            {
                ctrl.UpdateResults(ctrl.SearchBox.Text);
            }

            // Only a registry change can alter a registry label. For example, a name selected
            // before the registry is bound shows as the raw name until the registry arrives, and
            // it is relabeled here.
            if (e.Property == PropertyRegistryProperty)
            {
                var selected = ctrl.SelectedPropertyName;
                if (!string.IsNullOrEmpty(selected))
                {
                    ctrl.ApplySelectedPropertyLabel(selected);
                }
            }

            ctrl.UpdateAdvisory();
        }

        /// <summary>
        /// Moves PropertyChanged subscriptions from the old list to the new one, so label edits on
        /// entries still in use reach OnLeadingEntryChanged and no handler stays on a replaced
        /// list.
        /// </summary>
        private static void OnLeadingEntriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PropertyPickerControl ctrl)
            {
                return;
            }

            if (e.OldValue is IReadOnlyList<PropertyPickerEntry> previousEntries)
            {
                foreach (PropertyPickerEntry entry in previousEntries)
                {
                    entry.PropertyChanged -= ctrl.OnLeadingEntryChanged;
                }
            }

            if (e.NewValue is IReadOnlyList<PropertyPickerEntry> entries)
            {
                foreach (PropertyPickerEntry entry in entries)
                {
                    entry.PropertyChanged += ctrl.OnLeadingEntryChanged;
                }
            }

            // The args passed here carry LeadingEntriesProperty, so the registry-only label branch
            // in that callback is skipped; the label is applied just below instead.
            OnRegistryOrFilterChanged(d, e);

            var selected = ctrl.SelectedPropertyName;
            if (!string.IsNullOrEmpty(selected))
            {
                ctrl.ApplySelectedPropertyLabel(selected);
            }
        }

        /// <summary>
        /// Fires for any property change on any subscribed entry, but relabels only when the
        /// entry's Value is the current selection.
        /// </summary>
        private void OnLeadingEntryChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is PropertyPickerEntry entry && entry.Value == SelectedPropertyName)
            {
                ApplySelectedPropertyLabel(entry.Value);
            }
        }

        private PropertyPickerEntry FindLeadingEntry(string name)
        {
            IReadOnlyList<PropertyPickerEntry> entries = LeadingEntries;
            if (entries is null)
            {
                return null;
            }

            // Compares Value with ordinal string equality; if two entries share a Value, the first
            // one in the list wins.
            return entries.FirstOrDefault(entry => entry.Value == name);
        }

        /// <summary>
        /// The advisory is refreshed before the guard, so it also follows selections made inside
        /// SelectResult. During SelectResult the guard keeps this callback from overwriting the
        /// label already written. When the name is set from outside to null or empty, the search
        /// box is cleared.
        /// </summary>
        private static void OnSelectedPropertyNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PropertyPickerControl ctrl)
            {
                return;
            }

            ctrl.UpdateAdvisory();

            if (ctrl._isUpdatingSelection)
            {
                return;
            }

            if (e.NewValue is string name && !string.IsNullOrEmpty(name))
            {
                ctrl.ApplySelectedPropertyLabel(name);
            }
            else
            {
                ctrl.SearchBox.SetCurrentValue(TextBox.TextProperty, string.Empty);
            }
        }

        /// <summary>
        /// The advisory is on when the name is non-empty, is not a leading entry, and ResolveSlot
        /// returns a negative slot. If there is no registry, the lifted comparison null &lt; 0 is
        /// false, so no advisory is shown.
        /// </summary>
        private void UpdateAdvisory()
        {
            string name = SelectedPropertyName;
            bool advisory = !string.IsNullOrEmpty(name)
                && FindLeadingEntry(name) is null
                && PropertyRegistry?.ResolveSlot(name) < 0;
            SimOs.Controls.Validation.AtlasValidation.SetIsAdvisory(SearchBox, advisory);
            SimOs.Controls.Validation.AtlasValidation.SetAdvisoryMessage(
                SearchBox,
                advisory ? SimOs.Resources.Strings.ValidationStrings.Advisory_UnknownTelemetryPath : string.Empty);
        }

        /// <summary>
        /// Label priority is leading entry label, then registry metadata label, then the raw name.
        /// The flag suppresses the TextChanged search, and finally clears it even if the write
        /// throws.
        /// </summary>
        private void ApplySelectedPropertyLabel(string name)
        {
            string label = FindLeadingEntry(name)?.Label
                ?? PropertyRegistry?.GetMetadata(name)?.Label
                ?? name;

            _isUpdatingSelection = true;
            try
            {
                SearchBox.SetCurrentValue(TextBox.TextProperty, label);
            }
            finally
            {
                _isUpdatingSelection = false;
            }
        }

        /// <summary>
        /// Typing that only writes the selected label is ignored here because of the flag checked
        /// below.
        /// </summary>
        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSelection)
            {
                return;
            }

            // Each keystroke restarts the timer, so a search runs only after a 120 ms pause. For
            // example, typing "rpm" quickly gives one UpdateResults call instead of three.
            _searchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            // Removing the handler before adding it keeps exactly one Tick subscription, however
            // many keystrokes arrive.
            _searchDebounce.Tick -= OnSearchDebounceTick;
            _searchDebounce.Tick += OnSearchDebounceTick;
            _searchDebounce.Stop();
            _searchDebounce.Start();

            // The popup opens at once, while its contents still show the previous results until
            // the debounce tick fires.
            if (!ResultsPopup.IsOpen)
            {
                ResultsPopup.SetCurrentValue(Popup.IsOpenProperty, true);
            }
        }

        private void OnSearchDebounceTick(object sender, EventArgs e)
        {
            // Stopping makes the timer fire once per pause instead of repeating every 120 ms.
            _searchDebounce?.Stop();
            UpdateResults(SearchBox.Text);
        }

        private void OnSearchGotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting all the text means the first keystroke replaces the shown label instead of
            // appending to it.
            SearchBox.SelectAll();
            // With ListsAllOnFocus the query is empty instead of the label currently shown in the
            // box.
            UpdateResults(ListsAllOnFocus ? string.Empty : SearchBox.Text);
            ResultsPopup.SetCurrentValue(Popup.IsOpenProperty, true);
            AttachOutsideClickHandler();
        }

        /// <summary>
        /// Returns early when already subscribed to the same window; otherwise moves the
        /// subscription. A control that is not inside a window gets no handler.
        /// </summary>
        private void AttachOutsideClickHandler()
        {
            var window = Window.GetWindow(this);
            if (window == _outsideClickWindow)
            {
                return;
            }

            DetachOutsideClickHandler();
            if (window is null)
            {
                return;
            }

            window.PreviewMouseDown += OnPreviewMouseDownOutsidePopup;
            _outsideClickWindow = window;
        }

        private void DetachOutsideClickHandler()
        {
            if (_outsideClickWindow is null)
            {
                return;
            }

            _outsideClickWindow.PreviewMouseDown -= OnPreviewMouseDownOutsidePopup;
            _outsideClickWindow = null;
        }

        /// <summary>
        /// Runs in the window's preview phase, before the clicked element handles the click. A
        /// click inside this control or inside the popup content keeps the popup open; anything
        /// else closes it. If the popup is already closed, the handler only removes itself.
        /// </summary>
        private void OnPreviewMouseDownOutsidePopup(object sender, MouseButtonEventArgs e)
        {
            if (!ResultsPopup.IsOpen)
            {
                DetachOutsideClickHandler();
                return;
            }

            if (e.OriginalSource is DependencyObject originalSource)
            {
                if (IsDescendantOf(originalSource, this) || IsDescendantOf(originalSource, ResultsPopup.Child))
                {
                    return;
                }
            }

            ResultsPopup.SetCurrentValue(Popup.IsOpenProperty, false);
            DetachOutsideClickHandler();
        }

        /// <summary>
        /// Walks up from child and returns true if it reaches ancestor, including when child is the
        /// ancestor itself. A null ancestor, such as a popup with no Child, gives false.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
        {
            if (ancestor is null)
            {
                return false;
            }

            for (DependencyObject current = child; current is not null; current = GetParent(current))
            {
                if (current == ancestor)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements such as
        /// content elements use their logical parent. Visuals fall back to the logical parent where
        /// the visual chain ends, so the walk can continue upward past that point.
        /// </summary>
        private static DependencyObject GetParent(DependencyObject current)
        {
            if (current is not Visual && current is not System.Windows.Media.Media3D.Visual3D)
            {
                return LogicalTreeHelper.GetParent(current);
            }

            return VisualTreeHelper.GetParent(current)
                ?? LogicalTreeHelper.GetParent(current);
        }

        private void OnSearchLostFocus(object sender, RoutedEventArgs e)
        {
            // Deferred at Background priority so the check runs after focus has moved to its new
            // target. The popup stays open if focus moved elsewhere inside this control or the
            // mouse is over the popup, for example while a result row is being clicked.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsKeyboardFocusWithin && !ResultsPopup.IsMouseOver)
                {
                    ResultsPopup.SetCurrentValue(Popup.IsOpenProperty, false);
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Marking these keys handled keeps the TextBox from acting on them as well. Escape closes
        /// the popup without changing the selection.
        /// </summary>
        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    MoveHighlight(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveHighlight(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    // If the user types and never presses an arrow key, the index is -1, so Enter
                    // picks row 0. With no rows, Enter does nothing but is still marked handled.
                    if (_highlightedIndex >= 0 && _highlightedIndex < _currentResults.Count)
                    {
                        SelectResult(_currentResults[_highlightedIndex]);
                    }
                    else if (_currentResults.Count > 0)
                    {
                        SelectResult(_currentResults[0]);
                    }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    ResultsPopup.SetCurrentValue(Popup.IsOpenProperty, false);
                    e.Handled = true;
                    break;
            }
        }

        private void OnResultItemClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked row's DataContext is the PropertyResultItem bound to it; clicks on
            // anything else are left unhandled.
            if (sender is FrameworkElement fe && fe.DataContext is PropertyResultItem item)
            {
                SelectResult(item);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The text is written before the name, both under the flag, so no search starts and the
        /// selected-name callback does not overwrite item.Label. SetCurrentValue keeps any binding
        /// in place, so a two-way binding receives the name. The event is raised after the popup
        /// has closed.
        /// </summary>
        private void SelectResult(PropertyResultItem item)
        {
            _isUpdatingSelection = true;
            try
            {
                SearchBox.SetCurrentValue(TextBox.TextProperty, item.Label);
                SetCurrentValue(SelectedPropertyNameProperty, item.Name);
            }
            finally
            {
                _isUpdatingSelection = false;
            }

            ResultsPopup.SetCurrentValue(Popup.IsOpenProperty, false);
            RaiseEvent(new RoutedEventArgs(PropertySelectedEvent, this));
        }

        private void MoveHighlight(int delta)
        {
            if (_currentResults.Count == 0)
            {
                return;
            }

            if (_highlightedIndex >= 0 && _highlightedIndex < _currentResults.Count)
            {
                // Clears the old row's flag so at most one row is marked as highlighted.
                _currentResults[_highlightedIndex].IsHighlighted = false;
            }

            // The index wraps at both ends. With 5 rows, Down from -1 gives 0, Up from -1 gives -2
            // and then 4, and Down from 4 gives 5 and then 0.
            _highlightedIndex += delta;
            if (_highlightedIndex < 0)
            {
                _highlightedIndex = _currentResults.Count - 1;
            }
            else if (_highlightedIndex >= _currentResults.Count)
            {
                _highlightedIndex = 0;
            }

            _currentResults[_highlightedIndex].IsHighlighted = true;
            ScrollHighlightedIntoView();
        }

        private void ScrollHighlightedIntoView()
        {
            if (_highlightedIndex < 0 || _highlightedIndex >= _currentResults.Count)
            {
                return;
            }

            // Layout is updated first so a container exists for the new index. The container can
            // still be null, for example for a row that has not been generated, and then nothing
            // scrolls.
            ResultsList.UpdateLayout();
            var container = ResultsList.ItemContainerGenerator.ContainerFromIndex(_highlightedIndex) as FrameworkElement;
            if (container is not null)
            {
                container.BringIntoView();
                ResultsList.UpdateLayout();
            }
        }

        private void UpdateResults(string query)
        {
            PropertyRegistry registry = PropertyRegistry;
            if (registry is null)
            {
                _currentResults = new List<PropertyResultItem>();
                ResultsList.SetCurrentValue(ItemsControl.ItemsSourceProperty, null);
                ResultsScrollViewer.ScrollToTop();
                EmptyState.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
                return;
            }

            var searchable = new List<FuzzyMatcher.SearchableProperty>();
            foreach (SimOs.Core.Dashboard.Data.PropertyMetadata meta in registry.AllProperties)
            {
                if (!PassesTypeFilter(meta))
                {
                    continue;
                }

                // The allowlist uses the collection's own Contains on meta.Name, after the type
                // filter has been applied.
                if (AllowedProperties is not null && !AllowedProperties.Contains(meta.Name))
                {
                    continue;
                }

                searchable.Add(new FuzzyMatcher.SearchableProperty(
                    meta.Name, meta.Label, meta.Category, meta.Description));
            }

            IReadOnlyList<FuzzyMatcher.SearchResult> searchResults = FuzzyMatcher.Search(query, searchable);
            var numericLookup = NumericLookup;
            var stringLookup = StringLookup;
            var leadingItems = new List<PropertyResultItem>();
            if (LeadingEntries is { } leadingEntries)
            {
                // Leading entries use a case-insensitive substring match on Label instead of fuzzy
                // matching, and an empty query shows all of them. TypeFilter and AllowedProperties
                // are never applied to them.
                leadingItems.AddRange(leadingEntries
                    .Where(entry => string.IsNullOrEmpty(query) || entry.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                    .Select(entry => new PropertyResultItem(entry)));
            }

            _currentResults = new List<PropertyResultItem>(leadingItems);
            // At most 50 search results are kept, then grouped by category. GroupBy keeps the
            // order in which each category first appears and the order of items within a group.
            // For example, results Engine A, Fuel B, Engine C become Engine A, Engine C, Fuel B.
            _currentResults.AddRange(searchResults
                .Take(50)
                .GroupBy(r => r.Property.Category)
                .SelectMany(g => g.Select(r => new PropertyResultItem(r, registry, numericLookup, stringLookup))));
            // Reset because the old index refers to the list that was just replaced.
            _highlightedIndex = -1;

            ResultsList.SetCurrentValue(ItemsControl.ItemsSourceProperty, _currentResults);
            ResultsScrollViewer.ScrollToTop();

            // The empty-state message appears only for a non-empty query with no rows. An empty
            // query with no rows shows a blank list.
            Visibility emptyVisibility = _currentResults.Count == 0 && !string.IsNullOrEmpty(query)
                ? Visibility.Visible
                : Visibility.Collapsed;
            EmptyState.SetCurrentValue(UIElement.VisibilityProperty, emptyVisibility);
        }

        /// <summary>
        /// Exact, case-sensitive comparison: "numeric" keeps numeric properties and "boolean" keeps
        /// non-numeric ones. Any other value, including "Numeric" or null, keeps everything.
        /// </summary>
        private bool PassesTypeFilter(SimOs.Core.Dashboard.Data.PropertyMetadata meta)
        {
            return TypeFilter switch
            {
                "numeric" => meta.IsNumeric,
                "boolean" => !meta.IsNumeric,
                _ => true
            };
        }
    }

    public sealed partial class PropertyPickerEntry(string value, string label) : ObservableObject
    {
        /// <summary>
        /// The value stored in SelectedPropertyName when this entry is chosen; FindLeadingEntry and
        /// OnLeadingEntryChanged match on it.
        /// </summary>
        public string Value { get; } = value;
        /// <summary>
        /// The attribute generates a Label property that raises PropertyChanged;
        /// OnLeadingEntryChanged relies on that event to relabel the current selection.
        /// </summary>
        [ObservableProperty]
        private string _label = label;
    }
}
