using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace Calritix.Backup.Service;

/// <summary>
/// Windows Named Pipe tabanlı IPC listener.
/// Her pipe instance'ı DACL sıkılaştırılmış olarak açılır.
/// Pipe ACL: SYSTEM + Administrators tam erişim, Users ReadWrite; kalıtım kapalı.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsNamedPipeIpcListener : IBackupServiceIpcListener
{
    private const int MaxConcurrentConnections = 16;

    public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
    {
        var pipe = this.CreatePipe();
        try
        {
            // Each accepted client gets its own pipe instance; up to MaxConcurrentConnections
            // instances can exist at once.
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            // On cancellation or failure the unconnected instance is released so it does not hold
            // one of the instance slots.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        // Every pipe instance is created with the explicit ACL, so an instance created after all
        // others have closed does not fall back to default security.
        // Protected DACL with no inherited entries, so only the three rules below apply.
        var ps = new PipeSecurity();

        // DACL reset: üst dizin kalıtımı kapatılır
        ps.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // SYSTEM — tam erişim
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Administrators — tam erişim
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // Users — yalnızca veri okuma/yazma
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            PipeAccessRights.ReadData
            | PipeAccessRights.WriteData
            | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));

        return NamedPipeServerStreamAcl.Create(
            "Calritix.Backup.Service.Command",
            PipeDirection.InOut,
            MaxConcurrentConnections,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0, 0, ps);
    }

    /// <summary>
    /// Nothing to release here; each pipe is owned by whoever received it from AcceptAsync.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
