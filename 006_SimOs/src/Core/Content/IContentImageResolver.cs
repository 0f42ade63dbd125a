using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Media;

namespace SimOs.Core.Content;

/// <summary>
/// Resolves manifest-declared Help image assets into runtime image sources on demand.
/// </summary>
public interface IContentImageResolver
{
    /// <summary>
    /// Returns null for a null path or when the image cannot be resolved.
    /// </summary>
    ImageSource? Resolve(string? imagePath);
}
