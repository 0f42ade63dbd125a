/*
 * One sampled LED color at a position given as fractions of the image size.
 */
using System.Windows.Media;

namespace SimOs.Core.Visualizer.Models;

public readonly record struct RegionLedSample(double NormalizedX, double NormalizedY, Color Color);
