namespace SimOs.Core.DevTools;

/// <summary>Named developer-tools instances exposed by the shell host.</summary>
public enum DevToolId
{
    /// <summary>Interactive region editor.</summary>
    RegionEditor,
    /// <summary>Firmware-component update checker.</summary>
    ComponentUpdate,
    /// <summary>Device byte-stream log viewer.</summary>
    DeviceLog,
    /// <summary>Device, LED, settings, and serial diagnostics.</summary>
    Diagnostics,
    /// <summary>Dashboard preview viewer.</summary>
    DashboardPreview,
    /// <summary>Visual LED mapping workbench.</summary>
    LedMapEditor,
    /// <summary>Spatial component-layout designer.</summary>
    DashboardDesigner,
    /// <summary>LED profile studio.</summary>
    LedProfileStudio,
    /// <summary>Design gallery over the dashboard and chart catalogs.</summary>
    DesignGallery,
    /// <summary>Expo control surface: playback, brightness, display choice, shared-state coordination.</summary>
    ExpoControl,
    /// <summary>The expo operator's list of shortcuts; shown on request only.</summary>
    ShortcutList,
    /// <summary>Firmware-gate development bypass.</summary>
    FirmwareGateBypass,
}
