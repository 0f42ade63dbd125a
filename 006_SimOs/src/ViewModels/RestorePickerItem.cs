/*
 * Wraps one backup document for the restore picker, with a checkbox state and the result of a
 * restore. A one-line localized description is built once at construction. Result and
 * ResultIsProblem are filled in after a restore has run.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Resources.Strings;
using SimOs.Services.Backup;

namespace SimOs.ViewModels;

/// <summary>
/// One document in the restore picker's list, with a checkbox beside it.
/// </summary>
public sealed partial class RestorePickerItem : ObservableObject
{
	[ObservableProperty]
	private bool isSelected;

	/// <summary>The per-document result, once a restore has run.</summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasResult))]
	private string result = string.Empty;

	[ObservableProperty]
	private bool resultIsProblem;

	public RestorePickerItem(BackupDocument document)
	{
		this.Document = document ?? throw new ArgumentNullException(nameof(document));

		// Kinds not listed here are labelled as settings.
		var kind = document.Kind switch
		{
			BackupDocumentKind.LedProfile => SharingStrings.Restore_Kind_LedProfile,
			BackupDocumentKind.Dashboard => SharingStrings.Restore_Kind_Dashboard,
			_ => SharingStrings.Restore_Kind_Settings
		};

		// The detail line is fixed at construction and shows the kind, the device label, and the
		// update time. A blank device label becomes the unknown-device text. The time is shown in
		// local time, using the current culture's short "g" format.
		this.Detail = string.Format(
			CultureInfo.CurrentCulture,
			SharingStrings.Restore_ItemDetailFormat,
			kind,
			string.IsNullOrWhiteSpace(document.DeviceLabel) ? SharingStrings.Restore_Device_Unknown : document.DeviceLabel,
			document.UpdatedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
	}

	public BackupDocument Document { get; }

	public string Name => this.Document.Name;

	public string Detail { get; }

	/// <summary>
	/// Result starts empty, so an item has no result until a restore sets one.
	/// </summary>
	public bool HasResult => this.Result.Length > 0;
}
