-- V_MOV_ART: los movimientos de stock, un renglón de artículo (DETMOVNOCONART) de cada comprobante no contable
-- (MOVNOCONTABLES, por el NUMERO del renglón) cuyo tipo mueve stock (COMPROBANTES.AFESTK), y un renglón
-- (DET_MOV_ARTICULOS) de cada movimiento de stock (MOV_ARTICULOS, por NROINT) cuyo tipo mueve stock, con la
-- cantidad con el signo de stock del tipo (SIGSTK: el stock de un depósito es su suma) y los datos del
-- comprobante para el historial. ID es la cabecera y TIPO_MOV dice su tabla: NC (MOVNOCONTABLES) o ST
-- (MOV_ARTICULOS).
DROP VIEW IF EXISTS v_mov_art CASCADE;
CREATE OR REPLACE VIEW v_mov_art AS
SELECT d.numero AS id, COALESCE(d.deposi, n.deposi, 0)::smallint AS deposi, COALESCE(d.ubicar, 0) AS ubicar,
       n.fecha, d.codart, CASE WHEN k.sigstk = '-' THEN -d.cantid ELSE d.cantid END AS cantid,
       'NC'::varchar AS tipo_mov, n.ctacte AS cuenta, k.tipo, n.compro, n.nrocom, n.titula, d.preuni, n.tasa,
       n.moneda, d.descue
FROM detmovnoconart d
JOIN movnocontables n ON n.numint = d.numero
JOIN comprobantes k ON k.codigo = n.compro
WHERE k.afestk <> 0
UNION ALL
SELECT d.nroint, m.deposi, COALESCE(d.ubicar, 0), m.fecha, d.articu,
       CASE WHEN k.sigstk = '-' THEN -d.cantid ELSE d.cantid END, 'ST', NULL, k.tipo, m.compro,
       m.nrocom, NULL, NULL, NULL, NULL, NULL
FROM det_mov_articulos d
JOIN mov_articulos m ON m.nroint = d.nroint
JOIN comprobantes k ON k.codigo = m.compro
WHERE k.afestk <> 0;
