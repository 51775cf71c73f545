/*
 * Provider kinds for storage targets and the immutability levels a target can ask for, each
 * provider with a Display name for the UI. Values are implicit positions counted from zero, so
 * inserting or moving a member renumbers every member after it.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Backup.Shared.Storage;

/// <summary>
/// Order matters: every member from BackblazeB2 to HuaweiObs is S3-compatible.
/// </summary>
public enum StorageProviderKind
{
    [Display(Name = "Yerel Klasör")]
    LocalFileSystem,
    [Display(Name = "Ağ Paylaşımı (SMB)")]
    NetworkShareSmb,
    [Display(Name = "Backblaze B2")]
    BackblazeB2,
    [Display(Name = "Huawei OBS")]
    HuaweiObs,
    [Display(Name = "Genel S3 Uyumlu")]
    GenericS3Compatible,
    [Display(Name = "Azure Blob")]
    AzureBlob,
    [Display(Name = "OneDrive")]
    OneDrive,
    [Display(Name = "OneDrive İş")]
    OneDriveBusiness,
    [Display(Name = "Google Drive")]
    GoogleDrive
}

public enum StorageImmutabilityMode
{
    None,
    Governance,
    Compliance
}
