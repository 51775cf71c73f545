/*
 * Contract for turning the activation file at a given path into an ActivationLicense.
 */
using Calritix.Platform.Common.Activation;

namespace Calritix.Platform.ActivationClient;

public interface IActivationFileImporter
{
    ActivationLicense Import(string filePath);
}
