namespace SimOs.ViewModels.Led;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// One selectable row of the "Where" combo-box: its <see cref="LedRuleWhereChoice"/> plus a
/// checkbox. A <see langword="null"/> <see cref="Choice"/> stands for the whole wheel.
/// </summary>
public sealed partial class LedRuleWhereOption : ObservableObject
{
    /// <summary>
    /// Internal so the owning view model decides which options exist; a null choice means the whole
    /// wheel.
    /// </summary>
    internal LedRuleWhereOption(string label, LedRuleWhereChoice? choice)
    {
        this.Label = label;
        this.Choice = choice;
    }

    public string Label { get; }
    public LedRuleWhereChoice? Choice { get; }

    /// <summary>
    /// <see langword="true"/> when this option represents the whole wheel (a
    /// <see langword="null"/> <see cref="Choice"/>).
    /// </summary>
    public bool IsWholeWheel => this.Choice is null;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool IsSelected { get; set; }
}
