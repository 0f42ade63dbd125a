/*
 * Packs one dashboard image's kind, lookup key and raw bytes for MessagePack transfer.
 */
using SimOs.Core.Dashboard.Assets;

using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

[MessagePackObject]
public sealed record BrokeredImage(
    [property: Key(0)] DashboardImageKind Kind,
    [property: Key(1)] string Key,
    [property: Key(2)] byte[] Bytes);
