/*
 * Declares palette kinds and a palette manager contract. The manager initializes asynchronously,
 * lists palettes all at once or by kind, looks them up by id, and adds, updates and deletes them
 * asynchronously. It raises events for added, updated and removed palettes, and the removal event
 * carries only the Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SimOs.Core.Led.Palettes;

public enum PaletteKind { BuiltIn, UserCreated, ImportedShared }

public interface IPaletteManager
{
    Task InitializeAsync();
    IEnumerable<LedPalette> ListAll();
    IEnumerable<LedPalette> ListByKind(PaletteKind kind);
    LedPalette GetById(Guid id);
    Task AddAsync(LedPalette palette);
    Task UpdateAsync(LedPalette palette);
    Task<bool> DeleteAsync(Guid id);
    event EventHandler<LedPalette>? PaletteAdded;
    event EventHandler<LedPalette>? PaletteUpdated;
    event EventHandler<Guid>? PaletteRemoved;
}
