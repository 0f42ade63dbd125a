/*
 * Pairs a ButtonMode value with a name string as one immutable record.
 */
using SimOs.Models.Data;
namespace SimOs.ViewModels;
public sealed record ButtonModeChoice (ButtonMode Value, string Name);
