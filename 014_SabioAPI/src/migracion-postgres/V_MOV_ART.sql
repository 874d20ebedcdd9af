-- V_MOV_ART: los movimientos de stock, un renglón de artículo (DETMOVNOCONART) de cada comprobante no contable
-- (MOVNOCONTABLES) cuyo tipo mueve stock (COMPROBANTES.AFESTK), con la cantidad con el signo de stock del tipo
-- (SIGSTK: el stock de un depósito es su suma) y los datos del comprobante para el historial.
CREATE OR REPLACE VIEW v_mov_art AS
SELECT d.numero AS id, COALESCE(d.deposi, n.deposi, 0)::smallint AS deposi, COALESCE(d.ubicar, 0) AS ubicar,
       n.fecha, d.codart, CASE WHEN k.sigstk = '-' THEN -d.cantid ELSE d.cantid END AS cantid,
       NULL::varchar AS tipo_mov, n.ctacte AS cuenta, k.tipo, n.compro, n.nrocom, n.titula, d.preuni, n.tasa,
       n.moneda, d.descue
FROM detmovnoconart d
JOIN movnocontables n ON n.numint = d.numint
JOIN comprobantes k ON k.codigo = n.compro
WHERE k.afestk <> 0;
