/*
 * Hosts one labelled editor in the inspector and drives two behaviours from its properties. For
 * search, a non-blank SearchFilter that appears in neither Label nor SearchKeywords (ignoring
 * case) coerces Visibility to Collapsed, and any change to those three re-runs that coercion. For
 * accessibility, each change of Content or Label walks the content tree to the editor controls and
 * gives them the label as their UI Automation name, recording what was set so that only those
 * names are removed later.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace SimOs.Controls.Designer {
    public class InspectorRow : ContentControl {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(InspectorRow),
                new PropertyMetadata(string.Empty, OnLabelChanged));

        public static readonly DependencyProperty SearchFilterProperty =
            DependencyProperty.Register(nameof(SearchFilter), typeof(string), typeof(InspectorRow),
                new PropertyMetadata(string.Empty, OnSearchFilterChanged));

        public static readonly DependencyProperty SearchKeywordsProperty =
            DependencyProperty.Register(nameof(SearchKeywords), typeof(string), typeof(InspectorRow),
                new PropertyMetadata(string.Empty, OnSearchKeywordsChanged));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(InspectorRow),
                new PropertyMetadata(null));

        public static readonly DependencyProperty IsBoundProperty =
            DependencyProperty.Register(nameof(IsBound), typeof(bool), typeof(InspectorRow),
                new PropertyMetadata(false));

        /// <summary>
        /// Holds, per element, the automation name this class assigned. Comparing it with the
        /// element's current name separates a name written here from one set elsewhere, which is
        /// left alone.
        /// </summary>
        private static readonly DependencyProperty AppliedAutomationNameProperty =
            DependencyProperty.RegisterAttached("AppliedAutomationName", typeof(string), typeof(InspectorRow),
                new PropertyMetadata(null));

        /// <summary>
        /// Overriding the metadata sends every Visibility evaluation for rows through
        /// CoerceVisibility, so a filter can hide the row without overwriting the Visibility value
        /// it was given.
        /// </summary>
        static InspectorRow() {
            VisibilityProperty.OverrideMetadata(typeof(InspectorRow),
                new FrameworkPropertyMetadata(Visibility.Visible, null, CoerceVisibility));
        }

        public string Label {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string SearchFilter {
            get => (string)GetValue(SearchFilterProperty);
            set => SetValue(SearchFilterProperty, value);
        }

        public string SearchKeywords {
            get => (string)GetValue(SearchKeywordsProperty);
            set => SetValue(SearchKeywordsProperty, value);
        }

        public string Description {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public bool IsBound {
            get => (bool)GetValue(IsBoundProperty);
            set => SetValue(IsBoundProperty, value);
        }

        /// <summary>
        /// Names are stripped from the old content before the new content is labelled, so an editor
        /// moved out of this row stops carrying this row's label.
        /// </summary>
        protected override void OnContentChanged(object oldContent, object? newContent) {
            base.OnContentChanged(oldContent, newContent);
            if (oldContent is DependencyObject oldRoot) {
                ClearAppliedAutomationNames(oldRoot);
            }

            ApplyAutomationNames();
        }

        /// <summary>
        /// The label is part of both the search match and the automation names, so both are
        /// refreshed.
        /// </summary>
        private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is InspectorRow row) {
                row.UpdateVisibility();
                row.ApplyAutomationNames();
            }
        }

        /// <summary>
        /// Keywords only widen the search match, so they share the filter handler.
        /// </summary>
        private static void OnSearchKeywordsChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {
            OnSearchFilterChanged(d, e);
        }

        private static void OnSearchFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is InspectorRow row) {
                row.UpdateVisibility();
            }
        }

        /// <summary>
        /// Clears the whole subtree, removing a name only while it still equals the recorded one. A
        /// name changed since then by other code survives, but the record is cleared in every case.
        /// </summary>
        private static void ClearAppliedAutomationNames(DependencyObject root) {
            if (root is FrameworkElement element) {
                var appliedName = (string?)element.GetValue(AppliedAutomationNameProperty);
                if (!string.IsNullOrEmpty(appliedName)
                    && string.Equals(AutomationProperties.GetName(element), appliedName, StringComparison.Ordinal)) {
                    element.ClearValue(AutomationProperties.NameProperty);
                }

                element.ClearValue(AppliedAutomationNameProperty);
            }

            foreach (var child in EnumerateChildren(root)) {
                ClearAppliedAutomationNames(child);
            }
        }

        /// <summary>
        /// Depth-first search that stops descending at the first editor control on each branch, so
        /// a composite editor's inner parts are not named too. Returns whether any editor was
        /// found.
        /// </summary>
        private static bool TryApplyAutomationName(DependencyObject root, string? label) {
            if (root is FrameworkElement element && IsEditorElement(element)) {
                ApplyAutomationName(element, label);
                return true;
            }

            var applied = false;
            foreach (var child in EnumerateChildren(root)) {
                applied |= TryApplyAutomationName(child, label);
            }

            return applied;
        }

        /// <summary>
        /// Example: label "Width" on an unnamed TextBox sets both the name and the record to
        /// "Width". A later label "Height" finds local "Width" equal to the record and overwrites
        /// it. A TextBox declared with its own name and no record keeps that name.
        /// </summary>
        private static void ApplyAutomationName(FrameworkElement element, string? label) {
            var appliedName = (string?)element.GetValue(AppliedAutomationNameProperty);
            var existingName = element.ReadLocalValue(AutomationProperties.NameProperty);
            if (!ReferenceEquals(existingName, DependencyProperty.UnsetValue)
                && !string.Equals(existingName as string, appliedName, StringComparison.Ordinal)) {
                RefreshColorPickerLabel(element);
                return;
            }

            if (string.IsNullOrWhiteSpace(label)) {
                ClearAppliedAutomationNames(element);
                return;
            }

            AutomationProperties.SetName(element, label);
            element.SetCurrentValue(AppliedAutomationNameProperty, label);
            RefreshColorPickerLabel(element);
        }

        /// <summary>
        /// Reached on both the skip path and the apply path, so a ColorPickerControl gets
        /// RefreshAutomationLabel whether or not its name changed.
        /// </summary>
        private static void RefreshColorPickerLabel(FrameworkElement element) {
            if (element is ColorPickerControl picker) {
                picker.RefreshAutomationLabel();
            }
        }

        private static bool IsEditorElement(FrameworkElement element) {
            return element is ColorPickerControl
                   || element is TextBox
                   || element is ComboBox
                   || element is CheckBox
                   || element is Slider
                   || element is ButtonBase;
        }

        /// <summary>
        /// Yields logical children first, then visual children when the node is a Visual or
        /// Visual3D, the only types VisualTreeHelper accepts. An element in both trees is visited
        /// twice, which repeats the same set or clear with no extra effect.
        /// </summary>
        private static IEnumerable<DependencyObject> EnumerateChildren(DependencyObject root) {
            foreach (var child in LogicalTreeHelper.GetChildren(root)) {
                if (child is DependencyObject childObject) {
                    yield return childObject;
                }
            }

            if (root is not Visual and not Visual3D) {
                yield break;
            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++) {
                yield return VisualTreeHelper.GetChild(root, i);
            }
        }

        private void ApplyAutomationNames() {
            if (Content is DependencyObject root) {
                TryApplyAutomationName(root, Label);
            }
        }

        private void UpdateVisibility() {
            CoerceValue(VisibilityProperty);
        }

        /// <summary>
        /// Case-insensitive substring test on Label or SearchKeywords. InspectorSection also calls
        /// it to find sections that hold a matching row.
        /// </summary>
        internal bool MatchesSearch(string filter) {
            return Label.Contains(filter, StringComparison.OrdinalIgnoreCase)
                   || SearchKeywords.Contains(filter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank filter, or a match, passes the base value through. A null base value becomes
        /// UnsetValue instead of an invalid enum value.
        /// </summary>
        private static object CoerceVisibility(DependencyObject d, object baseValue) {
            if (d is InspectorRow row && !string.IsNullOrWhiteSpace(row.SearchFilter)
                                      && !row.MatchesSearch(row.SearchFilter)) {
                return Visibility.Collapsed;
            }

            return baseValue ?? DependencyProperty.UnsetValue;
        }
    }
}
