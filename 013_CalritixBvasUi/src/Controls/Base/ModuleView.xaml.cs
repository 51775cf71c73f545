using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Controls.Base;

/// <summary>
/// Frame of the BVAS table preview screens: filter toolbar (fiscal year, period, month), "Getir"
/// and BVAS output buttons, the <c>Grid</c> the screen fills, status bar and busy overlay. Binds to
/// the hosting view's <see cref="Common.ReportViewModel"/>.
/// </summary>
public partial class ModuleView : UserControl
{
    public ModuleView()
    {
        InitializeComponent();
    }
}
