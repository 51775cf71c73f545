-- Kesinti dosyasını belgeleri, belge görüntüleri ve kesinti oran tanımlarıyla birlikte siler.
CREATE PROCEDURE dbo.ATA_P_DOSYA_SIL
    @id int
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM dbo.ATA_T_RESIMLER_KESTAKIP WHERE IcraDosya_ID = @id;
    DELETE FROM dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP WHERE IcraDosya_ID = @id;
    DELETE FROM dbo.ATA_T_KESINTIORANTANIM_KESTAKIP WHERE IcraDosya_ID = @id;
    DELETE FROM dbo.ATA_T_ICRADOSYA_KESTAKIP WHERE ID = @id;
END
GO

-- Dosya virmanı: dosyayı kesinti oran tanımları, belgeleri ve belge görüntüleriyle birlikte yeni
-- dosya numarası altına kopyalar. Kopyalanan ödeme dekontları tetikleyiciyle yeniden sayıldığından
-- yeni dosyanın OdenenTutar'ı dekont toplamı düşülerek başlatılır.
CREATE PROCEDURE dbo.ATA_P_KESINTI_DOSYA_VIRMAN_KOPYALA
    @oldFileNo nvarchar(50),
    @newFileNo nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @eskiId int = (SELECT TOP 1 ID FROM dbo.ATA_T_ICRADOSYA_KESTAKIP WHERE DosyaNo = @oldFileNo ORDER BY ID DESC);
    IF @eskiId IS NULL
    BEGIN
        RAISERROR(N'Kopyalanacak dosya bulunamadı: %s', 16, 1, @oldFileNo);
        RETURN;
    END

    INSERT INTO dbo.ATA_T_ICRADOSYA_KESTAKIP
        (TC, DosyaNo, Alacakli, Tarih, KesintiTip_ID, IcraDairesi_ID, IcraDairesiBanka_ID,
         SabitKesinti, SabitKesintiTutar, BorcTutar, Ektutar, OdenenTutar, KalanTutar, Oncelik, DosyaNot, Durum,
         ManuelKapatildi)
    SELECT TC, @newFileNo, Alacakli, Tarih, KesintiTip_ID, IcraDairesi_ID, IcraDairesiBanka_ID,
           SabitKesinti, SabitKesintiTutar, BorcTutar, Ektutar,
           ISNULL(OdenenTutar, 0) - (SELECT ISNULL(SUM(Tutar), 0) FROM dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP WHERE IcraDosya_ID = @eskiId AND Tip = 3),
           KalanTutar, Oncelik, DosyaNot, Durum, ManuelKapatildi
    FROM dbo.ATA_T_ICRADOSYA_KESTAKIP
    WHERE ID = @eskiId;

    DECLARE @yeniId int = CAST(SCOPE_IDENTITY() AS int);

    INSERT INTO dbo.ATA_T_KESINTIORANTANIM_KESTAKIP
        (IcraDosya_ID, Secim, KazancTip, TutarOran, Deger, KesintiTip, TC, DosyaNo)
    SELECT @yeniId, Secim, KazancTip, TutarOran, Deger, KesintiTip, TC, @newFileNo
    FROM dbo.ATA_T_KESINTIORANTANIM_KESTAKIP
    WHERE IcraDosya_ID = @eskiId;

    DECLARE @belgeler table (EskiID int, YeniID int);
    MERGE dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP AS hedef
    USING (SELECT * FROM dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP WHERE IcraDosya_ID = @eskiId) AS kaynak
    ON 1 = 0
    WHEN NOT MATCHED THEN
        INSERT (IcraDosya_ID, DonemKapatma_ID, Tarih, [DosyaAdı], DosyaYolu, Aciklama, Tip, Tutar, UniqKey, PuantajYansit)
        VALUES (@yeniId, kaynak.DonemKapatma_ID, kaynak.Tarih, kaynak.[DosyaAdı], kaynak.DosyaYolu, kaynak.Aciklama,
                kaynak.Tip, kaynak.Tutar, NEWID(), kaynak.PuantajYansit)
    OUTPUT kaynak.ID, inserted.ID INTO @belgeler (EskiID, YeniID);

    INSERT INTO dbo.ATA_T_RESIMLER_KESTAKIP (IcraDosya_ID, DosyaEkbelge_ID, ResimDosya)
    SELECT @yeniId, belge.YeniID, resim.ResimDosya
    FROM @belgeler belge
    INNER JOIN dbo.ATA_T_RESIMLER_KESTAKIP resim ON resim.DosyaEkbelge_ID = belge.EskiID;
END
GO

-- Ödeme dekontları (Tip 3) eklenince, değişince ya da silinince dosyanın OdenenTutar'ını farkı
-- kadar günceller; KalanTutar'ı yeniden hesaplar. Elle kapatılmamış dosya borcu kaldıkça aktif,
-- borcu bitince pasif olur.
CREATE TRIGGER dbo.ATA_TRG_DOSYA_DURUM_GUNCELLE
ON dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    UPDATE dosya
    SET OdenenTutar = ISNULL(dosya.OdenenTutar, 0) + fark.Tutar
    FROM dbo.ATA_T_ICRADOSYA_KESTAKIP dosya
    INNER JOIN (
        SELECT IcraDosya_ID, SUM(Tutar) AS Tutar
        FROM (
            SELECT IcraDosya_ID, ISNULL(Tutar, 0) AS Tutar FROM inserted WHERE Tip = 3
            UNION ALL
            SELECT IcraDosya_ID, -ISNULL(Tutar, 0) FROM deleted WHERE Tip = 3
        ) degisim
        GROUP BY IcraDosya_ID
    ) fark ON fark.IcraDosya_ID = dosya.ID;

    UPDATE dosya
    SET KalanTutar = ISNULL(dosya.BorcTutar, 0) + ISNULL(dosya.Ektutar, 0) - ISNULL(dosya.OdenenTutar, 0),
        Durum = CASE
                    WHEN ISNULL(dosya.ManuelKapatildi, 0) = 1 THEN dosya.Durum
                    WHEN ISNULL(dosya.BorcTutar, 0) + ISNULL(dosya.Ektutar, 0) - ISNULL(dosya.OdenenTutar, 0) > 0 THEN 1
                    ELSE 0
                END
    FROM dbo.ATA_T_ICRADOSYA_KESTAKIP dosya
    WHERE dosya.ID IN (SELECT IcraDosya_ID FROM inserted UNION SELECT IcraDosya_ID FROM deleted);
END
GO
