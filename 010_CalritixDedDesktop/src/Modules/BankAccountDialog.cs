/*
 * Builds a modal form for adding or editing an office's bank account and hands the entered values
 * back through read-only properties. The constructor binds the office combo to the caller's table
 * and seeds the fields from an optional row. It then lays out label/editor pairs with FormGrid and
 * AddRow. Saving copies trimmed values into the properties and sets DialogResult to true, so
 * callers should read them only after ShowDialog returns true.
 */
using Syncfusion.Windows.Controls.Input;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules;

public sealed class BankAccountDialog:ChromelessWindow
{
 private readonly ComboBoxAdv _officeComboBox;private readonly SfTextBoxExt _titleTextBox;private readonly SfTextBoxExt _ibanTextBox;private readonly SfTextBoxExt _accountTextBox;private readonly CheckBox _activeCheckBox;
 /// <summary>
 /// These keep their defaults (0, empty, null, false) until a save succeeds, and a save stores
 /// empty strings rather than null for a blank IBAN or account number.
 /// </summary>
 public int OfficeId {get;private set;}public string BankTitle {get;private set;}=string.Empty;public string? Iban {get;private set;}public string? AccountNumber {get;private set;}public bool Active {get;private set;}
 /// <summary>
 /// Add/edit dialog of an office's bank account. The office list comes from the caller; officeId
 /// preselects the office, and a row (from the bank grid) seeds the fields of an edit.
 /// </summary>
 public BankAccountDialog(System.Data.DataTable offices, System.Data.DataRowView? row, int officeId)
 {
  Title = "Banka Hesabı";
  Width = 640;
  SizeToContent = SizeToContent.Height;
  DialogChrome.ApplyWindowLook(this, titleBarHeight: 38);

  _officeComboBox = new ComboBoxAdv { ItemsSource = offices.DefaultView, DisplayMemberPath = "IcraDai", SelectedValuePath = "ID" };
  _titleTextBox = new SfTextBoxExt();
  _ibanTextBox = new SfTextBoxExt();
  _accountTextBox = new SfTextBoxExt();
  _activeCheckBox = new CheckBox { Content = "Aktif", IsChecked = true, Margin = new Thickness(150, 0, 0, 12) };
  _activeCheckBox.SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
  ApplyBrushes(_officeComboBox); ApplyBrushes(_titleTextBox); ApplyBrushes(_ibanTextBox); ApplyBrushes(_accountTextBox);

  // The row's own office wins over the preset one when the bank grid row carries it.
  _officeComboBox.SelectedValue = row != null && row.Row.Table.Columns.Contains("IcraDai_ID") && row["IcraDai_ID"] != DBNull.Value ? Convert.ToInt32(row["IcraDai_ID"]) : officeId;
  if (row != null)
  {
   _titleTextBox.Text = row["UNVAN"]?.ToString();
   // UNVAN is read without a column check, so any row passed in must have that column. The other
   // columns are optional and leave their editors blank when absent.
   if (row.Row.Table.Columns.Contains("IBAN")) _ibanTextBox.Text = row["IBAN"]?.ToString();
   if (row.Row.Table.Columns.Contains("HESAPNO")) _accountTextBox.Text = row["HESAPNO"]?.ToString();
   // A DBNull value counts as active, matching the checkbox's default of checked for new accounts.
   if (row.Row.Table.Columns.Contains("Aktif")) _activeCheckBox.IsChecked = row["Aktif"] == DBNull.Value || Convert.ToBoolean(row["Aktif"]);
  }

  var grid = FormGrid();
  AddRow(grid, 0, "İcra Dairesi", _officeComboBox);
  AddRow(grid, 1, "Banka", _titleTextBox);
  AddRow(grid, 2, "IBAN", _ibanTextBox);
  AddRow(grid, 3, "Hesap No", _accountTextBox);

  var save = ModulePageBase.ActionButton("✓", "Kaydet");
  var cancel = ModulePageBase.ActionButton("×", "Vazgeç");
  save.Click += OnSaveClick;
  cancel.Click += OnCancelClick;
  var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
  actions.Children.Add(save); actions.Children.Add(cancel);
  var stack = new StackPanel { Margin = new Thickness(24) };
  stack.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "DialogBackgroundBrush");
  stack.Children.Add(grid); stack.Children.Add(_activeCheckBox); stack.Children.Add(actions);
  Content = stack;
 }
 /// <summary>
 /// Resource references keep these brushes following the current theme instead of freezing the
 /// values found at construction.
 /// </summary>
 private static void ApplyBrushes(Control control){control.SetResourceReference(BackgroundProperty,"ControlBackgroundBrush");control.SetResourceReference(ForegroundProperty,"PrimaryTextBrush");control.SetResourceReference(BorderBrushProperty,"ControlBorderBrush");}
 /// <summary>
 /// Column 0 is a fixed 150 units wide, the same as the active checkbox's left margin, so the
 /// checkbox lines up under the editors. The auto-width third column is left empty by AddRow.
 /// </summary>
 internal static Grid FormGrid(){var grid=new Grid{Margin=new Thickness(0,0,0,18)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});return grid;}
 /// <summary>
 /// Auto-height rows are added until the requested index exists, so rows may be added in any order.
 /// The label stays in column 0 by default.
 /// </summary>
 internal static void AddRow(Grid grid,int row,string label,Control editor){while(grid.RowDefinitions.Count<=row)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});var title=SingleTextEditDialog.Label(label);title.VerticalAlignment=VerticalAlignment.Center;Grid.SetRow(title,row);grid.Children.Add(title);editor.Height=34;editor.Margin=new Thickness(0,0,8,12);Grid.SetRow(editor,row);Grid.SetColumn(editor,1);grid.Children.Add(editor);}
 /// <summary>
 /// With no office selected the click does nothing and the window stays open. Otherwise setting
 /// DialogResult closes a window shown with ShowDialog.
 /// </summary>
 private void OnSaveClick(object sender,RoutedEventArgs e){if(_officeComboBox.SelectedValue is null)return;OfficeId=Convert.ToInt32(_officeComboBox.SelectedValue);BankTitle=(_titleTextBox.Text??string.Empty).Trim();Iban=(_ibanTextBox.Text??string.Empty).Trim();AccountNumber=(_accountTextBox.Text??string.Empty).Trim();Active=_activeCheckBox.IsChecked==true;DialogResult=true;}private void OnCancelClick(object sender,RoutedEventArgs e){DialogResult=false;}
}
