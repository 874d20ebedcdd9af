-- V_MOVCONTABLES_SALDOS: lo que le queda a cada movimiento contable (MOVCONTABLES) después de sus aplicaciones
-- (DETAPLICACIONES: lo que se le aplicó como destino y lo que él aplicó como origen). TOTAL y SALDO van con el
-- signo del tipo de comprobante (COMPROBANTES), como en V_MOVCONTABLES_1; APLICA es lo aplicado, sin signo.
CREATE OR REPLACE VIEW v_movcontables_saldos AS
SELECT m.asient, COALESCE(m.forpag, 0)::smallint AS forpag,
       CASE WHEN k.signo = '-' THEN -m.total ELSE m.total END AS total, COALESCE(a.aplica, 0) AS aplica,
       CASE WHEN k.signo = '-' THEN -1 ELSE 1 END * (COALESCE(m.total, 0) - COALESCE(a.aplica, 0)) AS saldo
FROM movcontables m
LEFT JOIN comprobantes k ON k.codigo = m.compro
LEFT JOIN (SELECT asient, SUM(monto) AS aplica
           FROM (SELECT destin AS asient, monto FROM detaplicaciones
                 UNION ALL SELECT origen, monto FROM detaplicaciones) x
           GROUP BY asient) a ON a.asient = m.asient;
