namespace SimOs.Core.Localization;

/// <summary>
/// Marks a class whose values are machine-derived geometric coordinates rather
/// than translatable resource values.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SpatialSurfaceAttribute : Attribute;
