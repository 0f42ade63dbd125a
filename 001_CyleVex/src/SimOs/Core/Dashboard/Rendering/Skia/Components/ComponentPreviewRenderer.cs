/*
 * Draws one dashboard component at a time for preview, binding it to the current telemetry.
 * RenderComponent finds the renderer for the component's type and refreshes a retained property
 * bag from the telemetry. It then layers the theme, pod, style-ref, inline and condition-rule
 * styles and resolves text, unit and numeric values from bindings. It packs these into a
 * ComponentRenderContext and draws effects, background, the component and zone markers, inside a
 * blend layer when one is set. The property registry, provider and bag are created lazily on the
 * first EnsurePropertyBag call, and the resolve helpers fall back to raw bindings, null or zero
 * until then. The render tree and the per-id trace histories persist across calls until Dispose.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;
using SimOs.Models;
using SkiaSharp;
using System.Globalization;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Stateful renderer that draws single dashboard components, binding them to the
/// supplied telemetry through a retained property bag.
/// </summary>
public sealed class ComponentPreviewRenderer : IDisposable
{
    /// <summary>
    /// Built in the constructor around _renderTree, so container components and the effect root in
    /// RenderComponent share one retained tree.
    /// </summary>
    private readonly ComponentRendererRegistry _rendererRegistry;
    /// <summary>
    /// Null until the first EnsurePropertyBag call; every resolve helper checks it and degrades to
    /// raw text, null or zero while it is missing.
    /// </summary>
    private PropertyRegistry? _propertyRegistry;
    /// <summary>
    /// Set together with _propertyRegistry and _propertyBag in EnsurePropertyBag, which is what
    /// makes the later null-forgiving reads hold.
    /// </summary>
    private TelemetryPropertyProvider? _telemetryProvider;
    /// <summary>
    /// Kept across calls so ComputeChanges compares each frame with the one before; it is not
    /// released in Dispose.
    /// </summary>
    private PropertyBag? _propertyBag;
    /// <summary>
    /// Field initializers run before the constructor body, so this tree already exists when the
    /// registry is built from it.
    /// </summary>
    private readonly ComponentRenderTree _renderTree = new();
    /// <summary>
    /// One buffer per component id, compared ordinally; entries are only added here and are dropped
    /// all at once by Dispose.
    /// </summary>
    private readonly Dictionary<string, TraceHistoryBuffer> _traceHistories = new(StringComparer.Ordinal);

    /// <summary>Prepares a renderer with the default component registry.</summary>
    public ComponentPreviewRenderer()
    {
        _rendererRegistry = ComponentRendererRegistry.CreateDefault(_renderTree);
    }

    /// <summary>Draws one component into the given bounds.</summary>
    /// <param name="canvas">Skia surface for the finite component.</param>
    /// <param name="bounds">Available layout rectangle.</param>
    /// <param name="component">Authored component contract.</param>
    /// <param name="theme">Resolved theme paints and colors.</param>
    /// <param name="primaryBinding">Pod primary command or measurement binding.</param>
    /// <param name="telemetry">Complete current telemetry snapshot mapped into the property bag.</param>
    /// <param name="podStyle">Bounded preview/runtime presentation overrides.</param>
    /// <param name="measurementPreferences">Display measurement conversion preferences.</param>
    /// <param name="styles">Shared inspection style map for condition-driven components.</param>
    public void RenderComponent(
        SKCanvas canvas,
        SKRect bounds,
        ComponentDefinition component,
        DashboardTheme theme,
        string? primaryBinding,
        TelemetryData telemetry,
        ComponentStyleOverrides? podStyle = null,
        MeasurementPreferences measurementPreferences = default,
        IReadOnlyDictionary<string, ComponentStyleOverrides>? styles = null)
    {
        // Returning before EnsurePropertyBag means an unregistered type neither draws nor advances
        // the retained bag's frame.
        var renderer = _rendererRegistry.GetRenderer(component.Type);
        if (renderer == null) return;

        // Must run before rule evaluation and the resolve helpers, because the first call is what
        // creates _propertyRegistry.
        var bag = EnsurePropertyBag(telemetry);

        // --- Component-level presentation ---
        // Theme, then pod style, then style ref, then inline style.
        ComponentStyleOverrides? styleRefOverrides = null;
        // An empty or unknown style name, or a null styles map, leaves styleRefOverrides null, so
        // that layer contributes nothing.
        if (component.StyleRef is { Length: > 0 } styleRef &&
            styles is not null &&
            styles.TryGetValue(styleRef, out var namedStyle))
        {
            styleRefOverrides = namedStyle;
        }

        var refStyle = ThemeResolvedStyles.Resolve(styleRefOverrides, theme);
        var inlineStyle = ThemeResolvedStyles.Resolve(component.Style, theme);

        var overrideStyle = ThemeResolvedStyles.Resolve(podStyle, theme);

        var resolvedStyle = ResolvedComponentStyle.FromTheme(theme);
        resolvedStyle = resolvedStyle.Cascade(overrideStyle);
        resolvedStyle = resolvedStyle.Cascade(refStyle);
        var survivingStyles = resolvedStyle.Cascade(inlineStyle);

        ComponentStyleOverrides? conditionStyle = null;
        var rules = CompiledComponentRules.For(component);

        // The registry is already set by EnsurePropertyBag here, so in practice this only skips
        // components without compiled rules.
        if (rules is { Count: > 0 } && _propertyRegistry is not null)
        {
            conditionStyle = ConditionalRuleEngine.Evaluate(rules, bag, _propertyRegistry, theme: theme);

            if (conditionStyle is not null)
            {
                // Condition output is cascaded after the inline style, so a matching rule can
                // change what the author wrote inline.
                survivingStyles = survivingStyles.Cascade(conditionStyle);
            }
        }

        // Resolve the font size against the now known bounds.
        survivingStyles = ComponentTreeWalker.ResolveFontSize(in survivingStyles, bounds);

        // Resolve text
        var text = survivingStyles.CustomLabel
            ?? ResolveText(component, primaryBinding, bag, measurementPreferences);

        // Resolve unit if the component has ShowUnit enabled
        string? unit = null;
        // The unit comes from DataBinding even though the numeric value below comes from
        // ValueBinding.
        if (survivingStyles.ShowUnit && component.DataBinding is not null)
        {
            unit = ResolveUnit(component.DataBinding, primaryBinding, measurementPreferences);
        }

        // Built from the four authored layers rather than from the theme-based cascade, so theme
        // defaults alone do not count as an authored surface.
        var authoredSurfaceStyle = ComponentTreeWalker.ResolveAuthoredSurfaceStyle(
            overrideStyle,
            refStyle,
            inlineStyle,
            conditionStyle);

        // Both surface flags can only be true for Text components; every other type receives false
        // regardless of style.
        var hasAuthoredSurfaceStyle =
            component.Type == ComponentType.Text &&
            ComponentTreeWalker.HasAuthoredSurfaceStyle(authoredSurfaceStyle);
        var hasAuthoredBackgroundSurface =
            component.Type == ComponentType.Text &&
            ComponentTreeWalker.HasAuthoredBackgroundSurface(authoredSurfaceStyle);
        // Margin and padding read only the style-ref and inline styles, not pod or condition
        // styles. A zero-size result returns before any drawing or trace observation, although the
        // bag has already advanced.
        var surfaceBounds = ComponentTreeWalker.ApplyMargin(bounds, styleRefOverrides, component.Style);
        if (surfaceBounds.Width <= 0f || surfaceBounds.Height <= 0f) return;
        var innerBounds = ComponentTreeWalker.ApplyPadding(surfaceBounds, styleRefOverrides, component.Style);
        // Padding that would consume the whole surface is ignored rather than hiding the content;
        // the content then uses the surface rect.
        if (innerBounds.Width <= 0f || innerBounds.Height <= 0f)
        {
            innerBounds = surfaceBounds;
        }

        // A null ValueBinding yields 0 through ResolveNumeric.
        var numericValue = ResolveNumeric(
            component.ValueBinding,
            primaryBinding,
            bag,
            measurementPreferences);
        // Only Trace components record a sample; every other type passes a null history.
        var traceHistory = ObserveTrace(component, primaryBinding, numericValue);
        // CurrentTime is fixed at zero and FrameDelta at 16 ms, so animated renderers see the same
        // clock on every preview call.
        var context = new ComponentRenderContext
        {
            Definition = component,
            ResolvedText = text,
            ResolvedUnit = unit,
            NumericValue = numericValue,
            MinValue = ResolveMinimum(component, primaryBinding, bag, measurementPreferences),
            MaxValue = ResolveMaximum(component, primaryBinding, bag, measurementPreferences),
            MarkerValue = ResolveNumeric(
                component.MarkerBinding,
                primaryBinding,
                bag,
                measurementPreferences),
            HasMarker = component.MarkerBinding is not null,
            CurrentTime = TimeSpan.Zero,
            FrameDelta = TimeSpan.FromMilliseconds(16),
            Bounds = innerBounds,
            SurfaceBounds = surfaceBounds,
            HasAuthoredSurfaceStyle = hasAuthoredSurfaceStyle,
            HasAuthoredBackgroundSurface = hasAuthoredBackgroundSurface,
            AuthoredSurfaceStyle = authoredSurfaceStyle,
            Theme = theme,
            Styles = styles,
            TraceHistory = traceHistory
        };
        // Component-level blendMode (from user style or condition style).
        var hasBlend = survivingStyles.BlendMode != BlendMode.Normal;
        // Add maps to SKBlendMode.Plus, and any unmapped mode falls back to SrcOver.
        if (hasBlend)
        {
            var skBlend = survivingStyles.BlendMode switch
            {
                BlendMode.Multiply => SKBlendMode.Multiply,
                BlendMode.Screen => SKBlendMode.Screen,
                BlendMode.Add => SKBlendMode.Plus,
                BlendMode.Overlay => SKBlendMode.Overlay,
                BlendMode.SoftLight => SKBlendMode.SoftLight,
                _ => SKBlendMode.SrcOver
            };
            using var blendPaint = new SKPaint { BlendMode = skBlend };
            // The layer is composited with the chosen mode when it is restored after the component
            // and its zone markers are drawn.
            canvas.SaveLayer(blendPaint);
        }

        // Node (0, 0) of the shared tree is reused on every call to hold effect state.
        var effectRoot = _renderTree.GetOrCreateNode(0, 0);
        ComponentEffectRenderer.DrawEffects(canvas, effectRoot, component, in survivingStyles, innerBounds);

        // Text, bar, block and container components get no default background fill here.
        if (component.Type is not (ComponentType.Text or ComponentType.Bar or ComponentType.Shape or ComponentType.Container))
        {
            // The background fills the outer surface rect, while the component itself draws into
            // the padded inner rect.
            ComponentStylePainter.DrawBackground(canvas, surfaceBounds, in survivingStyles, survivingStyles.Background);
        }

        renderer.Render(canvas, innerBounds, survivingStyles, bag, context);
        // Drawn after the component so markers sit on top, with the component's resolved opacity.
        ZoneMarkerRenderer.Render(
            canvas,
            innerBounds,
            component.ZoneMarkers,
            bag,
            _propertyRegistry,
            telemetry,
            theme: theme,
            opacity: survivingStyles.Opacity);

        // Pairs with SaveLayer above; it runs only when a layer was actually pushed.
        if (hasBlend) canvas.Restore();
    }

    /// <summary>Releases renderer-owned retained metadata.</summary>
    public void Dispose()
    {
        // Disposal touches only the tree and trace buffers; the registry and property bag stay
        // referenced.
        _renderTree.Dispose();
        _traceHistories.Clear();
    }

    private TraceHistoryBuffer? ObserveTrace(
        ComponentDefinition component,
        string? primaryBinding,
        double numericValue)
    {
        // Non-trace components keep no history, so the context's TraceHistory stays null for them.
        if (component.Type != ComponentType.Trace) return null;
        // Calls that share a component id feed one buffer, so samples accumulate over successive
        // renders.
        if (!_traceHistories.TryGetValue(component.Id, out var history))
        {
            history = new TraceHistoryBuffer();
            _traceHistories[component.Id] = history;
        }

        // The $PrimaryValue placeholder is recorded under the pod's primary binding, which may be
        // null.
        var source = component.ValueBinding == "$PrimaryValue"
            ? primaryBinding
            : component.ValueBinding;
        // Every sample is observed at time zero; sample and seconds limits come from the component
        // definition.
        history.Observe(
            source,
            numericValue,
            TimeSpan.Zero,
            component.HistorySamples,
            component.HistorySeconds);
        return history;
    }

    /// <summary>
    /// Lazily builds the registry, provider and bag, then refreshes the same bag in every call.
    /// </summary>
    internal PropertyBag EnsurePropertyBag(TelemetryData telemetry)
    {
        if (_propertyRegistry is null)
        {
            var (provider, metadata) = TelemetryPropertyProvider.Create();
            var registry = PropertyRegistry.Build(metadata);
            // One retained property bag per renderer, so changes are computed against the
            // values of the previous frame.
            _propertyRegistry = registry;
            _telemetryProvider = provider;
            _propertyBag = registry.CreateBag();
        }

        var retainedBag = _propertyBag!;
        // The order matters: BeginFrame opens the frame, the provider writes this telemetry into
        // the bag, and ComputeChanges compares the new values with the previous frame's.
        retainedBag.BeginFrame();
        _telemetryProvider!.SetTelemetry(telemetry);
        _telemetryProvider.Update(retainedBag);
        retainedBag.ComputeChanges();
        return retainedBag;
    }

    private string? ResolveText(
        ComponentDefinition component,
        string? primaryBinding,
        PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        // Static text takes precedence
        if (component.StaticText is not null)
        {
            // Static text wins over a format template, which in turn wins over a data binding.
            return component.StaticText;
        }

        // Format template
        if (component.FormatTemplate is not null)
        {
            return ResolveFormatTemplate(
                component.FormatTemplate,
                bag,
                measurementPreferences);
        }

        // Data binding
        if (component.DataBinding is not null)
        {
            // Handle special bindings
            if (component.DataBinding == "$Label")
            {
                // Resolve property label via registry
                return ResolvePrimaryLabel(primaryBinding);
            }
            if (component.DataBinding == "$Unit")
            {
                // $Label and $Unit describe the primary binding itself rather than reading a
                // value.
                return ResolvePrimaryUnit(primaryBinding, measurementPreferences);
            }

            var binding = component.DataBinding;
            if (binding == "$PrimaryValue")
            {
                // Without a primary binding, $PrimaryValue shows "--" instead of a value.
                if (primaryBinding is null) return "--";
                binding = primaryBinding;
            }

            return ResolveBindingAsText(
                binding,
                component.FormatString,
                bag,
                measurementPreferences);
        }

        // A component with no text source gets null, which the caller passes through as
        // ResolvedText.
        return null;
    }

    internal string? ResolveBindingAsText(
        string binding,
        string? formatString,
        PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        // An unresolved binding is echoed back verbatim, so an unknown path appears as literal
        // text.
        if (_propertyRegistry is null) return binding;

        var slot = _propertyRegistry.ResolveSlot(binding);
        if (slot < 0) return binding;

        var metadata = _propertyRegistry.GetMetadata(slot);
        // A component's own format string takes precedence over the property's default format.
        var rawFormat = formatString ?? metadata.FormatString;

        if (metadata.IsNumeric)
        {
            double stored = bag.GetNumeric(slot);
            // The stored value is converted to the preferred display unit before scaling and
            // formatting.
            var displayValue = ConvertToDisplay(metadata, stored, measurementPreferences);
            var scaled = DashboardValueFormatter.ScaleForFormat(
                displayValue, metadata.DisplayScale, metadata.Unit, rawFormat);
            // A custom format is rendered through the custom formatter; otherwise the
            // standard formatter applies.
            if (DashboardValueFormatter.TryFormatCustom(scaled, rawFormat, out var custom))
            {
                return custom;
            }
            // The invariant culture keeps decimal separators stable across machine locales.
            return scaled.ToString(rawFormat, CultureInfo.InvariantCulture);
        }

        // A null string property shows "--".
        return bag.GetString(slot) ?? "--";
    }

    private string ResolveFormatTemplate(
        string template,
        PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        // Without a registry, placeholders are left unexpanded.
        if (_propertyRegistry is null) return template;

        // Expand {binding:format} placeholders
        string result = template;
        int searchFrom = 0;

        while (searchFrom < result.Length)
        {
            int openBrace = result.IndexOf('{', searchFrom);
            if (openBrace < 0) break;
            int closeBrace = result.IndexOf('}', openBrace);
            // An unmatched '{' stops expansion, leaving the rest of the template as written.
            if (closeBrace < 0) break;

            var placeholder = result.Substring(openBrace + 1, closeBrace - openBrace - 1);
            var (bindingPath, formatSpec) = ComponentTreeWalker.SplitPlaceholder(placeholder);

            var resolved = ResolveBindingAsText(bindingPath, formatSpec, bag, measurementPreferences);
            // A null resolution becomes an empty span, so the placeholder is simply removed.
            result = string.Concat(result.AsSpan(0, openBrace), resolved.AsSpan(), result.AsSpan(closeBrace + 1));
            // Scanning resumes after the inserted text, so braces inside a resolved value are
            // never expanded. For "{A}/{B}" with A resolving to "12", the result is "12/{B}",
            // searchFrom is 2, and the next '{' is found at index 3.
            searchFrom = openBrace + (resolved?.Length ?? 0);
        }

        return result;
    }

    /// <summary>
    /// Resolves a binding that holds either a property id (numeric telemetry) or a
    /// numeric literal. A trailing scale factor multiplies the property value.
    /// The literal carries no unit, so no display-unit conversion applies to it.
    /// </summary>
    private double ResolveNumeric(string? binding, string? primaryBinding, PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        // A null binding or a missing registry yields 0, so an absent marker or value binding
        // reads as zero.
        if (binding is null || _propertyRegistry is null) return 0;
        return ResolveNumericOrLiteral(binding, primaryBinding, bag, measurementPreferences);
    }

    // Parse culture is invariant (0.75 must not become 0 75 where commas separate).
    internal double ResolveNumericOrLiteral(
        string binding,
        string? primaryBinding,
        PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        if (binding is null) return 0;

        // With a null primary binding, "$PrimaryValue" stays as written, fails both the number
        // parse and the lookup, and returns 0.
        if (binding == "$PrimaryValue" && primaryBinding is not null)
        {
            binding = primaryBinding;
        }

        if (double.TryParse(
            binding,
            CultureInfo.InvariantCulture,
            out var literal))
        {
            // Literals bypass unit conversion and scale factors; "0.75" returns 0.75 as is.
            return literal;
        }

        if (_propertyRegistry is not null)
        {
            // The factor multiplies the value after it has been converted to display units.
            var (path, factor) = ScaledBinding.Split(binding);
            var slot = _propertyRegistry.ResolveSlot(path);
            if (slot >= 0)
                return ConvertToDisplay(
                    _propertyRegistry.GetMetadata(slot),
                    bag.GetNumeric(slot),
                    measurementPreferences) * factor;
        }

        // An unknown path resolves to 0 rather than failing.
        return 0;
    }

    private double ResolveMinimum(
        ComponentDefinition component,
        string? primaryBinding,
        PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        // Without a MinBinding the lower bound is 0.
        return component.MinBinding is null
            ? 0
            : ResolveNumericOrLiteral(component.MinBinding, primaryBinding, bag, measurementPreferences);
    }

    private double ResolveMaximum(
        ComponentDefinition component,
        string? primaryBinding,
        PropertyBag bag,
        MeasurementPreferences measurementPreferences)
    {
        if (component.MaxBinding is not null)
        {
            return ResolveNumericOrLiteral(
                component.MaxBinding,
                primaryBinding,
                bag,
                measurementPreferences);
        }

        // A bar with no explicit upper bound would otherwise have zero range and never fill.
        if (component.Type != ComponentType.Bar)
        {
            // Only Bar components derive a default maximum; every other type without MaxBinding
            // gets 0.
            return 0;
        }

        var valueBinding = component.ValueBinding == "$PrimaryValue"
            ? primaryBinding
            : component.ValueBinding;
        if (valueBinding is null || _propertyRegistry is null)
        {
            return 0;
        }

        var slot = _propertyRegistry.ResolveSlot(valueBinding);
        if (slot < 0)
        {
            return 0;
        }

        var metadata = _propertyRegistry.GetMetadata(slot);

        // Percentage resources report in their own display scale, so 100 is their authored full scale.
        if (string.Equals(metadata.Unit, "%", StringComparison.Ordinal))
        {
            // For example, a DisplayScale of 100 gives a maximum of 1.0, and a scale of 1 gives
            // 100.
            return 100.0 / metadata.DisplayScale;
        }

        // Level bindings pair with a Capacity companion for their full scale.
        var capacityBinding = valueBinding.EndsWith(".Level", StringComparison.Ordinal)
            ? $"{valueBinding[..^".Level".Length]}.Capacity"
            : valueBinding.EndsWith("Level", StringComparison.Ordinal)
                ? $"{valueBinding[..^"Level".Length]}Capacity"
                : null;
        return capacityBinding is not null
            ? ResolveNumericOrLiteral(capacityBinding, primaryBinding, bag, measurementPreferences)
            : 0;
    }

    internal string? ResolveUnit(string binding, string? primaryBinding, MeasurementPreferences measurementPreferences)
    {
        if (binding == "$PrimaryValue" && primaryBinding is not null)
        {
            binding = primaryBinding;
        }

        // Unlike ResolveBindingAsText, an unknown binding yields no unit at all rather than
        // echoing the binding.
        if (_propertyRegistry is null) return null;

        var slot = _propertyRegistry.ResolveSlot(binding);
        if (slot < 0) return null;

        var metadata = _propertyRegistry.GetMetadata(slot);
        // Properties with a dimension show the label of the user's preferred display unit; other
        // properties show their fixed metadata unit.
        return metadata.Dimension is { } dimension
            ? MeasurementUnitConverter.Label(
                MeasurementUnitConverter.DisplayUnit(dimension, measurementPreferences))
            : metadata.Unit;
    }

    private static double ConvertToDisplay(
        PropertyMetadata metadata,
        double canonicalValue,
        MeasurementPreferences measurementPreferences)
    {
        // Values are stored in canonical units, and dimensionless properties pass through
        // unchanged.
        return metadata.Dimension is { } dimension
            ? MeasurementUnitConverter.ToDisplay(dimension, canonicalValue, measurementPreferences)
            : canonicalValue;
    }

    private string? ResolvePrimaryLabel(string? primaryBinding)
    {
        if (primaryBinding is null) return null;
        if (_propertyRegistry is null) return null;

        var slot = _propertyRegistry.ResolveSlot(primaryBinding);
        // An unregistered primary binding is shown as its raw id; a registered one shows its short
        // label.
        if (slot < 0) return primaryBinding;

        return _propertyRegistry.GetMetadata(slot).ShortLabel;
    }

    private string? ResolvePrimaryUnit(
        string? primaryBinding,
        MeasurementPreferences measurementPreferences)
    {
        if (primaryBinding is null) return null;
        if (_propertyRegistry is null) return null;

        var slot = _propertyRegistry.ResolveSlot(primaryBinding);
        if (slot < 0) return null;

        var metadata = _propertyRegistry.GetMetadata(slot);
        // Uses the same unit rule as ResolveUnit, applied to the primary binding.
        return metadata.Dimension is { } dimension
            ? MeasurementUnitConverter.Label(
                MeasurementUnitConverter.DisplayUnit(dimension, measurementPreferences))
            : metadata.Unit;
    }
}
