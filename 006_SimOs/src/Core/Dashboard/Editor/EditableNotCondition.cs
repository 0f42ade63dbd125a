using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Editor-side wrapper around <see cref="NotCondition"/> providing ViewModel-
/// forwarding via CommunityToolkit <see cref="ObservablePropertyAttribute"/>.
///
/// NotCondition.Inner is polymorphic (ConditionExpression). The
/// editor wrapper mirrors this with EditableConditionExpression.
/// </summary>
public partial class EditableNotCondition : EditableConditionExpression
{
    /// <summary>
    /// The generated Inner property raises its change notifications and calls OnInnerChanging
    /// before the field is assigned, so the hook still sees the old value.
    /// </summary>
    [ObservableProperty] private EditableConditionExpression? _inner;

    partial void OnInnerChanging(EditableConditionExpression? value)
    {
        // This records the old and new value together for undo, before Inner is overwritten.
        RaisePropertyChangeForHistory("Inner", Inner, value);
    }

    /// <summary>
    /// This throws InvalidOperationException when Inner is null, so a "not" with no inner rule
    /// cannot be saved.
    /// </summary>
    public override ConditionExpression ToDomain()
    {
        var domain = new NotCondition
        {
            Inner = Inner?.ToDomain()
                ?? throw new InvalidOperationException("NotCondition.Inner cannot be null"),
            // ExtensionData is copied over so that fields the editor does not model survive the round
            // trip.
            ExtensionData = ExtensionData,
        };
        return domain;
    }

    public static new EditableNotCondition FromDomain(NotCondition domain) => new()
    {
        Inner = EditableConditionExpression.FromDomain(domain.Inner),
        ExtensionData = domain.ExtensionData,
    };
}
