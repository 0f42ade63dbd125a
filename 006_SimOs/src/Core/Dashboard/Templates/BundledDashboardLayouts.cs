/*
 * Loads the dashboard layouts bundled beside the executable, reading each *.dashboard.json file in
 * case-insensitive path order, skipping unreadable ones, then deserializing all texts together and
 * marking every result as built-in.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Serialization;

namespace SimOs.Core.Dashboard.Templates;

/// <summary>
/// Reads every dashboard layout bundled with the application.
/// </summary>
internal static class BundledDashboardLayouts
{
	public static string DefaultFolder
	{
		get
		{
			return Path.Combine(AppContext.BaseDirectory, "Assets", "Dashboards");
		}
	}

	public static IReadOnlyList<DashboardLayout> Load(string folder)
	{
		// A missing folder yields an empty list instead of throwing.
		if (!Directory.Exists(folder))
		{
			return Array.Empty<DashboardLayout>();
		}
		List<string> list = (from json in Directory.EnumerateFiles(folder, "*.dashboard.json").OrderBy((string path) => path, StringComparer.OrdinalIgnoreCase).Select(ReadDocument)
			where json != null
			select json!).ToList();
		return (from layout in DashboardLayoutDocumentResolver.DeserializeAll(list)
			select layout with
			{
				IsBuiltIn = true
			}).ToList();
	}

	private static string? ReadDocument(string path)
	{
		try
		{
			return File.ReadAllText(path);
		}
		catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
		{
			return null;
		}
	}
}
