/*
 * Lists, previews, adds and deletes PDF documents of one document type for a case, keeping them in
 * an in-memory DataTable that is bound to a Syncfusion grid. When a case id is given, rows are
 * loaded from the data service on Loaded, and each addition or deletion goes to the service at
 * once. Without a case id, added rows stay unsaved, with ID set to DBNull, until a caller runs
 * SavePendingAsync with the new case id. A preview writes the selected row's stored bytes, or a
 * freshly browsed file's bytes, to a temporary PDF that the open button launches. Each new preview
 * deletes the previous temp copy first.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Platform.MessageBox.Ui;
using Microsoft.Win32;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Ded.Desktop.Modules;

public sealed class CaseDocumentsTab : UserControl
{
    private readonly KestakipDataService _dataService;
    /// <summary>
    /// Null means the case does not exist yet: loading is skipped and additions are kept only in
    /// _table.
    /// </summary>
    private readonly int? _caseId;
    /// <summary>
    /// Passed to the service as a byte, and compared with 3 to decide whether the amount and
    /// payroll inputs and columns appear.
    /// </summary>
    private readonly int _documentType;
    private readonly DatePicker _datePicker = new() { SelectedDate = DateTime.Today };
    private readonly TextBox _fileNameTextBox = new();
    private readonly TextBox _filePathTextBox = new();
    private readonly TextBox _amountTextBox = new();
    private readonly TextBox _descriptionTextBox = new();
    private readonly CheckBox _reflectToPayrollCheckBox = new() { Content = "Puantaj işlensin", IsChecked = true };
    private readonly SfDataGrid _grid = ModulePageBase.WhiteGrid();
    /// <summary>
    /// Backing store for the grid. Its columns come from CreateDocumentTable, and LoadAsync copies
    /// service rows into it one column at a time.
    /// </summary>
    private readonly DataTable _table = CreateDocumentTable();
    private readonly Border _previewBorder;
    private readonly StackPanel _previewPanel;
    private readonly TextBlock _previewFileName;
    private readonly TextBlock _previewPath;
    private readonly ButtonAdv _openPdfButton;
    /// <summary>
    /// The path the open button launches. It is set only to the temp copy written by UpdatePreview
    /// or to empty, so it never points at the user's original file.
    /// </summary>
    private string _selectedFilePath = string.Empty;
    /// <summary>
    /// Kept so that the next UpdatePreview call can delete the previous temp copy before writing
    /// another.
    /// </summary>
    private string _currentTempFilePath = string.Empty;
    /// <summary>
    /// Held as a field because CreateContent hides it together with the amount box on tabs other
    /// than type 3.
    /// </summary>
    private TextBlock _amountLabel;

    public CaseDocumentsTab(
        KestakipDataService dataService,
        int? caseId,
        int documentType,
        string caption)
    {
        _dataService = dataService;
        _caseId = caseId;
        _documentType = documentType;

        // The preview controls must exist before CreateContent runs, because it places
        // _previewBorder in the layout and calls UpdatePreview, which writes to these text blocks
        // and the button.
        _previewPanel = new StackPanel { Margin = new Thickness(8) };
        _previewFileName = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        _previewPath = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 0, 0, 12) };
        _previewPath.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        _openPdfButton = ModulePageBase.ActionButton("⇗", "PDF Aç");

        _previewPanel.Children.Add(new TextBlock { Text = "Evrak Önizleme", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        _previewPanel.Children.Add(_previewFileName);
        _previewPanel.Children.Add(_previewPath);
        _previewPanel.Children.Add(_openPdfButton);
        // Stays hidden until UpdatePreview has written a temp file that can be opened.
        _openPdfButton.Visibility = Visibility.Collapsed;
        _openPdfButton.Click += (_, _) => OpenPdfFile();

        _previewBorder = new Border
        {
            BorderThickness = new Thickness(1),
            Margin = new Thickness(12, 0, 0, 0),
            Child = _previewPanel,
        };
        _previewBorder.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        _previewBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        Content = CreateContent(caption);
        // Runs on every Loaded event. LoadAsync clears the table before refilling it, so rows are
        // not duplicated when the tab is shown again.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void OpenPdfFile()
    {
        // The path is checked again because a later preview or the user may have removed the temp
        // copy since it was written.
        if (string.IsNullOrWhiteSpace(_selectedFilePath) || !File.Exists(_selectedFilePath))
        {
            AppMessageBox.Show("Açılacak geçerli bir evrak dosyası bulunamadı.", "Dosya Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // UseShellExecute lets a document path, rather than an executable, be started, so the
            // PDF opens in whatever handler the shell has registered for it.
            Process.Start(new ProcessStartInfo
            {
                FileName = _selectedFilePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppMessageBox.Show($"PDF açılamadı: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Called without arguments, it reads the bytes and name from the grid's selected row.
    /// BrowseFile passes a file's bytes directly, so a file that has not been added yet can be
    /// previewed. Missing or zero-length data resets the panel to its empty state.
    /// </summary>
    private void UpdatePreview(byte[]? fileData = null, string? fileName = null)
    {
        if (fileData is null)
        {
            if (_grid.SelectedItem is DataRowView row)
            {
                fileData = row["FileData"] as byte[];
                fileName = row["DosyaAdi"]?.ToString();
            }
        }

        // Runs before the early return, so moving to a row without data still removes the old
        // copy.
        TryDeleteCurrentTempFile();

        if (fileData is null || fileData.Length == 0)
        {
            _previewFileName.Text = "Seçili evrak veya dosya verisi yok.";
            _previewPath.Text = string.Empty;
            _selectedFilePath = string.Empty;
            _openPdfButton.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            // For example, "Dekont" becomes "Dekont.pdf", while "rapor.PDF" is kept because the
            // extension check ignores case. Each invalid file-name character then splits the name
            // and is replaced by an underscore, so "a/b.pdf" becomes "a_b.pdf".
            var safeFileName = string.IsNullOrWhiteSpace(fileName) ? "Evrak_Onizleme.pdf" : fileName;
            var tempFileName = string.Equals(Path.GetExtension(safeFileName), ".pdf", StringComparison.OrdinalIgnoreCase) ? safeFileName : safeFileName + ".pdf";
            tempFileName = string.Join("_", tempFileName.Split(Path.GetInvalidFileNameChars()));
            // CreateDirectory does nothing when the folder already exists.
            var tempDir = Path.Combine(Path.GetTempPath(), "EvvaTixDED");
            Directory.CreateDirectory(tempDir);
            
            // A fresh GUID prefix for each preview stops two documents with the same name, or a
            // still-locked earlier copy, from colliding.
            _currentTempFilePath = Path.Combine(tempDir, $"{Guid.NewGuid():N}_{tempFileName}");
            File.WriteAllBytes(_currentTempFilePath, fileData);

            _selectedFilePath = _currentTempFilePath;
            // The label shows the unsanitized name, while the temp path uses the sanitized one.
            _previewFileName.Text = safeFileName;
            _previewFileName.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
            _previewPath.Text = $"[Veritabanından Okundu - Geçici Konum]:\n{_currentTempFilePath}";
            _openPdfButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Write failures are shown in the panel in the danger colour instead of being thrown
            // out of the selection or browse handler.
            _previewFileName.Text = "⚠️ Önizleme oluşturulamadı";
            _previewFileName.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            _previewPath.Text = ex.Message;
            _openPdfButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Removes only the one temp copy recorded in _currentTempFilePath. The field is not reset
    /// here; UpdatePreview overwrites it when it writes the next copy.
    /// </summary>
    private void TryDeleteCurrentTempFile()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_currentTempFilePath) && File.Exists(_currentTempFilePath))
            {
                File.Delete(_currentTempFilePath);
            }
        }
        catch
        {
            // Geçici dosya kilitli olsa bile ana işlemi durdurmayalım
        }
    }

    /// <summary>
    /// Saves the rows that were added while the tab had no case id, using the case id the caller
    /// supplies once the case exists. Rows are saved one after another, and each returned ID is
    /// written back into its row. A missing date is sent as null, a missing amount as 0 and a
    /// missing payroll flag as false. A row without a key gets a new GUID.
    /// </summary>
    public async Task SavePendingAsync(int caseId)
    {
        foreach (DataRow row in _table.Rows)
        {
            // A non-null ID means the row came from LoadAsync or was saved by AddAsync or an
            // earlier call, so a second call does not save it again.
            if (row["ID"] != DBNull.Value)
            {
                continue;
            }

            var fileData = row["FileData"] as byte[];
            row["ID"] = await _dataService.SaveCaseDocumentAsync(
                caseId,
                (byte)_documentType,
                row["Tarih"] == DBNull.Value ? null : Convert.ToDateTime(row["Tarih"], CultureInfo.CurrentCulture),
                row["DosyaAdi"].ToString() ?? string.Empty,
                row["DosyaYolu"].ToString() ?? string.Empty,
                row["Tutar"] == DBNull.Value ? 0 : Convert.ToDecimal(row["Tutar"], CultureInfo.CurrentCulture),
                row["Aciklama"].ToString() ?? string.Empty,
                row["PuantajYansit"] != DBNull.Value && Convert.ToBoolean(row["PuantajYansit"], CultureInfo.CurrentCulture),
                row["UniqKey"] == DBNull.Value ? Guid.NewGuid() : Guid.Parse(row["UniqKey"].ToString() ?? Guid.NewGuid().ToString()),
                fileData);
        }
    }

    /// <summary>
    /// Builds two rows: a seven-column input form on top, and below it the document grid beside a
    /// 280-pixel preview panel.
    /// </summary>
    private UIElement CreateContent(string caption)
    {
        var root = new Grid { Margin = new Thickness(12) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var form = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The columns work as label/editor pairs: 0–1 hold the date, 2–3 the file name and 4–5 the
        // amount. The star-sized column 6 holds the browse button and the toolbar.
        for (int i = 0; i < 7; i++)
        {
            form.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i switch
                {
                    0 => new GridLength(92),
                    1 => new GridLength(160),
                    2 => new GridLength(86),
                    3 => new GridLength(180),
                    4 => new GridLength(64),
                    5 => new GridLength(130),
                    _ => new GridLength(1, GridUnitType.Star),
                },
            });
        }

        AddCompact(form, 0, 0, "Tarih", _datePicker);
        AddCompact(form, 0, 2, "Dosya Adı", _fileNameTextBox);

        // Added by hand instead of through AddCompact so that a reference is kept for hiding it.
        _amountLabel = SingleTextEditDialog.Label("Tutar");
        _amountLabel.VerticalAlignment = VerticalAlignment.Center;
        _amountLabel.Margin = new Thickness(0, 0, 6, 8);
        Grid.SetRow(_amountLabel, 0);
        Grid.SetColumn(_amountLabel, 4);
        form.Children.Add(_amountLabel);

        _amountTextBox.Height = 32;
        _amountTextBox.Margin = new Thickness(0, 0, 10, 8);
        Grid.SetRow(_amountTextBox, 0);
        Grid.SetColumn(_amountTextBox, 5);
        form.Children.Add(_amountTextBox);

        var browse = ModulePageBase.ActionButton("…", "Dosya");
        browse.MinWidth = 76;
        browse.Click += (_, _) => BrowseFile();
        Grid.SetRow(browse, 0);
        Grid.SetColumn(browse, 6);
        form.Children.Add(browse);

        // AddCompact has already created row 0, so this makes four rows in all. Rows 1 and 2 are
        // used below; row 3 stays empty and, being Auto, takes no height.
        for (int i = 0; i < 3; i++)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var pathLabel = SingleTextEditDialog.Label("Dosya Yolu");
        Grid.SetRow(pathLabel, 1);
        form.Children.Add(pathLabel);

        _filePathTextBox.Height = 32;
        _filePathTextBox.Margin = new Thickness(0, 0, 8, 8);
        // Read-only, so the path can come only from BrowseFile, which also fills in the default
        // name and the preview.
        _filePathTextBox.IsReadOnly = true;
        Grid.SetRow(_filePathTextBox, 1);
        Grid.SetColumn(_filePathTextBox, 1);
        Grid.SetColumnSpan(_filePathTextBox, 6);
        form.Children.Add(_filePathTextBox);

        var descriptionLabel = SingleTextEditDialog.Label("Açıklama");
        Grid.SetRow(descriptionLabel, 2);
        form.Children.Add(descriptionLabel);

        _descriptionTextBox.Height = 54;
        _descriptionTextBox.AcceptsReturn = true;
        _descriptionTextBox.TextWrapping = TextWrapping.Wrap;
        _descriptionTextBox.Margin = new Thickness(0, 0, 8, 8);
        Grid.SetRow(_descriptionTextBox, 2);
        Grid.SetColumn(_descriptionTextBox, 1);
        // Spans columns 1–4, which leaves column 5 for the payroll check box and column 6 for the
        // toolbar on the same row.
        Grid.SetColumnSpan(_descriptionTextBox, 4);
        form.Children.Add(_descriptionTextBox);

        _reflectToPayrollCheckBox.Margin = new Thickness(0, 8, 8, 8);
        Grid.SetRow(_reflectToPayrollCheckBox, 2);
        Grid.SetColumn(_reflectToPayrollCheckBox, 5);
        form.Children.Add(_reflectToPayrollCheckBox);
        // Amount and the payroll flag apply only to document type 3 (payment receipt). For other types they are
        // hidden and still saved with their defaults.
        if (_documentType != 3)
        {
            _amountLabel.Visibility = Visibility.Collapsed;
            _amountTextBox.Visibility = Visibility.Collapsed;
            _reflectToPayrollCheckBox.Visibility = Visibility.Collapsed;
        }

        var add = ModulePageBase.ActionButton("+", "Ekle");
        var delete = ModulePageBase.ActionButton("×", "Sil");
        add.Click += async (_, _) => await AddAsync();
        delete.Click += async (_, _) => await DeleteAsync();
        var toolbar = ModulePageBase.Toolbar(add, delete);
        Grid.SetRow(toolbar, 2);
        Grid.SetColumn(toolbar, 6);
        form.Children.Add(toolbar);
        root.Children.Add(form);

        // Main area grid: Left = DataGrid, Right = Preview Border
        var mainArea = new Grid();
        mainArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mainArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        Grid.SetRow(mainArea, 1);

        _grid.AutoGeneratingColumn += (s, e) =>
        {
            // Keeps the grid in line with the form: amount and payroll columns appear only for
            // type 3.
            if (_documentType != 3 &&
                (e.Column.MappingName == "Tutar" || e.Column.MappingName == "PuantajYansit"))
            {
                e.Cancel = true;
            }

            // These columns stay in the table for saving, deleting and previewing, but they are
            // never shown in the grid.
            if (e.Column.MappingName is "FileData" or "DosyaYolu" or "UniqKey" or "ID")
            {
                e.Cancel = true;
            }
        };
        // The column handler above is attached before ItemsSource is set, so the first column
        // generation is already filtered.
        _grid.ItemsSource = _table.DefaultView;
        // Each selection change rewrites the preview temp file from the selected row's bytes.
        _grid.SelectionChanged += (_, _) => UpdatePreview();
        mainArea.Children.Add(_grid);

        Grid.SetColumn(_previewBorder, 1);
        mainArea.Children.Add(_previewBorder);

        root.Children.Add(mainArea);

        // Render initial preview state
        UpdatePreview();

        return root;
    }

    private async Task LoadAsync()
    {
        // With no case id there is nothing to load, and any rows the user has already added are
        // kept.
        if (_caseId is null)
        {
            return;
        }

        // Refills the table from the service one column at a time into the local schema.
        _table.Clear();
        var dataTable = await _dataService.GetCaseDocumentsAsync(_caseId.Value, (byte)_documentType);
        foreach (DataRow source in dataTable.Rows)
        {
            var row = _table.NewRow();
            row["ID"] = source["ID"];
            row["Tarih"] = source["Tarih"];
            row["DosyaAdi"] = source["DosyaAdi"];
            row["DosyaYolu"] = source["DosyaYolu"];
            row["Tutar"] = source["Tutar"];
            row["Aciklama"] = source["Aciklama"];
            row["PuantajYansit"] = source["PuantajYansit"];
            row["UniqKey"] = source["UniqKey"];
            // When the service result has no FileData column, the value stays DBNull and the
            // preview reports that there is no data.
            if (dataTable.Columns.Contains("FileData"))
            {
                row["FileData"] = source["FileData"];
            }
            _table.Rows.Add(row);
        }
    }

    /// <summary>
    /// Opens the file dialog when no path has been chosen yet, and returns quietly if the user
    /// cancels. The file must still exist and end in .pdf, checked case-insensitively, before its
    /// bytes are read into the row. For a saved case the row is written through the service at
    /// once; otherwise it waits for SavePendingAsync.
    /// </summary>
    private async Task AddAsync()
    {
        if (string.IsNullOrWhiteSpace(_filePathTextBox.Text))
        {
            BrowseFile();
        }

        if (string.IsNullOrWhiteSpace(_filePathTextBox.Text))
        {
            return;
        }

        if (!File.Exists(_filePathTextBox.Text))
        {
            AppMessageBox.Show("Seçilen dosya bulunamadı.", "Dosya Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!string.Equals(Path.GetExtension(_filePathTextBox.Text), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            AppMessageBox.Show("Sadece PDF evrak eklenebilir.", "Geçersiz Dosya", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var fileData = File.ReadAllBytes(_filePathTextBox.Text);
        var row = _table.NewRow();
        row["ID"] = DBNull.Value;
        // A cleared date picker falls back to today.
        row["Tarih"] = _datePicker.SelectedDate ?? DateTime.Today;
        // For example, an empty name box with the path C:\docs\x.pdf gives "x.pdf".
        row["DosyaAdi"] = string.IsNullOrWhiteSpace(_fileNameTextBox.Text)
            ? Path.GetFileName(_filePathTextBox.Text)
            : _fileNameTextBox.Text.Trim();
        row["DosyaYolu"] = _filePathTextBox.Text;
        // Empty or unparsable text gives 0. This is also what the hidden amount box yields on tabs
        // other than type 3.
        row["Tutar"] = DecimalValue(_amountTextBox.Text);
        row["Aciklama"] = _descriptionTextBox.Text.Trim();
        row["PuantajYansit"] = _reflectToPayrollCheckBox.IsChecked == true;
        row["UniqKey"] = Guid.NewGuid();
        row["FileData"] = fileData;

        if (_caseId is not null)
        {
            var id = await _dataService.SaveCaseDocumentAsync(
                _caseId.Value,
                (byte)_documentType,
                row["Tarih"] as DateTime?,
                row["DosyaAdi"].ToString() ?? string.Empty,
                row["DosyaYolu"].ToString() ?? string.Empty,
                Convert.ToDecimal(row["Tutar"], CultureInfo.CurrentCulture),
                row["Aciklama"].ToString() ?? string.Empty,
                Convert.ToBoolean(row["PuantajYansit"], CultureInfo.CurrentCulture),
                (Guid)row["UniqKey"],
                fileData);
            // Writing the ID back is what makes SavePendingAsync skip this row later.
            row["ID"] = id;
        }

        _table.Rows.Add(row);
        // The inputs are cleared only after the row is in the table, so a failed save leaves the
        // form filled in.
        ClearInputs();
    }

    /// <summary>
    /// Asks for confirmation, with No as the default answer. Only rows that have both an ID and a
    /// UniqKey are deleted through the service, by key; unsaved rows are only removed from the
    /// table. The preview is then rebuilt from the new selection, which also deletes the old temp
    /// copy.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (_grid.SelectedItem is not DataRowView selected)
        {
            return;
        }

        if (AppMessageBox.Show("Seçili evrak kaydını silmek istiyor musunuz?", "Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        if (selected.Row["ID"] != DBNull.Value && selected.Row["UniqKey"] != DBNull.Value)
        {
            await _dataService.DeleteCaseDocumentAsync(Guid.Parse(selected.Row["UniqKey"].ToString() ?? Guid.Empty.ToString()));
        }

        _table.Rows.Remove(selected.Row);
        UpdatePreview();
    }

    /// <summary>
    /// Fills the path box, fills the name box only when the user has not typed a name, and previews
    /// the chosen file straight from its bytes. Cancelling leaves every input unchanged.
    /// </summary>
    private void BrowseFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "PDF evrak seç",
            Filter = "PDF Dosyası (*.pdf)|*.pdf",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _filePathTextBox.Text = dialog.FileName;
        if (string.IsNullOrWhiteSpace(_fileNameTextBox.Text))
        {
            _fileNameTextBox.Text = Path.GetFileName(dialog.FileName);
        }

        var fileBytes = File.ReadAllBytes(dialog.FileName);
        UpdatePreview(fileBytes, Path.GetFileName(dialog.FileName));
    }

    /// <summary>
    /// Restores the starting defaults, today's date and a checked payroll box. The preview panel
    /// keeps showing the last file.
    /// </summary>
    private void ClearInputs()
    {
        _datePicker.SelectedDate = DateTime.Today;
        _fileNameTextBox.Clear();
        _filePathTextBox.Clear();
        _amountTextBox.Clear();
        _descriptionTextBox.Clear();
        _reflectToPayrollCheckBox.IsChecked = true;
    }

    /// <summary>
    /// Puts the label in the given column and the editor in the next one, adding Auto rows until
    /// the requested row exists. For example, the first call for row 0 on an empty grid adds one
    /// row definition, and a second call for row 0 adds none.
    /// </summary>
    private static void AddCompact(Grid grid, int row, int column, string label, Control editor)
    {
        while (grid.RowDefinitions.Count <= row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var text = SingleTextEditDialog.Label(label);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(0, 0, 6, 8);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, column);
        grid.Children.Add(text);

        editor.Height = 32;
        editor.Margin = new Thickness(0, 0, 10, 8);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, column + 1);
        grid.Children.Add(editor);
    }

    /// <summary>
    /// The column names match the service rows copied in LoadAsync and are read back by name in
    /// SavePendingAsync, AddAsync, DeleteAsync and UpdatePreview, so renaming one means changing
    /// all of them. A DBNull ID marks a row that has not been saved yet.
    /// </summary>
    private static DataTable CreateDocumentTable()
    {
        return new DataTable
        {
            Columns =
            {
                { "ID", typeof(int) },
                { "Tarih", typeof(DateTime) },
                { "DosyaAdi", typeof(string) },
                { "DosyaYolu", typeof(string) },
                { "Tutar", typeof(decimal) },
                { "Aciklama", typeof(string) },
                { "PuantajYansit", typeof(bool) },
                { "UniqKey", typeof(Guid) },
                { "FileData", typeof(byte[]) },
            },
        };
    }

    /// <summary>
    /// Parses with the current culture and NumberStyles.Number. Under a culture that uses a comma
    /// as the decimal separator, "1.234,50" parses as 1234.50; currency symbols are rejected, and
    /// any failure gives 0.
    /// </summary>
    private static decimal DecimalValue(string value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var result)
            ? result
            : 0;
    }
}
