/*
 * Holds the activation and support request recipient addresses, which are both empty by default.
 */
namespace Calritix.Bvas.Ui.Services;

public sealed class ProvisioningGeneral
{
    public string ActivationRequestRecipient { get; set; } = string.Empty;
    public string SupportRequestRecipient { get; set; } = string.Empty;
}
