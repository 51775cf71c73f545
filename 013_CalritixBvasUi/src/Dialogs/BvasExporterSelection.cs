/*
 * Wraps one table exporter for a selection list, exposing its code and name and a bindable check
 * state that starts selected.
 */
using Calritix.Bvas.Core.Bvas;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class BvasExporterSelection(IBvasTableExporter exporter) : ObservableObject
{
    public IBvasTableExporter Exporter { get; } = exporter;
    public string TableCode => Exporter.TableCode;
    public string TableName => Exporter.TableName;

    [ObservableProperty]
    private bool isSelected = true;
}
