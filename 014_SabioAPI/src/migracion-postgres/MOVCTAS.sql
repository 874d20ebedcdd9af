-- MOVCTAS: los movimientos contables (MOVCONTABLES) por cuenta (CONTRAC) al debe o al haber según el signo de su
-- tipo de comprobante (COMPROBANTES), con el vencimiento (el del comprobante; si no tiene, su fecha).
CREATE OR REPLACE VIEW movctas AS
SELECT m.ctacte AS contrac, COALESCE(m.fecven, m.fecha) AS vencto, m.compro AS comprant,
       CASE WHEN k.signo = '-' THEN 0 ELSE m.total END AS debe, CASE WHEN k.signo = '-' THEN m.total ELSE 0 END AS haber
FROM movcontables m
LEFT JOIN comprobantes k ON k.codigo = m.compro;
