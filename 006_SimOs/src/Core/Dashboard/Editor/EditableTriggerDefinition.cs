using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableTriggerDefinition : TrackableObject
{
    [ObservableProperty]
    private TriggerType _triggerType;

    [ObservableProperty]
    private EditableConditionExpression? _condition;

    [ObservableProperty]
    private string? _eventName;

    /// <summary>
    /// Builds a new domain object; a null condition stays null instead of becoming an empty
    /// expression.
    /// </summary>
    public TriggerDefinition ToDomain()
    {
        return new TriggerDefinition
        {
            TriggerType = TriggerType,
            Condition = Condition?.ToDomain(),
            EventName = EventName
        };
    }

    public static EditableTriggerDefinition FromDomain(TriggerDefinition domain)
    {
        return new EditableTriggerDefinition
        {
            TriggerType = domain.TriggerType,
            Condition = domain.Condition != null
                ? EditableConditionExpression.FromDomain(domain.Condition)
                : null,
            EventName = domain.EventName
        };
    }
}
