/*
 * Maps a dashboard designed for a fixed target size onto the actual display, using a per-axis
 * scale plus an offset. Compute chooses the transform from the layout's resize mode. Map and
 * MapOutward apply it forward to content rectangles, and TryMapToContent applies it backward to
 * turn display coordinates into content coordinates. An unsupported mode, a non-positive size, or
 * content that already matches the display yields Identity, and coordinates then pass through
 * unchanged.
 */
using System;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Models;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Virtual dashboard-content-space to device-pixel transform for a frame.
/// The identity value preserves every existing caller exactly.
/// </summary>
public readonly record struct DashboardViewport(
    SKSize ContentSize,
    float ScaleX,
    float ScaleY,
    float OffsetX,
    float OffsetY)
{
    public bool IsIdentity => ScaleX == 1f && ScaleY == 1f && OffsetX == 0f && OffsetY == 0f;
    public SKMatrix Matrix => SKMatrix.CreateScaleTranslation(ScaleX, ScaleY, OffsetX, OffsetY);

    public static DashboardViewport Identity(SKSize display) =>
        new(display, 1f, 1f, 0f, 0f);

    public static DashboardViewport Compute(DashboardLayout layout, SKSize display)
    {
        ArgumentNullException.ThrowIfNull(layout);

        float contentWidth = layout.TargetWidth;
        float contentHeight = layout.TargetHeight;
        // Rejecting zero and negative sizes here also keeps the divisions below from dividing by
        // zero.
        if (layout.ResizeMode is not (DashboardResizeMode.Fit or DashboardResizeMode.Clip or DashboardResizeMode.Stretch)
            || contentWidth <= 0f
            || contentHeight <= 0f
            || display.Width <= 0f
            || display.Height <= 0f
            || (contentWidth == display.Width && contentHeight == display.Height))
        {
            return Identity(display);
        }

        var contentSize = new SKSize(contentWidth, contentHeight);
        switch (layout.ResizeMode)
        {
            case DashboardResizeMode.Fit:
            {
                // Fit scales both axes by the smaller ratio and centres the result: 800x480 on
                // 1920x1080 gives min(2.4, 2.25) = 2.25, content 1800x1080 and offsets 60 and 0.
                // The offsets are floored to whole pixels.
                var scale = MathF.Min(display.Width / contentWidth, display.Height / contentHeight);
                return new DashboardViewport(
                    contentSize,
                    scale,
                    scale,
                    MathF.Floor((display.Width - contentWidth * scale) / 2f),
                    MathF.Floor((display.Height - contentHeight * scale) / 2f));
            }
            // Content larger than the display gets a negative offset: 1000 wide on 800 gives -100.
            case DashboardResizeMode.Clip:
                // Unscaled placement centered on the display, overflow clips.
                return new DashboardViewport(
                    contentSize,
                    1f,
                    1f,
                    MathF.Floor((display.Width - contentWidth) / 2f),
                    MathF.Floor((display.Height - contentHeight) / 2f));
            // Stretch scales each axis independently, so the aspect ratio is not kept.
            default:
                return new DashboardViewport(
                    contentSize,
                    display.Width / contentWidth,
                    display.Height / contentHeight,
                    0f,
                    0f);
        }
    }

    public HitBounds Map(HitBounds bounds) => new(
        bounds.X * ScaleX + OffsetX,
        bounds.Y * ScaleY + OffsetY,
        bounds.Width * ScaleX,
        bounds.Height * ScaleY);

    public bool TryMapToContent(double x, double y, out double contentX, out double contentY)
    {
        // The identity transform skips the bounds check, so every point is accepted.
        if (IsIdentity)
        {
            contentX = x;
            contentY = y;
            return true;
        }

        contentX = (x - OffsetX) / ScaleX;
        contentY = (y - OffsetY) / ScaleY;
        // Points in the bars around fitted content, or outside clipped content, return false; the
        // right and bottom edges are exclusive.
        return contentX >= 0d
            && contentY >= 0d
            && contentX < ContentSize.Width
            && contentY < ContentSize.Height;
    }

    public SKRectI MapOutward(SKRect contentRect, SKSize display)
    {
        // Left and top are floored and right and bottom are ceiled so that every partly covered
        // pixel is included, then each is clamped to the display. Math.Max keeps width and height
        // non-negative when the rectangle lies wholly off-screen.
        var mapped = Matrix.MapRect(contentRect);
        var left = Math.Clamp((int)MathF.Floor(mapped.Left), 0, (int)display.Width);
        var top = Math.Clamp((int)MathF.Floor(mapped.Top), 0, (int)display.Height);
        var right = Math.Clamp((int)MathF.Ceiling(mapped.Right), 0, (int)display.Width);
        var bottom = Math.Clamp((int)MathF.Ceiling(mapped.Bottom), 0, (int)display.Height);
        return new SKRectI(left, top, Math.Max(left, right), Math.Max(top, bottom));
    }
}
