using Syncfusion.Windows.Controls.Input;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules;

public sealed class BankAccountDialog:ChromelessWindow
{
 private readonly ComboBoxAdv _officeComboBox;private readonly SfTextBoxExt _titleTextBox;private readonly SfTextBoxExt _ibanTextBox;private readonly SfTextBoxExt _accountTextBox;private readonly CheckBox _activeCheckBox;
 public int OfficeId {get;private set;}public string BankTitle {get;private set;}=string.Empty;public string? Iban {get;private set;}public string? AccountNumber {get;private set;}public bool Active {get;private set;}
 private static void ApplyBrushes(Control control){control.SetResourceReference(BackgroundProperty,"ControlBackgroundBrush");control.SetResourceReference(ForegroundProperty,"PrimaryTextBrush");control.SetResourceReference(BorderBrushProperty,"ControlBorderBrush");}
 internal static Grid FormGrid(){var grid=new Grid{Margin=new Thickness(0,0,0,18)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});return grid;}
 /// <summary>
 /// Missing auto-height rows up to the target are created, so rows may be added in any order.
 /// </summary>
 internal static void AddRow(Grid grid,int row,string label,Control editor){while(grid.RowDefinitions.Count<=row)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});var title=SingleTextEditDialog.Label(label);title.VerticalAlignment=VerticalAlignment.Center;Grid.SetRow(title,row);grid.Children.Add(title);editor.Height=34;editor.Margin=new Thickness(0,0,8,12);Grid.SetRow(editor,row);Grid.SetColumn(editor,1);grid.Children.Add(editor);}
 /// <summary>
 /// With no office selected, Save does nothing and the dialog stays open. Texts are trimmed and
 /// null becomes empty, so saved Iban and AccountNumber are never null. An indeterminate box counts
 /// as inactive. Setting DialogResult closes the dialog.
 /// </summary>
 private void OnSaveClick(object sender,RoutedEventArgs e){if(_officeComboBox.SelectedValue is null)return;OfficeId=Convert.ToInt32(_officeComboBox.SelectedValue);BankTitle=(_titleTextBox.Text??string.Empty).Trim();Iban=(_ibanTextBox.Text??string.Empty).Trim();AccountNumber=(_accountTextBox.Text??string.Empty).Trim();Active=_activeCheckBox.IsChecked==true;DialogResult=true;}private void OnCancelClick(object sender,RoutedEventArgs e){DialogResult=false;}
}
