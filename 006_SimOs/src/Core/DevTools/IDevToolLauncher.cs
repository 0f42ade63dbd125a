namespace SimOs.Core.DevTools;

/// <summary>Opens a developer tool by its identifier.</summary>
public interface IDevToolLauncher
{
    /// <summary>
    /// Opens the tool named by the identifier; every tool is listed in DevToolId.
    /// </summary>
    void OpenDevTool(DevToolId tool);
}
