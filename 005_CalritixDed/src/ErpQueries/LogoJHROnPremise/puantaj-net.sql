-- Personelin dönem puantaj kalemleri (net). Parametreler: @TC, @YIL, @AY
-- TIP + SIRA_NO kalem kodunu (kyk-tanim Code) oluşturur; KYK = 'H' ise KYK brüt oranı uygulanır.
SELECT P.TIP, P.SIRA_NO, P.NETI, P.ISYERI, P.SICILNO, B.KYK
FROM dbo.LOGO_JHR_PUANTAJ P
INNER JOIN dbo.LOGO_JHR_PERSONEL_BILGI_VIEW B ON B.SICILNO = P.SICILNO
WHERE B.TC = @TC
  AND P.YIL = TRY_CAST(@YIL AS int)
  AND P.AY = TRY_CAST(@AY AS int)
ORDER BY P.TIP, P.SIRA_NO
