/*
 * Switches WPF to software-only rendering for the whole process, as a module initializer run
 * before other code here.
 */
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Media;

namespace Calritix.Backup.Ui;

internal static class RenderModeBootstrap
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }
}
