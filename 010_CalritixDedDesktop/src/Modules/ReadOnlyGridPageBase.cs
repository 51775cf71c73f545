/*
 * Base for pages showing a searchable, read-only grid filled by an async loader from the subclass.
 * The constructor builds a header with the search box, optional subclass buttons and column,
 * print, export and refresh actions, then loads when the page is first shown.
 */
using Calritix.Ded.Desktop.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Controls.Input;
using Syncfusion.Windows.Tools.Controls;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules;

public abstract class ReadOnlyGridPageBase:ModulePageBase
{
  private readonly Func<Task<DataTable>> _loader;private readonly string _title;private readonly SfDataGrid _grid=WhiteGrid();private readonly TextBox _searchBox=SearchBox();
  /// <summary>
  /// This is called from the base constructor, so an override runs before the subclass constructor
  /// body and cannot rely on fields set there.
  /// </summary>
  protected virtual ButtonAdv[] LeftButtons()=>[];
  protected ReadOnlyGridPageBase(KestakipDataService ds,Action<string> pub,string title,Func<Task<DataTable>> loader):base(ds,pub){_loader=loader;_title=title;var root=Root();root.Children.Add(GridHeader(_searchBox,LeftButtons(),new UIElement[]{ColumnButton(_grid),PrintButton(_grid,_title),ExportButton(_grid,_title),RefreshButton(LoadAsync)}));Grid.SetRow(_grid,1);root.Children.Add(_grid);Content=root;Loaded+=async(_,_)=>await LoadAsync();}
  /// <summary>
  /// Loader failures are shown as a status message instead of propagating, leaving the grid's
  /// earlier contents in place.
  /// </summary>
  private async Task LoadAsync(){try{BindGrid(_grid,await _loader(),_searchBox);PublishMessage("Veriler yüklendi.");}catch(Exception ex){PublishMessage(ex.Message);}}
}
