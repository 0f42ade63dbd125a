namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// What a dashboard scan found, and where: the detail names the feature or the cap.
/// </summary>
internal sealed record DashboardScanFinding(DashboardScanIssue Issue, string Detail);
