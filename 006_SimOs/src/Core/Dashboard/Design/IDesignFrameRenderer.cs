using System.Collections.Generic;
using SimOs.Core.Dashboard.Rendering.Skia;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Design;

/// <summary>
/// The renderer a design page drives: a fixed render size and one frame per request, returning the position
/// each Play cell ended the frame at (absolute, in render pixels). The render size lives in the renderer
/// because items are validated against exactly the size they will composite at.
/// </summary>
/// <remarks>
/// This interface lives in the Core dashboard surface rather than the large application content assembly so
/// the design page can stay testable without a GPU, while the application retains ownership of the concrete
/// renderer and resource catalog implementation.
/// </remarks>
public interface IDesignFrameRenderer
{
    /// <summary>
    /// The logical pixel size the renderer composites at; pixel results and the positions reported back all
    /// share this coordinate space.
    /// </summary>
    SKSize RenderSize { get; }

    /// <summary>
    /// Renders one frame for the supplied options and returns the resolved animated-effect positions.
    /// </summary>
    /// <remarks>
    /// Position keys share the effect-requirement key namespace: parent cells keyed by their item identity and
    /// (for Markers) a DeclarationIndex segment, child sprites by the appearance key the renderer's sequencer
    /// produces. The design page maps the reported positions to the sprites it composites in the same document
    /// order every frame.
    /// </remarks>
    /// <param name="options">The frame to render: the pixel pipeline's options (items, backgrounds, timeline, surface).</param>
    IReadOnlyDictionary<string, SKRect> RenderFrame(DesignRenderOptions options);
}
