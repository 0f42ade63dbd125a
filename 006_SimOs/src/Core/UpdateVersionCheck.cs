namespace SimOs.Core
{
	/// <summary>
	/// Combined eligibility and availability for checking the updater's version manifest.
	/// </summary>
	public sealed record UpdateVersionCheck(
		bool Eligible,
		bool Available,
		bool HadRelease,
		bool Complete,
		Version? CurrentVersion,
		string? CurrentReleaseType,
		Version? NewVersion,
		string? NewReleaseType);
}
