using Calritix.Platform.Common.Activation;

namespace Calritix.Platform.ActivationClient;

public sealed class ActivationLicenseFileImporter : IActivationFileImporter
{
    /// <summary>
    /// A missing path raises FileNotFoundException carrying that path; a malformed file raises
    /// InvalidDataException from the format reader.
    /// </summary>
    public ActivationLicense Import(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Aktivasyon dosyası bulunamadı.", filePath);
        }
        return ActivationLicenseFileFormat.Read(File.ReadAllBytes(filePath));
    }
}
