/*
 * Lists the kinds of issue a dashboard document lint can report.
 */
namespace SimOs.Core.Dashboard.Validation;

public enum DashboardDocumentLintIssueKind
{
    UnknownStyleKey,
    UnsupportedStyleKey,
    UnknownThemeColorToken,
    ThemeColorTokenForNonColorStyleProperty,
    InvalidComponentConfiguration,
    InvalidStyleValue,
    MismatchedCycleBindingCount,
}
