using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableDismissConfig : TrackableObject
{
	[ObservableProperty]
    private DismissBehavior behavior;

	/// <summary>
	/// A null value passes through unchanged in both directions.
	/// </summary>
	[ObservableProperty]
    private int? autoDismissMs;
	
	public DismissConfig ToDomain() => new()
	{
		Behavior = this.Behavior,
		AutoDismissMs = this.AutoDismissMs
	};

	public static EditableDismissConfig FromDomain(DismissConfig domain) => new()
	{
		Behavior = domain.Behavior,
		AutoDismissMs = domain.AutoDismissMs
	};
}
