-- BVAS application database (SQL Server). Enum columns hold enum member names.

CREATE TABLE dbo.Companies (
    Id                 int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Companies PRIMARY KEY,
    CompanyName        nvarchar(300) NOT NULL,
    InstitutionCode    nvarchar(50)  NOT NULL CONSTRAINT DF_Companies_InstitutionCode DEFAULT (N''),
    AccountingUnitName nvarchar(300) NOT NULL CONSTRAINT DF_Companies_AccountingUnitName DEFAULT (N''),
    AccountingUnitCode nvarchar(50)  NOT NULL CONSTRAINT DF_Companies_AccountingUnitCode DEFAULT (N''),
    OfficerFullName    nvarchar(200) NOT NULL CONSTRAINT DF_Companies_OfficerFullName DEFAULT (N''),
    OfficerTitle       nvarchar(200) NOT NULL CONSTRAINT DF_Companies_OfficerTitle DEFAULT (N''),
    OfficerEmail       nvarchar(256) NOT NULL CONSTRAINT DF_Companies_OfficerEmail DEFAULT (N''),
    TaxId              nvarchar(20)  NOT NULL CONSTRAINT DF_Companies_TaxId DEFAULT (N''),
    DetsisNo           nvarchar(20)  NOT NULL CONSTRAINT DF_Companies_DetsisNo DEFAULT (N''),
    KepAddress         nvarchar(256) NOT NULL CONSTRAINT DF_Companies_KepAddress DEFAULT (N''),
    IsActive           bit NOT NULL CONSTRAINT DF_Companies_IsActive DEFAULT (1),
    CreatedAtUtc       datetime2 NOT NULL CONSTRAINT DF_Companies_CreatedAtUtc DEFAULT (SYSUTCDATETIME())
);

CREATE TABLE dbo.Users (
    Id                  int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Users PRIMARY KEY,
    UserName            nvarchar(100) NOT NULL,
    PasswordHash        nvarchar(200) NOT NULL,
    IsActive            bit NOT NULL CONSTRAINT DF_Users_IsActive DEFAULT (1),
    IsAdmin             bit NOT NULL CONSTRAINT DF_Users_IsAdmin DEFAULT (0),
    CreatedAtUtc        datetime2 NOT NULL CONSTRAINT DF_Users_CreatedAtUtc DEFAULT (SYSUTCDATETIME()),
    Email               nvarchar(256) NULL,
    ResetCodeHash       nvarchar(64) NULL,
    ResetCodeExpiresUtc datetime2 NULL,
    ResetCodeAttempts   int NULL
);
CREATE UNIQUE INDEX UX_Users_UserName ON dbo.Users (UserName);

CREATE TABLE dbo.UserCompanies (
    UserId    int NOT NULL CONSTRAINT FK_UserCompanies_Users REFERENCES dbo.Users (Id) ON DELETE CASCADE,
    CompanyId int NOT NULL CONSTRAINT FK_UserCompanies_Companies REFERENCES dbo.Companies (Id) ON DELETE CASCADE,
    CONSTRAINT PK_UserCompanies PRIMARY KEY (UserId, CompanyId)
);

CREATE TABLE dbo.RunningAccounts (
    Id             int IDENTITY(1,1) NOT NULL CONSTRAINT PK_RunningAccounts PRIMARY KEY,
    CompanyId      int NOT NULL,
    AccountCode    nvarchar(100) NOT NULL,
    FullName       nvarchar(300) NOT NULL,
    TaxId          nvarchar(20)  NOT NULL,
    BankBranchName nvarchar(200) NOT NULL,
    Iban           nvarchar(34)  NOT NULL,
    TaxOffice      nvarchar(200) NOT NULL,
    IsActive       bit NOT NULL,
    CreatedAtUtc   datetime2 NOT NULL
);
CREATE INDEX IX_RunningAccounts_Company ON dbo.RunningAccounts (CompanyId, AccountCode);

CREATE TABLE dbo.CariHesaplar (
    Id              int IDENTITY(1,1) NOT NULL CONSTRAINT PK_CariHesaplar PRIMARY KEY,
    CompanyId       int NOT NULL,
    HesapKodu       nvarchar(100) NOT NULL,
    AdSoyad         nvarchar(300) NOT NULL,
    TcVergiKimlikNo nvarchar(20)  NOT NULL,
    BankaSubeAdi    nvarchar(200) NOT NULL,
    Iban            nvarchar(34)  NOT NULL,
    VergiDairesi    nvarchar(200) NOT NULL,
    IsActive        bit NOT NULL,
    CreatedAtUtc    datetime2 NOT NULL
);
CREATE INDEX IX_CariHesaplar_Company ON dbo.CariHesaplar (CompanyId, HesapKodu);

