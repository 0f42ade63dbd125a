using System;
using System.Collections.Generic;
using System.Linq;
using static SimOs.Core.Display.UsbTreeWalker;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>
/// Defines the native resolution and pixel format of a physical display device.
/// These values are HARDWARE CONSTRAINTS, not application preferences.
/// </summary>
public sealed record ScreenConfiguration
{
    /// <summary>
    /// Unique identifier for this screen configuration.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Human-readable name for UI display.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Native horizontal resolution in pixels.
    /// </summary>
    public required int NativeWidth { get; init; }

    /// <summary>
    /// Native vertical resolution in pixels.
    /// </summary>
    public required int NativeHeight { get; init; }

    /// <summary>
    /// The pixel format this hardware expects for optimal performance.
    /// </summary>
    public required SharedFramePixelFormat PreferredFormat { get; init; }

    /// <summary>
    /// Maximum frame rate the display/pipeline can sustain.
    /// </summary>
    public required int TargetFps { get; init; }

    /// <summary>
    /// True if the logical height is greater than the width.
    /// </summary>
    public bool IsPortrait => NativeHeight > NativeWidth;

    /// <summary>
    /// The width used for rendering.
    /// For portrait displays, this is the physical height (short side).
    /// </summary>
    public int RenderWidth => IsPortrait ? NativeHeight : NativeWidth;

    /// <summary>
    /// The height used for rendering.
    /// For portrait displays, this is the physical width (long side).
    /// </summary>
    public int RenderHeight => IsPortrait ? NativeWidth : NativeHeight;
}

/// <summary>
/// Pre-defined screen configurations for known display hardware.
/// </summary>
public static class ScreenConfigurations
{
    /// <summary>
    /// VoCore displays are typically 480x800 or 480x854.
    /// We'll start with 4.3" as the baseline.
    /// </summary>
    public static readonly ScreenConfiguration VoCore43 = new()
    {
        Id = "vocore-43",
        DisplayName = "VoCore 4.3\" (480x800)",
        NativeWidth = 480,
        NativeHeight = 800,
        PreferredFormat = SharedFramePixelFormat.Bgra32,
        TargetFps = 60
    };

    /// <summary>
    /// VoCore 5" (480x854)
    /// </summary>
    public static readonly ScreenConfiguration VoCore50 = new()
    {
        Id = "vocore-50",
        DisplayName = "VoCore 5\" (480x854)",
        NativeWidth = 480,
        NativeHeight = 854,
        PreferredFormat = SharedFramePixelFormat.Bgra32,
        TargetFps = 60
    };

    /// <summary>
    /// VoCore 3.4" Round (800x800)
    /// </summary>
    public static readonly ScreenConfiguration VoCore34Round = new()
    {
        Id = "vocore-34-round",
        DisplayName = "VoCore 3.4\" Round (800x800)",
        NativeWidth = 800,
        NativeHeight = 800,
        PreferredFormat = SharedFramePixelFormat.Bgra32,
        TargetFps = 60
    };

    /// <summary>
    /// VoCore 10" (1024x600)
    /// </summary>
    public static readonly ScreenConfiguration VoCore100 = new()
    {
        Id = "vocore-100",
        DisplayName = "VoCore 10\" (1024x600)",
        NativeWidth = 1024,
        NativeHeight = 600,
        PreferredFormat = SharedFramePixelFormat.Bgra32,
        TargetFps = 60
    };

    /// <summary>
    /// USBD480 - fixed 480x272 landscape display.
    /// </summary>
    public static readonly ScreenConfiguration Usbd480 = new()
    {
        Id = "usbd480",
        DisplayName = "USBD480 (480x272)",
        NativeWidth = 480,
        NativeHeight = 272,
        PreferredFormat = SharedFramePixelFormat.Bgra32,
        TargetFps = 60
    };

