/*
 * Runs a two-step import dialog: a read step builds a preview that decides whether writing is
 * allowed, and a write step saves what that read produced. For XML, the e-Defter file goes through
 * the import service's PreviewAsync and CommitAsync, while optional interim and final trial
 * balance Excel files are parsed during the read and saved after the commit. For Excel, up to five
 * files are parsed, and each one replaces its own manual ERP table. Changing the source, a path or
 * the interim period clears the stored preview, so Write needs a fresh read with no blocking
 * issue.
 */
using System.Collections.Generic;
using System.IO;
using Calritix.Bvas.Core.Bvas;
using Calritix.Bvas.Core.Erp;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// e-Defter import dialogu ViewModel'i.
/// Önizleme/yazma <see cref="IEDefterImportService"/> üzerinden; dosya seçimi ve
/// UI thread'e geçiş (<see cref="IProgress{T}"/>) VM'de.
/// </summary>
public partial class EDefterImportDialogViewModel : ObservableObject
{
    /// <summary>
    /// Standard file dialog filter syntax, a description then a pattern list separated by '|'. All
    /// five Excel browse commands use it.
    /// </summary>
    private const string ExcelFilter = "Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls";

    /// <summary>
    /// Builds the XML preview plan and commits it. It is called only while IsExcelSource is false.
    /// </summary>
    private readonly IEDefterImportService _importService;
    /// <summary>
    /// Receives every Excel-sourced save and the trial balance saves of the XML flow. Each
    /// ReplaceAsync call is keyed by company, the template's QueryId, fiscal year and an optional
    /// period.
    /// </summary>
    private readonly IManualErpDataRepository _manualErpDataRepository;
    private readonly IFileDialogService _fileDialogService;
    /// <summary>
    /// Company and fiscal year are fixed for the dialog's lifetime and are passed unchanged to
    /// every preview, commit and replace call.
    /// </summary>
    private readonly int _companyId;
    private readonly int _fiscalYear;
    /// <summary>
    /// Plan from the last successful XML read. WriteAsync commits it only when CanProceed is true,
    /// and ResetPreview nulls it so a plan built for an earlier file is not committed.
    /// </summary>
    private EDefterImportPlan? _plan;

    // Okuma sırasında ayrıştırılan Geçici/Kesin Mizan dosyaları;
    // e-Defter yazıldıktan sonra kaydedilir (kullanılamaz olanlar atlanır).
    private ManualErpParseResult? _geciciMizanParse;
    private ManualErpParseResult? _kesinMizanParse;

    // Excel kaynağında okunan dosyalar; "Yaz" ile sırayla kaydedilir.
    private readonly List<(string Source, ManualErpTemplateDefinition Template, int? Donem, ManualErpParseResult Parsed)> _excelParses = [];

    // "Okumayı iptal et" için.
    private CancellationTokenSource? _readCts;

    // Kaynak: false (varsayılan) = e-Defter XML; true = Excel dosyaları
    // (Bilanço/Gelir Tablosu/Birleştirilmiş Veriler ile istenirse Geçici/Kesin Mizan).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsXmlSource), nameof(TrialBalanceFieldsEnabled))]
    private bool isExcelSource;

    // XML kaynağında kullanılmaz; Excel kaynağında alanlar boş bırakılırsa ilgili
    // tablo atlanır (ör. sadece Bilanço yüklenip diğerleri boş).
    [ObservableProperty]
    private string? bilancoFilePath;

    [ObservableProperty]
    private string? gelirTablosuFilePath;

    [ObservableProperty]
    private string? birlestirilmisFilePath;

    /// <summary>
    /// Used only by the XML flow; CanRead requires it when IsExcelSource is false.
    /// </summary>
    [ObservableProperty]
    private string? eDefterFilePath;

    // Mizan Excel'leri (manuel ERP ayrıştırıcısı ile okunur).
    [ObservableProperty]
    private string? geciciMizanFilePath;

    /// <summary>
    /// Period for the interim trial balance. A non-blank interim path with no period aborts the
    /// read with an error. In the Excel flow the period is stored only if the template's
    /// RequiresDonem is true.
    /// </summary>
    [ObservableProperty]
    private int? geciciMizanDonem;

    [ObservableProperty]
    private string? kesinMizanFilePath;

    [ObservableProperty]
    private string title = "Verileri İçeri Al";

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private double progressValue;

