using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.ViewModels;

/// <summary>
/// Base class for screen ViewModels.
/// Provides a default no-op implementation of <see cref="INavigationAware"/> so that
/// derived classes do not need to override navigation lifecycle methods unless they
/// have side effects (start/stop devices, refresh data, etc.).
/// </summary>
public class ViewModelBase : ObservableValidator, INavigationAware
{
    /// <summary>
    /// Derived screens override only the lifecycle methods that have side effects; returning a
    /// completed task keeps navigation from waiting on anything.
    /// </summary>
    public virtual Task OnNavigatedToAsync() => Task.CompletedTask;

    public virtual Task OnNavigatedFromAsync() => Task.CompletedTask;
}
