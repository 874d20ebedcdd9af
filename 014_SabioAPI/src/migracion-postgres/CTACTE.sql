-- CTACTE: la cuenta corriente. Un renglón por movimiento contable (MOVCONTABLES) de la cuenta (SUBTOT 0) con
-- TOTAL firmado por el tipo de comprobante (COMPROBANTES), SALTOT lo que le queda después de sus aplicaciones
-- (DETAPLICACIONES, como V_MOVCONTABLES_SALDOS), el asiento (ASIENTOS: oculto, concepto) y la cuenta (CUENTAS:
-- nombre y TIPO, la clase de cuenta); y un subtotal por cuenta (SUBTOT 1, sin CTACTE) con el saldo en TOTAL.
-- TERCERO es la cuenta en los dos; lo que ninguna tabla guarda queda en NULL (en los movimientos, los textos
-- sin valor van vacíos).
CREATE OR REPLACE VIEW ctacte AS
SELECT 0::smallint AS subtot, 0::smallint AS canjeado, m.ctacte AS tercero, m.ctacte, m.asient, m.fecha,
       CASE WHEN k.signo = '-' THEN -1 ELSE 1 END * COALESCE(m.total, 0) AS total,
       CASE WHEN k.signo = '-' THEN -1 ELSE 1 END * (COALESCE(m.total, 0) - COALESCE(ap.aplica, 0)) AS saltot,
       COALESCE(a.oculta, 0)::smallint AS oculta, COALESCE(c.tipo, 0)::smallint AS tipo,
       COALESCE(m.forpag, 0)::smallint AS forpag, COALESCE(m.total, 0) AS monto, m.fecven,
       COALESCE(m.moneda, 0)::smallint AS moneda, COALESCE(m.tasa, 0) AS tasa, COALESCE(m.retdgr, 0) AS retdgr,
       COALESCE(c.nombre, '') AS nombre, TRIM(m.compro) || ' ' || COALESCE(m.nrocom, '') AS concepto,
       COALESCE(m.observ, '') AS observ, m.asient AS idefact,
       m.ctacte AS codclie, m.fecha AS emision, m.total AS importe, NULL::numeric AS cobro, NULL::numeric AS notacr
FROM movcontables m
LEFT JOIN comprobantes k ON k.codigo = m.compro
LEFT JOIN asientos a ON a.numero = m.asient
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN (SELECT asient, SUM(monto) AS aplica
           FROM (SELECT destin AS asient, monto FROM detaplicaciones
                 UNION ALL SELECT origen, monto FROM detaplicaciones) x
           GROUP BY asient) ap ON ap.asient = m.asient
UNION ALL
SELECT 1, 0, m.ctacte, NULL, NULL, NULL, SUM(CASE WHEN k.signo = '-' THEN -1 ELSE 1 END * COALESCE(m.total, 0)),
       NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
       m.ctacte, NULL, NULL, NULL, NULL
FROM movcontables m
LEFT JOIN comprobantes k ON k.codigo = m.compro
GROUP BY m.ctacte;