CREATE TABLE dbo.FiscalYearErpSettings (
    Id                     int IDENTITY(1,1) NOT NULL CONSTRAINT PK_FiscalYearErpSettings PRIMARY KEY,
    CompanyId              int NOT NULL,
    FiscalYear             int NOT NULL,
    IsActive               bit NOT NULL,
    ErpType                nvarchar(20) NOT NULL,
    ErpConnectionMode      nvarchar(20) NOT NULL,
    DatabaseProvider       nvarchar(20) NOT NULL,
    ServerName             nvarchar(200) NOT NULL,
    Port                   nvarchar(10) NOT NULL,
    DatabaseName           nvarchar(128) NOT NULL,
    UseIntegratedSecurity  bit NOT NULL,
    UserName               nvarchar(128) NOT NULL,
    Password               nvarchar(256) NOT NULL,
    TrustServerCertificate bit NOT NULL,
    Encrypt                bit NOT NULL,
    WebServiceBaseUrl      nvarchar(500) NOT NULL,
    WebServiceCompanyCode  nvarchar(100) NOT NULL,
    WebServiceUserName     nvarchar(128) NOT NULL,
    WebServicePassword     nvarchar(256) NOT NULL,
    WebServiceApiKey       nvarchar(256) NOT NULL,
    WebServiceApiSecret    nvarchar(256) NOT NULL,
    WebServiceTokenUrl     nvarchar(500) NOT NULL,
    WebServiceScope        nvarchar(200) NOT NULL
);
CREATE INDEX IX_FiscalYearErpSettings_Company ON dbo.FiscalYearErpSettings (CompanyId, FiscalYear);

CREATE TABLE dbo.InventoryBookEntries (
    Id                 int IDENTITY(1,1) NOT NULL CONSTRAINT PK_InventoryBookEntries PRIMARY KEY,
    CompanyId          int NOT NULL,
    FiscalYear         int NOT NULL,
    RecordDate         datetime2 NOT NULL,
    AccountName        nvarchar(300) NOT NULL,
    AccountCode        nvarchar(100) NOT NULL,
    AccountDetailCode1 nvarchar(100) NULL,
    AccountDetailCode2 nvarchar(100) NULL,
    AccountDetailCode3 nvarchar(100) NULL,
    AccountDetailCode4 nvarchar(100) NULL,
    ItemType           nvarchar(300) NOT NULL,
    Quantity           decimal(19,4) NOT NULL,
    UnitPrice          decimal(19,4) NOT NULL,
    Amount             decimal(19,2) NOT NULL,
    Notes              nvarchar(1000) NULL
);
CREATE INDEX IX_InventoryBookEntries_Company ON dbo.InventoryBookEntries (CompanyId, FiscalYear);

CREATE TABLE dbo.NotesDocuments (
    Id            int IDENTITY(1,1) NOT NULL CONSTRAINT PK_NotesDocuments PRIMARY KEY,
    CompanyId     int NOT NULL,
    FiscalYear    int NOT NULL,
    FileName      nvarchar(260) NOT NULL,
    FilePath      nvarchar(1000) NOT NULL,
    FileSizeBytes bigint NOT NULL,
    UploadedAtUtc datetime2 NOT NULL,
    IsActive      bit NOT NULL
);
CREATE INDEX IX_NotesDocuments_Company ON dbo.NotesDocuments (CompanyId, FiscalYear);

CREATE TABLE dbo.BankAccounts (
    Id           int IDENTITY(1,1) NOT NULL CONSTRAINT PK_BankAccounts PRIMARY KEY,
    CompanyId    int NOT NULL,
    BankName     nvarchar(200) NOT NULL,
    BranchName   nvarchar(200) NOT NULL,
    Iban         nvarchar(34)  NOT NULL,
    IsActive     bit NOT NULL,
    CreatedAtUtc datetime2 NOT NULL
);
CREATE INDEX IX_BankAccounts_Company ON dbo.BankAccounts (CompanyId, Iban);

CREATE TABLE dbo.BankAccountFiscalYears (
    BankAccountId int NOT NULL CONSTRAINT FK_BankAccountFiscalYears_BankAccounts REFERENCES dbo.BankAccounts (Id) ON DELETE CASCADE,
    FiscalYear    int NOT NULL,
    CONSTRAINT PK_BankAccountFiscalYears PRIMARY KEY (BankAccountId, FiscalYear)
);

