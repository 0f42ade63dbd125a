namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Provides advanced SkiaSharp image filters and paint effects for dashboard rendering.
/// </summary>
/// <remarks>
/// <para>
/// SkiaSharp supports two types of filtering: <b>ImageFilter</b> (geometric transformations,
/// blurs, shadows) and <b>ColorFilter</b> (per-pixel color modifications). 
/// See: https://learn.microsoft.com/en-us/dotnet/api/skiasharp.skimagefilter
/// </para>
/// <para>
/// Use these filters sparingly in real-time dashboard rendering to maintain 60 FPS performance.
/// For example, create filters once and reuse them across frames rather than creating new filters every frame.
/// </para>
/// </remarks>
public static class SkiaEffects
{
    /// <summary>
    /// Creates a Gaussian blur image filter with configurable strength.
    /// </summary>
    /// <param name="sigmaX">Horizontal blur strength (higher = more blur, typical: 1-20).</param>
    /// <param name="sigmaY">Vertical blur strength (higher = more blur, typical: 1-20).</param>
    /// <returns>A new SKImageFilter configured for Gaussian blur.</returns>
    /// <remarks>
    /// Gaussian blur is commonly used for drop shadows and UI depth effects.
    /// Higher sigma values produce more diffuse blur but are slower to compute.
    /// Use CreateBlur(5f, 5f) for subtle blur, CreateBlur(10f, 10f) for strong blur effects.
    /// </remarks>
    /// <example>
    /// using var blurFilter = SkiaEffects.CreateBlur(5f, 5f);
    /// paint.ImageFilter = blurFilter; // Text or shapes rendered with paint will be blurred
    /// </example>
    public static SKImageFilter CreateBlur(float sigmaX, float sigmaY)
    {
        // Each call allocates a native filter that the caller must dispose.
        return SKImageFilter.CreateBlur(sigmaX, sigmaY);
    }

    /// <summary>
    /// Creates a drop shadow image filter combining blur and color with positional offset.
    /// </summary>
    /// <param name="dx">Horizontal shadow offset in pixels (positive = right, negative = left).</param>
    /// <param name="dy">Vertical shadow offset in pixels (positive = down, negative = up).</param>
    /// <param name="sigmaX">Horizontal blur strength for shadow (higher = softer shadow).</param>
    /// <param name="sigmaY">Vertical blur strength for shadow (higher = softer shadow).</param>
    /// <param name="color">Color of the shadow (typically SKColor.Black at low opacity for subtle depth).</param>
    /// <returns>A new SKImageFilter for rendering shadowed content.</returns>
    /// <remarks>
    /// Drop shadows are essential for UI depth perception. The shadow is rendered behind the original content.
    /// Combine with other paint operations to create layered shadow effects.
    /// Example: dx=2, dy=2, sigmaX=4, sigmaY=4, color=(60,0,0,0) = dark subtle shadow to bottom-right.
    /// </remarks>
    /// <example>
    /// using var shadowFilter = SkiaEffects.CreateDropShadow(2f, 2f, 4f, 4f, new SKColor(0, 0, 0, 60));
    /// using var textPaint = new SKPaint { ImageFilter = shadowFilter, TextSize = 24f, Color = SKColors.White };
    /// canvas.DrawText("Shadowed Text", 100f, 100f, textPaint);
    /// </example>
    public static SKImageFilter CreateDropShadow(float dx, float dy, float sigmaX, float sigmaY, SKColor color)
    {
        return SKImageFilter.CreateDropShadow(dx, dy, sigmaX, sigmaY, color);
    }

    /// <summary>
    /// Creates a shadow-only image filter (shadow without the original content).
    /// </summary>
    /// <param name="dx">Horizontal shadow offset in pixels.</param>
    /// <param name="dy">Vertical shadow offset in pixels.</param>
    /// <param name="sigmaX">Horizontal blur strength for shadow.</param>
    /// <param name="sigmaY">Vertical blur strength for shadow.</param>
    /// <param name="color">Shadow color.</param>
    /// <returns>A new SKImageFilter that renders only the shadow.</returns>
    public static SKImageFilter CreateDropShadowOnly(float dx, float dy, float sigmaX, float sigmaY, SKColor color)
    {
        return SKImageFilter.CreateDropShadowOnly(dx, dy, sigmaX, sigmaY, color);
    }

