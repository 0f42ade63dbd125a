/*
 * One LED dot's position as fractions of the image size, with its fill color and group name.
 */
using System.Windows.Media;

namespace SimOs.Core.Visualizer.Models;

public readonly record struct LedDotDisplayInfo(double NormalizedX, double NormalizedY, Color FillColor, string GroupName);
