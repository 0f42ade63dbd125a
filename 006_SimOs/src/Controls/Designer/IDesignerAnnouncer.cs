using System.Windows.Controls;

namespace SimOs.Controls.Designer;

/// <summary>
/// Announces designer state changes through a text element.
/// </summary>
internal interface IDesignerAnnouncer
{
    /// <summary>
    /// The target text element receives the announcement.
    /// </summary>
    void Announce(TextBlock target);
}
