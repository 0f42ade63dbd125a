using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// A node in the editable new-panel condition tree — the typed Core-side
/// replacement for the old panel's object-valued condition tree. CRUD happens against this
/// tree directly; <see cref="ToDomain"/> strict-rebuilds to a <see cref="ConditionExpression"/>
/// only at serialization.
/// </summary>
public abstract class EditableConditionExpression : TrackableObject
{
    /// <summary>Strict-rebuild boundary — only reached on serialization.</summary>
    public abstract ConditionExpression ToDomain();

    /// <summary>Unknown extension keys carried beside the spec — round-tripped through
    /// rule load/edit/save, same as every Core model exposes ExtensionData. Set at
    /// the <see cref="FromDomain"/> boundary; maps to the domain condition's
    /// <see cref="ConditionExpression.ExtensionData"/>.</summary>
    public IDictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>Boundary: domain tree → editable tree (load/edit will construct these from existing rules).</summary>
    public static EditableConditionExpression FromDomain(ConditionExpression domain) => domain switch
    {
        SimpleCondition simple => EditableSimpleCondition.FromDomain(simple),
        CompoundCondition compound => EditableCompoundCondition.FromDomain(compound),
        NotCondition not => EditableNotCondition.FromDomain(not),
        _ => throw new ArgumentException($"Unknown condition type: {domain.GetType()}"),
    };
}

public partial class EditableSimpleCondition : EditableConditionExpression
{
    /// <summary>
    /// Defaults to empty so a freshly added condition never carries a null property name.
    /// </summary>
    [ObservableProperty]
    public partial string Property { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ComparisonOp Operator { get; set; }

    [ObservableProperty]
    public partial double? NumericThreshold { get; set; }

    [ObservableProperty]
    public partial double? NumericThresholdEnd { get; set; }

    [ObservableProperty]
    public partial ThresholdNotation? NumericThresholdNotation { get; set; }

    [ObservableProperty]
    public partial string? StringThreshold { get; set; }

    /// <summary>
    /// ExtensionData is handed over by reference, so unknown keys loaded from the rule are written
    /// back unchanged on save.
    /// </summary>
    public override ConditionExpression ToDomain() => new SimpleCondition
    {
        Property = Property,
        Operator = Operator,
        NumericThreshold = NumericThreshold,
        NumericThresholdEnd = NumericThresholdEnd,
        NumericThresholdNotation = NumericThresholdNotation,
        StringThreshold = StringThreshold,
        ExtensionData = ExtensionData,
    };

    /// <summary>
    /// Dispatched to from the base FromDomain switch; like the compound node, it takes the base
    /// ExtensionData through a cast.
    /// </summary>
    public static EditableSimpleCondition FromDomain(SimpleCondition domain) => new()
    {
        Property = domain.Property,
        Operator = domain.Operator,
        NumericThreshold = domain.NumericThreshold,
        NumericThresholdEnd = domain.NumericThresholdEnd,
        NumericThresholdNotation = domain.NumericThresholdNotation,
        StringThreshold = domain.StringThreshold,
        ExtensionData = ((ConditionExpression)domain).ExtensionData,
    };
}

public partial class EditableCompoundCondition : EditableConditionExpression
{
    [ObservableProperty]
    public partial LogicOp Logic { get; set; }

    /// <summary>
    /// Get-only so views bound to the collection keep one instance; edits add or remove items in
    /// place.
    /// </summary>
    public ObservableCollection<EditableConditionExpression> Conditions { get; } = new();

    /// <summary>
    /// Rebuilds the whole subtree on every call; an empty Conditions list yields a compound with no
    /// children rather than an error.
    /// </summary>
    public override ConditionExpression ToDomain() => new CompoundCondition
    {
        Logic = Logic,
        Conditions = [.. Conditions.Select(c => c.ToDomain())],
        ExtensionData = ExtensionData,
    };

    public static EditableCompoundCondition FromDomain(CompoundCondition domain)
    {
        // The condition is cast to the base type to reach the base ExtensionData, since the
        // editable base also declares an ExtensionData; the same dictionary instance is shared,
        // not copied.
        var editable = new EditableCompoundCondition { Logic = domain.Logic, ExtensionData = ((ConditionExpression)domain).ExtensionData };
        // Children are converted recursively in source order, so nested compound and negated nodes
        // keep their shape and order.
        foreach (var c in domain.Conditions)
            editable.Conditions.Add(EditableConditionExpression.FromDomain(c));
        return editable;
    }
}
