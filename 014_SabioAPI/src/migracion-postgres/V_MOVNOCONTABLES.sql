-- V_MOVNOCONTABLES: las cabeceras de los comprobantes no contables (MOVNOCONTABLES) con el signo, tipo y
-- banderas de stock de su tipo (COMPROBANTES), el nombre, vendedor y régimen de IVA de la cuenta (CUENTAS,
-- VENDEDORES), el vendedor del comprobante, el usuario responsable (USUARIOS), el depósito y su sucursal
-- (DEPOSITOS) y el nombre del estado (ESTADOSNOCON). Lo que ninguna tabla guarda queda en NULL.
CREATE OR REPLACE VIEW v_movnocontables AS
SELECT n.numint, n.fecha, n.fecanu, n.compro, n.nrocom, n.ctacte, c.nombre, n.titula, k.signo,
       COALESCE(k.tipo, 0)::smallint AS tipo, k.afestk, k.cprstk, n.alicu1, n.alicu2, n.neto1, n.neto2, n.nograb,
       n.iva1, n.iva2, COALESCE(n.descue, 0) AS descue, n.strdes, n.pordes, n.total, n.observ,
       n.vended AS nroven, v.nombre AS vendedor, c.vended AS nroven_pertenencia, vp.nombre AS vendedor_pertenencia,
       n.respon AS nrousu, u.nombre AS usuario, n.deposi AS nrodepori, dp.nombre AS deposito_origen,
       COALESCE(dp.numsuc, 0)::smallint AS numsuc, n.deposi AS nrodepstk, NULL::integer AS aplicado,
       COALESCE(c.regiva, 0)::smallint AS regiva, n.estado AS nroestado, e.nombre AS estado, n.fecven,
       COALESCE(n.moneda, 0)::smallint AS moneda, n.tasa, n.fecing, n.hora
FROM movnocontables n
LEFT JOIN comprobantes k ON k.codigo = n.compro
LEFT JOIN cuentas c ON c.numint = n.ctacte
LEFT JOIN vendedores v ON v.numero = n.vended
LEFT JOIN vendedores vp ON vp.numero = c.vended
LEFT JOIN usuarios u ON u.numero = n.respon
LEFT JOIN depositos dp ON dp.numero = n.deposi
LEFT JOIN estadosnocon e ON e.numero = n.estado;
