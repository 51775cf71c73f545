-- Kestakip veritabanı tabloları (SQL Server). Uygulamanın tüm sorguları T-SQL'dir.

CREATE TABLE dbo.USERTABLE
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UsersName nvarchar(100) NOT NULL,
    UserPassword nvarchar(200) NULL,
    Email nvarchar(200) NULL,
    Aktif bit NULL CONSTRAINT DF_USERTABLE_Aktif DEFAULT 1,
    Yetki5 bit NULL CONSTRAINT DF_USERTABLE_Yetki5 DEFAULT 0,
    YetkiDosyIslemleri bit NULL,
    YetkiHesaplamaIslemleri bit NULL,
    YetkiTanimlamaIslemleri bit NULL,
    ResetCodeHash nvarchar(128) NULL,
    ResetCodeExpiresUtc datetime2 NULL,
    ResetCodeAttempts int NULL
);

CREATE TABLE dbo.ATA_T_PARAMS
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Seperator nvarchar(5) NOT NULL,
    SayisalAyrac nvarchar(5) NOT NULL
);
INSERT INTO dbo.ATA_T_PARAMS (Seperator, SayisalAyrac) VALUES (N';', N',');

-- Oncelik = 1 olan tipler (nafaka) hesaplamada önce kesilir.
CREATE TABLE dbo.ATA_T_KESINTITIP_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KesintiTip nvarchar(100) NOT NULL,
    Oncelik bit NULL CONSTRAINT DF_KESINTITIP_Oncelik DEFAULT 0
);
INSERT INTO dbo.ATA_T_KESINTITIP_KESTAKIP (KesintiTip, Oncelik) VALUES (N'Nafaka', 1), (N'İcra', 0);

CREATE TABLE dbo.ATA_T_ICRADAIRESI_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IcraDai nvarchar(200) NOT NULL,
    Sehir nvarchar(100) NULL,
    Telefon nvarchar(50) NULL,
    EPosta nvarchar(150) NULL,
    KontaktKisi nvarchar(150) NULL,
    Aktif bit NOT NULL CONSTRAINT DF_ICRADAIRESI_Aktif DEFAULT 1
);

CREATE TABLE dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IcraDai_ID int NOT NULL,
    UNVAN nvarchar(200) NULL,
    IBAN nvarchar(50) NULL,
    HESAPNO nvarchar(50) NULL,
    Aktif bit NOT NULL CONSTRAINT DF_ICRADAIRESIBANKA_Aktif DEFAULT 1
);

CREATE TABLE dbo.ATA_T_PERSONEL_KESTAKIP
(
    TC nvarchar(11) NOT NULL PRIMARY KEY,
    Adi nvarchar(100) NULL,
    Soyadi nvarchar(100) NULL,
    AdSoyad nvarchar(200) NULL,
    AktifPasif nvarchar(1) NULL,
    SicilNo nvarchar(50) NULL,
    IsyeriKodu nvarchar(50) NULL,
    IsyeriAdi nvarchar(200) NULL,
    Kyk nvarchar(1) NULL,
    IseGirisTarihi date NULL,
    IstenAyrilisTarihi date NULL,
    Kaynak nvarchar(50) NULL,
    GuncellemeTarihi datetime2 NULL CONSTRAINT DF_PERSONEL_Guncelleme DEFAULT sysdatetime()
);

CREATE TABLE dbo.ATA_T_ISYERI_ESLESTIRME
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Kaynak nvarchar(50) NULL,
    IsyeriKodu nvarchar(50) NULL,
    IsyeriAdi nvarchar(200) NOT NULL,
    KanonikIsyeriAdi nvarchar(200) NULL,
    GuncellemeTarihi datetime2 NULL CONSTRAINT DF_ISYERI_ESLESTIRME_Guncelleme DEFAULT sysdatetime()
);

-- KalanTutar/OdenenTutar/Durum belgeler değiştikçe ATA_TRG_DOSYA_DURUM_GUNCELLE ile güncellenir.
CREATE TABLE dbo.ATA_T_ICRADOSYA_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TC nvarchar(11) NOT NULL,
    DosyaNo nvarchar(50) NOT NULL,
    Alacakli nvarchar(200) NULL,
    Tarih datetime NULL,
    KesintiTip_ID int NULL,
    IcraDairesi_ID int NULL,
    IcraDairesiBanka_ID int NULL,
    SabitKesinti bit NULL,
    SabitKesintiTutar decimal(28,8) NULL,
    BorcTutar decimal(28,8) NULL,
    Ektutar decimal(28,8) NULL,
    OdenenTutar decimal(28,8) NULL,
    KalanTutar decimal(28,8) NULL,
    Oncelik int NULL,
    DosyaNot nvarchar(max) NULL,
    Durum bit NULL CONSTRAINT DF_ICRADOSYA_Durum DEFAULT 1,
    ManuelKapatildi bit NULL CONSTRAINT DF_ICRADOSYA_ManuelKapatildi DEFAULT 0,
    KayTarihi datetime NOT NULL CONSTRAINT DF_ICRADOSYA_KayTarihi DEFAULT getdate()
);
CREATE INDEX IX_ICRADOSYA_TC ON dbo.ATA_T_ICRADOSYA_KESTAKIP (TC);
CREATE INDEX IX_ICRADOSYA_DosyaNo ON dbo.ATA_T_ICRADOSYA_KESTAKIP (DosyaNo);