    /// <summary>
    /// Starts true, so the bar is indeterminate until OnProgress receives a known step count.
    /// </summary>
    [ObservableProperty]
    private bool isIndeterminate = true;

    [ObservableProperty]
    private bool isReading;

    [ObservableProperty]
    private bool isWriting;

    /// <summary>
    /// True during any read or write. OnIsRunningChanged re-queries the browse, Read and
    /// DownloadTemplates commands, all of which check it.
    /// </summary>
    [ObservableProperty]
    private bool isRunning;

    [ObservableProperty]
    private bool isPreviewReady;

    /// <summary>
    /// Computed by the read steps as 'no blocking issue' and used directly as WriteCommand's
    /// CanExecute. OnCanWriteChanged re-queries the command whenever it flips.
    /// </summary>
    [ObservableProperty]
    private bool canWrite;

    [ObservableProperty]
    private string summaryText = string.Empty;

    [ObservableProperty]
    private bool isConflict;

    /// <summary>
    /// Set only after every save of a write has finished. A failed write leaves it false.
    /// </summary>
    [ObservableProperty]
    private bool isCommitted;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Raised after a successful write, and by CancelOrClose when no read is running.
    /// </summary>
    public event Action? CloseRequested;

    public IReadOnlyList<DonemOption> DonemOptions => DonemOption.All;

    /// <summary>
    /// Mizan (geçici/kesin) Excel alanlarının XML kaynağında da kullanılıp kullanılmadığı.
    /// </summary>
    public bool TrialBalancesEnabled { get; }

    /// <summary>
    /// <see cref="TrialBalancesEnabled"/> tersi — XAML bağlaması için.
    /// </summary>
    public bool TrialBalancesDisabled => !TrialBalancesEnabled;

    /// <summary>Kaynak e-Defter XML mi (<see cref="IsExcelSource"/> tersi).</summary>
    public bool IsXmlSource => !IsExcelSource;

    /// <summary>
    /// Geçici/Kesin Mizan alanları kullanılabilir mi: Excel kaynağında her zaman,
    /// XML kaynağında ise <see cref="TrialBalancesEnabled"/> ise.
    /// </summary>
    public bool TrialBalanceFieldsEnabled => IsExcelSource || TrialBalancesEnabled;

    /// <summary>
    /// Önizleme okunurken "Kapat" düğmesi okumayı iptal eder ve metni değişir —
    /// okuma bitince tekrar "Kapat"a döner.
    /// </summary>
    public string CloseButtonText => IsReading ? "Oku İptal" : "Kapat";

    /// <summary>
    /// Dependencies and scope are stored first. ResetPreview then sets the initial summary text and
    /// leaves Write disabled until a read succeeds. TrialBalancesEnabled has no setter, so it
    /// cannot change after construction.
    /// </summary>
    public EDefterImportDialogViewModel(
        IEDefterImportService importService,
        IManualErpDataRepository manualErpDataRepository,
        IFileDialogService fileDialogService,
        int companyId,
        int fiscalYear,
        bool trialBalancesEnabled)
    {
        _importService = importService;
        _manualErpDataRepository = manualErpDataRepository;
        _fileDialogService = fileDialogService;
        _companyId = companyId;
        _fiscalYear = fiscalYear;
        TrialBalancesEnabled = trialBalancesEnabled;

        ResetPreview();
    }

    /// <summary>
    /// Dosya seçimi/format değiştiğinde önceki (varsa eski dosyaya ait) önizleme sonucunu
    /// temizler; "Ne içe aktarılacağını önizlemeden yazamazsın" kuralı korunur.
    /// </summary>
    private void ResetPreview()
    {
        // Clears the stored results of both flows, so whichever path WriteAsync takes finds
        // nothing to save.
        _plan = null;
        _geciciMizanParse = null;
        _kesinMizanParse = null;
        _excelParses.Clear();
        SummaryText = "Henüz okunmadı. Dosya(ları) seçip \"Oku\" butonuna basın.";
        IsConflict = false;
        IsPreviewReady = false;
        CanWrite = false;
        ErrorMessage = null;
    }

