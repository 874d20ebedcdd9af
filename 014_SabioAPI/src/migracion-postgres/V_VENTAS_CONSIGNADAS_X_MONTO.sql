-- V_VENTAS_CONSIGNADAS_X_MONTO: cada renglón de venta (DETMOVCONTABLES de un comprobante de ventas no anulado,
-- COMPROBANTES.TIPO 1) con su cabecera (MOVCONTABLES), la cuenta (CUENTAS), el tipo de producto y el código de corte
-- AFIP del artículo (ARTICULOS) y su rubro (SUBRUBROS_ART, RUBROS_ART), como la lee la liquidación de consignados
-- (LiquidacionesService, ObtenerVentasConsignadasAsync). CANTID y NETO (cantidad por precio con la bonificación del
-- renglón) van con el signo del comprobante; TOTLIQ es lo ya liquidado del renglón (DET_LIQUIDACIONES_X_MONTO) y SALDO
-- lo que falta. La sucursal no la guarda ninguna tabla: va en 0.
CREATE OR REPLACE VIEW v_ventas_consignadas_x_monto AS
SELECT d.asient, m.fecha, m.compro, m.nrocom, c.nombre, 0::smallint AS numsuc, d.reglon,
       (s.signo * d.cantid)::float8 AS cantid, d.codart AS articulo, d.descri, d.codart,
       (s.signo * s.neto)::float8 AS neto, COALESCE(l.totliq, 0) AS totliq,
       (s.signo * s.neto - COALESCE(l.totliq, 0))::float8 AS saldo,
       sr.rubro::integer AS numrub, r.nombre AS nomrub, d.iva, a.tippro, a.codafi
FROM detmovcontables d
JOIN movcontables m ON m.asient = d.asient AND m.fecanu IS NULL
JOIN comprobantes k ON k.codigo = m.compro AND k.tipo = 1
CROSS JOIN LATERAL (SELECT CASE WHEN k.signo = '-' THEN -1 ELSE 1 END AS signo,
                           d.cantid * d.preuni * (1 - COALESCE(d.descue, 0) / 100) AS neto) s
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN articulos a ON a.codigo = d.codart
LEFT JOIN subrubros_art sr ON sr.numero = a.subrub
LEFT JOIN rubros_art r ON r.numero = sr.rubro
LEFT JOIN (SELECT asient, reglon, SUM(monto) AS totliq FROM det_liquidaciones_x_monto GROUP BY asient, reglon) l
       ON l.asient = d.asient AND l.reglon = d.reglon;
