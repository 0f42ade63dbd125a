namespace SimOs.Core.Dashboard.Design;

/// <summary>
/// Canonical design-element identity. A pod component's selection id is
/// "{pod id}/{component id}".
/// </summary>
public static class DesignElementId
{
    /// <summary>The save-time identifier for a component inside a pod: "{pod}/{component}".</summary>
    public static string ForPodComponent(string podId, string componentId) => $"{podId}/{componentId}";
}
