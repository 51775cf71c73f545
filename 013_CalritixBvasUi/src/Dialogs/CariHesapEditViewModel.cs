/*
 * Backs an edit form for a CariHesap record. LoadFrom copies an entity into the bindable fields,
 * or default values when given null. Save and Cancel raise CloseRequested with true or false, and
 * the caller then calls ApplyTo to write the trimmed fields onto an entity. Every field change
 * re-checks SaveCommand. Save is enabled only when the code and name are non-blank and, in edit
 * mode, at least one trimmed value differs from the loaded entity. _original decides whether the
 * form is in new or edit mode.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calritix.Bvas.Core.Entities;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class CariHesapEditViewModel : ObservableObject
{
    public string Title => _original is null
        ? "Yeni Cari Hesap"
        : $"{HesapKodu} — Cari Hesap Düzenle";

    public bool IsEditMode => _original is not null;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string hesapKodu = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string adSoyad = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string tcVergiKimlikNo = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string bankaSubeAdi = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string iban = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string vergiDairesi = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isActive = true;

    public event Action<bool>? CloseRequested;
    /// <summary>
    /// Null means a new record. It is set only by LoadFrom and is the baseline that HasChanges
    /// compares against.
    /// </summary>
    private Calritix.Bvas.Core.Entities.CariHesap? _original;

    public void LoadFrom(Calritix.Bvas.Core.Entities.CariHesap cariHesap)
    {
        _original = cariHesap;
        // A fresh entity supplies the default field values when null is passed, and IsActive is
        // forced to true in that case.
        Calritix.Bvas.Core.Entities.CariHesap hedef = cariHesap ?? new Calritix.Bvas.Core.Entities.CariHesap();

        HesapKodu = hedef.HesapKodu;
        AdSoyad = hedef.AdSoyad;
        TcVergiKimlikNo = hedef.TcVergiKimlikNo;
        BankaSubeAdi = hedef.BankaSubeAdi;
        Iban = hedef.Iban;
        VergiDairesi = hedef.VergiDairesi;
        IsActive = cariHesap == null ? true : hedef.IsActive;

        // Title and IsEditMode are computed from _original, so they need manual notifications.
        // SaveCommand is re-queried because HasChanges now compares against a different original.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsEditMode));
        SaveCommand.NotifyCanExecuteChanged();
    }

    public void ApplyTo(Calritix.Bvas.Core.Entities.CariHesap cariHesap)
    {
        // Trimming here matches the trimmed comparison in HasChanges, so what is saved is what was
        // judged changed.
        cariHesap.HesapKodu = HesapKodu.Trim();
        cariHesap.AdSoyad = AdSoyad.Trim();
        cariHesap.TcVergiKimlikNo = TcVergiKimlikNo.Trim();
        cariHesap.BankaSubeAdi = BankaSubeAdi.Trim();
        cariHesap.Iban = Iban.Trim();
        cariHesap.VergiDairesi = VergiDairesi.Trim();
        cariHesap.IsActive = IsActive;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }

    private bool CanSave()
    {
        return IsFormValid() && HasChanges();
    }

    private bool IsFormValid()
    {
        return !string.IsNullOrWhiteSpace(HesapKodu)
            && !string.IsNullOrWhiteSpace(AdSoyad);
    }

    private bool HasChanges()
    {
        if (_original is null)
        {
            // A new record always counts as changed, so only IsFormValid decides whether it can be
            // saved.
            return true;
        }

        // Only the form side is trimmed. For example, an original HesapKodu "K1" edited to " K1 "
        // trims to "K1" and counts as unchanged.
        return HesapKodu.Trim() != _original.HesapKodu
            || AdSoyad.Trim() != _original.AdSoyad
            || TcVergiKimlikNo.Trim() != _original.TcVergiKimlikNo
            || BankaSubeAdi.Trim() != _original.BankaSubeAdi
            || Iban.Trim() != _original.Iban
            || VergiDairesi.Trim() != _original.VergiDairesi
            || IsActive != _original.IsActive;
    }
}
