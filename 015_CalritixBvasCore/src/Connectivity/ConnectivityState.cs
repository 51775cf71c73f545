/*
 * Holds two verification flags, one for the application database and one for the ERP connection,
 * changed only through their setters. Each setter raises PropertyChanged with the flag's name only
 * when the value really changes, so setting the current value again notifies no listener.
 */
using System.ComponentModel;
using Calritix.Bvas.Core.Interfaces.Connectivity;

namespace Calritix.Bvas.Core.Connectivity;

public sealed class ConnectivityState : IConnectivityState
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsApplicationDatabaseVerified { get; private set; }

    public bool IsErpVerified { get; private set; }

    public void SetApplicationDatabaseVerified(bool value)
    {
        if (IsApplicationDatabaseVerified == value) return;
        IsApplicationDatabaseVerified = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsApplicationDatabaseVerified)));
    }

    public void SetErpVerified(bool value)
    {
        if (IsErpVerified == value) return;
        IsErpVerified = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsErpVerified)));
    }
}
