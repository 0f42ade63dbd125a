/*
 * Draws the dashboard's popup overlay (alert banners, toasts and popup cards) onto a Skia canvas,
 * either from the live popup manager or, in design mode, from the authored popup definitions
 * picked by id. In live mode, Render updates the manager and splits active popups into banners and
 * standard popups. It then computes a rectangle for each, sorts the resulting draw list into a
 * z-order and sends each entry to one of three drawing paths: an authored definition, a built-in
 * system template, or a legacy hand-drawn layout. The component-based paths share one lazily built
 * property registry and property bag, refilled per popup from telemetry, controller, device, car,
 * popup and UltraLink providers. They also share one component tree walker.
 */
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Dashboard.Templates;
using SimOs.Core.Led.Gradient;
using SimOs.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Owns the component walker and component render tree, which are released by Dispose. Every other
/// piece of rendering infrastructure is created on first use and kept for the renderer's lifetime.
/// </summary>
public sealed class SkiaPopupLayerRenderer : IDisposable
{
    private readonly IPopupManager _popupManager;
    private readonly TimeProvider _timeProvider;
    private readonly ICarProfileResolver? _carProfiles;
    /// <summary>
    /// Never null after construction; when no feed is supplied the constructor substitutes
    /// AbsentDevicePropertyFeed.Instance.
    /// </summary>
    private readonly IDashboardPropertyFeed _propertyFeed;

    /// <summary>
    /// All of these fields stay null until EnsureComponentInfrastructure runs, and
    /// _propertyRegistry being non-null is the signal that the whole set has been built.
    /// </summary>
    private PropertyRegistry? _propertyRegistry;
    private PropertyBag? _propertyBag;
    private TelemetryPropertyProvider? _telemetryProvider;
    private IPropertyProvider? _controllerProvider;
    private IPropertyProvider? _deviceProvider;
    private CarPropertyProvider? _carProvider;
    private PopupPropertyProvider? _popupProvider;
    private IPropertyProvider? _ultraLinkProvider;
    private ComponentRendererRegistry? _componentRendererRegistry;
    private ComponentRenderTree? _componentRenderTree;
    private ComponentTreeWalker? _componentWalker;

    /// <summary>
    /// Public entry point that binds the renderer to the system clock; pulse timing then follows
    /// real wall-clock time.
    /// </summary>
    public SkiaPopupLayerRenderer(
        IPopupManager popupManager,
        ICarProfileResolver? carProfiles = null,
        IDashboardPropertyFeed? propertyFeed = null)
        : this(popupManager, TimeProvider.System, carProfiles, propertyFeed)
    {
    }

    /// <summary>
    /// Lets the caller supply the clock, so the pulse alpha computed in CalculatePulseAlpha can be
    /// driven deterministically.
    /// </summary>
    internal SkiaPopupLayerRenderer(
        IPopupManager popupManager,
        TimeProvider timeProvider,
        ICarProfileResolver? carProfiles = null,
        IDashboardPropertyFeed? propertyFeed = null)
    {
        _popupManager = popupManager;
        _timeProvider = timeProvider;
        _carProfiles = carProfiles;
        // Substituting a feed object here keeps the later CreateProvider calls from having to
        // handle a missing feed.
        _propertyFeed = propertyFeed ?? AbsentDevicePropertyFeed.Instance;
    }

    /// <summary>
    /// Pointer hit-region sink for overlay popup components; forwarded to the
    /// component tree walker on every popup render.
    /// </summary>
    public IComponentHitRegionSink? HitRegionSink { get; set; }

    /// <summary>
    /// True while the popup manager has any active popups/toasts/alerts.
    /// </summary>
    public bool HasActivePopups => _popupManager.HasActivePopups;

