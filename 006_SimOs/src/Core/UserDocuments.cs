using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core
{
	/// <summary>
	/// The user's Documents folder. Settings, datasets, wheel names and
	/// reports all live under it.
	/// </summary>
	public static class UserDocuments
	{
		/// <summary>
		/// Development builds may be pointed at another folder to test against.
		/// </summary>
		public const string OverrideVariable = "SIMOS_DEV_DOCUMENTS";

		/// <summary>
		/// Read on every access, so a change to the variable takes effect on the next call, but it
		/// is ignored unless OverrideAllowed is true.
		/// </summary>
		public static string Folder => Resolve(
			Environment.GetEnvironmentVariable(OverrideVariable),
			OverrideAllowed);

		/// <summary>
		/// This build never counts as a development build, so the override stays off.
		/// </summary>
		private static bool IsDevelopmentBuild() => false;

		/// <summary>
		/// Sampled once at first use. Changing it mid-process would scatter
		/// reads and writes across two roots.
		/// </summary>
		public static bool OverrideAllowed { get; } = IsDevelopmentBuild();

		/// <summary>
		/// The only place the override is read. Blank means unset.
		/// </summary>
		[SuppressMessage("Maintainability", "RS0030:Banned Environment.SpecialFolder.MyDocuments",
			Justification = "This is the canonical resolver; the override and its manufacturing guard are applied here.")]
		internal static string Resolve(string? overrideValue, bool overrideAllowed)
		{
			// A relative override is made absolute against the current directory, so later path
			// joins do not move if the working directory changes.
			return !overrideAllowed || string.IsNullOrWhiteSpace(overrideValue)
				? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
				: Path.GetFullPath(overrideValue);
		}
	}
}