    /// <summary>
    /// Switching source changes TrialBalanceFieldsEnabled and what CanRead checks. The two trial
    /// balance browse commands and Read are therefore re-queried.
    /// </summary>
    partial void OnIsExcelSourceChanged(bool value)
    {
        ResetPreview();
        ReadCommand.NotifyCanExecuteChanged();
        BrowseGeciciMizanFileCommand.NotifyCanExecuteChanged();
        BrowseKesinMizanFileCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each path change invalidates the preview and re-queries Read, because CanRead depends on
    /// which paths are set.
    /// </summary>
    partial void OnBilancoFilePathChanged(string? value)
    {
        ResetPreview();
        ReadCommand.NotifyCanExecuteChanged();
    }

    partial void OnGelirTablosuFilePathChanged(string? value)
    {
        ResetPreview();
        ReadCommand.NotifyCanExecuteChanged();
    }

    partial void OnBirlestirilmisFilePathChanged(string? value)
    {
        ResetPreview();
        ReadCommand.NotifyCanExecuteChanged();
    }

    partial void OnEDefterFilePathChanged(string? value)
    {
        ResetPreview();
        ReadCommand.NotifyCanExecuteChanged();
    }

    partial void OnGeciciMizanFilePathChanged(string? value)
    {
        ResetPreview();
        ReadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The period does not affect CanRead, so only the preview is cleared. The period is validated
    /// when Read runs.
    /// </summary>
    partial void OnGeciciMizanDonemChanged(int? value)
    {
        ResetPreview();
    }

    partial void OnKesinMizanFilePathChanged(string? value)
    {
        ResetPreview();
        ReadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// CloseButtonText is computed from IsReading, so its change is announced by hand to switch the
    /// button caption.
    /// </summary>
    partial void OnIsReadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CloseButtonText));
    }

    /// <summary>
    /// Disabling CancelOrClose while writing keeps the dialog from being closed in the middle of a
    /// save.
    /// </summary>
    partial void OnIsWritingChanged(bool value)
    {
        CancelOrCloseCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-queries every command whose CanExecute reads IsRunning. WriteCommand follows CanWrite
    /// instead, which the read and write steps clear themselves.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        ReadCommand.NotifyCanExecuteChanged();
        BrowseEDefterFileCommand.NotifyCanExecuteChanged();
        BrowseGeciciMizanFileCommand.NotifyCanExecuteChanged();
        BrowseKesinMizanFileCommand.NotifyCanExecuteChanged();
        BrowseBilancoFileCommand.NotifyCanExecuteChanged();
        BrowseGelirTablosuFileCommand.NotifyCanExecuteChanged();
        BrowseBirlestirilmisFileCommand.NotifyCanExecuteChanged();
        DownloadTemplatesCommand.NotifyCanExecuteChanged();
    }

    partial void OnCanWriteChanged(bool value)
    {
        WriteCommand.NotifyCanExecuteChanged();
    }

    // — Dosya seçme —

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private void BrowseEDefterFile()
    {
        // A blank result leaves the current path untouched. Assigning a new path runs its change
        // hook, which clears the preview.
        var selected = _fileDialogService.OpenFile("e-Defter XML (*.xml)|*.xml", "e-Defter (Yevmiye) XML Dosyası Seç");
        if (string.IsNullOrWhiteSpace(selected)) return;
        EDefterFilePath = selected;
    }

    [RelayCommand(CanExecute = nameof(CanBrowseTrialBalance))]
    private void BrowseGeciciMizanFile()
    {
        // Enabled only when TrialBalanceFieldsEnabled is true. The chosen path is read later by
        // ReadAsync or ReadExcelAsync.
        var selected = _fileDialogService.OpenFile(ExcelFilter, "Geçici Mizan Excel Dosyası Seç");
        if (string.IsNullOrWhiteSpace(selected)) return;
        GeciciMizanFilePath = selected;
    }

