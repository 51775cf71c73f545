-- Tek personelin bilgileri. Parametre: @TC
SELECT B.*
FROM dbo.ATA_W_PERSONELBILGI B
WHERE B.TC = @TC
