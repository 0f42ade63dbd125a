/*
 * Value-type record of a rectangle's X, Y, Width and Height doubles.
 */
namespace SimOs.Core.Dashboard.Models;

public readonly record struct NormalizedRect(double X, double Y, double Width, double Height);
