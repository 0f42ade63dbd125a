using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Content.Led.Sharing;
using SimOs.Core;
using SimOs.Core.Led.Profiles;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.Services.Library;
using SimOs.Services.Sharing;
using System;

namespace SimOs.ViewModels.Library
{
    /// <summary>
    /// Pairs a value with its display text for option lists.
    /// </summary>
    public sealed record LibraryOption<T>(T Value, string Label);

    /// <summary>
    /// A toggleable category filter with a live count of the items it matches.
    /// </summary>
    public sealed partial class LibraryFilterChip : ObservableObject
    {
        /// <summary>
        /// Supplied by the owner; called with this chip whenever the chip becomes selected.
        /// </summary>
        private readonly Action<LibraryFilterChip> _select;

        internal LibraryFilterChip(LibraryStatus? status, string label, Action<LibraryFilterChip> select)
        {
            Status = status;
            Label = label;
            _select = select;
        }

        /// <summary>
        /// The status this chip filters to; <c>null</c> means no status filter.
        /// </summary>
        public LibraryStatus? Status { get; }

        public string Label { get; }

        /// <summary>
        /// Set only by the owner as the matching item counts change; bindings update through change
        /// notification.
        /// </summary>
        [ObservableProperty]
        public partial int Count { get; internal set; }

        [ObservableProperty]
        public partial bool IsSelected { get; set; }

        /// <summary>
        /// Only selection notifies the owner. Deselection does not, so clearing the other chips is
        /// the owner's job.
        /// </summary>
        partial void OnIsSelectedChanged(bool value)
        {
            if (value)
            {
                _select(this);
            }
        }
    }

}
