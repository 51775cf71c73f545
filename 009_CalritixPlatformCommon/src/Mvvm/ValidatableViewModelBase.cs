using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Calritix.Platform.Common.Mvvm;

/// <summary>
/// <see cref="ViewModelBase"/> extension that validates its registered properties on every
/// <see cref="INotifyPropertyChanged.PropertyChanged"/> event and exposes:
/// <list type="bullet">
///   <item><description>the dialog commands <see cref="SaveCommand"/> and <see cref="CancelCommand"/>;</description></item>
///   <item><description>the live <see cref="HasErrors"/> flag plus the
///     <see cref="INotifyDataErrorInfo.GetErrors(string)"/> query result required by
///     <see cref="INotifyDataErrorInfo"/>;</description></item>
///   <item><description>easily-raised <see cref="ErrorsChanged"/> notifications so the View's
///     Save button can disable itself the instant a rule flips red.</description></item>
/// </list>
/// Subclasses only need to override <see cref="Validate"/> and call <see cref="SetError"/>
/// for each rule.
/// </summary>
public abstract class ValidatableViewModelBase : ViewModelBase, INotifyDataErrorInfo
{
    /// <summary>
    /// One message per property; a later SetError replaces it, so GetErrors never yields more than
    /// one entry for a named property.
    /// </summary>
    private readonly Dictionary<string, string> errorsByProperty = new(StringComparer.Ordinal);
    private bool isValidating;

    protected ValidatableViewModelBase()
    {
        // Every property change, including ones from subclasses, triggers a full Validate pass.
        PropertyChanged += OnPropertyChangedForValidation;
        SaveCommand = new RelayCommand(
            execute: () => SaveRequested?.Invoke(this, EventArgs.Empty),
            canExecute: () => !HasErrors);
        CancelCommand = new RelayCommand(
            execute: () => CancelRequested?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>Raised by <see cref="SaveCommand"/>. The View subscribes to close itself with
    /// <c>Window.DialogResult</c> = <c>true</c>.</summary>
    public event EventHandler? SaveRequested;

    /// <summary>Raised by <see cref="CancelCommand"/>. The View subscribes to close itself with
    /// <c>Window.DialogResult</c> = <c>false</c>.</summary>
    public event EventHandler? CancelRequested;

    /// <summary>Re-raised whenever the cached validation state changes; the standard
    /// <see cref="INotifyDataErrorInfo"/> signal.</summary>
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>Save command, gated on <see cref="CanSave"/>.</summary>
    public RelayCommand SaveCommand { get; }

    /// <summary>Cancel command, always executable.</summary>
    public RelayCommand CancelCommand { get; }

    /// <summary>True when any property has at least one validation error.</summary>
    public bool HasErrors => errorsByProperty.Count > 0;

    /// <summary>True when there are no validation errors and the dialog may be saved.</summary>
    public bool CanSave => !HasErrors;

    /// <inheritdoc />
    public IEnumerable GetErrors(string? propertyName)
    {
        // Null or empty name asks for entity-level errors, answered here with every stored
        // message.
        if (string.IsNullOrEmpty(propertyName))
        {
            return errorsByProperty.Values.ToArray();
        }

        // Fresh arrays are returned so callers never hold the live dictionary.
        return errorsByProperty.TryGetValue(propertyName, out var error)
            ? new[] { error }
            : Array.Empty<string>();
    }

    /// <summary>Records (or replaces) the error for <paramref name="propertyName"/>; raises
    /// <see cref="ErrorsChanged"/> only on a real transition.</summary>
    protected void SetError(string propertyName, string? errorMessage)
    {
        var hadError = errorsByProperty.TryGetValue(propertyName, out var existing);

        // Null or empty clears the error; clearing a property with no error raises nothing.
        if (string.IsNullOrEmpty(errorMessage))
        {
            if (hadError)
            {
                errorsByProperty.Remove(propertyName);
                RaiseErrorsChanged(propertyName);
            }
            return;
        }

        // Same message again is not a transition, so no event is raised and bindings are not
        // refreshed needlessly.
        if (hadError && existing == errorMessage)
        {
            return;
        }

        errorsByProperty[propertyName] = errorMessage!;
        RaiseErrorsChanged(propertyName);
    }

    /// <summary>Runs <see cref="Validate"/> synchronously, guarding against re-entry from
    /// rule handlers that update properties.</summary>
    protected void RunValidation()
    {
        // A nested call during Validate returns without re-running rules or refreshing
        // SaveCommand.
        if (isValidating)
        {
            return;
        }

        isValidating = true;
        try
        {
            Validate();
        }
        finally
        {
            isValidating = false;
        }

        // Runs after the finally so the Save button re-queries HasErrors once per pass, even when
        // Validate throws nothing new.
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Hook called on each <see cref="PropertyChanged"/> span; subclasses override
    /// this to call <see cref="SetError"/> for the property set.</summary>
    protected abstract void Validate();

    private void OnPropertyChangedForValidation(object? sender, PropertyChangedEventArgs e)
    {
        // RaiseErrorsChanged raises PropertyChanged for HasErrors and CanSave; skipping HasErrors
        // here stops that from starting another pass, while the isValidating check drops changes
        // made by rules mid-pass.
        if (isValidating || e.PropertyName == nameof(HasErrors))
        {
            return;
        }

        RunValidation();
    }

    private void RaiseErrorsChanged(string propertyName)
    {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        // Raises PropertyChanged, which re-enters OnPropertyChangedForValidation; during a pass
        // isValidating makes that a no-op.
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(CanSave));
    }
}
