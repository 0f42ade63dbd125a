using System.Runtime.CompilerServices;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Per-context snap behaviour configuration. Solver owns the values; SnapEngine reads them.
/// One profile per context type — swap it out to change behaviour without touching the engine or any provider.
/// </summary>
public sealed record SnapProfile {
    /// <summary>Minimum screen-distance advantage a new snap target must have over the
    /// current winner before the engine switches to it. Prevents ping-ponging between
    /// targets that are nearly the same distance away.</summary>
    public const double DefaultSwitchBiasPx = 2.0;

    /// <summary>
    /// Allowed distance (in screen pixels) above the current axis-minimum
    /// candidate distance for an exact-point candidate to still compete.
    /// Prevents a high-distance local exact point from overriding a much
    /// cleaner edge or grid candidate.
    /// </summary>
    public const double DefaultExactPointCompetitiveMarginPx = 2.0;


    /// <inheritdoc cref="SnapProfile"/>
    public SnapProfile(
        IReadOnlyList<SnapPriority> allowedPriorities,
        double enterRadiusPx,
        double exitRadiusPx,
        bool canBeSnappedTo,
        bool useEdgeSnap,
        GuideLineStyle guideStyle,
        double switchBiasPx = DefaultSwitchBiasPx,
        double exactPointCompetitiveMarginPx = DefaultExactPointCompetitiveMarginPx) {
        // Zero is allowed below the enter radius because the engine treats it as the switch that
        // disables hysteresis.
        if (exitRadiusPx != 0.0 && exitRadiusPx < enterRadiusPx)
            throw new ArgumentException(
                $"{nameof(exitRadiusPx)} ({exitRadiusPx}) must be >= {nameof(enterRadiusPx)} ({enterRadiusPx}), " +
                $"or exactly 0 to disable hysteresis.",
                nameof(exitRadiusPx));
        // A negative bias would let a slightly farther candidate replace the incumbent, which
        // would make switching easier instead of harder.
        if (switchBiasPx < 0.0)
            throw new ArgumentException($"{nameof(switchBiasPx)} ({switchBiasPx}) must be >= 0.",
                nameof(switchBiasPx));
        // A negative margin would drop exact points that tie the axis minimum.
        if (exactPointCompetitiveMarginPx < 0.0)
            throw new ArgumentException(
                $"{nameof(exactPointCompetitiveMarginPx)} ({exactPointCompetitiveMarginPx}) must be >= 0.",
                nameof(exactPointCompetitiveMarginPx));
        // The list is stored as given, and the engine checks membership with a linear scan on
        // every evaluation.
        AllowedPriorities = allowedPriorities;
        EnterRadiusPx = enterRadiusPx;
        ExitRadiusPx = exitRadiusPx;
        CanBeSnappedTo = canBeSnappedTo;
        UseEdgeSnap = useEdgeSnap;
        GuideStyle = guideStyle;
        SwitchBiasPx = switchBiasPx;
        ExactPointCompetitiveMarginPx = exactPointCompetitiveMarginPx;
    }

    /// <summary>Which priority tiers this context enables.</summary>
    public IReadOnlyList<SnapPriority> AllowedPriorities { get; }

    /// <summary>Screen-space distance inside which a candidate can capture the item.</summary>
    public double EnterRadiusPx { get; }

    /// <summary>Screen-space distance beyond which a committed snap releases. Must be ≥ EnterRadiusPx, or exactly 0.0 to disable hysteresis.</summary>
    public double ExitRadiusPx { get; }

    /// <summary>Whether other items can act as snap anchors in this context.</summary>
    public bool CanBeSnappedTo { get; }

    /// <summary>Whether this context contributes edge snap points rather than origin only.</summary>
    public bool UseEdgeSnap { get; }

    /// <summary>Guide line style for this context.</summary>
    public GuideLineStyle GuideStyle { get; }

    /// <summary>Minimum screen-distance advantage a new candidate must have over the incumbent before the engine switches. Prevents ping-ponging between near-equal candidates.</summary>
    public double SwitchBiasPx { get; }

    /// <summary>Allowed ScreenDistance range above the per-axis minimum for an ExactPoint candidate to compete with edge or grid candidates. If an exact point exceeds the axis minimum by more than this margin, ExactPoint is treated as empty and selection falls through to the next tier. Default: 2.0px.</summary>
    public double ExactPointCompetitiveMarginPx { get; }
}
