namespace Calritix.Ded.Desktop.Modules;

/// <summary>
/// Items of DeductionCaseDialog's employee, office and bank pickers; the property names are the
/// XAML's SearchItemPath / ValueMemberPath / DisplayMemberPath / SelectedValuePath.
/// </summary>
public sealed record EmployeeOption(string TC, string AdSoyad);

public sealed record OfficeOption(int ID, string IcraDai);

public sealed record BankOption(int ID, string UNVAN, string? IBAN, string? HESAPNO);