-- Tip: 1 gelen evrak, 2 giden evrak, 3 ödeme dekontu.
CREATE TABLE dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IcraDosya_ID int NOT NULL,
    DonemKapatma_ID int NULL,
    Tarih datetime NULL,
    [DosyaAdı] nvarchar(260) NULL,
    DosyaYolu nvarchar(500) NULL,
    Aciklama nvarchar(500) NULL,
    Tip tinyint NOT NULL,
    Tutar decimal(28,8) NULL,
    UniqKey uniqueidentifier NOT NULL CONSTRAINT DF_EKBELGE_UniqKey DEFAULT newid(),
    PuantajYansit bit NULL
);
CREATE INDEX IX_EKBELGE_IcraDosya ON dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP (IcraDosya_ID, Tip);
CREATE INDEX IX_EKBELGE_UniqKey ON dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP (UniqKey);

CREATE TABLE dbo.ATA_T_RESIMLER_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IcraDosya_ID int NOT NULL,
    DosyaEkbelge_ID int NOT NULL,
    ResimDosya varbinary(max) NULL
);
CREATE INDEX IX_RESIMLER_Ekbelge ON dbo.ATA_T_RESIMLER_KESTAKIP (DosyaEkbelge_ID);

CREATE TABLE dbo.ATA_T_KESINTIORANTANIM_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IcraDosya_ID int NOT NULL,
    Secim bit NULL,
    KazancTip nvarchar(50) NULL,
    TutarOran nvarchar(20) NULL,
    Deger decimal(28,8) NULL,
    KesintiTip nvarchar(50) NULL,
    TC nvarchar(11) NULL,
    DosyaNo nvarchar(50) NULL
);
CREATE INDEX IX_KESINTIORANTANIM_IcraDosya ON dbo.ATA_T_KESINTIORANTANIM_KESTAKIP (IcraDosya_ID);

CREATE TABLE dbo.ATA_T_HESAPDONEMKAPATMA_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Yıl] nvarchar(4) NOT NULL,
    Ay nvarchar(2) NOT NULL
);

CREATE TABLE dbo.ATA_T_HESAPBASLIK_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DONEMKAPATMA_ID int NOT NULL,
    DosyaNo nvarchar(50) NULL,
    DosyaTip nvarchar(50) NULL,
    SicilNo nvarchar(50) NULL,
    AdSoyad nvarchar(200) NULL,
    [Sıra] nvarchar(10) NULL,
    ToplamTutar decimal(28,8) NULL,
    Yil nvarchar(4) NULL,
    Ay nvarchar(2) NULL,
    CreateDate datetime NULL
);
CREATE INDEX IX_HESAPBASLIK_Donem ON dbo.ATA_T_HESAPBASLIK_KESTAKIP (DONEMKAPATMA_ID);

CREATE TABLE dbo.ATA_T_HESAPHAREKET_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Baslik_ID int NOT NULL,
    SicilNo nvarchar(50) NULL,
    KazancTip nvarchar(50) NULL,
    KesintiTip nvarchar(50) NULL,
    KesintiTutar decimal(28,8) NULL
);
CREATE INDEX IX_HESAPHAREKET_Baslik ON dbo.ATA_T_HESAPHAREKET_KESTAKIP (Baslik_ID);

CREATE TABLE dbo.ATA_T_HESAPDONEMHAKEDIS_KESTAKIP
(
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ISYERI nvarchar(50) NULL,
    SICILNO nvarchar(50) NULL,
    MERNISNO nvarchar(11) NULL,
    YIL nvarchar(4) NULL,
    AY nvarchar(2) NULL,
    NETI decimal(28,8) NULL,
    DURUM bit NULL
);
CREATE INDEX IX_HESAPDONEMHAKEDIS_Donem ON dbo.ATA_T_HESAPDONEMHAKEDIS_KESTAKIP (YIL, AY, MERNISNO);
