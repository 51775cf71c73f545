-- Kazanç/yardım/kesinti kalem tanımları. Code = TIP + SIRA_NO
SELECT K.TIP, K.ACIKLAMA, CONCAT(K.TIP, K.SIRA_NO) AS Code
FROM dbo.KYKM_AD K
ORDER BY K.TIP, K.SIRA_NO