    /// <summary>
    /// Creates a color paint for a synthetic outer glow (soft halo around shapes).
    /// </summary>
    /// <param name="glowColor">Color of the glow effect.</param>
    /// <param name="radius">Glow spread radius in pixels (larger = wider halo).</param>
    /// <returns>A new SKPaint configured for glow rendering.</returns>
    /// <remarks>
    /// The glow is produced by an outer blur mask filter that spreads a soft halo outside the
    /// shape's edges. Draw the glow paint BEFORE the main shape.
    /// NOTE: Simple paint approach — for sophisticated glow, use ImageFilter pipelines.
    /// </remarks>
    /// <example>
    /// using var glowPaint = SkiaEffects.CreateOuterGlowPaint(
    ///     new SKColor(255, 100, 0, 80),
    ///     radius: 8f);
    /// canvas.DrawRect(rect.Inflate(8f, 8f), glowPaint); // Larger rect, drawn first
    /// canvas.DrawRect(rect, mainButtonPaint); // Main shape on top
    /// </example>
    public static SKPaint CreateOuterGlowPaint(SKColor glowColor, float radius)
    {
        // The caller owns and must dispose the returned paint together with its mask filter.
        return new SKPaint
        {
            Color = glowColor,
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Outer, radius)
        };
    }

    /// <summary>
    /// Creates a color paint for inner glow (soft glow emanating from inside edges).
    /// </summary>
    /// <param name="glowColor">Color of the inner glow effect.</param>
    /// <param name="radius">Glow spread radius in pixels.</param>
    /// <returns>A new SKPaint configured for inner glow rendering.</returns>
    public static SKPaint CreateInnerGlowPaint(SKColor glowColor, float radius)
    {
        return new SKPaint
        {
            Color = glowColor,
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Inner, radius)
        };
    }

    /// <summary>
    /// Creates a blurred glow paint for text rendering (simpler than image filter).
    /// </summary>
    /// <param name="glowColor">Color of the text glow.</param>
    /// <param name="glowRadius">Glow spread radius in pixels.</param>
    /// <returns>A new SKPaint configured for text glow effect.</returns>
    /// <remarks>
    /// Text glows are rendered the same way as outer glows: draw the text with the glow paint
    /// first, then draw the main text on top.
    /// </remarks>
    /// <example>
    /// using var textGlowPaint = SkiaEffects.CreateTextGlowPaint(SKColors.Yellow, 3f);
    /// canvas.DrawText("ALERT", x + 3, y, textGlowPaint); // Glow (drawn first)
    /// canvas.DrawText("ALERT", x, y, whitePaint);        // Main text (on top)
    /// </example>
    public static SKPaint CreateTextGlowPaint(SKColor glowColor, float glowRadius)
    {
        // Normal blur spreads both inside and outside the glyph edges, unlike the outer-only glow.
        return new SKPaint
        {
            Color = glowColor,
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, glowRadius),
            Style = SKPaintStyle.Fill
        };
    }

    /// <summary>
    /// Creates a linear gradient for 3D metallic effects (far future specialization).
    /// </summary>
    /// <param name="bounds">Bounding rectangle for the gradient.</param>
    /// <param name="baseColor">Base metallic color to enhance.</param>
    /// <param name="intensity">Metallic intensity (0-1, typically 0.3 for moderate effect).</param>
    /// <returns>A new SKShader with metallic 3D appearance.</returns>
    /// <remarks>
    /// This creates a gradient that simulates reflective metallic surfaces by combining
    /// light and dark variations of the base color. Use for knobs, buttons, and metallic UI elements.
    /// See: https://learn.microsoft.com/en-us/dotnet/api/skiasharp.skshader.createlineargradient
    /// </remarks>
    /// <example>
    /// using var metallicShader = SkiaEffects.CreateMetallicGradient(rect, SKColors.Gray, 0.3f);
    /// paint.Shader = metallicShader;
    /// canvas.DrawCircle(center, radius, paint);
    /// </example>
    public static SKShader CreateMetallicGradient(SKRect bounds, SKColor baseColor, float intensity = 0.3f)
    {
        // Light at the top, base at the middle and dark at the bottom give a top-lit vertical
        // ramp; intensity 0.3 on a 100 gray gives about 146, 100 and 70.
        var lightColor = LightenColor(baseColor, intensity);
        var darkColor = DarkenColor(baseColor, intensity);

        var lightShader = SKShader.CreateLinearGradient(
            new SKPoint(bounds.MidX, bounds.Top),
            new SKPoint(bounds.MidX, bounds.Bottom),
            [lightColor, baseColor, darkColor],
            [0f, 0.5f, 1f],
            SKShaderTileMode.Clamp
        );

        // Only the vertical light-to-dark gradient is returned; no second highlight layer is
        // composed.
        return lightShader;
    }

    /// <summary>
    /// Creates a carbon fiber texture pattern from two crossing repeating gradients.
    /// </summary>
    /// <param name="baseColor">Base color for the carbon fiber appearance.</param>
    /// <param name="scale">Scale of the carbon fiber grid (typical: 4-8f).</param>
    /// <returns>A new SKShader with carbon fiber texture effect.</returns>
    /// <remarks>
    /// Carbon fiber is created by overlaying two repeating 45-degree gradients running in opposite
    /// directions to simulate the woven pattern. Use for steering wheel textures, carbon interior elements.
    /// Effect is subtle but adds realism to racing simulator dashboards.
    /// </remarks>
    /// <example>
    /// using var carbonShader = SkiaEffects.CreateCarbonFiberPattern(new SKColor(30, 30, 30), 4f);
    /// paint.Shader = carbonShader;
    /// canvas.DrawRect(steeringWheelRect, paint);
    /// </example>
    public static SKShader CreateCarbonFiberPattern(SKColor baseColor, float scale = 4f)
    {
        // Create diagonal stripes pattern for carbon fiber texture simulation
        var stripeColor1 = LightenColor(baseColor, 0.15f);
        // Stripes are 15 percent lighter and darker than the base; for 30 gray that is about 63
        // and 25.
        var stripeColor2 = DarkenColor(baseColor, 0.15f);

        // The gradient spans one scale step along the diagonal, and Repeat tiles it, so stripes
        // recur every scale pixels in each axis.
        var pattern1 = SKShader.CreateLinearGradient(
            new SKPoint(0, 0),
            new SKPoint(scale, scale),
            [stripeColor1, stripeColor2],
            SKShaderTileMode.Repeat
        );

        // Colors are reversed along the opposite diagonal so the overlay blend produces a
        // crosshatch.
        var pattern2 = SKShader.CreateLinearGradient(
            new SKPoint(scale, 0),
            new SKPoint(0, scale),
            [stripeColor2, stripeColor1],
            SKShaderTileMode.Repeat
        );

        // Compose the two 45-degree gradient patterns into crossing carbon-fiber weave.
        return SKShader.CreateCompose(
            pattern1,
            pattern2,
            SKBlendMode.Overlay
        );
    }

    /// <summary>
    /// Creates a noise texture using fractal noise with configurable octaves.
    /// </summary>
    /// <param name="baseFrequencyX">Horizontal noise frequency (higher = finer detail).</param>
    /// <param name="baseFrequencyY">Vertical noise frequency (higher = finer detail).</param>
    /// <param name="numOctaves">Number of noise layers (1-8, higher = more detail but slower).</param>
    /// <returns>A new SKShader with perlin noise texture.</returns>
    /// <remarks>
    /// Fractal noise is used for grain textures, condensation effects, and organic surface variations.
    /// </remarks>
    /// <example>
    /// using var noiseShader = SkiaEffects.CreateNoiseTexture(0.15f, 0.15f, 4);
    /// paint.Shader = noiseShader; // Gritty metallic texture
    /// canvas.DrawRect(metalPanelRect, paint);
    /// </example>
    public static SKShader CreateNoiseTexture(float baseFrequencyX, float baseFrequencyY, int numOctaves = 4)
    {
        // The seed is fixed at 0, so the same inputs always produce the same texture.
        return SKShader.CreatePerlinNoiseFractalNoise(baseFrequencyX, baseFrequencyY, numOctaves, 0f);
    }

    /// <summary>
    /// Creates a pulse animation factor (0-1) for breathing/flashing effects.
    /// </summary>
    /// <param name="currentTime">Current animation timestamp.</param>
    /// <param name="frequencyHz">Pulse frequency in Hz (higher = faster pulse). Typical: 1-4 Hz.</param>
    /// <param name="minAlpha">Minimum alpha (0-255) during pulse.</param>
    /// <param name="maxAlpha">Maximum alpha (0-255) during pulse.</param>
    /// <returns>Alpha value oscillating between min and max.</returns>
    /// <remarks>
    /// Pulse effect oscillates opacity using a sine wave for smooth breathing animation.
    /// 1 Hz = 1 beat per second, 2 Hz = 2 beats per second, etc.
    /// Example: PulseAlpha(time, 2f, 100, 255) = fast pulse from dim to bright (2 per second).
    /// </remarks>
    /// <example>
    /// byte pulseAlpha = SkiaEffects.PulseAlpha(currentTime, frequencyHz: 2f);
    /// iconPaint.Color = SKColors.Red.WithAlpha(pulseAlpha); // Flashing red icon
    /// canvas.DrawCircle(center, radius, iconPaint);
    /// </example>
    public static byte PulseAlpha(TimeSpan currentTime, float frequencyHz = 2f, byte minAlpha = 100, byte maxAlpha = 255)
    {
        // 1Hz = 1 beat per second (currentTime.TotalSeconds * 2π * frequency = 2π per second)
        var phase = (MathF.Sin((float)(currentTime.TotalSeconds * frequencyHz * Math.PI * 2)) + 1f) / 2f; // 0-1 range
        // Sine is mapped from -1..1 to 0..1, so at t = 0 the result is the midpoint; with the
        // defaults 100 and 255 that is 177.
        return (byte)(minAlpha + (phase * (maxAlpha - minAlpha)));
    }

    /// <summary>
    /// Creates a smooth easing function for animations (ease-in-out cubic).
    /// </summary>
    /// <param name="t">Animation progress (0-1).</param>
    /// <returns>Eased progress value (0-1).</returns>
    /// <remarks>
    /// Easing functions create natural animation motion. Ease-in-out cubic starts slow, accelerates through middle, decelerates at end.
    /// Use for fade transitions, position animations, etc.
    /// </remarks>
    public static float EaseInOut(float t)
    {
        // Clamping keeps out-of-range progress from overshooting. The formula 3t² − 2t³ gives 0.5
        // at t = 0.5 and 0.156 at t = 0.25.
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Creates a bounce easing function (spring-like overshoot).
    /// </summary>
    /// <param name="t">Animation progress (0-1).</param>
    /// <returns>Eased progress with optional bounce (0-1, may exceed 1 at times).</returns>
    /// <remarks>
    /// Bounce easing simulates physical springs: animation overshoots target then settles.
    /// Effective for button press feedback, modal entry, etc.
    /// </remarks>
    public static float EaseOutElastic(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        // The endpoints are returned exactly, because the formula only approaches 1 at t = 1.
        if (t == 0f || t == 1f) return t;
        // The sine has a period of 0.3 in t, and the decaying factor makes the overshoot shrink;
        // at t = 0.1 the result is above 1.
        var p = MathF.Pow(2, -10f * t) * MathF.Sin((t * 10f - 0.75f) * (2 * MathF.PI) / 3f) + 1f;
        return p;
    }

    #region Color Utilities

    private static SKColor LightenColor(SKColor color, float amount)
    {
        // Each channel moves toward 255 by the given fraction; with amount 0.5, 100 becomes 177.
        // The byte cast truncates rather than rounds.
        return new SKColor(
            (byte)Math.Min(255, color.Red + ((255 - color.Red) * amount)),
            (byte)Math.Min(255, color.Green + ((255 - color.Green) * amount)),
            (byte)Math.Min(255, color.Blue + ((255 - color.Blue) * amount)),
            color.Alpha);
    }

    private static SKColor DarkenColor(SKColor color, float amount)
    {
        // Each channel is scaled toward 0, so 100 with amount 0.3 becomes 70. Alpha is kept in
        // both helpers.
        return new SKColor(
            (byte)(color.Red * (1 - amount)),
            (byte)(color.Green * (1 - amount)),
            (byte)(color.Blue * (1 - amount)),
            color.Alpha);
    }

    #endregion
}
