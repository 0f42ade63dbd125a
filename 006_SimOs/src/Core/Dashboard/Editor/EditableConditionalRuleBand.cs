using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Editor
{
    /// <summary>
    /// Editor view of a <see cref="ConditionalRuleBand"/>.
    /// </summary>
    public partial class EditableConditionalRuleBand : TrackableObject
    {
        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string _property = string.Empty;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string? _propertyThreshold;

        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private string _targetStyleProperty = string.Empty;

        /// <summary>
        /// Reassigning Entries raises a property change; adding or removing items is reported by
        /// the ObservableCollection itself instead.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyTrackChanges]
        private ObservableCollection<EditableConditionalRuleBandEntry> _entries = new ObservableCollection<EditableConditionalRuleBandEntry>();

        /// <summary>
        /// Build an editable view of a domain band.
        /// </summary>
        public static EditableConditionalRuleBand FromDomain(ConditionalRuleBand domain)
        {
            // Entries become a new collection, so editing it never changes the domain band's own
            // list; an empty domain list yields an empty collection.
            return new EditableConditionalRuleBand
            {
                Property = domain.Property,
                PropertyThreshold = domain.PropertyThreshold,
                TargetStyleProperty = domain.TargetStyleProperty,
                Entries = new ObservableCollection<EditableConditionalRuleBandEntry>(
                    domain.Entries.Select(EditableConditionalRuleBandEntry.FromDomain)),
            };
        }

        /// <summary>
        /// Materialise back to the domain shape.
        /// </summary>
        public ConditionalRuleBand ToDomain()
        {
            // ToList builds a new list of freshly converted entries, so the saved band shares no
            // collection with the editor.
            return new ConditionalRuleBand
            {
                Property = Property,
                PropertyThreshold = PropertyThreshold,
                TargetStyleProperty = TargetStyleProperty,
                Entries = Entries.Select(entry => entry.ToDomain()).ToList(),
            };
        }
    }
}
