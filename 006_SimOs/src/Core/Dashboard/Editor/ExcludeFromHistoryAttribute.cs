using System;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Marks a property on a <see cref="TrackableObject"/> subclass as excluded
/// from undo/redo history tracking.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ExcludeFromHistoryAttribute : Attribute;
