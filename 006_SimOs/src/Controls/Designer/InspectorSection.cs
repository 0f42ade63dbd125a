/*
 * Collapsible inspector group that filters itself during a search. While SearchFilter is
 * non-blank, the section stays visible only if its header text, SectionName, SearchKeywords or an
 * InspectorRow in its logical tree contains the filter, and a matching section is expanded. The
 * expansion state from before the search is captured on the first non-blank filter and restored
 * once the filter is blank again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SimOs.Controls.Validation;

namespace SimOs.Controls.Designer {
    public class InspectorSection : Expander {
        public static readonly DependencyProperty SearchFilterProperty =
            DependencyProperty.Register(nameof(SearchFilter), typeof(string), typeof(InspectorSection),
                new PropertyMetadata(string.Empty, OnSearchFilterChanged));

        public static readonly DependencyProperty SearchKeywordsProperty =
            DependencyProperty.Register(nameof(SearchKeywords), typeof(string), typeof(InspectorSection),
                new PropertyMetadata(string.Empty, OnSearchKeywordsChanged));

        public static readonly DependencyProperty SectionNameProperty =
            DependencyProperty.Register(nameof(SectionName), typeof(string), typeof(InspectorSection),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// IsExpanded as it was when the current search began. Null means no search is in progress.
        /// </summary>
        private bool? _searchSessionExpansionState;

        static InspectorSection() {
            VisibilityProperty.OverrideMetadata(typeof(InspectorSection),
                new FrameworkPropertyMetadata(Visibility.Visible, null, CoerceVisibility));
        }

        public InspectorSection() { AtlasValidation.SetIsScope(this, true); }

        public string SearchFilter {
            get => (string)GetValue(SearchFilterProperty);
            set => SetValue(SearchFilterProperty, value);
        }

        public string SearchKeywords {
            get => (string)GetValue(SearchKeywordsProperty);
            set => SetValue(SearchKeywordsProperty, value);
        }

        public string SectionName {
            get => (string)GetValue(SectionNameProperty);
            set => SetValue(SectionNameProperty, value);
        }

        private static void OnSearchKeywordsChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e) {
            OnSearchFilterChanged(d, e);
        }

        private static void OnSearchFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is InspectorSection section) {
                section.UpdateVisibility();
            }
        }

        /// <summary>
        /// Example: a collapsed section gets filter "col", so false is stored and the matching
        /// section expands. "colx" keeps the stored false and collapses the section's visibility
        /// without touching IsExpanded. A blank filter then restores IsExpanded to false.
        /// SetCurrentValue leaves any binding on IsExpanded in place.
        /// </summary>
        private void UpdateVisibility() {
            var filter = SearchFilter;
            if (string.IsNullOrWhiteSpace(filter)) {
                if (_searchSessionExpansionState.HasValue) {
                    var restoredState = _searchSessionExpansionState.GetValueOrDefault();
                    SetCurrentValue(IsExpandedProperty, restoredState);
                    _searchSessionExpansionState = null;
                }

                CoerceValue(VisibilityProperty);
                return;
            }

            // Only the first non-blank filter of a session is recorded, so later keystrokes never
            // store an expansion the search itself caused.
            var previousState = _searchSessionExpansionState ?? IsExpanded;
            _searchSessionExpansionState = previousState;
            CoerceValue(VisibilityProperty);
            // A section that stops matching is not collapsed back here. The visibility coercion
            // hides it instead.
            if (MatchesSearch(filter)) {
                SetCurrentValue(IsExpandedProperty, true);
            }
        }

        /// <summary>
        /// Same rule as InspectorRow: an active filter that does not match forces Collapsed, and
        /// otherwise the base value passes through.
        /// </summary>
        private static object CoerceVisibility(DependencyObject d, object baseValue) {
            if (d is InspectorSection section && !string.IsNullOrWhiteSpace(section.SearchFilter)
                                              && !section.MatchesSearch(section.SearchFilter)) {
                return Visibility.Collapsed;
            }

            return baseValue ?? DependencyProperty.UnsetValue;
        }

        private bool MatchesSearch(string filter) {
            if ((Header?.ToString()?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
                || SectionName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || SearchKeywords.Contains(filter, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            return FindDescendant(this, filter);
        }

        /// <summary>
        /// Walks only the logical tree and tests each row on its own label and keywords, whatever
        /// its own filter is. The walk also continues below a row that does not match, so rows
        /// nested inside it are reached.
        /// </summary>
        private static bool FindDescendant(DependencyObject root, string filter) {
            foreach (var child in LogicalTreeHelper.GetChildren(root)) {
                if (child is InspectorRow row && row.MatchesSearch(filter)) {
                    return true;
                }

                if (child is DependencyObject dependencyChild && FindDescendant(dependencyChild, filter)) {
                    return true;
                }
            }

            return false;
        }
    }
}