    /// <summary>
    /// Computes every popup's rectangle first and draws afterwards, so stacking and z-order can be
    /// settled before anything reaches the canvas.
    /// </summary>
    public void Render(SKCanvas canvas, SKRect bounds, DashboardTheme theme, DashboardLayout? layout = null, TelemetryData? telemetry = null, DesignRenderOptions? designOptions = null)
    {
        // Design-mode targeted rendering: render ONLY the authored popups whose Id is
        // in VisiblePopupIds, with no live popup-manager state and no normal-mode
        // alert fallback. Otherwise the design editor preview would show live popups.
        var visibleAuthoringIds = designOptions?.VisiblePopupIds;
        // A non-null set selects design mode even when it is empty; in that case nothing is drawn
        // and the popup manager is not updated this frame.
        if (visibleAuthoringIds != null)
        {
            RenderAuthoringDefinitions(canvas, bounds, theme, layout, telemetry, visibleAuthoringIds);
            return;
        }

        // Update runs before ActivePopups is read, so expirations and new triggers are reflected
        // in this frame's list.
        _popupManager.Update();
        var popups = _popupManager.ActivePopups;
        if (popups.Count == 0)
        {
            return;
        }

        // Each draw records its insertion index as Sequence, which makes the later sort
        // deterministic when z-index and priority tie.
        var draws = new List<PopupDraw>(popups.Count);
        var alertBanners = new List<ActivePopup>();
        var standardPopups = new List<ActivePopup>();

        // Separate alert banners from regular popups
        foreach (var popup in popups)
        {
            if (popup.IsAlertBanner)
            {
                alertBanners.Add(popup);
            }
            else
            {
                standardPopups.Add(popup);
            }
        }

        // Running Y cursor for default banners; only hardcoded banners advance it, and standard
        // cards start stacking wherever it ends.
        var alertY = (float)theme.PopupMarginTop;

        // Render alert banners first (they stack at top)
        foreach (var popup in alertBanners)
        {
            // Look up custom definition for the alert banner
            var defId = popup.DefinitionId;
            // An explicit DefinitionId wins; with no id the definition is looked up by popup type,
            // and with no layout the result is null so the default banner is used.
            PopupDefinition? bannerDefinition = string.IsNullOrEmpty(defId)
                ? layout?.GetPopupDefinition(popup.Type)
                : layout?.GetPopupDefinition(defId);

            // Skip disabled definitions
            if (bannerDefinition is { IsEnabled: false })
            {
                continue;
            }

            // Use custom component definition for bounds if available.
            // A non-empty Components list is what selects the authored banner —
            // never IsAlertBanner alone.
            if (bannerDefinition is { Components: { Count: > 0 } bannerComponents })
            {
                // Authored banners are placed absolutely by their definition and do not move
                // alertY, so they neither push down nor get pushed by the stacked default banners.
                var (bannerX, bannerOffsetY) = bannerDefinition.ComputePosition(bounds.Width, bounds.Height);
                // Fill mode stretches the banner to the full canvas width, as it does for authored
                // non-banner popups below.
                var bannerWidth = bannerDefinition.PositionMode == OverlayPositionMode.Stretch ? bounds.Width : bannerDefinition.Width;
                var bannerBounds = new SKRect(
                    (float)bannerX,
                    (float)bannerOffsetY,
                    (float)(bannerX + bannerWidth),
                    (float)(bannerOffsetY + bannerDefinition.Height));
                draws.Add(new PopupDraw(draws.Count, popup, bannerBounds, bannerDefinition));
                continue;
            }

            // Default hardcoded full-width banner
            var bannerHeight = (float)theme.AlertBannerHeight;
            // Default banners span the canvas width minus the left and right theme margins; for
            // example 800 wide with 20 px margins gives a 760 px banner starting at x = 20.
            var width = bounds.Width - (float)theme.PopupMarginLeft - (float)theme.PopupMarginRight;
            var alertBounds = new SKRect(
                (float)theme.PopupMarginLeft,
                alertY,
                (float)theme.PopupMarginLeft + width,
                alertY + bannerHeight);
            draws.Add(new PopupDraw(draws.Count, popup, alertBounds, null));
            // Example: margin top 10, banner height 40 and spacing 8 put the first banner at 10
            // and the second at 58, leaving alertY at 106 for the cards.
            alertY += bannerHeight + (float)theme.PopupSpacing;
        }

        // Render standard popups
        var width2 = Math.Min(bounds.Width - (float)theme.PopupMarginLeft - (float)theme.PopupMarginRight, (float)theme.PopupWidth);
        var height = (float)theme.PopupHeight;
        var spacing = (float)theme.PopupSpacing;
        var fullWidth = bounds.Width - (float)theme.PopupMarginLeft - (float)theme.PopupMarginRight;
        // Centres the card horizontally inside the margins; with width 800, margins 20 and
        // PopupWidth 400, fullWidth is 760 and x = 20 + (760 - 400) / 2 = 200.
        var x = (float)theme.PopupMarginLeft + (fullWidth - width2) / 2f;
        // Counts only disabled entries so the remaining default cards close up the gap those
        // entries would have left.
        var skippedCount = 0;

        for (var i = 0; i < standardPopups.Count; i++)
        {
            var popup = standardPopups[i];

            // Look up custom definition
            var defId = popup.DefinitionId;
            // Same lookup rule as for banners: the definition id first, otherwise the popup type.
            PopupDefinition? definition = string.IsNullOrEmpty(defId)
                ? layout?.GetPopupDefinition(popup.Type)
                : layout?.GetPopupDefinition(defId);

            // Skip disabled definitions
            if (definition is { IsEnabled: false })
            {
                // Incrementing here shifts every later default card up by one slot.
                skippedCount++;
                continue;
            }

            // Use custom definition offset if available.
            if (definition is { Components: { Count: > 0 } popupComponents })
            {
                var (offsetX, offsetY) = definition.ComputePosition(bounds.Width, bounds.Height);
                var definitionWidth = definition.PositionMode == OverlayPositionMode.Stretch ? bounds.Width : definition.Width;
                var definitionBounds = new SKRect(
                    (float)offsetX,
                    (float)offsetY,
                    (float)(offsetX + definitionWidth),
                    (float)(offsetY + definition.Height));
                draws.Add(new PopupDraw(draws.Count, popup, definitionBounds, definition));
                continue;
            }

            // Authored popups handled above do not increment skippedCount, so they still use up a
            // slot index; a default card that follows one is placed as if that slot were taken.
            var effectiveIndex = i - skippedCount;
            // Example: with alertY 106, height 60 and spacing 8, slot 0 sits at 106, slot 1 at 174
            // and slot 2 at 242.
            var top = alertY + effectiveIndex * (height + spacing);
            var popupBounds = new SKRect(x, top, x + width2, top + height);
            draws.Add(new PopupDraw(draws.Count, popup, popupBounds, null));
        }

        // Render in z-index order (back to front)
        draws.Sort((first, second) =>
        {
            var firstHasDefinition = first.Definition is not null;
            var secondHasDefinition = second.Definition is not null;
            // Entries with a definition sort before entries without one, so authored popups are
            // drawn first and the default banners and cards are painted over them.
            if (firstHasDefinition != secondHasDefinition)
            {
                return firstHasDefinition ? -1 : 1;
            }

            // Default entries all count as z-index 0 and priority 0, so among themselves they keep
            // insertion order (banners first, then cards) through Sequence.
            var firstZIndex = firstHasDefinition ? first.Definition!.ZIndex : 0;
            var secondZIndex = secondHasDefinition ? second.Definition!.ZIndex : 0;
            var zCompare = firstZIndex.CompareTo(secondZIndex);
            if (zCompare != 0)
            {
                return zCompare;
            }

            // Priority orders only authored entries with equal ZIndex, ascending, so a higher
            // priority is drawn later and therefore on top.
            var firstPriority = firstHasDefinition ? first.Popup.Priority : 0;
            var secondPriority = secondHasDefinition ? second.Popup.Priority : 0;
            var priorityCompare = firstPriority.CompareTo(secondPriority);
            // Sequence is unique per draw, so ties always resolve the same way even though
            // List.Sort is not a stable sort.
            return priorityCompare == 0
                ? first.Sequence.CompareTo(second.Sequence)
                : priorityCompare;
        });

        // After sorting, the list order is the paint order: each later entry is drawn over the
        // earlier ones.
        foreach (var draw in draws)
        {
            // Having a definition decides the path ahead of the alert-banner flag, so an authored
            // banner never reaches the template fallback.
            if (draw.Definition is not null)
            {
                RenderPopupWithDefinition(canvas, draw.Bounds, draw.Popup, theme, draw.Definition, telemetry, layout?.Styles);
            }
            else if (draw.Popup.IsAlertBanner)
            {
                // Fallback for alert banners without custom definition
                RenderAlertBanner(canvas, draw.Bounds, draw.Popup, theme, telemetry, layout?.Styles);
            }
            else
            {
                RenderPopup(canvas, draw.Bounds, draw.Popup, theme, telemetry, layout?.Styles);
            }
        }
    }

