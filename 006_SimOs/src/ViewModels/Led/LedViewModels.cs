using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels.Led
{
    // ---------------------------------------------------------------
    // LedPhaseOption — a single phase radio item
    // ---------------------------------------------------------------
    /// <summary>
    /// Represents one phase option in the phase radio group.
    /// </summary>
    public sealed class LedPhaseOption : ObservableObject
    {
        private int _number;

        private bool _isSelected;

        private int _durationMs;

        public LedPhaseOption(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public int Number
        {
            get => _number;
            internal set => SetProperty(ref _number, value);
        }

        /// <summary>
        /// The label is built from a localised format string with the current culture, so
        /// RefreshLabel has to be called after a culture change or a Number change.
        /// </summary>
        public string Label => string.Format(System.Globalization.CultureInfo.CurrentCulture, SimOs.Resources.Strings.LedWorkspaceStrings.PhaseEditor_Phase_Format, Number);

        public bool IsSelected
        {
            get => _isSelected;
            internal set
            {
                // SelectionStatus depends on IsSelected, so it is announced only when the value
                // actually changed.
                if (SetProperty(ref _isSelected, value))
                {
                    OnPropertyChanged(nameof(SelectionStatus));
                }
            }
        }

        /// <summary>
        /// When the option is not selected this is empty, so nothing is shown for unselected
        /// options.
        /// </summary>
        public string SelectionStatus => IsSelected
            ? SimOs.Resources.Strings.LedWorkspaceStrings.PhaseEditor_Selected_Status
            : string.Empty;

        public int DurationMs
        {
            get => _durationMs;
            // Setters are internal so that only code in this assembly can change the number, the
            // selection or the duration.
            internal set => SetProperty(ref _durationMs, value);
        }

        /// <summary>
        /// Forces a PropertyChanged for Label without triggering domain logic.
        /// </summary>
        internal void RefreshLabel() => OnPropertyChanged(nameof(Label));
    }

    // ---------------------------------------------------------------
    // LedInspectionOption — single LED group inspection option
    // ---------------------------------------------------------------
    /// <summary>
    /// Identifies one addressable LED group.
    /// </summary>
    public sealed record LedInspectionOption(
        string Identity,
        string Name,
        int LogicalIndex)
    {}
}
