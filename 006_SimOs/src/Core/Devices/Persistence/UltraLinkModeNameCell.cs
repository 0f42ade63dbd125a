using System.Text;
using System.Text.Json;

namespace SimOs.Core.Devices.Persistence;

/// <summary>
/// One shared UltraLink mode name. Updates carry only changed cells.
/// </summary>
public readonly record struct UltraLinkModeNameCell(int Encoder, int Mode, string Name);
