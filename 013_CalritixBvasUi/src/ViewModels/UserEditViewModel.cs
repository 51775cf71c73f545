/*
 * Backs the user add/edit dialog, whose mode is fixed by LoadFrom: a null user means "create", any
 * other user means "edit". LoadFrom must therefore run before InitializeCompaniesAsync and
 * SaveCommand, which both branch on that loaded user. Saving validates first. It then either
 * creates the user and stores its e-mail, or applies an optional password reset and builds an
 * edited copy of the loaded user. It replaces the company access with the ticked rows and raises
 * CloseRequested with the result. UserCompanyOption wraps each company row with a bindable tick.
 */
using System.Collections.ObjectModel;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels;

/// <summary>
/// User add / edit dialog. A new user is created here (name, password, admin flag, e-mail and
/// company access); for an existing user the password reset and company access are stored here,
/// and the edited user (active, admin, e-mail) is handed back for the list screen to update.
/// </summary>
public sealed partial class UserEditViewModel : ObservableObject
{
    private readonly IUserRepository _userRepository;
    private readonly ICompanyRepository _companyRepository;
    private readonly IUserCompanyRepository _userCompanyRepository;
    /// <summary>
    /// The user passed to LoadFrom; null selects create mode for IsEditMode, Title, Validate and
    /// SaveAsync.
    /// </summary>
    private User? _existing;

    /// <summary>
    /// Raised only at the end of a successful save, carrying the created or edited user; validation
    /// errors and exceptions leave the dialog open without raising it.
    /// </summary>
    public event Action<User?>? CloseRequested;

    /// <summary>
    /// SaveCommand is re-evaluated on every change because CanSave needs a name with at least one
    /// non-whitespace character.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string userName = string.Empty;

    [ObservableProperty]
    private string? email;

    [ObservableProperty]
    private bool isAdmin;

    [ObservableProperty]
    private bool isActive = true;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    /// <summary>
    /// Notifying SaveCommand disables it while a save is awaiting, so a second click cannot start
    /// an overlapping save.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isBusy;

    /// <summary>
    /// The four password properties raise no change notification, so editing them does not
    /// re-evaluate SaveCommand; they are read only by Validate and SaveAsync.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    public string ConfirmPassword { get; set; } = string.Empty;

    /// <summary>
    /// Used only in edit mode; left empty, the existing password is kept.
    /// </summary>
    public string ResetNewPassword { get; set; } = string.Empty;

    public string ResetConfirmPassword { get; set; } = string.Empty;

    public bool IsEditMode => _existing is not null;

    public string Title => IsEditMode ? "Kullanıcı Düzenle" : "Yeni Kullanıcı";

    public ObservableCollection<UserCompanyOption> Companies { get; } = new();

    public UserEditViewModel(
        IUserRepository userRepository,
        ICompanyRepository companyRepository,
        IUserCompanyRepository userCompanyRepository)
    {
        _userRepository = userRepository;
        _companyRepository = companyRepository;
        _userCompanyRepository = userCompanyRepository;
    }

    /// <summary>
    /// Copies the user's fields, or defaults (inactive admin flag off, active on) for a new user.
    /// IsEditMode and Title derive from _existing rather than an observable property, so they are
    /// notified by hand. Passwords and the company list are not reset here.
    /// </summary>
    public void LoadFrom(User? user)
    {
        _existing = user;
        UserName = user?.UserName ?? string.Empty;
        Email = user?.Email;
        IsAdmin = user?.IsAdmin ?? false;
        IsActive = user?.IsActive ?? true;
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Lists the active companies, ticking those the edited user can access (all of them for a new
    /// user).
    /// </summary>
    public async Task InitializeCompaniesAsync()
    {
        var companies = await _companyRepository.GetAllAsync();
        // For a new user every company id counts as granted, so every listed company starts
        // ticked; for an existing user the stored grants decide.
        IReadOnlyList<int> granted = _existing is null
            ? companies.Select(c => c.Id).ToList()
            : await _userCompanyRepository.GetCompanyIdsForUserAsync(_existing.Id);

        // Cleared first so repeated calls do not duplicate rows. Only active companies get a row,
        // so a grant to an inactive company is never among the ticked ids that SaveAsync passes
        // on.
        Companies.Clear();
        foreach (var company in companies.Where(c => c.IsActive))
            Companies.Add(new UserCompanyOption(company) { IsSelected = granted.Contains(company.Id) });
    }

    private bool CanSave() => !IsBusy && !string.IsNullOrWhiteSpace(UserName);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Validation runs before IsBusy is set; the first rule that fails supplies the message and
        // nothing is written.
        var error = Validate();
        if (error is not null)
        {
            ErrorMessage = error;
            return;
        }

        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            // Ids are taken from the ticked rows before any await, so they reflect the list as it
            // was when Save was pressed.
            var companyIds = Companies.Where(c => c.IsSelected).Select(c => c.Company.Id).ToList();
            User result;
            if (_existing is null)
            {
                // The name is trimmed but the password is passed exactly as typed, so leading or
                // trailing spaces stay part of it.
                result = await _userRepository.CreateUserAsync(UserName.Trim(), Password, IsAdmin);
                await _userRepository.UpdateEmailAsync(result.Id, Email);
                result.Email = Email;
            }
            else
            {
                if (!string.IsNullOrEmpty(ResetNewPassword))
                    await _userRepository.ResetPasswordAsync(_existing.Id, ResetNewPassword);

                result = new User
                {
                    Id = _existing.Id,
                    UserName = _existing.UserName,
                    PasswordHash = _existing.PasswordHash,
                    CreatedAtUtc = _existing.CreatedAtUtc,
                    IsActive = IsActive,
                    IsAdmin = IsAdmin,
                    Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim()
                };
            }

            // Runs for both modes after the user is written, and CloseRequested is reached only if
            // this also succeeds.
            await _userCompanyRepository.ReplaceForUserAsync(result.Id, companyIds);
            CloseRequested?.Invoke(result);
        }
        catch (Exception ex)
        {
            // Any exception keeps the dialog open with its message; the finally block clears
            // IsBusy on every path, including the early validation return, which never set it.
            ErrorMessage = "Kaydedilemedi: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when all pass. The e-mail check only looks
    /// for an '@': "abc" fails, "x@" passes and a blank e-mail is allowed. Create mode requires a
    /// password equal to its confirmation (ordinal, case-sensitive). Edit mode checks the
    /// confirmation only when a new password was typed.
    /// </summary>
    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(UserName))
            return "Kullanıcı adı girilmelidir.";

        if (!string.IsNullOrWhiteSpace(Email) && !Email.Contains('@'))
            return "Geçerli bir e-posta adresi girin.";

        if (_existing is null)
        {
            if (string.IsNullOrEmpty(Password))
                return "Parola girilmelidir.";
            if (Password != ConfirmPassword)
                return "Parola ile onayı aynı değil.";
        }
        else if (!string.IsNullOrEmpty(ResetNewPassword) && ResetNewPassword != ResetConfirmPassword)
        {
            return "Yeni parola ile onayı aynı değil.";
        }

        return null;
    }
}

/// <summary>
/// One company row of the user dialog's access list.
/// </summary>
public sealed partial class UserCompanyOption(Company company) : ObservableObject
{
    /// <summary>
    /// The wrapped company, whose Id SaveAsync collects when the row is ticked.
    /// </summary>
    public Company Company { get; } = company;

    public string CompanyName => Company.CompanyName;

    /// <summary>
    /// Observable so a ticked checkbox updates the row that SaveAsync later filters on.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
