using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SimOs.Resources.Strings;

namespace SimOs.Services;

/// <summary>
/// Production <see cref="IDashboardImagePrompts"/>: the system open-file dialog, filtered to the
/// image formats the dashboard accepts and owned by no window in particular.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IDashboardImagePrompts))]
public sealed class DashboardImagePrompts : IDashboardImagePrompts
{
    /// <inheritdoc />
    public string? PickImageFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = CommonStrings.DashboardDesigner_Image_PickerTitle,
            Filter = CommonStrings.DashboardDesigner_Image_PickerFilter,
            CheckFileExists = true,
        };

        // ShowDialog returns a bool?; only an explicit true counts, and a cancel or close returns
        // null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