    [RelayCommand(CanExecute = nameof(CanBrowseTrialBalance))]
    private void BrowseKesinMizanFile()
    {
        var selected = _fileDialogService.OpenFile(ExcelFilter, "Kesin Mizan Excel Dosyası Seç");
        if (string.IsNullOrWhiteSpace(selected)) return;
        KesinMizanFilePath = selected;
    }

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private void BrowseBilancoFile()
    {
        var selected = _fileDialogService.OpenFile(ExcelFilter, "Bilanço Excel Dosyası Seç");
        if (!string.IsNullOrWhiteSpace(selected)) BilancoFilePath = selected;
    }

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private void BrowseGelirTablosuFile()
    {
        var selected = _fileDialogService.OpenFile(ExcelFilter, "Gelir Tablosu Excel Dosyası Seç");
        if (!string.IsNullOrWhiteSpace(selected)) GelirTablosuFilePath = selected;
    }

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private void BrowseBirlestirilmisFile()
    {
        var selected = _fileDialogService.OpenFile(ExcelFilter, "Birleştirilmiş Veriler Excel Dosyası Seç");
        if (!string.IsNullOrWhiteSpace(selected)) BirlestirilmisFilePath = selected;
    }

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private async Task DownloadTemplatesAsync()
    {
        // Returns early when no folder is chosen. Templates are written off the UI thread, one
        // file per entry of ManualErpTemplateDefinitions.All, named from its QueryId plus
        // '-sablon.xlsx'. An exception stops the loop, so later templates are not written, and the
        // message goes to ErrorMessage.
        var folder = _fileDialogService.SelectFolder(initialDirectory: null, title: "Şablonların kaydedileceği klasörü seçin");
        if (string.IsNullOrEmpty(folder)) return;

        try
        {
            ErrorMessage = null;
            await Task.Run(() =>
            {
                foreach (var template in ManualErpTemplateDefinitions.All)
                {
                    var fullPath = Path.Combine(folder, $"{template.QueryId}-sablon.xlsx");
                    ReportViewModel.BuildManualErpTemplateFile(fullPath, template);
                }
            });

            StatusText = $"{ManualErpTemplateDefinitions.All.Count} şablon kaydedildi: {folder}";
            SummaryText = StatusText;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Şablonlar oluşturulamadı: {ex.Message}";
        }
    }

    /// <summary>
    /// Only IsRunning blocks browsing, so paths cannot change under a running read or write.
    /// </summary>
    private bool CanBrowse() => !IsRunning;
    private bool CanBrowseTrialBalance() => TrialBalanceFieldsEnabled && !IsRunning;

    /// <summary>
    /// Kaynağa göre Oku hazır mı: XML'de seçili bir dosya, Excel'de ise en az bir
    /// Excel dosyası seçili olmalı (sadece Mizan atlanıp geri kalanı yüklemek geçerli).
    /// </summary>
    private bool CanRead() => !IsRunning && (IsExcelSource
        ? !string.IsNullOrWhiteSpace(BilancoFilePath) || !string.IsNullOrWhiteSpace(GelirTablosuFilePath)
            || !string.IsNullOrWhiteSpace(BirlestirilmisFilePath) || !string.IsNullOrWhiteSpace(GeciciMizanFilePath)
            || !string.IsNullOrWhiteSpace(KesinMizanFilePath)
        : !string.IsNullOrWhiteSpace(EDefterFilePath));

