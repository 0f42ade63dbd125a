using System;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Marks an observable member of a <see cref="TrackableObject"/> subclass whose changes are
/// recorded for undo/redo.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class NotifyPropertyTrackChangesAttribute : Attribute;
