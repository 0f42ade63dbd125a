/*
 * Holds one fixed, read-only list of control types that mixes stock WPF controls, controls from
 * the Wpf.Ui library and the application's own views and designer controls. The list is built
 * once, when the class is first used, and the property returns that same instance on every read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SimOs.Controls;
using SimOs.Controls.Designer;
using SimOs.Views.Controls.Common;
using SimOs.Views.Controls.LedEffects;
using WpfUiButton = Wpf.Ui.Controls.Button;
using WpfUiCard = Wpf.Ui.Controls.Card;
using WpfUiCardAction = Wpf.Ui.Controls.CardAction;
using WpfUiCardControl = Wpf.Ui.Controls.CardControl;
using WpfUiCardExpander = Wpf.Ui.Controls.CardExpander;
using WpfUiContentDialog = Wpf.Ui.Controls.ContentDialog;
using WpfUiContentDialogHost = Wpf.Ui.Controls.ContentDialogHost;
using WpfUiDataGrid = Wpf.Ui.Controls.DataGrid;
using WpfUiDropDownButton = Wpf.Ui.Controls.DropDownButton;
using WpfUiHyperlinkButton = Wpf.Ui.Controls.HyperlinkButton;
using WpfUiInfoBadge = Wpf.Ui.Controls.InfoBadge;
using WpfUiInfoBar = Wpf.Ui.Controls.InfoBar;
using WpfUiListView = Wpf.Ui.Controls.ListView;
using WpfUiListViewItem = Wpf.Ui.Controls.ListViewItem;
using WpfUiNumberBox = Wpf.Ui.Controls.NumberBox;
using WpfUiRatingControl = Wpf.Ui.Controls.RatingControl;
using WpfUiSplitButton = Wpf.Ui.Controls.SplitButton;
using WpfUiTextBox = Wpf.Ui.Controls.TextBox;
using WpfUiToggleSwitch = Wpf.Ui.Controls.ToggleSwitch;

namespace SimOs.Core;

/// <summary>
/// The aliases above are needed because Wpf.Ui reuses names such as Button, TextBox, ListView,
/// ListViewItem and DataGrid. With them, the stock WPF type and the Wpf.Ui type of the same name
/// can both appear, as Button and WpfUiButton do.
/// </summary>
internal static class AtlasDefaultStyles
{
	/// <summary>
	/// Nothing here removes duplicates, so a type added twice stays in the list twice. Adding a
	/// type also means adding its using or alias at the top of the file.
	/// </summary>
	public static IReadOnlyList<Type> ControlTypes { get; } =
	[
		typeof(WpfUiCard),
		typeof(WpfUiCardControl),
		typeof(WpfUiCardExpander),
		typeof(WpfUiCardAction),
		typeof(Expander),
		typeof(TextBox),
		typeof(ComboBox),
		typeof(ComboBoxItem),
		typeof(WpfUiTextBox),
		typeof(WpfUiNumberBox),
		typeof(TabControl),
		typeof(TabItem),
		typeof(WpfUiToggleSwitch),
		typeof(Button),
		typeof(CheckBox),
		typeof(RadioButton),
		typeof(Label),
		typeof(MenuItem),
		typeof(ContextMenu),
		typeof(ListBox),
		typeof(TreeView),
		typeof(GridSplitter),
		typeof(WpfUiListView),
		typeof(WpfUiInfoBadge),
		typeof(WpfUiHyperlinkButton),
		typeof(Image),
		typeof(PageHeader),
		typeof(EmptyStateView),
		typeof(WpfUiButton),
		typeof(WpfUiDropDownButton),
		typeof(WpfUiSplitButton),
		typeof(WpfUiContentDialog),
		typeof(WpfUiContentDialogHost),
		typeof(WpfUiInfoBar),
		typeof(WpfUiRatingControl),
		typeof(DeviceNavigationPresenter),
		typeof(SimOsPage),
		typeof(RegionOverlay),
		typeof(DeviceVisualizerControl),
		typeof(VisualDesignerControl),
		typeof(InspectorSection),
		typeof(InspectorRow),
		typeof(RuleSettingsRow),
		typeof(MultiSelectTreeViewItem),
		typeof(ListBoxItem),
		typeof(WpfUiListViewItem),
		typeof(DataGridRow),
		typeof(DataGridCell),
		typeof(WpfUiDataGrid),
	];
}
