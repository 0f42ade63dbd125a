using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer;

/// <summary>
/// One animation in the designer's animation list. Presents an
/// <see cref="EditableEventTrigger"/> as a scannable card: a header row
/// summarising the trigger (action · target · timing), a collapsible panel
/// of its tunables, plus preview / remove commands.
/// </summary>
public partial class AnimationCard : UserControl, INotifyPropertyChanged
{
    /// <summary>The animation this card edits.</summary>
    public static readonly DependencyProperty TriggerProperty =
        DependencyProperty.Register(
            nameof(Trigger),
            typeof(EditableEventTrigger),
            typeof(AnimationCard),
            new PropertyMetadata(null, OnTriggerChanged));

    /// <summary>Whether the tunables panel is expanded.</summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(
            nameof(IsExpanded),
            typeof(bool),
            typeof(AnimationCard),
            new PropertyMetadata(true));

    /// <summary>Raised when the user removes this animation; the designer removes it.</summary>
    public static readonly RoutedEvent RemoveRequestedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(RemoveRequested),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(AnimationCard));

    /// <summary>Raised when the user asks the canvas to preview this animation.</summary>
    public static readonly RoutedEvent PreviewRequestedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(PreviewRequested),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(AnimationCard));

    // Picker sources (single-sourced; the designer binds to these).
    public static readonly IReadOnlyList<string> AvailableEvents = new[]
    {
        "Load", "BindingChanged", "StateChanged", "Click"
    };

    /// <summary>
    /// Picker sources the designer binds to, so new options are added here.
    /// </summary>
    public static readonly IReadOnlyList<AnimationType> AvailableAnimationTypes = new[]
    {
        AnimationType.Flash,
        AnimationType.Pulse,
        AnimationType.ColorTransition,
        AnimationType.ScaleBounce,
        AnimationType.FadeInOut
    };

    public static readonly IReadOnlyList<EasingType> AvailableEasings = new[]
    {
        EasingType.Linear, EasingType.EaseIn, EasingType.EaseOut, EasingType.EaseInOut
    };

    public static readonly IReadOnlyList<string> StyleProperties = new[]
    {
        "Color", "FontSize", "FontWeight", "ForeColor"
    };

    public AnimationCard()
    {
        InitializeComponent();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>The animation being edited.</summary>
    public EditableEventTrigger Trigger
    {
        get => (EditableEventTrigger)GetValue(TriggerProperty);
        set => SetValue(TriggerProperty, value);
    }

    /// <summary>Whether the tunables panel is expanded.</summary>
    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    /// <summary>Raised when the user removes this animation.</summary>
    public event RoutedEventHandler RemoveRequested
    {
        add => AddHandler(RemoveRequestedEvent, value);
        remove => RemoveHandler(RemoveRequestedEvent, value);
    }

    /// <summary>Raised when the user asks to preview this animation on the canvas.</summary>
    public event RoutedEventHandler PreviewRequested
    {
        add => AddHandler(PreviewRequestedEvent, value);
        remove => RemoveHandler(PreviewRequestedEvent, value);
    }

    /// <summary>"Style → BackColor" — the animation action in one glance.</summary>
    public string AnimationActionSummary
    {
        get
        {
            var trigger = Trigger;
            if (trigger is null)
            {
                return string.Empty;
            }

            // A missing target shows "?", giving for example "Fade → ?".
            return trigger.AnimationType + " → " + (string.IsNullOrEmpty(trigger.TargetProperty)
                ? "?"
                : trigger.TargetProperty);
        }
    }

    /// <summary>"300ms · Linear · ∞" — the timing in one glance.</summary>
    public string TimingSummary
    {
        get
        {
            var trigger = Trigger;
            if (trigger is null)
            {
                return string.Empty;
            }

            string duration = $"{trigger.DurationMs}ms";
            string easing = trigger.Easing.ToString();
            // -1 means repeat forever, so 500, Out and -1 read "500ms · Out · ∞"; any other count
            // is shown as it stands.
            string repeats = trigger.RepeatCount switch
            {
                -1 => "∞",
                1 => "1×",
                _ => $"{trigger.RepeatCount}×"
            };

            return $"{duration} · {easing} · {repeats}";
        }
    }

    // The summaries mirror the live trigger state.
    private static void OnTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AnimationCard card)
        {
            return;
        }

        // Moving the handler from the old trigger to the new one keeps the old trigger from
        // updating this card.
        if (e.OldValue is EditableEventTrigger oldTrigger)
        {
            oldTrigger.PropertyChanged -= card.OnTriggerPropertyChanged;
        }

        if (e.NewValue is EditableEventTrigger newTrigger)
        {
            newTrigger.PropertyChanged += card.OnTriggerPropertyChanged;
        }

        // The summaries are computed and have no change notice of their own, so every trigger edit
        // has to raise both.
        card.NotifyAllSummaries();
    }

    private void OnTriggerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        NotifyAllSummaries();
    }

    private void NotifyAllSummaries()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AnimationActionSummary)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(TimingSummary)));
    }

    private void OnHeaderClick(object sender, MouseButtonEventArgs e)
    {
        // SetCurrentValue keeps any binding on IsExpanded in place.
        SetCurrentValue(IsExpandedProperty, !IsExpanded);
        // Marked handled so the click does not also reach parent elements.
        e.Handled = true;
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // A bubbling event, so the card leaves the removal to an ancestor.
        RaiseEvent(new RoutedEventArgs(RemoveRequestedEvent, this));
    }

    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(PreviewRequestedEvent, this));
    }
}
