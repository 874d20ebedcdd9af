-- V_ASIENTOS: los renglones de los asientos (DETASIENTOS) con la cabecera (ASIENTOS: fecha, hora, concepto,
-- oculto, presupuesto, tipo, depósito, unidad de negocio, responsable, fecha de ingreso), la cuenta contable
-- (PLANCUENTAS), el comprobante del asiento (MOVCONTABLES) y su cuenta (CUENTAS), el centro de costo
-- (CENTROS_COSTO), el tipo de asiento (TIPOASIENTOS) y la sucursal del depósito (DEPOSITOS, SUCURSALES), que va
-- también en EXCLUIRSUCS para el balance (NULL sin sucursal).
CREATE OR REPLACE VIEW v_asientos AS
SELECT a.fecha, a.hora, a.concep, d.numero, d.reglon, d.cuenta, p.descri, d.tipo, d.monto, d.tasa, d.observ,
       m.compro, m.nrocom, c.nombre, a.oculta, COALESCE(d.cencos, 0)::smallint AS cencos, cc.nombre AS nombre_centro,
       a.presup, COALESCE(dp.numsuc, 0)::smallint AS numsuc, s.nombre AS sucursal, a.tipo AS numtipo,
       ta.nombre AS tipo_asiento, COALESCE(a.deposi, 0)::smallint AS deposi, COALESCE(a.unineg, 0)::smallint AS unineg,
       COALESCE(a.respon, 0)::smallint AS respon, a.fecing, NULLIF(dp.numsuc, 0)::integer AS excluirsucs
FROM detasientos d
JOIN asientos a ON a.numero = d.numero
LEFT JOIN plancuentas p ON p.cuenta = d.cuenta
LEFT JOIN movcontables m ON m.asient = d.numero
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN centros_costo cc ON cc.numero = d.cencos
LEFT JOIN depositos dp ON dp.numero = a.deposi
LEFT JOIN sucursales s ON s.numero = dp.numsuc
LEFT JOIN tipoasientos ta ON ta.numero = a.tipo;
