-- Tek personelin bilgileri. Parametre: @TC
SELECT B.*
FROM dbo.LOGO_PERSONEL_BILGI_VIEW B
WHERE B.TC = @TC