    /// <summary>
    /// With no layout, no definitions can be found, so every popup takes a default banner or card
    /// path; telemetry is also absent.
    /// </summary>
    public void Render(SKCanvas canvas, SKRect bounds, DashboardTheme theme)
    {
        // Backward compatibility - calls new method with null layout
        Render(canvas, bounds, theme, null, null, null);
    }

    /// <summary>
    /// Design-mode targeted render: draws only the authored popups whose Id is in
    /// <paramref name="visibleIds"/>, at their own position/size/components, with no
    /// live popup-manager state and no normal-mode alert fallback. Used by the design
    /// editor for a clean, isolated preview.
    /// </summary>
    private void RenderAuthoringDefinitions(
        SKCanvas canvas,
        SKRect bounds,
        DashboardTheme theme,
        DashboardLayout? layout,
        TelemetryData? telemetry,
        IReadOnlySet<string> visibleIds)
    {
        // A null layout or an empty id set draws nothing.
        if (layout is null || visibleIds is null || visibleIds.Count == 0)
        {
            return;
        }

        // Draws in the order the layout lists its popups, with no z-index sort, so a later
        // definition paints over an earlier one.
        foreach (var definition in layout.Popups)
        {
            if (!definition.IsEnabled || !visibleIds.Contains(definition.Id))
            {
                continue;
            }

            // Position and size come only from the definition; the theme's margin and stacking
            // rules do not apply in preview.
            var (offsetX, offsetY) = definition.ComputePosition(bounds.Width, bounds.Height);
            var width = definition.PositionMode == OverlayPositionMode.Stretch ? bounds.Width : definition.Width;
            var popupBounds = new SKRect(
                (float)offsetX,
                (float)offsetY,
                (float)(offsetX + width),
                (float)(offsetY + definition.Height));

            // Synthesise a minimal ActivePopup from the definition since nothing ran
            // the normal trigger evaluator for an id-targeted preview.
            var previewPopup = new ActivePopup
            {
                Id = definition.Id,
                Type = definition.PopupType,
                Priority = definition.Priority,
                Title = definition.Name,
                DurationMs = null,
                IsAlertBanner = definition.IsAlertBanner
            };

            // The preview popup is drawn with the layout's style table, the same path live
            // authored popups use.
            RenderPopupWithDefinition(canvas, popupBounds, previewPopup, theme, definition, telemetry, layout.Styles);
        }
    }

    private void RenderAlertBanner(SKCanvas canvas, SKRect bounds, ActivePopup popup, DashboardTheme theme, TelemetryData? telemetry, IReadOnlyDictionary<string, ComponentStyleOverrides>? styles)
    {
        // Try to use built-in alert banner template first
        var alertTemplate = SystemPopupTemplates.GetById("system:popup-alert-banner");
        if (alertTemplate != null)
        {
            RenderPopupWithComponents(canvas, bounds, popup, theme, alertTemplate, telemetry, styles);
            return;
        }

        // Fall back to legacy rendering
        RenderAlertBannerLegacy(canvas, bounds, popup, theme);
    }

