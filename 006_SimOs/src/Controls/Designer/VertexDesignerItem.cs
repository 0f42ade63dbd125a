/*
 * Represents one vertex of a region as a draggable, selectable designer item at a normalized
 * canvas position, with its id, display name and group path derived from the region id, vertex
 * index and region label.
 */
using System.Windows;

namespace SimOs.Controls.Designer;

public sealed class VertexDesignerItem : IDesignerItem
{
    private const double VertexHandleRadius = 4.0;
    private const double VertexHitTestMargin = 4.0;

    public VertexDesignerItem(string regionId, int vertexIndex, string regionLabel, double normalizedX, double normalizedY)
    {
        RegionId = regionId;
        VertexIndex = vertexIndex;
        RegionLabel = regionLabel;
        NormalizedX = normalizedX;
        NormalizedY = normalizedY;
        // Combining region id and vertex index gives each vertex of a region its own id.
        Id = $"{regionId}_vertex_{vertexIndex}";
    }

    public string RegionId { get; }
    public int VertexIndex { get; }
    public string RegionLabel { get; }

    // IDesignerItem
    public string Id { get; }
    public double NormalizedX { get; set; }
    public double NormalizedY { get; set; }
    public bool IsSelected { get; set; }
    public bool IsDraggable => true;
    public bool IsSelectable => true;
    /// <summary>
    /// Fixed z-order shared by every vertex item.
    /// </summary>
    public int ZIndex => 100;
    public bool IsLocked { get; set; }
    public string DisplayName => $"Vertex {VertexIndex}";
    public string GroupPath => $"{RegionLabel}/Vertices";
    public DesignerShapeHint ShapeHint => DesignerShapeHint.Ellipse;

    /// <summary>
    /// Converts the normalized position into canvas pixels and returns a 16 by 16 square centered
    /// on the vertex; e.g. 0.5 on an 800-wide canvas centers it at 400, spanning 392 to 408.
    /// </summary>
    public Rect GetBounds(double canvasWidth, double canvasHeight)
    {
        double cx = NormalizedX * canvasWidth;
        double cy = NormalizedY * canvasHeight;
        double r = 8.0; // slightly larger hit area than render
        return new Rect(cx - r, cy - r, r * 2, r * 2);
    }
}
