/*
 * Marks classes only; the attribute carries no data or behaviour.
 */
using System;

namespace SimOs.Core.Localization
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SpatialSurfaceAttribute : Attribute
    {
    }
}
