/*
 * Declares the shapes a thumbnail mark can take.
 */
using SimOs.Core.Led.Palettes;
using SimOs.Models.Data.Commands;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Thumbnails;

internal enum LedThumbnailMarkShape { Dot, Circle, Rectangle, Ellipse, Polygon }
