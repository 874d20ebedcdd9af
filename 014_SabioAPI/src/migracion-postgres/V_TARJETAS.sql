-- V_TARJETAS: los cupones de tarjeta (CUPONES), una fila por cada movimiento (MOVCUPONES: el estado que tomó en
-- un asiento), con la tarjeta (TARJETAS: descripción, clase, cuenta contable y proveedor), el nombre de su clase
-- (TIPO_TARJETA, en TIPPAG), el del estado (ESTADOS_TAR), el asiento (ASIENTOS: fecha y presupuesto, 0 sin marca;
-- su depósito da la sucursal, DEPOSITOS), el comprobante (MOVCONTABLES: código, número y cuenta) y el turno de
-- caja (MOVCUPONES.CAJA, MOVCAJAS) con su caja (CAJAS).
CREATE OR REPLACE VIEW v_tarjetas AS
SELECT c.numint, COALESCE(c.tarjet, 0)::smallint AS tarjet, c.tipo AS tipcup, c.numtar, c.autori, c.monto,
       tt.nombre AS tippag, c.titula, c.telefo, t.tipo AS tiptar, t.descri, t.ctacon, COALESCE(t.cuenta, 0) AS cuenta,
       mc.asient, mc.reglon, COALESCE(mc.estado, 0)::smallint AS numest, e.nombre AS nomest,
       COALESCE(mc.fecha, a.fecha) AS fecha, m.compro, m.nrocom, mc.caja AS movcaj, COALESCE(a.presup, 0)::integer AS presup,
       COALESCE(m.ctacte, 0) AS ctacte, COALESCE(dp.numsuc, 0)::smallint AS numsuc, cj.nombre AS nomcaj,
       COALESCE(tu.nrocaj, 0)::smallint AS nrocaj
FROM movcupones mc
JOIN cupones c ON c.numint = mc.numint
LEFT JOIN tarjetas t ON t.numero = c.tarjet
LEFT JOIN tipo_tarjeta tt ON tt.numero = t.tipo
LEFT JOIN estados_tar e ON e.numero = mc.estado
LEFT JOIN asientos a ON a.numero = mc.asient
LEFT JOIN depositos dp ON dp.numero = a.deposi
LEFT JOIN movcontables m ON m.asient = mc.asient
LEFT JOIN movcajas tu ON tu.nromov = mc.caja
LEFT JOIN cajas cj ON cj.numero = tu.nrocaj;
