/*
 * Lays out a designer as left, center and right panel slots, each filled through dependency
 * properties whose change callbacks keep the logical tree and the grid columns in step. Side-slot
 * changes re-parent the old and new values as logical children and then recompute column widths.
 * Center changes re-parent and show or hide the center presenter. Width properties, the Loaded
 * event and side-slot changes all lead into UpdateColumnWidths, which collapses the left column
 * when no left content is set. A finished right-splitter drag is reported through an event, and a
 * designer surface can be injected from outside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace SimOs.Controls.Designer
{
    public partial class DesignerShell : UserControl
    {
        /// <summary>
        /// Applied as the left column's MinWidth only while HasLeftPanel is true; otherwise
        /// MinWidth is 0 so the column can shrink to nothing.
        /// </summary>
        private const double DefaultLeftPanelMinWidth = 120.0;
        /// <summary>
        /// Set only by SetDesignerSurface and returned unchanged by DesignerSurface; null until
        /// that call.
        /// </summary>
        private VisualDesignerControl _externalSurface;

        public DesignerShell()
        {
            InitializeComponent();
            // Default property values never invoke the change callbacks, so without this handler
            // the default widths and the left-column collapse would not be applied until some
            // property changed.
            Loaded += OnLoaded;
            // Only completed drags are handled, so listeners get one width per drag rather than
            // one per mouse move.
            RightSplitter.DragCompleted += OnRightSplitterDragCompleted;
        }

        /// <summary>
        /// The drag changes the column directly and leaves RightPanelWidth as it was, so a listener
        /// must write the reported value back to keep it; otherwise the next UpdateColumnWidths
        /// restores the old width.
        /// </summary>
        public event EventHandler<double> RightPanelWidthCommitted;

        #region Dependency Properties

        /// <summary>
        /// All four side-slot properties share OnPanelContentChanged, so setting any of them
        /// re-parents the logical child and reruns the column layout.
        /// </summary>
        public static readonly DependencyProperty LeftPanelContentProperty =
            DependencyProperty.Register(nameof(LeftPanelContent), typeof(object), typeof(DesignerShell),
                new PropertyMetadata(null, OnPanelContentChanged));

        public static readonly DependencyProperty RightPanelContentProperty =
            DependencyProperty.Register(nameof(RightPanelContent), typeof(object), typeof(DesignerShell),
                new PropertyMetadata(null, OnPanelContentChanged));

        public static readonly DependencyProperty LeftPanelEmptyStateContentProperty =
            DependencyProperty.Register(nameof(LeftPanelEmptyStateContent), typeof(object), typeof(DesignerShell),
                new PropertyMetadata(null, OnPanelContentChanged));

        public static readonly DependencyProperty RightPanelEmptyStateContentProperty =
            DependencyProperty.Register(nameof(RightPanelEmptyStateContent), typeof(object), typeof(DesignerShell),
                new PropertyMetadata(null, OnPanelContentChanged));

        /// <summary>
        /// No callback is registered here, so changing these visibilities runs no code in this
        /// class.
        /// </summary>
        public static readonly DependencyProperty LeftPanelEmptyStateVisibilityProperty =
            DependencyProperty.Register(nameof(LeftPanelEmptyStateVisibility), typeof(Visibility), typeof(DesignerShell),
                new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty RightPanelEmptyStateVisibilityProperty =
            DependencyProperty.Register(nameof(RightPanelEmptyStateVisibility), typeof(Visibility), typeof(DesignerShell),
                new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Uses its own callback, which re-parents the content and toggles the center presenter but
        /// leaves column widths alone.
        /// </summary>
        public static readonly DependencyProperty CenterPanelContentProperty =
            DependencyProperty.Register(nameof(CenterPanelContent), typeof(object), typeof(DesignerShell),
                new PropertyMetadata(null, OnCenterPanelContentChanged));

        public static readonly DependencyProperty SurfaceBackgroundProperty =
            DependencyProperty.Register(nameof(SurfaceBackground), typeof(Brush), typeof(DesignerShell),
                new PropertyMetadata(null));

        public static readonly DependencyProperty SurfaceImageSourceProperty =
            DependencyProperty.Register(nameof(SurfaceImageSource), typeof(ImageSource), typeof(DesignerShell),
                new PropertyMetadata(null));

        public static readonly DependencyProperty StatusTextProperty =
            DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(DesignerShell),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty LeftPanelWidthProperty =
            DependencyProperty.Register(nameof(LeftPanelWidth), typeof(double), typeof(DesignerShell),
                new PropertyMetadata(200.0, OnPanelWidthChanged));

        public static readonly DependencyProperty RightPanelWidthProperty =
            DependencyProperty.Register(nameof(RightPanelWidth), typeof(double), typeof(DesignerShell),
                new PropertyMetadata(300.0, OnPanelWidthChanged));

        /// <summary>
        /// Becomes the right column's MinWidth, so a RightPanelWidth below it renders at the
        /// minimum: a width of 150 with a minimum of 180 shows 180.
        /// </summary>
        public static readonly DependencyProperty RightPanelMinWidthProperty =
            DependencyProperty.Register(nameof(RightPanelMinWidth), typeof(double), typeof(DesignerShell),
                new PropertyMetadata(180.0, OnPanelWidthChanged));

        /// <summary>
        /// The callback runs only when the value changes, so the default of true does not by itself
        /// set any border thickness.
        /// </summary>
        public static readonly DependencyProperty ShowsPanelDividersProperty =
            DependencyProperty.Register(nameof(ShowsPanelDividers), typeof(bool), typeof(DesignerShell),
                new PropertyMetadata(true, OnShowsPanelDividersChanged));

        #endregion

        #region Properties

        public bool ShowsPanelDividers
        {
            get { return (bool)GetValue(ShowsPanelDividersProperty); }
            set { SetValue(ShowsPanelDividersProperty, value); }
        }

        public object LeftPanelContent
        {
            get => GetValue(LeftPanelContentProperty);
            set => SetValue(LeftPanelContentProperty, value);
        }

        public object RightPanelContent
        {
            get => GetValue(RightPanelContentProperty);
            set => SetValue(RightPanelContentProperty, value);
        }

        public object LeftPanelEmptyStateContent
        {
            get => GetValue(LeftPanelEmptyStateContentProperty);
            set => SetValue(LeftPanelEmptyStateContentProperty, value);
        }

        public object RightPanelEmptyStateContent
        {
            get => GetValue(RightPanelEmptyStateContentProperty);
            set => SetValue(RightPanelEmptyStateContentProperty, value);
        }

        public Visibility LeftPanelEmptyStateVisibility
        {
            get => (Visibility)GetValue(LeftPanelEmptyStateVisibilityProperty);
            set => SetValue(LeftPanelEmptyStateVisibilityProperty, value);
        }

        public Visibility RightPanelEmptyStateVisibility
        {
            get => (Visibility)GetValue(RightPanelEmptyStateVisibilityProperty);
            set => SetValue(RightPanelEmptyStateVisibilityProperty, value);
        }

        public object CenterPanelContent
        {
            get => GetValue(CenterPanelContentProperty);
            set => SetValue(CenterPanelContentProperty, value);
        }

        public Brush SurfaceBackground
        {
            get => (Brush)GetValue(SurfaceBackgroundProperty);
            set => SetValue(SurfaceBackgroundProperty, value);
        }

        public ImageSource SurfaceImageSource
        {
            get => (ImageSource)GetValue(SurfaceImageSourceProperty);
            set => SetValue(SurfaceImageSourceProperty, value);
        }

        public string StatusText
        {
            get => (string)GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value);
        }

        public double LeftPanelWidth
        {
            get => (double)GetValue(LeftPanelWidthProperty);
            set => SetValue(LeftPanelWidthProperty, value);
        }

        public double RightPanelWidth
        {
            get => (double)GetValue(RightPanelWidthProperty);
            set => SetValue(RightPanelWidthProperty, value);
        }

        public double RightPanelMinWidth
        {
            get => (double)GetValue(RightPanelMinWidthProperty);
            set => SetValue(RightPanelMinWidthProperty, value);
        }

        /// <summary>
        /// Returns only the injected surface, never an element from the XAML.
        /// </summary>
        public VisualDesignerControl DesignerSurface => _externalSurface;

        /// <summary>
        /// Looked up by name on every access; null when no element has that name, and the cast
        /// throws if the named element is not an InfoBar.
        /// </summary>
        public InfoBar InfoBar => (InfoBar)FindName("PART_InfoBar");

        #endregion

        #region Logical Children (merges XAML content + panel slot content)

        /// <summary>
        /// Slot objects are registered with AddLogicalChild, so the enumeration must also yield
        /// them for the logical tree to report the same children.
        /// </summary>
        protected override IEnumerator LogicalChildren => EnumerateLogicalChildren();

        /// <summary>
        /// Base children come first, then each non-null slot in PanelContents order; an object set
        /// in two slots is yielded twice.
        /// </summary>
        private IEnumerator EnumerateLogicalChildren()
        {
            var inherited = base.LogicalChildren;
            while (inherited.MoveNext())
                yield return inherited.Current;

            foreach (var slot in PanelContents())
            {
                if (slot == null) continue;
                yield return slot;
            }
        }

        #endregion

        #region External Surface Injection

        /// <summary>
        /// Only stores the reference; the surface is not added to the visual or logical tree here.
        /// </summary>
        public void SetDesignerSurface(VisualDesignerControl surface)
        {
            _externalSurface = surface;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Draws a 1-pixel divider on the inner edge of each side panel: the left panel's right
        /// edge and the right panel's left edge.
        /// </summary>
        private static void OnShowsPanelDividersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var shell = (DesignerShell)d;
            bool show = (bool)e.NewValue;
            shell.LeftPanel.BorderThickness = show ? new Thickness(0, 0, 1, 0) : new Thickness(0);
            shell.RightPanel.BorderThickness = show ? new Thickness(1, 0, 0, 0) : new Thickness(0);
        }

        private static void OnPanelWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The pattern check makes a call on any other DependencyObject do nothing.
            if (d is DesignerShell shell)
                shell.UpdateColumnWidths();
        }

        private static void OnCenterPanelContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DesignerShell shell)
            {
                // Re-parenting runs first, so the logical tree already holds the new content when
                // the presenter is made visible.
                shell.ReparentPanelContent(e.OldValue, e.NewValue);
                shell.UpdateCenterPanelVisibility(e.NewValue);
            }
        }

        private static void OnPanelContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DesignerShell shell)
            {
                shell.ReparentPanelContent(e.OldValue, e.NewValue);
                shell.UpdateColumnWidths();
            }
        }

        /// <summary>
        /// Yields null for empty slots; callers skip nulls themselves.
        /// </summary>
        private IEnumerable<object> PanelContents()
        {
            yield return LeftPanelContent;
            yield return CenterPanelContent;
            yield return RightPanelContent;
            yield return LeftPanelEmptyStateContent;
            yield return RightPanelEmptyStateContent;
        }

        private void ReparentPanelContent(object oldContent, object newContent)
        {
            // Old content leaves the logical tree before new content joins, and null on either
            // side is skipped, so clearing or first-setting a slot makes just one call.
            if (oldContent != null) RemoveLogicalChild(oldContent);
            if (newContent != null) AddLogicalChild(newContent);
        }

        private void UpdateCenterPanelVisibility(object customContent)
        {
            // Null content collapses the center presenter; any other value shows it.
            if (FindName("PART_CenterContent") is UIElement center)
                center.Visibility = customContent != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateColumnWidths();
        }

        /// <summary>
        /// Either real content or the empty-state placeholder keeps the left column open, so an
        /// empty-state message can show with no content.
        /// </summary>
        internal bool HasLeftPanel => LeftPanelContent != null || LeftPanelEmptyStateContent != null;

        private void OnRightSplitterDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // A canceled drag, or a missing RightColumn, sends no event.
            if (e.Canceled || FindName("RightColumn") is not ColumnDefinition col)
                return;

            // An absolute width is the value the splitter wrote; for star or auto sizing the
            // rendered ActualWidth is sent instead, for example 320 for a star column drawn 320
            // pixels wide.
            RightPanelWidthCommitted?.Invoke(this, col.Width.IsAbsolute ? col.Width.Value : col.ActualWidth);
        }

        /// <summary>
        /// Rebuilds column sizes from the current properties each time, so it can be called
        /// repeatedly in any order without stacking changes.
        /// </summary>
        private void UpdateColumnWidths()
        {
            var hasLeft = HasLeftPanel;
            if (FindName("LeftColumn") is ColumnDefinition leftCol)
            {
                leftCol.MinWidth = hasLeft ? DefaultLeftPanelMinWidth : 0;
                // With left content set and LeftPanelWidth 200, the column is 200 wide with a
                // minimum of 120; with none, width and minimum are both 0, so the column takes no
                // space.
                leftCol.Width = hasLeft ? new GridLength(LeftPanelWidth) : new GridLength(0);
            }

            if (FindName("LeftPanel") is UIElement leftPanel)
                leftPanel.Visibility = hasLeft ? Visibility.Visible : Visibility.Collapsed;

            // The splitter is hidden with the panel, so a collapsed left column cannot be dragged
            // back open.
            if (FindName("LeftSplitter") is UIElement leftSplitter)
                leftSplitter.Visibility = hasLeft ? Visibility.Visible : Visibility.Collapsed;

            if (FindName("RightColumn") is ColumnDefinition rightCol)
            {
                rightCol.MinWidth = RightPanelMinWidth;
                // Overwrites any width left by a splitter drag, so a drag result that was not
                // written back to RightPanelWidth is lost here.
                rightCol.Width = new GridLength(RightPanelWidth);
            }
        }

        #endregion
    }
}
