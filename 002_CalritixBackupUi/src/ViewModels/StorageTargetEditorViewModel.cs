/*
 * Backs the dialog that creates or edits one storage target. It holds an editable copy of the
 * settings for all the provider kinds, checks the fields that matter for the selected provider,
 * and turns the values into a save request or into provider options. The constructor either seeds
 * a new target with transfer defaults or copies a StorageTargetDetail into the backing fields,
 * then validates once. The test and connect commands build options from the current values and
 * pass them to the provider resolved for the selected kind. They report the outcome through
 * LastConnectionTestSucceeded and ConnectionTestMessage, and a successful connect keeps a fresh
 * refresh token that takes precedence over the stored one.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Application.Storage.Operations;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class StorageTargetEditorViewModel : ValidatableViewModelBase
{
	private readonly IConfigurationEditorDialogService dialogService;
	private readonly IStorageProviderResolver storageProviderResolver;
	private readonly IStorageProviderCapabilityRegistry capabilityRegistry;
	private readonly StorageTargetDefaultsOptions targetDefaults;
	/// <summary>
	/// The stored token and expiry come from the loaded detail and are never changed here. The
	/// fresh pair is set only by a successful account connect, so the two sources stay apart.
	/// </summary>
	private string? storedCloudRefreshToken;
	private DateTimeOffset? storedCloudTokenExpiresAtUtc;
	/// <summary>
	/// A non-null fresh token wins over the stored one in BuildTargetOptions and
	/// IsAccountConnected. It is also the only token that ToRequest passes on.
	/// </summary>
	private string? freshCloudRefreshToken;
	private DateTimeOffset? freshCloudTokenExpiresAtUtc;
	private string name = string.Empty;
	private StorageProviderKind provider = StorageProviderKind.LocalFileSystem;
	private string localDirectoryPath = string.Empty;
	private string networkSharePath = string.Empty;
	private string networkUserName = string.Empty;
	private string networkPassword = string.Empty;
	private string networkDomain = string.Empty;
	private string serviceUrl = "https://s3.amazonaws.com";
	private string region = "us-east-1";
	private string bucketName = string.Empty;
	private string prefix = string.Empty;
	private string accessKeyId = string.Empty;
	private string secretAccessKey = string.Empty;
	private bool useSsl = true;
	private bool forcePathStyle;
	private StorageImmutabilityMode immutabilityMode = StorageImmutabilityMode.None;
	private int? objectLockRetentionDays;
	private bool useGeneralTransferSettings = true;
	/// <summary>
	/// These transfer values are overwritten for a new target by ApplyTransferDefaults, and for an
	/// existing target by the copied detail.
	/// </summary>
	private int maxParallelism = 4;
	private int multipartSizeMegabytes = 8;
	private int retryCount = 3;
	private int retryDelaySeconds = 2;
	private int timeoutSeconds = 300;
	private bool useChunkedUpload = true;
	private bool isEnabled = true;
	private bool isSecretAccessKeyVisible;
	private string azureAccountName = string.Empty;
	private string azureAccountKey = string.Empty;
	private string azureContainerName = string.Empty;
	private string azureBlobPrefix = string.Empty;
	private string cloudRootFolderId = string.Empty;
	private string cloudFolderPath = string.Empty;
	private string cloudAccountLabel = string.Empty;
	private string cloudClientId = string.Empty;
	private string cloudClientSecret = string.Empty;
	private string cloudTenantId = string.Empty;
	private bool isTestingConnection;
	private bool isConnectingAccount;
	private bool? lastConnectionTestSucceeded;
	private string connectionTestMessage = string.Empty;
	private string objectKeyTemplate = string.Empty;
	private bool objectKeyUseTenantPartition;
	private string objectKeyTenantId = string.Empty;
	private string objectKeyApplicationSegment = string.Empty;

	public StorageTargetEditorViewModel(
		IConfigurationEditorDialogService dialogService,
		IStorageProviderResolver storageProviderResolver,
		IStorageProviderCapabilityRegistry capabilityRegistry,
		StorageTargetDefaultsOptions targetDefaults,
		StorageTargetDetail? detail)
	{
		this.dialogService = dialogService;
		this.storageProviderResolver = storageProviderResolver;
		this.capabilityRegistry = capabilityRegistry;
		this.targetDefaults = targetDefaults;
		this.ProviderOptions = Enum.GetValues<StorageProviderKind>();
		this.ImmutabilityModeOptions = Enum.GetValues<StorageImmutabilityMode>();
		this.BrowseLocalFolderCommand = new RelayCommand(this.BrowseLocalFolder);
		this.BrowseNetworkFolderCommand = new RelayCommand(this.BrowseNetworkFolder);
		this.ToggleSecretAccessKeyVisibilityCommand = new RelayCommand(this.ToggleSecretAccessKeyVisibility);
		// Both async commands get the same can-execute rule, so neither can start while the other,
		// or a second run of itself, is in progress.
		this.TestConnectionCommand = new AsyncRelayCommand(this.TestConnectionAsync, this.CanTestConnection);
		this.ConnectAccountCommand = new AsyncRelayCommand(this.ConnectAccountAsync, this.CanConnectAccount);

		if (detail is null)
		{
			// A new target starts with the general transfer defaults of the default provider and
			// the default object key template.
			this.Title = "Yeni Depolama Hedefi";
			this.objectKeyTemplate = new ObjectKeyOptions().Template;
			// This goes through the property setters rather than the fields, so change
			// notifications fire, including the one for the processor-count warning.
			this.ApplyTransferDefaults(this.provider);
			this.RunValidation();
			return;
		}

		// The edit path writes the backing fields directly, which bypasses the setters. That means
		// no provider-change side effects run: the transfer values from the detail are kept and no
		// defaults are applied.
		this.Id = detail.Id;
		this.Title = "Depolama Hedefini Düzenle";
		this.name = detail.Name;
		this.isEnabled = detail.IsEnabled;
		this.provider = detail.Provider;
		this.localDirectoryPath = detail.LocalDirectoryPath;
		this.networkSharePath = detail.NetworkSharePath;
		this.networkUserName = detail.NetworkUserName;
		this.networkPassword = detail.NetworkPassword;
		this.networkDomain = detail.NetworkDomain;
		this.serviceUrl = detail.ServiceUrl;
		this.region = detail.Region;
		this.bucketName = detail.BucketName;
		this.prefix = detail.Prefix;
		this.accessKeyId = detail.AccessKeyId;
		this.secretAccessKey = detail.SecretAccessKey;
		this.useSsl = detail.UseSsl;
		this.forcePathStyle = detail.ForcePathStyle;
		this.maxParallelism = detail.MaxParallelism;
		this.immutabilityMode = detail.ImmutabilityMode;
		this.objectLockRetentionDays = detail.ObjectLockRetentionDays;
		this.azureAccountName = detail.AzureAccountName;
		// Optional secrets and labels are coalesced to empty for the bound text boxes. ToRequest
		// and BuildTargetOptions turn blank values back into null, so a missing key survives a
		// load and save unchanged.
		this.azureAccountKey = detail.AzureAccountKey ?? string.Empty;
		this.azureContainerName = detail.AzureContainerName;
		this.azureBlobPrefix = detail.AzureBlobPrefix;
		this.cloudRootFolderId = detail.CloudRootFolderId;
		this.cloudFolderPath = detail.CloudFolderPath;
		this.cloudAccountLabel = detail.CloudAccountLabel ?? string.Empty;
		this.cloudClientId = detail.CloudClientId ?? string.Empty;
		this.cloudClientSecret = detail.CloudClientSecret ?? string.Empty;
		this.cloudTenantId = detail.CloudTenantId ?? string.Empty;
		// The saved token is kept apart from any token obtained in this session; see the field
		// notes above.
		this.storedCloudRefreshToken = detail.CloudRefreshToken;
		this.storedCloudTokenExpiresAtUtc = detail.CloudTokenExpiresAtUtc;
		this.useGeneralTransferSettings = detail.UseGeneralTransferSettings;
		this.multipartSizeMegabytes = detail.MultipartSizeMegabytes;
		this.retryCount = detail.RetryCount;
		this.retryDelaySeconds = detail.RetryDelaySeconds;
		this.timeoutSeconds = detail.TimeoutSeconds;
		this.useChunkedUpload = detail.UseChunkedUpload;
		this.objectKeyTemplate = detail.ObjectKeyTemplate;
		this.objectKeyUseTenantPartition = detail.ObjectKeyUseTenantPartition;
		this.objectKeyTenantId = detail.ObjectKeyTenantId;
		this.objectKeyApplicationSegment = detail.ObjectKeyApplicationSegment;
		// The fields were assigned without their setters, so validation is run explicitly here to
		// reflect the loaded values.
		this.RunValidation();
	}

	public string? Id { get; }
	public string Title { get; }
	/// <summary>
	/// Lists every value of the enum, so adding a provider kind makes it selectable without changes
	/// here.
	/// </summary>
	public IReadOnlyCollection<StorageProviderKind> ProviderOptions { get; }
	public RelayCommand BrowseLocalFolderCommand { get; }
	public RelayCommand BrowseNetworkFolderCommand { get; }
	public RelayCommand ToggleSecretAccessKeyVisibilityCommand { get; }
	public AsyncRelayCommand TestConnectionCommand { get; }
	public AsyncRelayCommand ConnectAccountCommand { get; }

	public string Name
	{
		get => this.name;
		set => this.SetProperty(ref this.name, value);
	}

	public StorageProviderKind Provider
	{
		get => this.provider;
		set
		{
			// SetProperty returns false when the value is unchanged. Reselecting the same provider
			// therefore leaves the test result and transfer values untouched.
			if (!this.SetProperty(ref this.provider, value))
				return;
			// A previous test or connect result describes the old provider, so it is cleared.
			this.ResetConnectionTestState();
			// Per-provider transfer defaults replace the current values only while the general
			// settings are in use. Custom values survive a provider switch.
			if (this.UseGeneralTransferSettings)
				this.ApplyTransferDefaults(value);
			// These display properties are computed from Provider and have no setters of their
			// own, so each must be raised here or the view would keep showing values for the old
			// provider.
			this.OnPropertyChanged(nameof(ChunkingDisabledExplanationText));
			this.OnPropertyChanged(nameof(SupportsImmutability));
			this.OnPropertyChanged(nameof(IsLocalOrNetworkProvider));
			this.OnPropertyChanged(nameof(ShowsObjectLockRetentionDays));
			this.OnPropertyChanged(nameof(ShowsImmutabilitySection));
			this.OnPropertyChanged(nameof(ImmutabilityModeSectionTitle));
			this.OnPropertyChanged(nameof(ImmutabilityModeExplanationText));
		}
	}

	public string LocalDirectoryPath
	{
		get => this.localDirectoryPath;
		set => this.SetProperty(ref this.localDirectoryPath, value);
	}

	public string NetworkSharePath
	{
		get => this.networkSharePath;
		set => this.SetProperty(ref this.networkSharePath, value);
	}

	public string NetworkUserName
	{
		get => this.networkUserName;
		set => this.SetProperty(ref this.networkUserName, value);
	}

	public string NetworkPassword
	{
		get => this.networkPassword;
		set => this.SetProperty(ref this.networkPassword, value);
	}

	public string NetworkDomain
	{
		get => this.networkDomain;
		set => this.SetProperty(ref this.networkDomain, value);
	}

	public string ServiceUrl
	{
		get => this.serviceUrl;
		set => this.SetProperty(ref this.serviceUrl, value);
	}

	public string Region
	{
		get => this.region;
		set => this.SetProperty(ref this.region, value);
	}

	public string BucketName
	{
		get => this.bucketName;
		set => this.SetProperty(ref this.bucketName, value);
	}

	public string Prefix
	{
		get => this.prefix;
		set => this.SetProperty(ref this.prefix, value);
	}

	public string AccessKeyId
	{
		get => this.accessKeyId;
		set => this.SetProperty(ref this.accessKeyId, value);
	}

	public string SecretAccessKey
	{
		get => this.secretAccessKey;
		set => this.SetProperty(ref this.secretAccessKey, value);
	}

	public bool UseSsl
	{
		get => this.useSsl;
		set => this.SetProperty(ref this.useSsl, value);
	}

	public bool ForcePathStyle
	{
		get => this.forcePathStyle;
		set => this.SetProperty(ref this.forcePathStyle, value);
	}

	public StorageImmutabilityMode ImmutabilityMode
	{
		get => this.immutabilityMode;
		set
		{
			if (!this.SetProperty(ref this.immutabilityMode, value))
				return;
			// Retention days are shown only when a mode other than None is chosen, so that
			// visibility depends on this value as well as on the provider.
			this.OnPropertyChanged(nameof(ShowsObjectLockRetentionDays));
		}
	}

	public IReadOnlyCollection<StorageImmutabilityMode> ImmutabilityModeOptions { get; }

	/// <summary>
	/// Looked up on each read from the capability registry for the current provider.
	/// </summary>
	public bool SupportsImmutability => this.capabilityRegistry.Get(this.Provider).SupportsImmutability;

	public bool IsLocalOrNetworkProvider => this.Provider is StorageProviderKind.LocalFileSystem or StorageProviderKind.NetworkShareSmb;

	/// <summary>
	/// Local and network targets show the section even if the registry reports no immutability
	/// support, because they get the write-protection variant.
	/// </summary>
	public bool ShowsImmutabilitySection => this.SupportsImmutability || this.IsLocalOrNetworkProvider;

	public string ImmutabilityModeSectionTitle => this.IsLocalOrNetworkProvider ? "Yazma Koruması" : "Değişmezlik Modu (Object Lock)";

	public string ImmutabilityModeExplanationText => this.IsLocalOrNetworkProvider
		? "NTFS salt-okunur özniteliği + erişim denetim listesi (ACL) ile uygulanır - bulut sağlayıcılarındaki Object Lock ile AYNI garanti düzeyinde DEĞİLDİR, yeterli ayrıcalığa sahip bir yönetici Uyumluluk kademesinde bile bu korumayı aşabilir. Amaç fidye yazılımı/kazara silme gibi yaygın tehditlere karşı somut bir engel eklemektir, mutlak WORM değildir."
		: "Sağlayıcının kendi sunucu tarafı Object Lock/değişmezlik ilkesi kullanılır (gerçek WORM garantisi).";

	/// <summary>
	/// Example: LocalFileSystem with a mode other than None shows the field. Any provider with mode
	/// None hides it, and Validate then skips the retention check.
	/// </summary>
	public bool ShowsObjectLockRetentionDays => (this.SupportsImmutability || this.IsLocalOrNetworkProvider) && this.ImmutabilityMode != StorageImmutabilityMode.None;

	public int? ObjectLockRetentionDays
	{
		get => this.objectLockRetentionDays;
		set => this.SetProperty(ref this.objectLockRetentionDays, value);
	}

	public string ObjectKeyTemplate
	{
		get => this.objectKeyTemplate;
		set
		{
			if (!this.SetProperty(ref this.objectKeyTemplate, value))
				return;
			// The warning flag and its text are computed from the template, so both are raised
			// when it changes.
			this.OnPropertyChanged(nameof(this.ShowsObjectKeyWarning));
			this.OnPropertyChanged(nameof(this.ObjectKeyWarningText));
		}
	}

	public bool ObjectKeyUseTenantPartition
	{
		get => this.objectKeyUseTenantPartition;
		set => this.SetProperty(ref this.objectKeyUseTenantPartition, value);
	}

	public string ObjectKeyTenantId
	{
		get => this.objectKeyTenantId;
		set => this.SetProperty(ref this.objectKeyTenantId, value);
	}

	public string ObjectKeyApplicationSegment
	{
		get => this.objectKeyApplicationSegment;
		set => this.SetProperty(ref this.objectKeyApplicationSegment, value);
	}

	/// <summary>
	/// Matching is case-insensitive, so "{YYYY}" counts as "{yyyy}". Example: "backups/{name}"
	/// contains none of the four tokens and shows the warning, while "x/{runId}" does not. A blank
	/// template shows no warning because Validate reports it as required instead.
	/// </summary>
	public bool ShowsObjectKeyWarning => !string.IsNullOrWhiteSpace(this.ObjectKeyTemplate)
		&& !this.ObjectKeyTemplate.Contains("{runId}", StringComparison.OrdinalIgnoreCase)
		&& !this.ObjectKeyTemplate.Contains("{yyyy}", StringComparison.OrdinalIgnoreCase)
		&& !this.ObjectKeyTemplate.Contains("{MM}", StringComparison.OrdinalIgnoreCase)
		&& !this.ObjectKeyTemplate.Contains("{dd}", StringComparison.OrdinalIgnoreCase);

	public string ObjectKeyWarningText => "Uyarı: Şablon {runId} veya bir tarih alanı ({yyyy}/{MM}/{dd}) içermiyor - aynı gündeki/aynı çalıştırmadaki yedekler birbirinin üzerine yazılabilir, ya da değişmezlik modu açıkken yükleme \"zaten var\" hatası verebilir.";

	public bool UseGeneralTransferSettings
	{
		get => this.useGeneralTransferSettings;
		// Only switching providers consults this flag. Turning it back on does not reload the
		// defaults by itself.
		set => this.SetProperty(ref this.useGeneralTransferSettings, value);
	}

	public int MaxParallelism
	{
		get => this.maxParallelism;
		set
		{
			if (!this.SetProperty(ref this.maxParallelism, value))
				return;
			// Example: on a machine reporting 8 processors, setting 12 turns the warning on and
			// setting 8 turns it off, because the comparison is strictly greater.
			this.OnPropertyChanged(nameof(this.IsParallelismAboveProcessorCount));
		}
	}

	public int MachineProcessorCount => Environment.ProcessorCount;

	public bool IsParallelismAboveProcessorCount => this.MaxParallelism > this.MachineProcessorCount;

	public string ParallelismWarningText => $"Not: Bu makinede {this.MachineProcessorCount} çekirdek var. Paralellik bunu aşabilir (ağ/API bağlantı sayısıyla sınırlı, CPU ile değil) ama çok yüksek değerler hedefin bağlantı/istek sınırlarına takılabilir - küçük adımlarla artırıp test etmeniz önerilir.";

	public int MultipartSizeMegabytes
	{
		get => this.multipartSizeMegabytes;
		set => this.SetProperty(ref this.multipartSizeMegabytes, value);
	}

	public int RetryCount
	{
		get => this.retryCount;
		set => this.SetProperty(ref this.retryCount, value);
	}

	public int RetryDelaySeconds
	{
		get => this.retryDelaySeconds;
		set => this.SetProperty(ref this.retryDelaySeconds, value);
	}

	public int TimeoutSeconds
	{
		get => this.timeoutSeconds;
		set => this.SetProperty(ref this.timeoutSeconds, value);
	}

	public bool UseChunkedUpload
	{
		get => this.useChunkedUpload;
		set => this.SetProperty(ref this.useChunkedUpload, value);
	}

	/// <summary>
	/// Chooses between two texts: one names the provider's single-upload size limit when it has
	/// one, and the other covers providers without such a limit.
	/// </summary>
	public string ChunkingDisabledExplanationText => StorageProviderChunkingLimits.GetMaximumSinglePutBytes(this.Provider).HasValue
		? "Kapatılırsa " + StorageProviderChunkingLimits.DescribeMaximumSinglePutSize(this.Provider) + "'a kadar olan dosyalar tek seferde yüklenir - ama kesinti olursa devam ETMEZ, yükleme sıfırdan baştan başlar. Bunun üstündeki dosyalarda sağlayıcı zaten parçalı yüklemeyi zorunlu kıldığından bu ayar otomatik olarak göz ardı edilir."
		: "Kapatılırsa dosya boyutu ne olursa olsun tek seferde (parçalanmadan) yüklenir - ama kesinti olursa devam ETMEZ, yükleme sıfırdan baştan başlar.";

	public bool IsEnabled
	{
		get => this.isEnabled;
		set => this.SetProperty(ref this.isEnabled, value);
	}

	public string AzureAccountName
	{
		get => this.azureAccountName;
		set => this.SetProperty(ref this.azureAccountName, value);
	}

	public string AzureAccountKey
	{
		get => this.azureAccountKey;
		set => this.SetProperty(ref this.azureAccountKey, value);
	}

	public string AzureContainerName
	{
		get => this.azureContainerName;
		set => this.SetProperty(ref this.azureContainerName, value);
	}

	public string AzureBlobPrefix
	{
		get => this.azureBlobPrefix;
		set => this.SetProperty(ref this.azureBlobPrefix, value);
	}

	public string CloudRootFolderId
	{
		get => this.cloudRootFolderId;
		set => this.SetProperty(ref this.cloudRootFolderId, value);
	}

	public string CloudFolderPath
	{
		get => this.cloudFolderPath;
		set => this.SetProperty(ref this.cloudFolderPath, value);
	}

	public string CloudAccountLabel
	{
		get => this.cloudAccountLabel;
		// Settable only from inside the view model, where a successful account connect may supply
		// a label.
		private set => this.SetProperty(ref this.cloudAccountLabel, value);
	}

	public string CloudClientId
	{
		get => this.cloudClientId;
		set => this.SetProperty(ref this.cloudClientId, value);
	}

	public string CloudClientSecret
	{
		get => this.cloudClientSecret;
		set => this.SetProperty(ref this.cloudClientSecret, value);
	}

	public string CloudTenantId
	{
		get => this.cloudTenantId;
		set => this.SetProperty(ref this.cloudTenantId, value);
	}

	/// <summary>
	/// A fresh token counts even when empty, since only null is tested, while a stored token must
	/// contain non-whitespace text. This value has no setter, so ConnectAccountAsync raises its
	/// change itself.
	/// </summary>
	public bool IsAccountConnected => this.freshCloudRefreshToken != null
		|| !string.IsNullOrWhiteSpace(this.storedCloudRefreshToken);

	public bool IsSecretAccessKeyVisible
	{
		get => this.isSecretAccessKeyVisible;
		set
		{
			if (!this.SetProperty(ref this.isSecretAccessKeyVisible, value))
				return;
			this.OnPropertyChanged(nameof(SecretAccessKeyVisibilityText));
		}
	}

	public string SecretAccessKeyVisibilityText => this.IsSecretAccessKeyVisible ? "Gizle" : "Göster";

	public bool IsTestingConnection
	{
		get => this.isTestingConnection;
		private set
		{
			if (!this.SetProperty(ref this.isTestingConnection, value))
				return;
			// Both commands share the same busy rule, so a change to either flag must refresh both
			// of them.
			this.TestConnectionCommand.RaiseCanExecuteChanged();
			this.ConnectAccountCommand.RaiseCanExecuteChanged();
		}
	}

	public bool IsConnectingAccount
	{
		get => this.isConnectingAccount;
		private set
		{
			if (!this.SetProperty(ref this.isConnectingAccount, value))
				return;
			this.TestConnectionCommand.RaiseCanExecuteChanged();
			this.ConnectAccountCommand.RaiseCanExecuteChanged();
		}
	}

	public bool? LastConnectionTestSucceeded
	{
		get => this.lastConnectionTestSucceeded;
		private set => this.SetProperty(ref this.lastConnectionTestSucceeded, value);
	}

	public string ConnectionTestMessage
	{
		get => this.connectionTestMessage;
		private set
		{
			if (!this.SetProperty(ref this.connectionTestMessage, value))
				return;
			// HasConnectionTestMessage is derived from the message, so it is raised only when the
			// text actually changes.
			this.OnPropertyChanged(nameof(HasConnectionTestMessage));
		}
	}

	public bool HasConnectionTestMessage => !string.IsNullOrWhiteSpace(this.ConnectionTestMessage);

	/// <summary>
	/// Blank optional secrets and labels go out as null. Only a token obtained in this session is
	/// sent, and its expiry is sent only together with it; an untouched stored token yields null
	/// for both.
	/// </summary>
	public SaveStorageTargetRequest ToRequest() => new(
		this.Id,
		this.Name,
		this.IsEnabled,
		this.Provider,
		this.LocalDirectoryPath,
		this.NetworkSharePath,
		this.NetworkUserName,
		this.NetworkPassword,
		this.NetworkDomain,
		this.ServiceUrl,
		this.Region,
		this.BucketName,
		this.Prefix,
		this.AccessKeyId,
		this.SecretAccessKey,
		this.UseSsl,
		this.ForcePathStyle,
		this.MaxParallelism,
		this.ImmutabilityMode,
		this.ObjectLockRetentionDays,
		this.AzureAccountName,
		string.IsNullOrWhiteSpace(this.AzureAccountKey) ? null : this.AzureAccountKey,
		this.AzureContainerName,
		this.AzureBlobPrefix,
		this.CloudRootFolderId,
		this.CloudFolderPath,
		string.IsNullOrWhiteSpace(this.CloudAccountLabel) ? null : this.CloudAccountLabel,
		string.IsNullOrWhiteSpace(this.CloudClientId) ? null : this.CloudClientId,
		string.IsNullOrWhiteSpace(this.CloudClientSecret) ? null : this.CloudClientSecret,
		string.IsNullOrWhiteSpace(this.CloudTenantId) ? null : this.CloudTenantId,
		this.freshCloudRefreshToken,
		this.freshCloudRefreshToken != null ? this.freshCloudTokenExpiresAtUtc : null,
		this.UseGeneralTransferSettings,
		this.MultipartSizeMegabytes,
		this.RetryCount,
		this.RetryDelaySeconds,
		this.TimeoutSeconds,
		this.UseChunkedUpload,
		this.ObjectKeyTemplate,
		this.ObjectKeyUseTenantPartition,
		this.ObjectKeyTenantId,
		this.ObjectKeyApplicationSegment);

	/// <summary>
	/// Every check calls SetError, passing null when the rule does not apply. Each run therefore
	/// clears errors left over from another provider; for example, switching from an S3 kind to
	/// Azure removes a bucket error.
	/// </summary>
	protected override void Validate()
	{
		this.SetError(nameof(Name), string.IsNullOrWhiteSpace(this.Name) ? "Ad zorunludur." : null);
		var isLocalDirectory = this.Provider == StorageProviderKind.LocalFileSystem;
		this.SetError(nameof(LocalDirectoryPath), isLocalDirectory && string.IsNullOrWhiteSpace(this.LocalDirectoryPath) ? "Yerel klasör yolu zorunludur." : null);
		var isNetworkShare = this.Provider == StorageProviderKind.NetworkShareSmb;
		this.SetError(nameof(NetworkSharePath), isNetworkShare && string.IsNullOrWhiteSpace(this.NetworkSharePath) ? "Ağ paylaşım yolu zorunludur." : null);
		// Backblaze B2 falls inside the S3-compatible range but is left out of the bucket and key
		// checks here.
		var isS3Compatible = IsS3Compatible(this.Provider) && this.Provider != StorageProviderKind.BackblazeB2;
		this.SetError(nameof(BucketName), isS3Compatible && string.IsNullOrWhiteSpace(this.BucketName) ? "Bucket adı zorunludur." : null);
		this.SetError(nameof(AccessKeyId), isS3Compatible && string.IsNullOrWhiteSpace(this.AccessKeyId) ? "Access key zorunludur." : null);
		this.SetError(nameof(SecretAccessKey), isS3Compatible && string.IsNullOrWhiteSpace(this.SecretAccessKey) ? "Secret key zorunludur." : null);
		// The retention check applies only while the field is shown. Example: a mode other than
		// None with null or 0 days gives an error, while 1 day passes. The wording depends on
		// whether the target is local or network.
		this.SetError(nameof(ObjectLockRetentionDays), this.ShowsObjectLockRetentionDays && (this.ObjectLockRetentionDays is null or <= 0)
			? this.IsLocalOrNetworkProvider
				? "Yazma koruması seçiliyken saklama süresi (gün) 1 veya daha büyük olmalıdır."
				: "Değişmezlik modu seçiliyken saklama süresi (gün) 1 veya daha büyük olmalıdır."
			: null);
		this.SetError(nameof(ObjectKeyTemplate), string.IsNullOrWhiteSpace(this.ObjectKeyTemplate) ? "Object key şablonu zorunludur." : null);
		var isAzure = this.Provider == StorageProviderKind.AzureBlob;
		this.SetError(nameof(AzureAccountName), isAzure && string.IsNullOrWhiteSpace(this.AzureAccountName) ? "Azure hesap adı zorunludur." : null);
		this.SetError(nameof(AzureContainerName), isAzure && string.IsNullOrWhiteSpace(this.AzureContainerName) ? "Azure container adı zorunludur." : null);
		this.SetError(nameof(AzureAccountKey), isAzure && string.IsNullOrWhiteSpace(this.AzureAccountKey) ? "Azure hesap anahtarı zorunludur." : null);
		var isCloudDrive = IsCloudDriveProvider(this.Provider);
		// This error is keyed by a literal name rather than a property. It clears only when
		// IsAccountConnected becomes true and validation runs again, as ConnectAccountAsync does.
		this.SetError("CloudAccountConnection", isCloudDrive && !this.IsAccountConnected ? "Önce \"Hesapla Bağlan\" ile bir hesap bağlamalısınız." : null);
		this.SetError(nameof(CloudClientId), isCloudDrive && string.IsNullOrWhiteSpace(this.CloudClientId) ? "İstemci (Client) ID zorunludur." : null);
		var isOneDriveBusiness = this.Provider == StorageProviderKind.OneDriveBusiness;
		// A client secret is required only for the business OneDrive kind, while a client ID is
		// required for all three cloud-drive kinds.
		this.SetError(nameof(CloudClientSecret), isOneDriveBusiness && string.IsNullOrWhiteSpace(this.CloudClientSecret) ? "İstemci secret zorunludur." : null);
	}

	/// <summary>
	/// "and" binds tighter than "or" in patterns, so this is the BackblazeB2 to HuaweiObs range
	/// plus GenericS3Compatible. The range depends on the enum's declaration order, so reordering
	/// the members changes which kinds count.
	/// </summary>
	private static bool IsS3Compatible(StorageProviderKind provider) => provider is >= StorageProviderKind.BackblazeB2 and <= StorageProviderKind.HuaweiObs
		or StorageProviderKind.GenericS3Compatible;

	private static bool IsCloudDriveProvider(StorageProviderKind provider) => provider is StorageProviderKind.OneDriveBusiness or StorageProviderKind.OneDrive or StorageProviderKind.GoogleDrive;

	/// <summary>
	/// Each assignment goes through a setter, so change notifications are raised and MaxParallelism
	/// also refreshes its processor-count warning.
	/// </summary>
	private void ApplyTransferDefaults(StorageProviderKind forProvider)
	{
		var defaults = this.targetDefaults.GetTransferDefaults(forProvider);
		this.MaxParallelism = defaults.MaxParallelism;
		this.MultipartSizeMegabytes = defaults.MultipartSizeMegabytes;
		this.RetryCount = defaults.RetryCount;
		this.RetryDelaySeconds = defaults.RetryDelaySeconds;
		this.TimeoutSeconds = defaults.TimeoutSeconds;
		this.UseChunkedUpload = defaults.UseChunkedUpload;
	}

	private void BrowseLocalFolder()
	{
		var selected = this.dialogService.SelectFolder("Yerel klasörü seçin");
		// An empty or whitespace selection, such as a cancelled dialog, keeps the current path.
		if (!string.IsNullOrWhiteSpace(selected))
			this.LocalDirectoryPath = selected;
	}

	private void BrowseNetworkFolder()
	{
		var selected = this.dialogService.SelectFolder("Ağ paylaşım klasörünü seçin");
		if (!string.IsNullOrWhiteSpace(selected))
			this.NetworkSharePath = selected;
	}

	/// <summary>
	/// Fills every provider section regardless of the selected kind. The nested initializers
	/// without "new" set properties on section objects that StorageTargetOptions already holds,
	/// while Transfer gets a new instance. A missing Id becomes an empty string.
	/// </summary>
	private StorageTargetOptions BuildTargetOptions() => new()
	{
		Id = this.Id ?? string.Empty,
		Name = this.Name,
		IsEnabled = this.IsEnabled,
		Provider = this.Provider,
		LocalFileSystem = { DirectoryPath = this.LocalDirectoryPath },
		NetworkShare =
		{
			SharePath = this.NetworkSharePath,
			UserName = string.IsNullOrWhiteSpace(this.NetworkUserName) ? null : this.NetworkUserName,
			Password = string.IsNullOrWhiteSpace(this.NetworkPassword) ? null : this.NetworkPassword,
			Domain = string.IsNullOrWhiteSpace(this.NetworkDomain) ? null : this.NetworkDomain,
		},
		S3Compatible =
		{
			ServiceUrl = this.ServiceUrl,
			Region = this.Region,
			BucketName = this.BucketName,
			Prefix = this.Prefix,
			AccessKeyId = this.AccessKeyId,
			SecretAccessKey = this.SecretAccessKey,
			UseSsl = this.UseSsl,
			ForcePathStyle = this.ForcePathStyle,
		},
		ImmutabilityMode = this.ImmutabilityMode,
		RetentionDays = this.ObjectLockRetentionDays,
		ObjectKey =
		{
			Template = this.ObjectKeyTemplate,
			UseTenantPartition = this.ObjectKeyUseTenantPartition,
			TenantId = this.ObjectKeyTenantId,
			ApplicationSegment = this.ObjectKeyApplicationSegment,
		},
		Transfer = new TransferOptions
		{
			MaxParallelism = this.MaxParallelism,
			MultipartSizeMegabytes = this.MultipartSizeMegabytes,
			RetryCount = this.RetryCount,
			RetryDelaySeconds = this.RetryDelaySeconds,
			TimeoutSeconds = this.TimeoutSeconds,
			UseChunkedUpload = this.UseChunkedUpload,
		},
		AzureBlobStorage =
		{
			AccountName = this.AzureAccountName,
			AccountKey = string.IsNullOrWhiteSpace(this.AzureAccountKey) ? null : this.AzureAccountKey,
			ContainerName = this.AzureContainerName,
			BlobPrefix = this.AzureBlobPrefix,
		},
		CloudDrive =
		{
			RootFolderId = this.CloudRootFolderId,
			FolderPath = this.CloudFolderPath,
			AccountLabel = string.IsNullOrWhiteSpace(this.CloudAccountLabel) ? null : this.CloudAccountLabel,
			ClientId = string.IsNullOrWhiteSpace(this.CloudClientId) ? null : this.CloudClientId,
			ClientSecret = string.IsNullOrWhiteSpace(this.CloudClientSecret) ? null : this.CloudClientSecret,
			TenantId = string.IsNullOrWhiteSpace(this.CloudTenantId) ? null : this.CloudTenantId,
			RefreshToken = this.freshCloudRefreshToken ?? this.storedCloudRefreshToken,
			TokenExpiresAtUtc = this.freshCloudRefreshToken != null ? this.freshCloudTokenExpiresAtUtc : this.storedCloudTokenExpiresAtUtc,
		},
	};

	private async Task TestConnectionAsync(CancellationToken cancellationToken)
	{
		// Setting the busy flag also refreshes both commands' can-execute state, which blocks
		// overlapping runs until the finally block clears it.
		this.IsTestingConnection = true;
		try
		{
			var options = this.BuildTargetOptions();
			var provider = this.storageProviderResolver.Resolve(this.Provider);
			// ConfigureAwait(true) resumes on the captured context, so the property updates below
			// raise notifications where the view expects them.
			await provider.TestAsync(options, cancellationToken).ConfigureAwait(true);
			this.LastConnectionTestSucceeded = true;
			this.ConnectionTestMessage = "Bağlantı başarılı.";
		}
		catch (NotSupportedException)
		{
			this.LastConnectionTestSucceeded = false;
			this.ConnectionTestMessage = "Bu hedef türü için bağlantı testi şu anda desteklenmiyor.";
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			this.LastConnectionTestSucceeded = false;
			this.ConnectionTestMessage = exception.Message;
		}
		finally
		{
			this.IsTestingConnection = false;
		}
	}

	private async Task ConnectAccountAsync(CancellationToken cancellationToken)
	{
		this.IsConnectingAccount = true;
		try
		{
			// Only providers that also implement the interactive authenticator can connect an
			// account. Returning early still runs the finally block.
			if (this.storageProviderResolver.Resolve(this.Provider) is not IInteractiveStorageAuthenticator authenticator)
			{
				this.LastConnectionTestSucceeded = false;
				this.ConnectionTestMessage = "Bu hedef türü için hesap bağlama desteklenmiyor.";
				return;
			}

			var options = this.BuildTargetOptions();
			var result = await authenticator.ConnectAsync(options, cancellationToken).ConfigureAwait(true);
			// The result and message are reported whether or not the connect succeeded.
			this.LastConnectionTestSucceeded = result.Succeeded;
			this.ConnectionTestMessage = result.Message;
			if (result.Succeeded)
			{
				this.freshCloudRefreshToken = result.RefreshToken;
				this.freshCloudTokenExpiresAtUtc = result.ExpiresAtUtc;
				// A null label from the result keeps the existing label instead of clearing it.
				this.CloudAccountLabel = result.AccountLabel ?? this.CloudAccountLabel;
				// IsAccountConnected is computed from the token fields, so it is raised
				// explicitly. Validation reruns to clear the account-connection error.
				this.OnPropertyChanged(nameof(this.IsAccountConnected));
				this.RunValidation();
			}
		}
		catch (NotSupportedException)
		{
			this.LastConnectionTestSucceeded = false;
			this.ConnectionTestMessage = "Bu hedef türü için hesap bağlama desteklenmiyor.";
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			this.LastConnectionTestSucceeded = false;
			this.ConnectionTestMessage = exception.Message;
		}
		finally
		{
			this.IsConnectingAccount = false;
		}
	}

	/// <summary>
	/// Called when the provider changes, so a stale success or failure message is not shown for the
	/// new kind.
	/// </summary>
	private void ResetConnectionTestState()
	{
		this.LastConnectionTestSucceeded = null;
		this.ConnectionTestMessage = string.Empty;
	}

	private void ToggleSecretAccessKeyVisibility() => this.IsSecretAccessKeyVisible = !this.IsSecretAccessKeyVisible;

	private bool CanTestConnection() => !this.IsTestingConnection && !this.IsConnectingAccount;

	private bool CanConnectAccount() => !this.IsTestingConnection && !this.IsConnectingAccount;
}
