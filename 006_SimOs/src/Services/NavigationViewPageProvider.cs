using System;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Abstractions;

namespace SimOs.Services;

/// <summary>
/// Page resolver service from the service provider. Enables the use of dependency injection in pages.
/// </summary>
public sealed class NavigationViewPageProvider : INavigationViewPageProvider, IDisposable
{
    /// <summary>
    /// Service that owns the provider in the <see cref="IServiceProvider" /> context.
    /// </summary>
    private readonly IServiceScope _serviceScope;

    /// <summary>
    /// Service provider of the scope, used to resolve the pages.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Track whether the instance has been disposed.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates a new instance of the page resolver service with its own service scope.
    /// </summary>
    /// <param name="serviceScopeFactory">Factory that creates the service scope.</param>
    public NavigationViewPageProvider(IServiceScopeFactory serviceScopeFactory)
    {
        // Pages share one scope for the provider's lifetime, so scoped services resolved by
        // different pages are the same instances until Dispose.
        _serviceScope = serviceScopeFactory.CreateScope();
        _serviceProvider = _serviceScope.ServiceProvider;
    }

    /// <summary>
    /// Returns the page.
    /// </summary>
    /// <param name="pageType">Page class.</param>
    /// <returns>Returns the created the page.</returns>
    public object? GetPage(Type pageType)
    {
        // Only FrameworkElement types are accepted, and an unregistered page type yields null
        // instead of an error.
        if (!typeof(System.Windows.FrameworkElement).IsAssignableFrom(pageType))
        {
            throw new InvalidOperationException("The page should be a WPF control.");
        }

        return _serviceProvider.GetService(pageType) as System.Windows.FrameworkElement;
    }

    /// <summary>
    /// Returns the page.
    /// </summary>
    /// <typeparam name="T">Page class.</typeparam>
    /// <returns>Returns the created the page.</returns>
    public T? GetPage<T>()
        where T : class
    {
        if (!typeof(System.Windows.FrameworkElement).IsAssignableFrom(typeof(T)))
        {
            throw new InvalidOperationException("The page should be a WPF control.");
        }

        // The null-forgiving operator hides the case where T is not registered, and then null is
        // returned despite the annotation.
        return (T)_serviceProvider.GetService(typeof(T))!;
    }

    /// <summary>
    /// Releases the <see cref="IServiceScope"/> from the MS DI context.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Disposing the scope disposes the pages and scoped services it created, and the flag
        // makes repeated calls do nothing.
        _serviceScope.Dispose();
        _disposed = true;
    }
}
