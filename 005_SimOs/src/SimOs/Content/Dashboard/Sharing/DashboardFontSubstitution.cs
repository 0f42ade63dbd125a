namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// One substituted font reference: the face a dashboard asked for and the curated face that stands in for it.
/// <c>To</c> is <see langword="null"/> when the reference has no curated equivalent and was dropped outright,
/// which a caller can tell apart from a substitution by that one field.
/// </summary>
/// <param name="From">The reference as the dashboard wrote it.</param>
/// <param name="To">The curated face now used instead, or <see langword="null"/> when the reference was dropped.</param>
public sealed record DashboardFontSubstitution(string From, string? To);
