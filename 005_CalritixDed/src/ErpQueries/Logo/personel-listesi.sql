-- Personel listesi (senkron): TC, ADI, SOYADI, AP (E = aktif, H = pasif)
SELECT L.TC, L.ADI, L.SOYADI, L.AP
FROM dbo.LOGO_PERSONEL_LISTE_VIEW L
ORDER BY L.ADI, L.SOYADI
