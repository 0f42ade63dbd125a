/*
 * Lists the developer tools the app knows, each with a display label, the key for its shortcut,
 * and flags for which restricted scopes show it. It also filters that list by scope: ForScope
 * narrows All for the Partner and Expo scopes and returns the whole list for any other scope.
 */
using global::SimOs.Resources.Strings;

namespace SimOs.Core.DevTools;

using System.Windows.Input;

public sealed record DevTool(
    DevToolId Id,
    string Label,
    Key Key,
    bool PartnerVisible,
    bool ExpoVisible = false);

public static class DevToolCatalog
{
    /// <summary>
    /// Always reports Full, so passing it to ForScope yields every tool.
    /// </summary>
    public static DevToolsScope CurrentScope => DevToolsScope.Full;

    /// <summary>
    /// Expression-bodied, so each read builds a new list; the order here is kept by ForScope's
    /// filters.
    /// </summary>
    public static IReadOnlyList<DevTool> All =>
    [
        new DevTool(DevToolId.RegionEditor, DevToolsStrings.Shortcut_RegionEditor, Key.R, false),
        new DevTool(DevToolId.ComponentUpdate, DevToolsStrings.Shortcut_ComponentUpdate, Key.U, false),
        new DevTool(DevToolId.DeviceLog, DevToolsStrings.Shortcut_DeviceLog, Key.L, false),
        new DevTool(DevToolId.Diagnostics, DevToolsStrings.Shortcut_Diagnostics, Key.D, false),
        new DevTool(DevToolId.DashboardPreview, DevToolsStrings.Shortcut_DashboardPreview, Key.P, true),
        new DevTool(DevToolId.LedMapEditor, DevToolsStrings.Shortcut_LedMapEditor, Key.E, false),
        new DevTool(DevToolId.DashboardDesigner, DevToolsStrings.Shortcut_DashboardDesigner, Key.B, true),
        new DevTool(DevToolId.LedProfileStudio, DevToolsStrings.Shortcut_LedProfileStudio, Key.G, false),
        new DevTool(DevToolId.DesignGallery, DevToolsStrings.Shortcut_DesignGallery, Key.Y, false),
        new DevTool(DevToolId.ExpoControl, DevToolsStrings.Shortcut_ExpoControl, Key.X, false, ExpoVisible: true),
        new DevTool(DevToolId.ShortcutList, DevToolsStrings.Shortcut_ShowShortcutList, Key.OemQuestion, false),
        new DevTool(DevToolId.FirmwareGateBypass, DevToolsStrings.Shortcut_FirmwareGateBypass, Key.F, false)
    ];

    /// <summary>
    /// Partner yields the two PartnerVisible tools (DashboardPreview, DashboardDesigner); Expo
    /// yields only ExpoControl.
    /// </summary>
    public static IReadOnlyList<DevTool> ForScope(DevToolsScope scope) => scope switch
    {
        DevToolsScope.Partner => [.. All.Where(tool => tool.PartnerVisible)],
        DevToolsScope.Expo => [.. All.Where(tool => tool.ExpoVisible)],
        _ => All
    };
}

public sealed record DevToolsShortcutEntry(string Label, Key Key);
