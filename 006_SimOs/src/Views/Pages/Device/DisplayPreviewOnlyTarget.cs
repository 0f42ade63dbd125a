namespace SimOs.Views.Pages.Device;

/// <summary>Transiently asks Display to open in preview-only Setup state.</summary>
internal sealed record DisplayPreviewOnlyTarget;
