using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Controls.Base;

/// <summary>
/// Frame of the list screens: CRUD toolbar (add, edit, copy, delete, refresh, and the import, ERP
/// and BVAS output actions a screen offers), the <c>Grid</c> the screen fills, status bar and busy
/// overlay. Binds to the hosting view's <see cref="Common.CrudViewModel{T}"/>.
/// </summary>
public partial class CrudModuleView : UserControl
{
    public CrudModuleView()
    {
        InitializeComponent();
    }
}
