/*
 * Pairs a flag kind, fixed at construction, with a color that raises change notifications when
 * set, so a bound editor can change one flag's color.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels.Led.Effects
{
    /// <summary>
    /// Per-flag color entry with an editable color.
    /// </summary>
    public partial class FlagColorEntry : ObservableObject
    {
        public FlagColorEntry(string flagKind, System.Windows.Media.Color color)
        {
            FlagKind = flagKind;
            Color = color;
        }

        public string FlagKind { get; }

        [ObservableProperty]
        public partial System.Windows.Media.Color Color { get; set; }
    }
}
