/*
 * Records when windows were captured and, per window, its type, title, entry name, status and any
 * error.
 */
using System;
using System.Collections.Generic;

namespace SimOs.Core.Diagnostics;

internal sealed record WindowCaptureManifest(
    DateTime CapturedAt,
    IReadOnlyList<WindowCaptureManifestEntry> Windows);

internal sealed record WindowCaptureManifestEntry(
    string WindowType,
    string Title,
    string EntryName,
    string Status,
    string? Error);
