using System.Globalization;
using System.Runtime.CompilerServices;
using SimOs.Core.Dashboard.Models;
using SimOs.Resources.Strings;

namespace SimOs.Core.Dashboard.Services;

/// <summary>
/// Expands stored dashboards into the standard and additional-colour variants shown to the user.
/// </summary>
public static class DashboardLayoutVariants
{
	/// <summary>
	/// Returns the supplied dashboards, including one selectable entry for every additional colourway.
	/// </summary>
	public static IReadOnlyList<DashboardLayout> Expand(IEnumerable<DashboardLayout> layouts)
	{
		ArgumentNullException.ThrowIfNull(layouts);

		var variants = new List<DashboardLayout>();
		foreach (var layout in layouts)
		{
			variants.Add(layout);
			// The first colourway is the layout's own look, so only the second and later
			// colourways become extra entries.
			foreach (var colorway in layout.Colorways.Skip(1))
			{
				var applied = DashboardColorways.Apply(layout, colorway.Id);
				// When Apply hands back the same instance, the colourway produced no change and no
				// separate entry is added.
				if (!ReferenceEquals(applied, layout))
				{
					// The named copy is cached against the applied instance, so repeated expansion
					// of the same result returns the same object instead of a new one each time.
					variants.Add(Named.GetValue(applied, _ =>
						applied with { Name = string.Format(CultureInfo.CurrentCulture, DashboardStrings.Colorway_LayoutName_Format, layout.Name, colorway.Name) }));
				}
			}
		}
		return variants;
	}

	private static readonly ConditionalWeakTable<DashboardLayout, DashboardLayout> Named = new();
}
