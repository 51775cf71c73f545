-- Personel listesi (senkron): TC, ADI, SOYADI, AP (E = aktif, H = pasif)
SELECT L.TC, L.ADI, L.SOYADI, L.AP
FROM dbo.ATA_W_PERSONEL_LISTE_KESTAKIP L
ORDER BY L.ADI, L.SOYADI
