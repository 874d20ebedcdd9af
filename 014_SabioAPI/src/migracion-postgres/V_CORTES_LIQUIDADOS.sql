-- V_CORTES_LIQUIDADOS: lo liquidado de cada liquidación (LIQPRO) por código de corte AFIP del artículo (ARTICULOS.CODAFI),
-- como lo pide el CAE de la liquidación de carnes (CaeWslspService): los renglones de venta que tomó una liquidación de no
-- consignados (DETMOVCONTABLES.LIQPRO; cantidad y neto con el signo del comprobante) y las partes de venta de una de
-- consignados (DET_LIQUIDACIONES_X_MONTO.COMLIQ; el monto y su cantidad al precio neto del renglón). NETO es el precio
-- por unidad, CAN_ENTERA la cantidad redondeada y NETO_ENTERO el precio por esa cantidad.
CREATE OR REPLACE VIEW v_cortes_liquidados AS
SELECT l.liqpro, l.codafi, MIN(l.descri) AS descri, SUM(l.cantid)::float8 AS cantid, SUM(l.totnet)::float8 AS totnet,
       (SUM(l.totnet) / NULLIF(SUM(l.cantid), 0))::float8 AS neto, ROUND(SUM(l.cantid))::integer AS can_entera,
       (SUM(l.totnet) / NULLIF(ROUND(SUM(l.cantid)), 0))::float8 AS neto_entero
FROM (SELECT d.liqpro, a.codafi, a.descri, s.signo * d.cantid AS cantid, s.signo * d.cantid * s.neto AS totnet
      FROM detmovcontables d
      JOIN movcontables m ON m.asient = d.asient AND m.fecanu IS NULL
      JOIN comprobantes k ON k.codigo = m.compro AND k.tipo = 1
      CROSS JOIN LATERAL (SELECT CASE WHEN k.signo = '-' THEN -1 ELSE 1 END AS signo,
                                 d.preuni * (1 - COALESCE(d.descue, 0) / 100) AS neto) s
      LEFT JOIN articulos a ON a.codigo = d.codart
      WHERE COALESCE(d.liqpro, 0) <> 0
      UNION ALL
      SELECT x.comliq, a.codafi, a.descri,
             CASE WHEN d.preuni * (1 - COALESCE(d.descue, 0) / 100) <> 0
                  THEN x.monto / (d.preuni * (1 - COALESCE(d.descue, 0) / 100)) ELSE 0 END, x.monto
      FROM det_liquidaciones_x_monto x
      JOIN detmovcontables d ON d.asient = x.asient AND d.reglon = x.reglon
      LEFT JOIN articulos a ON a.codigo = d.codart) l
GROUP BY l.liqpro, l.codafi;
