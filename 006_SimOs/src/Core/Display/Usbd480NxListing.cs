using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display;

/// <summary>One monitor as the display handler's <c>--list-usbd480-nx</c> reports it.</summary>
public sealed record Usbd480NxListedDisplay
{
    public string UsbPath { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string Name { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public Usbd480NxTouchType TouchType { get; init; }
    /// <summary>Logical port numbers from the root hub down to the monitor, root hub port first.</summary>
    public IReadOnlyList<uint> PortChain { get; init; } = [];
}

/// <summary>Reads the handler's listing: a JSON array of <see cref="Usbd480NxListedDisplay"/>.</summary>
internal static class Usbd480NxListing
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static IReadOnlyList<Usbd480NxListedDisplay> Parse(string output) =>
        string.IsNullOrWhiteSpace(output)
            ? Array.Empty<Usbd480NxListedDisplay>()
            : JsonSerializer.Deserialize<List<Usbd480NxListedDisplay>>(output, Options) ?? [];
}