CREATE TABLE dbo.BvasSubmissionBatches (
    Id               int IDENTITY(1,1) NOT NULL CONSTRAINT PK_BvasSubmissionBatches PRIMARY KEY,
    CompanyId        int NOT NULL,
    FiscalYear       int NOT NULL,
    PeriodLabel      nvarchar(200) NOT NULL,
    Version          int NOT NULL,
    Status           nvarchar(20) NOT NULL,
    BatchType        nvarchar(20) NOT NULL,
    OutputFolderPath nvarchar(1000) NOT NULL,
    CreatedBy        nvarchar(200) NOT NULL,
    IsArchived       bit NOT NULL,
    CreatedAtUtc     datetime2 NOT NULL,
    Notes            nvarchar(2000) NULL
);
CREATE INDEX IX_BvasSubmissionBatches_Company ON dbo.BvasSubmissionBatches (CompanyId, FiscalYear, Version);

CREATE TABLE dbo.BvasSubmissionBatchItems (
    Id             int IDENTITY(1,1) NOT NULL CONSTRAINT PK_BvasSubmissionBatchItems PRIMARY KEY,
    BatchId        int NOT NULL CONSTRAINT FK_BvasSubmissionBatchItems_Batches REFERENCES dbo.BvasSubmissionBatches (Id) ON DELETE CASCADE,
    TableCode      nvarchar(10) NOT NULL,
    TableName      nvarchar(200) NOT NULL,
    FileName       nvarchar(260) NOT NULL,
    [RowCount]     int NOT NULL,
    Status         nvarchar(20) NOT NULL,
    ErrorMessage   nvarchar(2000) NULL,
    GeneratedAtUtc datetime2 NOT NULL
);

CREATE TABLE dbo.EDefterImportBatches (
    Id                 int IDENTITY(1,1) NOT NULL CONSTRAINT PK_EDefterImportBatches PRIMARY KEY,
    CompanyId          int NOT NULL,
    FiscalYear         int NOT NULL,
    FileName           nvarchar(260) NOT NULL,
    DocumentUniqueId   nvarchar(200) NOT NULL,
    PeriodCoveredStart date NOT NULL,
    PeriodCoveredEnd   date NOT NULL,
    BeratStatus        nvarchar(20) NOT NULL,
    EntryCount         int NOT NULL,
    LineCount          int NOT NULL,
    Status             nvarchar(20) NOT NULL,
    Summary            nvarchar(max) NULL,
    ErrorMessage       nvarchar(max) NULL,
    ImportedAtUtc      datetime2 NOT NULL,
    ImportedBy         nvarchar(200) NULL
);
CREATE INDEX IX_EDefterImportBatches_Company ON dbo.EDefterImportBatches (CompanyId, FiscalYear);

CREATE TABLE dbo.EDefterLedgerLines (
    Id                      bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_EDefterLedgerLines PRIMARY KEY,
    CompanyId               int NOT NULL,
    FiscalYear              int NOT NULL,
    DocumentUniqueId        nvarchar(200) NOT NULL,
    PeriodCoveredStart      date NOT NULL,
    PeriodCoveredEnd        date NOT NULL,
    BeratStatus             nvarchar(20) NOT NULL,
    EntryNumber             nvarchar(50) NOT NULL,
    EntryComment            nvarchar(1000) NULL,
    BatchId                 nvarchar(100) NULL,
    LineNumber              nvarchar(50) NOT NULL,
    AccountMainId           nvarchar(50) NOT NULL,
    AccountMainDescription  nvarchar(500) NULL,
    AccountSubId            nvarchar(100) NULL,
    AccountSubDescription   nvarchar(500) NULL,
    Amount                  decimal(19,2) NOT NULL,
    DebitCreditCode         nvarchar(5) NOT NULL,
    PostingDate             date NOT NULL,
    DocumentType            nvarchar(50) NULL,
    DocumentTypeDescription nvarchar(200) NULL,
    DocumentNumber          nvarchar(100) NULL,
    DocumentReference       nvarchar(200) NULL,
    DocumentDate            date NULL,
    DetailComment           nvarchar(1000) NULL,
    ImportBatchId           int NULL,
    ImportedAtUtc           datetime2 NOT NULL
);
CREATE INDEX IX_EDefterLedgerLines_Document ON dbo.EDefterLedgerLines (CompanyId, FiscalYear, DocumentUniqueId);

