/*
 * Holds the bindable state of the import report: Configure copies the title, a success summary,
 * the error flag and row errors from an ImportResult and picks an icon for errors with no
 * successes, errors with some successes, or no errors, while the Ok command raises CloseRequested
 * so the dialog closes itself.
 */
using System;
using System.Collections.ObjectModel;
using Calritix.Bvas.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class ImportReportViewModel : ObservableObject
{
    [ObservableProperty] private string title = "İçe Aktarma Sonucu";
    [ObservableProperty] private string summaryText = string.Empty;
    [ObservableProperty] private string iconGlyph = "\uE946";
    [ObservableProperty] private string iconColor = "#2563EB";
    [ObservableProperty] private bool hasErrors;

    public ObservableCollection<ImportRowError> Errors { get; } = new();

    public event Action? CloseRequested;

    public void Configure(string title, ImportResult result)
    {
        Title = title;
        SummaryText = $"{result.TotalRows} satırdan {result.SuccessCount} tanesi başarıyla eklendi.";
        HasErrors = result.HasErrors;

        // Clearing first means reconfiguring replaces the error list instead of appending to it.
        Errors.Clear();
        foreach (var error in result.Errors)
            Errors.Add(error);

        (IconGlyph, IconColor) = result switch
        {
            { SuccessCount: 0, HasErrors: true } => ("\uEA39", "#DC2626"),
            { HasErrors: true } => ("\uE7BA", "#F59E0B"),
            _ => ("\uE73E", "#16A34A"),
        };
    }

    /// <summary>
    /// When nothing has subscribed to CloseRequested, invoking the command does nothing.
    /// </summary>
    [RelayCommand]
    private void Ok() => CloseRequested?.Invoke();
}
