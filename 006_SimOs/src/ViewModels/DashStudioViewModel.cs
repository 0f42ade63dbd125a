/*
 * Holds two observable lists of dashboards, each entry a name plus a pack URI to a preview image,
 * and fills both once in the constructor with fixed entries.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Models;
using SimOs.Services;


namespace SimOs.ViewModels;
public partial class DashStudioViewModel:ViewModelBase
{
    [ObservableProperty]
    private ObservableCollection<DashboardModel> _lastUsedDashboards;
    [ObservableProperty]
    private ObservableCollection<DashboardModel> _aimDashboards;

    public DashStudioViewModel()
    {
        LastUsedDashboards = new ObservableCollection<DashboardModel>
        {
            new() { Name = "AIM GS-DASH", PreviewImageUri = new Uri("pack://application:,,,/Assets/DashPreview1.png") },
            new() { Name = "AudiConcept", PreviewImageUri = new Uri("pack://application:,,,/Assets/DashPreview2.png") },
        };
        // Pack URIs resolve against the application's own resources, so these PNG files must be
        // built into the assembly under Assets or the previews fail to load.
        AimDashboards = new ObservableCollection<DashboardModel>
        {
            new() { Name = "AIM MXS", PreviewImageUri = new Uri("pack://application:,,,/Assets/DashPreview3.png") }
        };
    }
}
