/*
 * Base for WPF user controls that resolve services from the app's host container. It turns the
 * Loaded and Unloaded events into overridable OnLoaded and OnUnloaded hooks.
 */
using System;
using System.Windows.Controls;

using Microsoft.Extensions.DependencyInjection;

namespace Calritix.Bvas.Ui.Common;

public abstract class ViewBase : UserControl
{
    protected IServiceProvider Services => App.Host.Services;
    /// <summary>
    /// GetRequiredService throws InvalidOperationException when T is not registered, instead of
    /// returning null.
    /// </summary>
    protected T GetService<T>() => Services.GetRequiredService<T>();
    protected ViewBase()
    {
        Loaded += ViewBase_Loaded;
        Unloaded += ViewBase_Unloaded;
    }
    private void ViewBase_Loaded(object sender, System.Windows.RoutedEventArgs e) => OnLoaded();
    private void ViewBase_Unloaded(object sender, System.Windows.RoutedEventArgs e) => OnUnloaded();
    protected virtual void OnLoaded() { }
    protected virtual void OnUnloaded() { }
}
