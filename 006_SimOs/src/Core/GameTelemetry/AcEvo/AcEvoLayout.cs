using System.Runtime.InteropServices;

namespace SimOs.Core.GameTelemetry.AcEvo
{
    /// <summary>
    /// Byte sizes of the three AC EVO shared memory structs, computed once from the struct layouts.
    /// </summary>
    internal static class AcEvoLayout
    {
        /// <summary>
        /// Marshal.SizeOf is used because these structs are read through Marshal.PtrToStructure,
        /// which uses marshalled sizes.
        /// </summary>
        public static readonly int PhysicsSize = Marshal.SizeOf<AcEvoPhysics>();

        public static readonly int GraphicsSize = Marshal.SizeOf<AcEvoGraphics>();

        public static readonly int StaticSize = Marshal.SizeOf<AcEvoStatic>();
    }
}
