using System.Collections.Generic;
using System.Linq;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Input;

using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Per-frame hit regions from the renderer back to the host. Empty array for a
/// blob that is not valid MessagePack.
///
/// Decoded untrusted on the host side: the renderer is the other process, and
/// a half-written or mangled blob must degrade to no clicks, not a crashed
/// game loop.
/// </summary>
public static class HitRegionCodec
{
    private const int MaxStringLength = 256;

    /// <summary>
    /// Reusable writer: written once per frame per slot, so a fresh buffer each
    /// time would be allocation for nothing. ThreadStatic for the same shared-
    /// writer reasons as FrameRequestCodec.
    /// </summary>
    [System.ThreadStatic] private static System.Buffers.ArrayBufferWriter<byte>? _writer;

    /// <summary>
    /// Written by the renderer; at most 512 regions are sent and the rest are dropped, matching the
    /// cap Read enforces.
    /// </summary>
    public static int Write(IReadOnlyList<ComponentHitRegion> regions, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(regions);
        var n = Math.Min(regions.Count, 512);
        var wire = new WireRegion[n];
        for (var i = 0; i < n; i++)
        {
            var r = regions[i];
            wire[i] = new WireRegion
            {
                ComponentId = r.ComponentId,
                X = r.Bounds.X,
                Y = r.Bounds.Y,
                Width = r.Bounds.Width,
                Height = r.Bounds.Height,
                Action = (int)r.Action,
                Layer = (int)r.Layer,
                PodId = r.PodId,
                TargetBinding = r.TargetBinding,
                StepValue = r.StepValue
            };
        }
        var writer = _writer ??= new System.Buffers.ArrayBufferWriter<byte>(4 * 1024);
        writer.ResetWrittenCount();
        MessagePackSerializer.Serialize(writer, wire, RenderProtocol.TrustedOptions);
        var length = writer.WrittenCount;
        // 64 KiB is the hit-region area; Read rejects anything larger, so both limits must change
        // together.
        if (length > 64 * 1024 || length > destination.Length)
            throw new InvalidOperationException(
                $"Hit regions of {length} bytes do not fit the hit-region area.");
        writer.WrittenSpan.CopyTo(destination);
        return length;
    }

    public static IReadOnlyList<ComponentHitRegion> Read(ReadOnlySpan<byte> source)
    {
        // Empty or oversize blobs give no clicks rather than an error, matching the fail-soft rule
        // for the whole reply.
        if (source.IsEmpty || source.Length > 64 * 1024)
            return Array.Empty<ComponentHitRegion>();
        WireRegion[]? wire;
        try
        {
            // Untrusted options because this blob comes from the other process.
            wire = MessagePackSerializer.Deserialize<WireRegion[]>(source.ToArray(), RenderProtocol.UntrustedOptions);
        }
        catch (MessagePackSerializationException)
        {
            return Array.Empty<ComponentHitRegion>();
        }

        // A MessagePack nil at the top level decodes to null rather than throwing.
        if (wire is null) return Array.Empty<ComponentHitRegion>();
        var list = new List<ComponentHitRegion>(Math.Min(wire.Length, 512));
        foreach (var w in wire)
        {
            // Second cap in case the blob lists more than 512 entries; the list capacity above
            // uses the same limit.
            if (list.Count == 512) break;
            // Null-guard before length probes: MessagePack can leave null
            // array entries, and one mangled entry must not throw out of the
            // whole blob and silence this frame's clicks.
            if (w is null || w.ComponentId is null || w.ComponentId.Length > MaxStringLength) continue;
            // PodId and TargetBinding may be null; only overlong values are dropped.
            if (w.PodId?.Length > MaxStringLength) continue;
            if (w.TargetBinding?.Length > MaxStringLength) continue;
            // Non-finite geometry would make every hit test against this
            // region fail (or trap inside rounding casts).
            if (!double.IsFinite(w.X) || !double.IsFinite(w.Y) || !double.IsFinite(w.Width) || !double.IsFinite(w.Height)) continue;
            // A missing step is allowed; only a present non-finite one rejects the region.
            if (w.StepValue is { } step && !double.IsFinite(step)) continue;
            var action = (ButtonAction)w.Action;
            var layer = (ComponentHitLayer)w.Layer;
            // Fail closed on out-of-range enum values: a garbled blob must
            // not fabricate an impossible region.
            if (!Enum.IsDefined(action) || !Enum.IsDefined(layer)) continue;
            list.Add(new ComponentHitRegion
            {
                ComponentId = w.ComponentId,
                Bounds = new HitBounds(w.X, w.Y, w.Width, w.Height),
                Action = action,
                Layer = layer,
                PodId = w.PodId,
                TargetBinding = w.TargetBinding,
                StepValue = w.StepValue
            });
        }

        return list;
    }

    /// <summary>
    /// Enums travel as ints so an unknown value decodes and can be filtered instead of failing the
    /// whole array.
    /// </summary>
    [MessagePackObject]
    public sealed class WireRegion
    {
        [Key(0)] public string? ComponentId { get; set; }
        [Key(1)] public double X { get; set; }
        [Key(2)] public double Y { get; set; }
        [Key(3)] public double Width { get; set; }
        [Key(4)] public double Height { get; set; }
        [Key(5)] public int Action { get; set; }
        [Key(6)] public int Layer { get; set; }
        [Key(7)] public string? PodId { get; set; }
        [Key(8)] public string? TargetBinding { get; set; }
        [Key(9)] public double? StepValue { get; set; }
    }
}