CREATE TABLE dbo.ImportBatches (
    Id            int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ImportBatches PRIMARY KEY,
    CompanyId     int NOT NULL,
    TableName     nvarchar(100) NOT NULL,
    FiscalYear    int NOT NULL,
    Donem         int NULL,
    SourceLabel   nvarchar(200) NOT NULL,
    RecordCount   int NOT NULL,
    ImportedAtUtc datetime2 NOT NULL CONSTRAINT DF_ImportBatches_ImportedAtUtc DEFAULT (SYSUTCDATETIME()),
    IsSealed      bit NOT NULL CONSTRAINT DF_ImportBatches_IsSealed DEFAULT (0),
    SealedAtUtc   datetime2 NULL
);
CREATE INDEX IX_ImportBatches_Lookup ON dbo.ImportBatches (CompanyId, TableName, FiscalYear, Donem, ImportedAtUtc);

CREATE TABLE dbo.ManualErpBalanceSheets (
    CompanyId  int NOT NULL,
    FiscalYear int NOT NULL,
    BatchId    int NOT NULL CONSTRAINT FK_ManualErpBalanceSheets_Batches REFERENCES dbo.ImportBatches (Id),
    HesapKodu  nvarchar(100) NULL,
    HesapAdi   nvarchar(500) NULL,
    HesapTipi  nvarchar(20)  NULL,
    BolumKodu  nvarchar(20)  NULL,
    GrupKodu   nvarchar(20)  NULL,
    Bakiye     decimal(19,2) NULL
);
CREATE INDEX IX_ManualErpBalanceSheets_Batch ON dbo.ManualErpBalanceSheets (BatchId);

CREATE TABLE dbo.ManualErpIncomeStatements (
    CompanyId  int NOT NULL,
    FiscalYear int NOT NULL,
    BatchId    int NOT NULL CONSTRAINT FK_ManualErpIncomeStatements_Batches REFERENCES dbo.ImportBatches (Id),
    HesapKodu  nvarchar(100) NULL,
    HesapAdi   nvarchar(500) NULL,
    GrupAdi    nvarchar(500) NULL,
    Tutar      decimal(19,2) NULL
);
CREATE INDEX IX_ManualErpIncomeStatements_Batch ON dbo.ManualErpIncomeStatements (BatchId);

CREATE TABLE dbo.ManualErpInterimTrialBalances (
    CompanyId    int NOT NULL,
    FiscalYear   int NOT NULL,
    BatchId      int NOT NULL CONSTRAINT FK_ManualErpInterimTrialBalances_Batches REFERENCES dbo.ImportBatches (Id),
    Donem        int NULL,
    HesapKodu    nvarchar(100) NULL,
    HesapAdi     nvarchar(500) NULL,
    BorcToplam   decimal(19,2) NULL,
    AlacakToplam decimal(19,2) NULL,
    BorcKalan    decimal(19,2) NULL,
    AlacakKalan  decimal(19,2) NULL
);
CREATE INDEX IX_ManualErpInterimTrialBalances_Batch ON dbo.ManualErpInterimTrialBalances (BatchId);

CREATE TABLE dbo.ManualErpFinalTrialBalances (
    CompanyId    int NOT NULL,
    FiscalYear   int NOT NULL,
    BatchId      int NOT NULL CONSTRAINT FK_ManualErpFinalTrialBalances_Batches REFERENCES dbo.ImportBatches (Id),
    HesapKodu    nvarchar(100) NULL,
    HesapAdi     nvarchar(500) NULL,
    BorcToplam   decimal(19,2) NULL,
    AlacakToplam decimal(19,2) NULL,
    BorcKalan    decimal(19,2) NULL,
    AlacakKalan  decimal(19,2) NULL
);
CREATE INDEX IX_ManualErpFinalTrialBalances_Batch ON dbo.ManualErpFinalTrialBalances (BatchId);

CREATE TABLE dbo.ManualErpJournalEntries (
    CompanyId          int NOT NULL,
    FiscalYear         int NOT NULL,
    BatchId            int NOT NULL CONSTRAINT FK_ManualErpJournalEntries_Batches REFERENCES dbo.ImportBatches (Id),
    Donem              int NULL,
    YevmiyeTarihi      datetime2 NULL,
    YevmiyeMaddeNo     nvarchar(50)  NULL,
    HesapAdi           nvarchar(500) NULL,
    HesapKodu          nvarchar(100) NULL,
    Borc               decimal(19,2) NULL,
    Alacak             decimal(19,2) NULL,
    Ilgili             nvarchar(300) NULL,
    IlgiliTc           nvarchar(20)  NULL,
    IlgiliBankaSube    nvarchar(200) NULL,
    BankaHesapIban     nvarchar(34)  NULL,
    IlgiliVergiDairesi nvarchar(200) NULL,
    Aciklama           nvarchar(1000) NULL,
    FisTip             nvarchar(200) NULL
);
CREATE INDEX IX_ManualErpJournalEntries_Batch ON dbo.ManualErpJournalEntries (BatchId);
