using System.Windows;
using SimOs.Core.Display.IdleScreens;

namespace SimOs.Services;

/// <summary>
/// Opens the idle screen editor over the current page, hosted in its own borderless window, and
/// blocks the device's screen looper on the rendered preview for the duration.
/// </summary>
/// <remarks>
/// The post-render veto is <b>strict</b>: while the editor is open every non-preview frame the
/// looper would paint is withheld and its frame run waits, so the device shows the slot's last
/// uploaded content. Because the device still services reads, the preview's frames talk over
/// whatever uploaded content the firmware has running - which is the cost of hardware preview and
/// is not offset here.
/// </remarks>
public interface IIdleScreenEditorLauncher
{
    /// <summary>
    /// Opens the editor. Called on the UI thread; returns once the window is showing.
    /// </summary>
    void Open(IdleScreenDocument screen, int deviceWidth, int deviceHeight);
}
