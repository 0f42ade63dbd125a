/*
 * Pointer input data carrying both normalized and screen positions; IsHandled stays settable after
 * construction.
 */
using System.Windows;
using System.Windows.Input;

namespace SimOs.Controls.Designer.Services
{
    public record DesignerMouseEventArgs(
        Point NormalizedPosition,
        Point ScreenPosition,
        MouseButton Button,
        ModifierKeys Modifiers,
        PointerDeviceKind PointerDevice = PointerDeviceKind.Mouse)
    {
        public bool IsHandled { get; set; }
    }
}
