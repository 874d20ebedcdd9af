-- V_CHEQUESPRO_1: los cheques propios (CHEQUESPRO), una fila por cada movimiento (MOVCHEQUESPRO: el estado que
-- tomó en un asiento), con la chequera (CHEQUERAS: banco y tipo), el banco (BANCOS), el tipo de chequera
-- (TIPOCHEQUERAS), el nombre del estado (ESTADOSCHEQUES), el presupuesto del asiento (ASIENTOS) y el turno de caja
-- (MOVCHEQUESPRO.CAJA). FECEST es la fecha del movimiento; la de confección no la guarda ninguna tabla (NULL).
CREATE OR REPLACE VIEW v_chequespro_1 AS
SELECT mp.cheque, COALESCE(ch.banco, 0)::smallint AS banco, b.nombre AS nomban, mp.numero,
       COALESCE(p.fecha, mp.fecha) AS fecha, p.fecven, p.monto, COALESCE(ch.tipo, 0)::smallint AS tipo,
       tc.nombre AS nomtip, p.titula, COALESCE(mp.estado, 0)::smallint AS numest, e.nombre AS estado, mp.asient,
       mp.reglon, mp.fecha AS fecest, a.presup, mp.caja AS nromov, p.noalao, NULL::date AS feccon
FROM movchequespro mp
JOIN chequespro p ON p.numero = mp.numero AND p.cheque = mp.cheque
LEFT JOIN chequeras ch ON ch.numero = mp.cheque
LEFT JOIN bancos b ON b.numero = ch.banco
LEFT JOIN tipochequeras tc ON tc.numero = ch.tipo
LEFT JOIN estadoscheques e ON e.numero = mp.estado
LEFT JOIN asientos a ON a.numero = mp.asient;
