using System;
namespace SimOs.ViewModels;
/// <summary>
/// Legend entry; negative constants mark the Free and FrontButtons entries.
/// </summary>
public sealed record UltraLinkBudgetLegendItem(int Index, string Text)
	{
	public const int FreeIndex = -1;
	public const int FrontButtonsIndex = -2;
	}
