/*
 * Starts the WPF application after Velopack has handled its startup hooks, with software rendering
 * forced for the whole process.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using System.Windows.Media;
using Velopack;

namespace Calritix.Ded.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}

internal static class RenderModeBootstrap
{
    /// <summary>
    /// A module initializer runs before Main, so the render mode is set before any window exists.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }
}
