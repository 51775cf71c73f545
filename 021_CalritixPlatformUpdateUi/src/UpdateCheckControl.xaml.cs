using System.Windows.Controls;

namespace Calritix.Platform.Update.Ui;

/// <summary>
/// Update panel hosted in the apps' About views; shows the shared <see cref="UpdateCheckViewModel"/>.
/// </summary>
public partial class UpdateCheckControl : UserControl
{
    public UpdateCheckControl(UpdateCheckViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
