/*
 * Carries optional snapped X and Y positions with horizontal and vertical guide endpoints.
 */
namespace SimOs.Controls.Designer;

/// <summary>
/// Every member is nullable, so an absent snap or guide stays null.
/// </summary>
public readonly record struct SnapGuideResult(
    double? SnappedX,
    double? SnappedY,
    System.Windows.Point? GuideStartH,
    System.Windows.Point? GuideEndH,
    System.Windows.Point? GuideStartV,
    System.Windows.Point? GuideEndV);
