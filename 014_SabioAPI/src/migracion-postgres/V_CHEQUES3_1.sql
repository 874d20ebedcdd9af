-- V_CHEQUES3_1: los cheques de terceros (CHEQUES3), una fila por cada movimiento (MOVCHEQUES3: el estado que tomó
-- en un asiento), con el banco (BANCOS), la moneda (MONEDAS), el nombre del estado (ESTADOSCHEQUES), el renglón
-- del asiento que lo mueve (DETASIENTOS: la cuenta contable donde queda y el centro de costo), el asiento
-- (ASIENTOS: presupuesto; su depósito da la sucursal, DEPOSITOS), el turno de caja (MOVCHEQUES3.CAJA, MOVCAJAS)
-- y su caja (CAJAS), y el destino del comprobante (MOVCONTABLES, TPARTICULARES). FECEST es la fecha del
-- movimiento; la de confección no la guarda ninguna tabla (NULL: los lectores toman FECHA).
CREATE OR REPLACE VIEW v_cheques3_1 AS
SELECT c.numint, c.banco, b.nombre AS nomban, c.numero, c.fecha, c.fecven, c.monto, c.moneda, mo.nombre AS nommon,
       c.tasa, c.titula, COALESCE(mc.estado, 0)::smallint AS numest, e.nombre AS estado, mc.asient, mc.reglon,
       mc.fecha AS fecest, a.presup AS espres, c.noalao, cj.nombre AS nomcaj, COALESCE(mc.caja, 0) AS nromov,
       c.tercer, d.cuenta, c.docume, c.e_cheq, t.nrocaj AS numcaj, NULL::date AS feccon, tp.detail AS destin,
       COALESCE(d.cencos, 0)::smallint AS cencos, a.presup, COALESCE(dp.numsuc, 0)::smallint AS numsuc
FROM movcheques3 mc
JOIN cheques3 c ON c.numint = mc.numint
LEFT JOIN bancos b ON b.numero = c.banco
LEFT JOIN monedas mo ON mo.numero = c.moneda
LEFT JOIN estadoscheques e ON e.numero = mc.estado
LEFT JOIN detasientos d ON d.numero = mc.asient AND d.reglon = mc.reglon
LEFT JOIN asientos a ON a.numero = mc.asient
LEFT JOIN depositos dp ON dp.numero = a.deposi
LEFT JOIN movcajas t ON t.nromov = mc.caja
LEFT JOIN cajas cj ON cj.numero = t.nrocaj
LEFT JOIN movcontables m ON m.asient = mc.asient
LEFT JOIN tparticulares tp ON tp.partic = m.destin;
