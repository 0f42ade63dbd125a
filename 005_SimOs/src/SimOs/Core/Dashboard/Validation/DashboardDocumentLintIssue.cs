/*
 * A positional record for one lint finding, giving component id, key, issue kind and location.
 */
namespace SimOs.Core.Dashboard.Validation;

public sealed record DashboardDocumentLintIssue(
    string ComponentId,
    string Key,
    DashboardDocumentLintIssueKind Kind,
    string Location);