    /// <summary>
    /// Seçili Excel dosyalarını (Bilanço/Gelir Tablosu/Birleştirilmiş Veriler,
    /// Geçici/Kesin Mizan) okur ve özeti çıkarır. Yazma henüz yapılmaz.
    /// </summary>
    private async Task ReadExcelAsync()
    {
        // The interim trial balance needs a period, so an interim file without one stops the read
        // here, before any flag or cancellation source is set.
        if (!string.IsNullOrWhiteSpace(GeciciMizanFilePath) && GeciciMizanDonem == null)
        {
            ErrorMessage = "Geçici Mizan dosyası için önce bir dönem seçmelisiniz.";
            return;
        }

        ErrorMessage = null;
        IsPreviewReady = false;
        // CanWrite is dropped before reading, so a cancelled or failed read never leaves Write
        // enabled with a half-filled _excelParses.
        CanWrite = false;

        IsReading = true;
        IsRunning = true;
        IsIndeterminate = true;

        // The token is shared with CancelOrClose through _readCts. Disposing and nulling it in
        // finally makes a later Cancel call a no-op.
        _readCts = new CancellationTokenSource();
        var ct = _readCts.Token;
        try
        {
            // Earlier results are discarded so Write saves only this read's files. The sources
            // array fixes both the read and the write order, and only the interim trial balance
            // carries a period.
            _excelParses.Clear();
            // Her dosya kendi manuel ERP tablosuna yazılır.
            (string Name, string? Path, ManualErpTemplateDefinition Template, int? Donem)[] sources =
            [
                ("Bilanço", BilancoFilePath, ManualErpTemplateDefinitions.BalanceSheet, null),
                ("Gelir Tablosu", GelirTablosuFilePath, ManualErpTemplateDefinitions.IncomeStatement, null),
                ("Birleştirilmiş Veriler", BirlestirilmisFilePath, ManualErpTemplateDefinitions.CombinedJournal, null),
                ("Geçici Mizan", GeciciMizanFilePath, ManualErpTemplateDefinitions.InterimTrialBalance, GeciciMizanDonem),
                ("Kesin Mizan", KesinMizanFilePath, ManualErpTemplateDefinitions.FinalTrialBalance, null)
            ];

            List<string> lines = [];
            var hasBlockingIssue = false;
            foreach (var (source, path, template, donem) in sources)
            {
                // Blank paths are skipped. For example, with only Bilanço and Kesin Mizan set
                // there are two parses and two summary lines.
                if (string.IsNullOrWhiteSpace(path)) continue;
                // Cancellation is checked between files. Passing ct to Task.Run only prevents a
                // parse that has not started yet, so a parse already running finishes first.
                ct.ThrowIfCancellationRequested();

                StatusText = $"{source} dosyası okunuyor...";
                var localPath = path;
                var localTemplate = template;
                var parsed = await Task.Run(() => ManualErpExcelParser.Parse(localPath, localTemplate), ct);
                // Every parse is kept, even one with errors. The blocking flag, not this list,
                // decides whether Write is enabled.
                _excelParses.Add((source, localTemplate, donem, parsed));

                lines.Add(BuildManualErpSummaryLine(source, parsed));
                // Header or row errors in any one file block the whole import, not just that file.
                if (parsed.HeaderError != null || parsed.RowErrors.Count > 0)
                {
                    hasBlockingIssue = true;
                }
                else if (parsed.Rows.Rows.Count == 0)
                {
                    // A clean but empty file also blocks. Its 'N kayıt okundu' line, with N = 0,
                    // was just added and is overwritten through lines[^1] by the no-rows message.
                    lines[^1] = $"{source}: dosyada içe aktarılacak satır bulunamadı.";
                    hasBlockingIssue = true;
                }
            }

            var summary = string.Join("\n", lines)
                          + "\n\nNot: Bu yükleme, ilgili tablolar için daha önce (XML dahil) içe aktarılmış verinin yerine geçer; eski veri silinmez, rapor her zaman en son yüklemeyi gösterir.";
            SummaryText = summary;
            IsConflict = hasBlockingIssue;
            IsPreviewReady = true;
            // Write is enabled only when every chosen file parsed without errors and has at least
            // one row.
            CanWrite = !hasBlockingIssue;
            StatusText = hasBlockingIssue
                ? "Sorun bulundu — bu haliyle içe aktarılamaz."
                : "Okuma tamamlandı — özeti gözden geçirip Yaz'a basabilirsiniz.";
        }
        catch (OperationCanceledException)
        {
            // A cancelled read leaves IsPreviewReady and CanWrite false, as they were set before
            // the loop.
            StatusText = "Okuma iptal edildi.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusText = "Hata: dosya(lar) okunamadı.";
        }
        finally
        {
            // Runs on every outcome: it turns the Cancel caption back into Close and, through
            // IsRunning, re-enables the input commands.
            IsReading = false;
            IsRunning = false;
            _readCts?.Dispose();
            _readCts = null;
        }
    }

    /// <summary>
    /// Excel kaynağında <see cref="ReadExcelAsync"/>'te okunan/ayrıştırılan
    /// dosyaları ilgili manuel ERP tablolarına yazar.
    /// </summary>
    private async Task WriteExcelAsync()
    {
        // CanWrite is cleared up front so Write cannot be pressed twice. After a failure it stays
        // false, and a new read is needed.
        IsWriting = true;
        IsRunning = true;
        CanWrite = false;
        try
        {
            // Files are saved one after another in source order, and the period is passed only
            // when the template requires one. If a save throws, the loop stops and the remaining
            // files are not written.
            foreach (var (source, template, donem, parsed) in _excelParses)
            {
                StatusText = $"{source} yazılıyor...";
                await _manualErpDataRepository.ReplaceAsync(
                    _companyId,
                    template.QueryId,
                    _fiscalYear,
                    template.RequiresDonem ? donem : null,
                    parsed.Rows,
                    "e-Defter (Excel)",
                    default);
            }

            IsCommitted = true;
            StatusText = "İçe aktarma tamamlandı.";
            // Closing is requested only after every save in the loop has succeeded.
            CloseRequested?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusText = "Hata: içe aktarma başarısız oldu.";
        }
        finally
        {
            IsWriting = false;
            IsRunning = false;
        }
    }

