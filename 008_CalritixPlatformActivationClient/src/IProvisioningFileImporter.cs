/*
 * Contract that reads the file at a path with a given key into raw bytes.
 */
namespace Calritix.Platform.ActivationClient;

public interface IProvisioningFileImporter
{
    byte[] Import(string filePath, byte[] key);
}
