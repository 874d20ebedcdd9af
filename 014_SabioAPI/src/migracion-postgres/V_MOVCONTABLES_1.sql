-- V_MOVCONTABLES_1: los movimientos contables (MOVCONTABLES) con la fecha y la marca de oculto de su asiento
-- (ASIENTOS) y su marca de presupuesto (como la leen el libro diario y el corte), el nombre, la clase y la moneda de
-- la cuenta (CUENTAS) y el signo, la clase y la aplicación del tipo de comprobante (COMPROBANTES). TOTAL va con el signo del comprobante (el saldo de
-- la cuenta es su suma); MONTO es el importe sin signo. La sucursal no la guarda ninguna tabla: va en 0.
CREATE OR REPLACE VIEW v_movcontables_1 AS
SELECT m.asient, a.fecha AS fecasi, m.fecha, m.ctacte, c.nombre, COALESCE(c.tipo, 0)::smallint AS tipo, m.compro,
       m.nrocom, CASE WHEN k.signo = '-' THEN -m.total ELSE m.total END AS total, k.signo, m.total AS monto,
       m.observ, k.aplica, m.alicu1, m.neto1, m.neto2, m.nograb, m.impint, m.tracbu, m.tranfe, m.efecti,
       COALESCE(m.cheque, 0) AS cheque, m.tarcre, m.tardeb, m.retgan, m.retdgr AS retibr, m.retiva,
       COALESCE(k.tipo, 0)::smallint AS tipcom, m.contra, a.oculta, m.totret, a.presup::integer AS presup, m.numtit,
       m.titula, m.moneda, m.tasa, c.moneda AS ctamon, 0::smallint AS numsuc, m.factor, m.fecven
FROM movcontables m
LEFT JOIN asientos a ON a.numero = m.asient
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN comprobantes k ON k.codigo = m.compro;