    private void RenderPopup(SKCanvas canvas, SKRect bounds, ActivePopup popup, DashboardTheme theme, TelemetryData? telemetry, IReadOnlyDictionary<string, ComponentStyleOverrides>? styles)
    {
        // Try to use built-in popup card template first
        var cardTemplate = SystemPopupTemplates.GetById("system:popup-card");
        if (cardTemplate != null)
        {
            RenderPopupWithComponents(canvas, bounds, popup, theme, cardTemplate, telemetry, styles);
            return;
        }

        // Fall back to legacy rendering
        RenderPopupLegacy(canvas, bounds, popup, theme);
    }

    /// <summary>
    /// Draws the surface (background and border) itself, then passes the template's component tree
    /// to the shared walker inside the grid-padded area.
    /// </summary>
    private void RenderPopupWithComponents(SKCanvas canvas, SKRect bounds, ActivePopup popup, DashboardTheme theme, ComponentTemplate template, TelemetryData? telemetry, IReadOnlyDictionary<string, ComponentStyleOverrides>? styles)
    {
        // Multiplies the background's existing alpha; a fully opaque color at pulse 0.7 becomes
        // alpha 178.
        var alpha = CalculatePulseAlpha(popup);

        // Colors from popup or theme
        var bgColor = popup.BackgroundColor == ArgbColors.Transparent
            ? theme.PopupBackgroundColor.ToSkColor()
            : popup.BackgroundColor.ToSkColor();
        bgColor = bgColor.WithAlpha((byte)(bgColor.Alpha * alpha));

        var textColor = popup.TextColor == ArgbColors.Transparent
            ? theme.PopupTextColor.ToSkColor()
            : popup.TextColor.ToSkColor();

        // Unlike the background and text colors, the accent has no theme fallback; it is always
        // taken from the popup.
        var accentColor = popup.AccentColor.ToSkColor();

        // Corner radius and border from popup type or theme
        var cornerRadius = popup.IsAlertBanner ? (float)theme.AlertBannerCornerRadius : (float)theme.PopupCornerRadius;
        var borderThickness = popup.IsAlertBanner ? (float)theme.AlertBannerBorderThickness : (float)theme.PopupBorderThickness;

        // Draw background
        using var bgPaint = new SKPaint { Color = bgColor, IsAntialias = true };
        DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, bgPaint);

