using System.Collections.Generic;

namespace SimOs.ViewModels;

/// <summary>A captioned group of tiles that the test view draws together.</summary>
public sealed record InputTestTileGroupViewModel(string Title, IReadOnlyList<InputTestTileViewModel> Tiles);
