-- V_REMITOS_CONSIGNADOS_X_MONTO_1: cada línea (DETMOVNOCONART, NUMINT) de un comprobante no contable no anulado
-- (MOVNOCONTABLES, NOCON) con el tipo de producto y el rubro de su artículo (ARTICULOS, SUBRUBROS_ART), como la lee la
-- liquidación de consignados (LiquidacionesService, ConsultarRemitosConsignados), que toma los remitos por su
-- comprobante. NETO es cantidad por precio con la bonificación y TOTAL con su IVA. Una liquidación que aplica ventas a
-- la línea (DET_LIQUIDACIONES_X_MONTO.DETREM) la liquida entera: TOTNLP es lo aplicado, MONLIQ el neto liquidado y
-- SALDO y SALLIQ lo que queda por liquidar. El tipo, la fecha de modificación, la anulación y NETSAL no los guarda
-- ninguna tabla: van en NULL.
CREATE OR REPLACE VIEW v_remitos_consignados_x_monto_1 AS
SELECT n.numint AS nocon, n.compro, n.nrocom, n.fecha, n.ctacte, NULL::varchar(4) AS tipo, d.numint, d.codart,
       d.descri, d.cantid, d.preuni, d.iva, s.neto, ROUND(s.neto * (1 + COALESCE(d.iva, 0) / 100), 4) AS total,
       NULL::timestamp AS fecmod, d.orden::integer AS idline, NULL::numeric AS idanul, a.tippro,
       sr.rubro::integer AS numrub, COALESCE(l.totnlp, 0) AS totnlp,
       CASE WHEN l.detrem IS NULL THEN s.neto ELSE 0 END AS saldo, NULL::numeric AS netsal,
       CASE WHEN l.detrem IS NULL THEN 0 ELSE s.neto END AS monliq,
       CASE WHEN l.detrem IS NULL THEN s.neto ELSE 0 END AS salliq
FROM detmovnoconart d
JOIN movnocontables n ON n.numint = d.numero AND n.fecanu IS NULL
CROSS JOIN LATERAL (SELECT ROUND(d.cantid * d.preuni * (1 - COALESCE(d.descue, 0) / 100), 4) AS neto) s
LEFT JOIN articulos a ON a.codigo = d.codart
LEFT JOIN subrubros_art sr ON sr.numero = a.subrub
LEFT JOIN (SELECT detrem, SUM(monto) AS totnlp FROM det_liquidaciones_x_monto GROUP BY detrem) l ON l.detrem = d.numint;
