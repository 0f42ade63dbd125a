/*
 * Declares a sidebar preset store with a Changed event, listing and adding presets, and renaming
 * or deleting them by id with a bool result. It also declares the Solid and Gradient preset kinds.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Palettes;
using SimOs.Models.Data;

namespace SimOs.Core.Led.Presets;

public interface ILedSidebarPresetStore
{
    event EventHandler? Changed;
    IReadOnlyList<LedSidebarPreset> GetAll();
    void Add(LedSidebarPreset preset);
    bool Rename(Guid id, string name);
    bool Delete(Guid id);
}

public enum LedSidebarPresetKind
{
    Solid,
    Gradient
}
