/*
 * Derives the id used to match a designer item with rendered element bounds.
 */
using SimOs.Controls.Designer;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Core.Dashboard.Design;

/// <summary>Stable element ids for editor selection and hit testing.</summary>
public static class DesignerItemElementIds
{
    public static string? FromDesignerItem(IDesignerItem item, string? ownerPodId = null)
    {
        // A pod placement maps to its pod id. A component without a parent grid maps to its own
        // id. A component inside a grid needs ownerPodId and otherwise yields null.
        return item switch
        {
            EditablePodPlacement placement => placement.PodId,
            EditableComponentDefinition component => component.ParentGrid is null
                ? component.ComponentId
                : string.IsNullOrEmpty(ownerPodId)
                    ? null
                    : DesignElementId.ForPodComponent(ownerPodId, component.ComponentId),
            _ => null,
        };
    }
}
