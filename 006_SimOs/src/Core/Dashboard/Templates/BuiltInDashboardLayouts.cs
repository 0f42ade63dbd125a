using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Templates;

/// <summary>
/// Layouts that exist without any file: the fallback drawn when no other layout can be, and the
/// default dashboard taken from the bundled layouts.
/// </summary>
internal static class BuiltInDashboardLayouts
{
	private static readonly Lazy<DashboardLayout?> Default = new(() => BundledDashboardLayouts.Load(BundledDashboardLayouts.DefaultFolder).FirstOrDefault());

	/// <summary>An empty, hidden layout on the default theme.</summary>
	public static DashboardLayout Fallback { get; } = new()
	{
		Id = "builtin-fallback",
		Name = "Fallback",
		Grid = new DashboardGridDefinition { Columns = 1, Rows = 1 },
		IsBuiltIn = true,
		IsHidden = true,
	};

	/// <summary>The first bundled layout; null when none ships.</summary>
	public static DashboardLayout? SimOsDash => Default.Value;

	public static IReadOnlyList<DashboardLayout> All { get; } = [Fallback];
}