    // Ayrıştırılan bir dosya için tek satırlık özet.
    private static string BuildManualErpSummaryLine(string tableName, ManualErpParseResult parsed) =>
        parsed.HeaderError != null
            ? $"{tableName}: {parsed.HeaderError}"
            : parsed.RowErrors.Count > 0
                ? $"{tableName}: {parsed.RowErrors.Count} satırda hata bulundu, bu dosya içe aktarılmayacak."
                : $"{tableName}: {parsed.Rows.Rows.Count} kayıt okundu, içe aktarılmaya hazır.";

    /// <summary>Yazma sırasında (IsWriting) iptal/kapat butonu devre dışı kalır.</summary>
    private bool CanCancelOrClose() => !IsWriting;

    /// <summary>
    /// Okuma devam ederken okumayı iptal eder (dialog kapanmaz, kullanıcı "Oku"ya
    /// iptal sonrası tekrar basabilir); değilse dialogu kapatır.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelOrClose))]
    private void CancelOrClose()
    {
        // During a read the button only signals cancellation. The read's own catch and finally
        // reset the state, and the dialog stays open.
        if (IsReading)
        {
            _readCts?.Cancel();
            return;
        }

        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Adım toplamı bilindiyse belirli modda ilerleme çubuğu,
    /// bilinmiyorsa belirsiz mod; durum metni her adımda güncellenir.
    /// </summary>
    private void OnProgress(EDefterImportProgress progress)
    {
        // A Total above zero switches to a determinate bar driven by PercentComplete. Zero or less
        // means the step count is unknown.
        StatusText = progress.BuildStatusText();
        if (progress.Total > 0)
        {
            IsIndeterminate = false;
            ProgressValue = progress.PercentComplete;
        }
        else
        {
            IsIndeterminate = true;
        }
    }

    // — Komutlar —

    [RelayCommand(CanExecute = nameof(CanRead))]
    private async Task ReadAsync()
    {
        // Excel input takes its own path; the rest of this method is the XML flow.
        if (IsExcelSource)
        {
            await ReadExcelAsync();
            return;
        }

        if (string.IsNullOrWhiteSpace(EDefterFilePath))
            return;

        // Same period rule as ReadExcelAsync, checked before any state changes.
        if (!string.IsNullOrWhiteSpace(GeciciMizanFilePath) && GeciciMizanDonem == null)
        {
            ErrorMessage = "Geçici Mizan dosyası için önce bir dönem seçmelisiniz.";
            return;
        }

        ErrorMessage = null;
        IsPreviewReady = false;
        CanWrite = false;
        IsReading = true;
        IsRunning = true;
        IsIndeterminate = true;
        StatusText = "e-Defter dosyası okunuyor...";

        _readCts = new CancellationTokenSource();
        var ct = _readCts.Token;
        // A Progress created here, on the UI thread, posts OnProgress back to that thread's
        // context, so the service may report from any thread.
        var progress = new Progress<EDefterImportProgress>(OnProgress);
        try
        {
            // ConfigureAwait(true) resumes on the UI context, because the lines that follow set
            // bound properties.
            var plan = await _importService.PreviewAsync(_companyId, _fiscalYear, EDefterFilePath!, progress, ct).ConfigureAwait(true);
            _plan = plan;
            // The plan's CanProceed gives the starting blocking flag; trial balance errors can
            // only add to it.
            var hasBlockingIssue = !_plan.CanProceed;
            var summary = _plan.BuildSummaryText();

            _geciciMizanParse = null;
            _kesinMizanParse = null;
            // Trial balance files are parsed only when the feature is on. Their summary lines are
            // appended after the plan summary, separated by a blank line.
            if (TrialBalancesEnabled && !string.IsNullOrWhiteSpace(GeciciMizanFilePath))
            {
                StatusText = "Geçici Mizan dosyası okunuyor...";
                IsIndeterminate = true;
                var path = GeciciMizanFilePath;
                // Parsing runs off the UI thread. The path is copied into a local first, so the
                // background lambda does not read the bound property.
                var parsed = await Task.Run(() => ManualErpExcelParser.Parse(path!, ManualErpTemplateDefinitions.InterimTrialBalance), ct);
                _geciciMizanParse = parsed;
                summary += "\n\n" + BuildManualErpSummaryLine("Geçici Mizan", _geciciMizanParse);

                // Unlike the Excel flow, an empty file does not block here; IsUsableParse skips it
                // at write time.
                if (_geciciMizanParse.HeaderError != null || _geciciMizanParse.RowErrors.Count > 0)
                {
                    hasBlockingIssue = true;
                }
            }

            // Lets a cancellation requested during the plan or interim parse stop the read before
            // the final trial balance is parsed.
            ct.ThrowIfCancellationRequested();

            if (TrialBalancesEnabled && !string.IsNullOrWhiteSpace(KesinMizanFilePath))
            {
                StatusText = "Kesin Mizan dosyası okunuyor...";
                IsIndeterminate = true;
                var path = KesinMizanFilePath;
                var parsed = await Task.Run(() => ManualErpExcelParser.Parse(path!, ManualErpTemplateDefinitions.FinalTrialBalance), ct);
                _kesinMizanParse = parsed;
                summary += "\n\n" + BuildManualErpSummaryLine("Kesin Mizan", _kesinMizanParse);

                if (_kesinMizanParse.HeaderError != null || _kesinMizanParse.RowErrors.Count > 0)
                {
                    hasBlockingIssue = true;
                }
            }

            SummaryText = summary;
            IsConflict = hasBlockingIssue;
            IsPreviewReady = true;
            CanWrite = !hasBlockingIssue;
            StatusText = hasBlockingIssue
                ? "Sorun bulundu — bu haliyle içe aktarılamaz."
                : "Okuma tamamlandı — özeti gözden geçirip Yaz'a basabilirsiniz.";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Okuma iptal edildi.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusText = "Hata: dosya(lar) okunamadı/karşılaştırılamadı.";
        }
        finally
        {
            IsReading = false;
            IsRunning = false;
            _readCts?.Dispose();
            _readCts = null;
        }
    }

    /// <summary>
    /// CanExecute points at the CanWrite property, so the command is enabled exactly when the last
    /// read left CanWrite true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task WriteAsync()
    {
        if (IsExcelSource)
        {
            // A write with no parsed files does nothing.
            if (_excelParses.Count == 0) return;
            await WriteExcelAsync();
            return;
        }

        // Only a plan whose CanProceed is true is committed; otherwise the method returns without
        // changing state.
        if (_plan is not { CanProceed: true }) return;

        IsWriting = true;
        IsRunning = true;
        CanWrite = false;

        var progress = new Progress<EDefterImportProgress>(OnProgress);
        StatusText = "e-Defter verileri aktarılıyor...";
        try
        {
            // The e-Defter data is committed first, under the current Windows user name, and the
            // trial balances are saved only after that succeeds. If a trial balance save then
            // throws, the commit has already run and the error path reports failure.
            await _importService.CommitAsync(_companyId, _plan, Environment.UserName, progress).ConfigureAwait(true);

            // A parse with errors or no rows is skipped without any message. The interim file is
            // saved with GeciciMizanDonem as its period.
            if (IsUsableParse(_geciciMizanParse))
            {
                StatusText = "Geçici Mizan (elle seçilen dosya) yazılıyor...";
                await _manualErpDataRepository.ReplaceAsync(
                    _companyId,
                    ManualErpTemplateDefinitions.InterimTrialBalance.QueryId,
                    _fiscalYear,
                    GeciciMizanDonem,
                    _geciciMizanParse!.Rows,
                    "e-Defter (Geçici Mizan dosyası)",
                    default);
            }

            if (IsUsableParse(_kesinMizanParse))
            {
                StatusText = "Kesin Mizan (elle seçilen dosya) yazılıyor...";
                // The final trial balance is saved with no period.
                await _manualErpDataRepository.ReplaceAsync(
                    _companyId,
                    ManualErpTemplateDefinitions.FinalTrialBalance.QueryId,
                    _fiscalYear,
                    null,
                    _kesinMizanParse!.Rows,
                    "e-Defter (Kesin Mizan dosyası)",
                    default);
            }

            IsCommitted = true;
            StatusText = "İçe aktarma tamamlandı.";
            CloseRequested?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusText = "Hata: içe aktarma başarısız oldu.";
        }
        finally
        {
            IsWriting = false;
            IsRunning = false;
        }
    }

    /// <summary>
    /// True only for a non-null parse with no header error, no row errors and at least one row. For
    /// example, a clean parse with 0 rows returns false.
    /// </summary>
    private static bool IsUsableParse(ManualErpParseResult? parsed) =>
        parsed is { HeaderError: null, RowErrors.Count: 0, Rows.Rows.Count: > 0 };
}
