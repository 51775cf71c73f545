-- Tek personelin bilgileri. Parametre: @TC
SELECT B.*
FROM dbo.LOGO_JHR_PERSONEL_BILGI_VIEW B
WHERE B.TC = @TC