    /// <summary>
    /// USBD480-NX43 - fixed 800x480 landscape display.
    /// </summary>
    public static readonly ScreenConfiguration Usbd480Nx43 = new()
    {
        Id = "usbd480-nx43",
        DisplayName = "USBD480-NX43 (800x480)",
        NativeWidth = 800,
        NativeHeight = 480,
        PreferredFormat = SharedFramePixelFormat.Bgra32,
        TargetFps = 60
    };

    /// <summary>
    /// All known configurations.
    /// </summary>
    public static readonly IReadOnlyList<ScreenConfiguration> All =
    [
        VoCore43, VoCore50, VoCore34Round, VoCore100, Usbd480, Usbd480Nx43
    ];

    /// <summary>
    /// Resolves the best matching configuration for a given DisplayType and native resolution.
    /// </summary>
    public static ScreenConfiguration Resolve(DisplayType type, int nativeWidth, int nativeHeight)
    {
        // Candidates are matched in landscape orientation: the long side is compared as width and
        // the short side as height, so a 480x800 and an 800x480 report both match VoCore43, whose
        // render size is 800x480.
        var renderWidth = System.Math.Max(nativeWidth, nativeHeight);
        var renderHeight = System.Math.Min(nativeWidth, nativeHeight);

        // USBD480-NX devices never fall back to another catalogue entry; any reported size is
        // accepted as this device family.
        if (type == DisplayType.Usbd480Nx)
        {
            // If we don't match the known dimensions, create a synthetic configuration
            if (Usbd480Nx43.RenderWidth != renderWidth || Usbd480Nx43.RenderHeight != renderHeight)
            {
                // An unknown size with both sides positive yields a copy of the NX43 entry
                // carrying the reported native size, so the render size follows the device; for
                // example 1024x600 gives id "usbd480-nx-1024x600". A zero or negative side keeps
                // the stock 800x480 entry.
                return nativeWidth > 0 && nativeHeight > 0
                    ? Usbd480Nx43 with {
                        Id = $"usbd480-nx-{nativeWidth}x{nativeHeight}",
                        DisplayName = $"USBD480-NX ({nativeWidth}x{nativeHeight})",
                        NativeWidth = nativeWidth,
                        NativeHeight = nativeHeight
                      }
                    : Usbd480Nx43;
            }
            // The known size returns the shared static instance, so callers can compare by
            // reference for the standard panel.
            return Usbd480Nx43;
        }

        // Only entries of the same family are searched, so a VoCore size reported for a USBD480
        // device still resolves to the USBD480 default.
        var candidates = type == DisplayType.Usbd480
            ? new ScreenConfiguration[] { Usbd480 }
            : new ScreenConfiguration[] { VoCore43, VoCore50, VoCore34Round, VoCore100 };

        // Entries are tried in list order and the first size match wins; with no match the family
        // default is returned rather than a synthetic entry, so unlisted VoCore sizes render at
        // 800x480.
        return candidates.FirstOrDefault(c => c.RenderWidth == renderWidth && c.RenderHeight == renderHeight) ?? GetDefault(type);
    }

    /// <summary>
    /// Returns the default configuration for a given DisplayType.
    /// </summary>
    public static ScreenConfiguration GetDefault(DisplayType type)
    {
        // Any unlisted display type falls back to VoCore43.
        return type switch
        {
            DisplayType.VoCore => VoCore43,
            DisplayType.Usbd480 => Usbd480,
            DisplayType.Usbd480Nx => Usbd480Nx43,
            _ => VoCore43
        };
    }

    /// <summary>
    /// Returns the configuration for a specific discovered display device,
    /// using its actual native resolution if available.
    /// </summary>
    public static ScreenConfiguration ForDisplay(DisplayDeviceInfo display)
    {
        // A null device throws before any lookup.
        ArgumentNullException.ThrowIfNull(display);
        
        // A missing or non-positive size skips matching entirely, so the NX branch never sees a
        // zero size from this path.
        if (display.NativeWidth <= 0 || display.NativeHeight <= 0)
            return GetDefault(display.DisplayType);

        return Resolve(display.DisplayType, display.NativeWidth, display.NativeHeight);
    }
}