        // Draw border
        if (borderThickness > 0)
        {
            // Use dark outline for alert banners (they typically have colored fill)
            var borderColor = popup.IsAlertBanner ? new SKColor(0x14, 0x14, 0x14) : accentColor;
            var borderPaint = SkiaRenderCache.GetStrokePaint(borderColor, borderThickness);
            DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, borderPaint);
        }

        // Create property bag for style binding resolution
        var propertyBag = EnsurePropertyBag(popup, telemetry);

        // Calculate grid inset from template grid padding
        var grid = template.Grid;
        // A side-specific padding overrides the shared Padding only when it is set (non-null); an
        // explicit 0 is kept as 0.
        var insetTop = grid.PaddingTop ?? grid.Padding;
        var insetBottom = grid.PaddingBottom ?? grid.Padding;
        var insetLeft = grid.PaddingLeft ?? grid.Padding;
        var insetRight = grid.PaddingRight ?? grid.Padding;

        // Calculate children inset bounds
        var insetBounds = new SKRect(
            bounds.Left + insetLeft,
            bounds.Top + insetTop,
            bounds.Right - insetRight,
            bounds.Bottom - insetBottom);

        // Stops once the surface is drawn if the padding leaves no room; the background and border
        // stay visible and the components are skipped.
        if (insetBounds.Width <= 0 || insetBounds.Height <= 0)
        {
            return;
        }

        // Render child components using shared grid calculator.
        var cellBounds = OverlayGridCalculator.ComputeCellBounds(insetBounds, grid);

        // Resolved styles for the container render
        var resolvedStyle = new ResolvedComponentStyle
        {
            Background = bgColor,
            Foreground = textColor,
            Accent = accentColor,
            Label = textColor.WithAlpha(200),
            Border = accentColor,
            BarFill = accentColor,
            BarBackground = new SKColor(40, 40, 40),
            Marker = SKColors.White,
            FontSize = 14f,
            FontFamily = theme.PrimaryFontFamily,
            FontWeight = 400,
            TabularNums = false,
            IsLabel = false,
            HAlign = HorizontalContentAlignment.Center,
            VAlign = VerticalContentAlignment.Center,
            CornerRadius = cornerRadius,
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            BorderThickness = borderThickness,
            Opacity = 1f,
            BarHeight = 12f,
            BarCornerRadius = 4f,
            MarkerThickness = 2f
        };

        // Use unified component system with style overrides — the authorable
        // tree walk (mirrors RenderPopupWithDefinition below).
        _componentWalker ??= new ComponentTreeWalker(_componentRendererRegistry!, _componentRenderTree!, _propertyRegistry!);
        // The walker created just above relies on the registries that EnsurePropertyBag built
        // earlier in this method, so the property bag call must come before it. Telemetry and the
        // hit-region sink are handed over on every render, so changes to either take effect on the
        // next popup drawn.
        _componentWalker.SetFrameTelemetry(telemetry);
        _componentWalker.HitRegionSink = HitRegionSink;
        _componentWalker.RenderComponents(
            canvas,
            template.Components,
            cellBounds,
            resolvedStyle,
            propertyBag,
            TimeSpan.Zero,
            TimeSpan.Zero,
            theme: theme,
            styles: styles);
    }

    /// <summary>
    /// Renders a popup using its authored <see cref="PopupDefinition"/>: surface
    /// background/corner/border come from the definition surface styles (falling back
    /// to popup/theme), and the embedded component tree is walked the same way a
    /// container host walks its section tree (walker → registry → style → apply).
    /// </summary>
    private void RenderPopupWithDefinition(SKCanvas canvas, SKRect bounds, ActivePopup popup, DashboardTheme theme, PopupDefinition definition, TelemetryData? telemetry, IReadOnlyDictionary<string, ComponentStyleOverrides>? styles)
    {
        // Authored counterpart of RenderPopupWithComponents: the surface and component tree come
        // from the definition, and runtime popup colors still win over authored ones.
        var alpha = CalculatePulseAlpha(popup);
        var overrides = definition.StyleOverrides;

        // Background: runtime popup/toast overrides first, then the authored
        // surface color (tinted by surface opacity), then theme.
        SKColor bgColor;
        if (popup.BackgroundColor != ArgbColors.Transparent)
        {
            bgColor = popup.BackgroundColor.ToSkColor();
        }
        else if (overrides?.BackgroundColor is { } authoredBg)
        {
            bgColor = authoredBg.ToSkColor();
            if (overrides.BackgroundOpacity is { } bgOpacity)
            {
                // Authored opacity replaces the color's own alpha before the pulse is applied; for
                // example 0.5 gives 127, and a 0.7 pulse then brings it to 88.
                bgColor = bgColor.WithAlpha((byte)(255 * bgOpacity));
            }
        }
        else
        {
            bgColor = theme.PopupBackgroundColor.ToSkColor();
        }
        // The pulse multiplies the alpha chosen above whichever source supplied the background.
        bgColor = bgColor.WithAlpha((byte)(bgColor.Alpha * alpha));

        // Text/foreground: runtime popup/toast overrides first, then the authored
        // surface foreground, then theme.
        var textColor = popup.TextColor != ArgbColors.Transparent
            ? popup.TextColor.ToSkColor()
            : overrides?.ForegroundColor is { } authoredFg
                ? authoredFg.ToSkColor()
                : theme.PopupTextColor.ToSkColor();
        var accentColor = popup.AccentColor.ToSkColor();

        // An authored radius or thickness overrides the theme; otherwise the theme value is picked
        // by the definition's banner flag, not the popup's.
        var cornerRadius = (float)(overrides?.CornerRadius
            ?? (definition.IsAlertBanner ? theme.AlertBannerCornerRadius : theme.PopupCornerRadius));
        var borderThickness = (float)(overrides?.BorderThickness
            ?? (definition.IsAlertBanner ? theme.AlertBannerBorderThickness : theme.PopupBorderThickness));

        // Surface background + border
        using var bgPaint = new SKPaint { Color = bgColor, IsAntialias = true };
        DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, bgPaint);

        // A zero thickness, from the theme or authored, skips the border entirely.
        if (borderThickness > 0)
        {
            var borderColor = overrides?.BorderColor is { } authoredBorder
                ? authoredBorder.ToSkColor()
                : definition.IsAlertBanner ? new SKColor(0x14, 0x14, 0x14) : accentColor;
            var borderPaint = SkiaRenderCache.GetStrokePaint(borderColor, borderThickness);
            DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, borderPaint);
        }

        // A definition without components still gets its background and border drawn; only the
        // tree walk is skipped.
        var components = definition.Components;
        if (components == null || components.Count == 0)
        {
            return;
        }

        // Render the authored component tree with the same cell/measure/render
        // path a layout-section container host uses.
        var propertyBag = EnsurePropertyBag(popup, telemetry);

        // Padding resolves as in the template path: a side value when set, otherwise the grid's
        // shared Padding.
        var grid = definition.Grid;
        var insetTop = grid.PaddingTop ?? grid.Padding;
        var insetBottom = grid.PaddingBottom ?? grid.Padding;
        var insetLeft = grid.PaddingLeft ?? grid.Padding;
        var insetRight = grid.PaddingRight ?? grid.Padding;

        var insetBounds = new SKRect(
            bounds.Left + insetLeft,
            bounds.Top + insetTop,
            bounds.Right - insetRight,
            bounds.Bottom - insetBottom);

        // Padding that is too large for the bounds leaves only the surface drawn.
        if (insetBounds.Width <= 0 || insetBounds.Height <= 0)
        {
            return;
        }

        // Cell rectangles are computed from the padded area, so grid rows and columns never
        // overlap the padding.
        var cellBounds = OverlayGridCalculator.ComputeCellBounds(insetBounds, grid);

        // Uses the same defaults as the template path; the colors, radius and thickness resolved
        // above flow in so components match the surface.
        var resolvedStyle = new ResolvedComponentStyle
        {
            Background = bgColor,
            Foreground = textColor,
            Accent = accentColor,
            Label = textColor.WithAlpha(200),
            Border = accentColor,
            BarFill = accentColor,
            BarBackground = new SKColor(40, 40, 40),
            Marker = SKColors.White,
            FontSize = 14f,
            FontFamily = theme.PrimaryFontFamily,
            FontWeight = 400,
            TabularNums = false,
            IsLabel = false,
            HAlign = HorizontalContentAlignment.Center,
            VAlign = VerticalContentAlignment.Center,
            CornerRadius = cornerRadius,
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            BorderThickness = borderThickness,
            Opacity = 1f,
            BarHeight = 12f,
            BarCornerRadius = 4f,
            MarkerThickness = 2f
        };

        // Same shared walker as the template path; EnsurePropertyBag above has already built the
        // registries it needs.
        _componentWalker ??= new ComponentTreeWalker(_componentRendererRegistry!, _componentRenderTree!, _propertyRegistry!);
        _componentWalker.SetFrameTelemetry(telemetry);
        _componentWalker.HitRegionSink = HitRegionSink;
        _componentWalker.RenderComponents(
            canvas,
            components,
            cellBounds,
            resolvedStyle,
            propertyBag,
            TimeSpan.Zero,
            TimeSpan.Zero,
            theme: theme,
            styles: styles);
    }

    /// <summary>
    /// Releases only the walker and render tree; the property providers and the bag are left as
    /// they are.
    /// </summary>
    public void Dispose()
    {
        _componentWalker?.Dispose();
        _componentRenderTree?.Dispose();
    }

    /// <summary>
    /// Builds everything once, guarded by _propertyRegistry, so later calls return at once and the
    /// providers and bag are reused across frames.
    /// </summary>
    private void EnsureComponentInfrastructure()
    {
        if (_propertyRegistry != null)
        {
            return;
        }

        // Collects every provider's property metadata so one registry can hold telemetry,
        // controller, device, car, popup and UltraLink properties together.
        var (telemetryProvider, telemetryDefinitions) = TelemetryPropertyProvider.Create();
        var controllerDefinitions = DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Controller);
        var deviceDefinitions = DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.Device);
        var carDefinitions = CarPropertyProvider.GetPropertyDefinitions();
        var popupDefinitions = PopupPropertyProvider.GetPropertyDefinitions();
        var ultraLinkDefinitions = DashboardPropertyCatalog.GetPropertyDefinitions(DashboardPropertyFeedKind.UltraLink);

        // Capacity is the exact sum of the six metadata lists, so adding them does not need to
        // grow the list.
        var definitions = new List<PropertyMetadata>(
            telemetryDefinitions.Count
            + controllerDefinitions.Count
            + deviceDefinitions.Count
            + carDefinitions.Count
            + popupDefinitions.Count
            + ultraLinkDefinitions.Count);
        definitions.AddRange(telemetryDefinitions);
        definitions.AddRange(controllerDefinitions);
        definitions.AddRange(deviceDefinitions);
        definitions.AddRange(carDefinitions);
        definitions.AddRange(popupDefinitions);
        definitions.AddRange(ultraLinkDefinitions);

        // The registry must exist before the providers below, because each provider is created
        // against it.
        _propertyRegistry = PropertyRegistry.Build(definitions);
        _telemetryProvider = telemetryProvider;
        // Controller, device and UltraLink providers come from the injected feed; when no feed was
        // supplied these are providers from the absent-feed substitute.
        _controllerProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.Controller, _propertyRegistry, applyCurrentContext: true);
        _deviceProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.Device, _propertyRegistry, applyCurrentContext: true);
        _carProvider = CarPropertyProvider.Create(_propertyRegistry, _carProfiles);
        _popupProvider = PopupPropertyProvider.Create(_propertyRegistry);
        _ultraLinkProvider = _propertyFeed.CreateProvider(DashboardPropertyFeedKind.UltraLink, _propertyRegistry, applyCurrentContext: true);
        // One bag serves every popup and every frame; EnsurePropertyBag refills it before each
        // use.
        _propertyBag = _propertyRegistry.CreateBag();

        // The render tree is created first because the default renderer registry is built on top
        // of it.
        _componentRenderTree = new ComponentRenderTree();
        _componentRendererRegistry = ComponentRendererRegistry.CreateDefault(_componentRenderTree, _propertyRegistry);
    }

    /// <summary>
    /// Returns the shared bag filled for this one popup; calling it again for the next popup in the
    /// same frame overwrites those values.
    /// </summary>
    private PropertyBag EnsurePropertyBag(ActivePopup popup, TelemetryData? telemetry)
    {
        EnsureComponentInfrastructure();
        var propertyBag = _propertyBag!;

        // Starts a new frame in the bag before any provider writes to it.
        propertyBag.BeginFrame();

        // Telemetry values are pushed only when telemetry is present; otherwise the bag keeps
        // whatever the telemetry provider last wrote.
        if (telemetry != null)
        {
            _telemetryProvider!.SetTelemetry(telemetry);
            _telemetryProvider.Update(propertyBag);
        }

        _controllerProvider!.Update(propertyBag);
        _deviceProvider!.Update(propertyBag);
        // The car provider receives telemetry even when it is null, unlike the telemetry provider
        // above.
        _carProvider!.SetTelemetry(telemetry);
        _carProvider.Update(propertyBag);
        // The popup provider is the only one fed the specific popup, which is how the components
        // see this popup's own values.
        _popupProvider!.Update(propertyBag, popup);
        _ultraLinkProvider!.Update(propertyBag);

        // Change detection runs only after every provider has written, so it compares a complete
        // frame.
        propertyBag.ComputeChanges();
        return propertyBag;
    }

    /// <summary>
    /// Hand-drawn banner used when no banner template is found: pulsed background, fixed dark
    /// border, one icon at each end and a centred title.
    /// </summary>
    private void RenderAlertBannerLegacy(SKCanvas canvas, SKRect bounds, ActivePopup popup, DashboardTheme theme)
    {
        var alpha = CalculatePulseAlpha(popup);

        // Colors from popup or theme
        var bgColor = popup.BackgroundColor == ArgbColors.Transparent
            ? theme.PopupBackgroundColor.ToSkColor()
            : popup.BackgroundColor.ToSkColor();
        bgColor = bgColor.WithAlpha((byte)(bgColor.Alpha * alpha));

        // With no popup text color the banner falls back to white, not to the theme's popup text
        // color as the other paths do.
        var textColor = popup.TextColor == ArgbColors.Transparent
            ? SKColors.White
            : popup.TextColor.ToSkColor();

        var cornerRadius = (float)theme.AlertBannerCornerRadius;
        var borderThickness = (float)theme.AlertBannerBorderThickness;

        // Draw background
        using var bgPaint = new SKPaint { Color = bgColor, IsAntialias = true };
        DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, bgPaint);

        // Draw border
        if (borderThickness > 0)
        {
            var borderPaint = SkiaRenderCache.GetStrokePaint(new SKColor(0x14, 0x14, 0x14), borderThickness);
            DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, borderPaint);
        }

        // Draw centered icon(s) if present - use Path directly
        var iconSize = (float)theme.AlertBannerIconSize;
        var iconPadding = 20f;
        
        // Icons are drawn only when an icon path string is present and the render cache returns a
        // parsed path for it.
        if (!string.IsNullOrEmpty(popup.IconPath))
        {
            var iconPath = SkiaRenderCache.GetPath(popup.IconPath);
            // The same path is drawn 20 px inside the left and right edges and centred vertically;
            // for a 60 px banner and 32 px icons, the top is bounds.Top + 14.
            if (iconPath is not null)
            {
                // LEFT ICON
                DrawScaledIcon(canvas, iconPath, textColor, 
                    bounds.Left + iconPadding, 
                    bounds.Top + (bounds.Height - iconSize) / 2, iconSize);
                
                // RIGHT ICON
                DrawScaledIcon(canvas, iconPath, textColor, 
                    bounds.Right - iconPadding - iconSize, 
                    bounds.Top + (bounds.Height - iconSize) / 2, iconSize);
            }
        }

        // Draw centered title
        var fontSize = (float)theme.AlertBannerFontSize;
        // The title is centred across the full banner bounds, so long titles can run under the
        // icons.
        DashRenderKit.DrawCenteredText(canvas, popup.Title, bounds, fontSize, theme, textColor);
    }

    /// <summary>
    /// Hand-drawn card used when no card template is found: background, accent-coloured border, a
    /// left accent bar, then the title alone or a title and subtitle block.
    /// </summary>
    private void RenderPopupLegacy(SKCanvas canvas, SKRect bounds, ActivePopup popup, DashboardTheme theme)
    {
        // Use configured color or fall back to theme defaults
        var bgColor = popup.BackgroundColor == ArgbColors.Transparent
            ? theme.PopupBackgroundColor.ToSkColor()
            : popup.BackgroundColor.ToSkColor();

        // Falls back to the theme's text color, not white as the legacy banner does.
        var textColor = popup.TextColor == ArgbColors.Transparent
            ? theme.PopupTextColor.ToSkColor()
            : popup.TextColor.ToSkColor();

        // Pulse effect for new popups
        var alpha = CalculatePulseAlpha(popup);
        // The pulse affects only the background; the border, accent bar and text keep full alpha.
        var pulsedBgColor = bgColor.WithAlpha((byte)(bgColor.Alpha * alpha));

        // Get configured dimensions
        var cornerRadius = (float)theme.PopupCornerRadius;
        var borderThickness = (float)theme.PopupBorderThickness;
        var accentBarWidth = (float)theme.PopupAccentBarWidth;

        // Draw background with rounded corners
        using var bgPaint = new SKPaint { Color = pulsedBgColor, IsAntialias = true };
        DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, bgPaint);

        // Use custom accent color from popup
        var accentColor = popup.AccentColor.ToSkColor();

        // Draw border if configured
        if (borderThickness > 0)
        {
            var borderPaint = SkiaRenderCache.GetStrokePaint(accentColor, borderThickness);
            DashRenderKit.DrawRoundedRect(canvas, bounds, cornerRadius, borderPaint);
        }

        // Draw accent bar on the left
        var barInset = borderThickness / 2;
        // The bar starts half a border width in from the left edge and is inset 6 px top and
        // bottom, so it sits inside the stroke.
        var accentBarBounds = new SKRect(
            bounds.Left + barInset,
            bounds.Top + 6,
            bounds.Left + barInset + accentBarWidth,
            bounds.Bottom - 6);
        // The accent bar uses a fixed corner radius of 2 rather than the theme radius.
        DashRenderKit.DrawRoundedRect(canvas, accentBarBounds, 2, SkiaRenderCache.GetFillPaint(accentColor));

        // Content area - use configured padding
        var padTop = (float)(theme.PopupPaddingTop > 0 ? theme.PopupPaddingTop : theme.PopupPadding);
        // Unlike the grid paths, a side padding of 0 or less falls back to the theme's general
        // PopupPadding.
        var padBottom = (float)(theme.PopupPaddingBottom > 0 ? theme.PopupPaddingBottom : theme.PopupPadding);
        var padLeft = (float)(theme.PopupPaddingLeft > 0 ? theme.PopupPaddingLeft : theme.PopupPadding);
        var padRight = (float)(theme.PopupPaddingRight > 0 ? theme.PopupPaddingRight : theme.PopupPadding);

        // Example: width 400, accent bar 4 and padding 12 on each side give contentLeft = Left +
        // 26 and contentWidth = 400 - 4 - 16 - 24 = 356.
        var contentLeft = bounds.Left + accentBarWidth + 10 + padLeft;
        var contentWidth = bounds.Width - accentBarWidth - 16 - padLeft - padRight;
        var contentTop = bounds.Top + padTop;
        var contentHeight = bounds.Height - padTop - padBottom;

        var contentBounds = new SKRect(contentLeft, contentTop, contentLeft + contentWidth, contentTop + contentHeight);

        // Title - use configured font size
        if (string.IsNullOrEmpty(popup.Subtitle))
        {
            // With no subtitle the title uses the theme title size and is centred in the whole
            // content area.
            var titleSize = (float)theme.PopupTitleFontSize;
            DashRenderKit.DrawCenteredText(canvas, popup.Title, contentBounds, titleSize, theme, textColor);
        }
        else
        {
            // With a subtitle, the title is sized from the subtitle size plus 2 rather than from
            // the theme title size.
            var titleSize = (float)theme.PopupSubtitleFontSize + 2;
            var subtitleSize = (float)theme.PopupSubtitleFontSize;

            using var titleFont = SkiaRenderCache.CreateFont(theme.PrimaryFontFamily, titleSize, bold: true);
            // Line heights come from font metrics (descent minus ascent), so the stacked block
            // fits the actual glyph extents.
            var titleLineHeight = titleFont.Metrics.Descent - titleFont.Metrics.Ascent;

            using var subFont = SkiaRenderCache.CreateFont(theme.SecondaryFontFamily, subtitleSize, bold: false);
            var subLineHeight = subFont.Metrics.Descent - subFont.Metrics.Ascent;

            // The title and subtitle plus a 2 px gap form one block; with lines of 19 and 16 px
            // the block is 37 px tall, centred at contentTop + (contentHeight - 37) / 2.
            const float gap = 2;
            var totalTextHeight = titleLineHeight + subLineHeight + gap;
            var blockTop = contentTop + (contentHeight - totalTextHeight) / 2;

            // Title bounds (centered vertically in the block)
            var titleBounds = new SKRect(contentLeft, blockTop, contentLeft + contentWidth, blockTop + titleLineHeight);
            DashRenderKit.DrawCenteredText(canvas, popup.Title, titleBounds, titleSize, theme, textColor);

            // Subtitle in secondary font
            var subColor = textColor.WithAlpha(200);
            // The subtitle sits directly under the title after the gap and is drawn with 200 alpha
            // and the trailing flag that the title call omits.
            var subBounds = new SKRect(contentLeft, blockTop + titleLineHeight + gap, contentLeft + contentWidth, blockTop + titleLineHeight + gap + subLineHeight);
            DashRenderKit.DrawCenteredText(canvas, popup.Subtitle, subBounds, subtitleSize, theme, subColor, true);
        }
    }

    /// <summary>
    /// Fits a path of any size into a targetSize square at (x, y), keeping its aspect ratio and
    /// centring it on the shorter axis.
    /// </summary>
    private static void DrawScaledIcon(SKCanvas canvas, SKPath path, SKColor color, float x, float y, float targetSize)
    {
        var bounds = path.Bounds;
        // A degenerate path would divide by zero below, so it is not drawn.
        if (bounds.IsEmpty || bounds.Width == 0 || bounds.Height == 0) return;

        // Uniform scale by the tighter axis; a 24x12 path into 32 px gives min(1.333, 2.667) =
        // 1.333, so it draws as 32x16.
        var scale = Math.Min(targetSize / bounds.Width, targetSize / bounds.Height);
        // Moves the path's own origin to (x, y) and then centres the leftover space; in the 24x12
        // example the vertical offset is (32 - 16) / 2 = 8.
        var tx = x - (bounds.Left * scale) + (targetSize - (bounds.Width * scale)) / 2;
        var ty = y - (bounds.Top * scale) + (targetSize - (bounds.Height * scale)) / 2;

        // Save and Restore around the transform keep the translate and scale from affecting
        // anything drawn afterwards on the canvas.
        canvas.Save();
        canvas.Translate(tx, ty);
        canvas.Scale(scale);
        var paint = SkiaRenderCache.GetFillPaint(color);
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Returns the opacity factor every path multiplies into the background alpha; 1 for popups
    /// that do not pulse.
    /// </summary>
    private float CalculatePulseAlpha(ActivePopup popup)
    {
        if (!popup.ShouldPulse)
        {
            return 1.0f;
        }

        // Elapsed time uses the injected clock against the popup's creation time, so the phase is
        // the same whenever this popup is redrawn.
        var elapsed = (_timeProvider.GetUtcNow() - popup.CreatedAt).TotalMilliseconds;
        const double pulsePeriod = 300;

        // Subtle pulse between 70% and 100% opacity
        return (float)(0.7 + 0.3 * Math.Abs(Math.Sin(elapsed / pulsePeriod)));
    }

    /// <summary>
    /// One planned draw: Sequence is the insertion index used as the last tie-breaker, and a
    /// non-null Definition selects the authored path.
    /// </summary>
    private readonly record struct PopupDraw(
        int Sequence,
        ActivePopup Popup,
        SKRect Bounds,
        PopupDefinition? Definition);
}
