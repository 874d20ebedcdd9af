-- V_LIQUIDO_CONSIGNADOS_MONTO: cada parte de una venta liquidada por monto (DET_LIQUIDACIONES_X_MONTO: el renglón de
-- venta, la línea de remito DETREM y la liquidación COMLIQ, que es LIQPRO) con el renglón de venta (DETMOVCONTABLES,
-- MOVCONTABLES, COMPROBANTES, CUENTAS, ARTICULOS y su rubro), la liquidación grabada (su MOVCONTABLES: número,
-- observación, CAI, período, importes y CAE; LP_COMISION es el porcentaje de su renglón) y la línea de remito
-- (DETMOVNOCONART y su MOVNOCONTABLES: número, cantidad, precio, IVA y neto), como la leen la consulta de una
-- liquidación de consignados grabada (LiquidacionesService), la consulta de comprobantes y el pedido de CAE de carnes.
-- TOTNET es el monto liquidado y CANTID su cantidad al precio neto del renglón (NETO); el negocio es la unidad de
-- negocio del rubro del artículo y la lista y su comisión (en %) las del renglón, como en V_LIQUIDO_PRODUCTO. Lo que
-- ninguna tabla guarda va en NULL o, la sucursal, en 0.
CREATE OR REPLACE VIEW v_liquido_consignados_monto AS
SELECT d.asient, d.reglon, m.fecha, m.compro, m.nrocom, x.comliq AS liqpro, lq.nrocom AS nroliq, lq.observ AS obsliq,
       lq.nrocai, lq.feccai, lq.feccbu AS fecdes, lq.feccan AS fechas,
       COALESCE(lq.neto1, 0) + COALESCE(lq.neto2, 0) + COALESCE(lq.nograb, 0) AS lp_subtotal, lq.alicu1 AS lp_alicuota,
       COALESCE(lq.iva1, 0) + COALESCE(lq.iva2, 0) AS lp_iva, NULL::numeric AS lp_percepcion, NULL::numeric AS lp_impo_ibr,
       (SELECT MAX(ld.descue) FROM detmovcontables ld WHERE ld.asient = lq.asient)::float8 AS lp_comision,
       NULL::numeric AS lp_rentab, lq.descue AS lp_imp_comision, lq.total AS lp_total, lq.nrocae AS lp_nrocae,
       lq.feccae AS lp_feccae, d.iva, d.codart, d.descri,
       (CASE WHEN s.neto <> 0 THEN x.monto / s.neto ELSE s.signo * d.cantid END)::float8 AS cantid,
       s.neto::float8 AS neto, x.monto AS totnet, sr.rubro, k.signo, a.tippro, d.lispre AS numlis, lp.descri AS nomlis,
       ROUND(x.monto * p.comisi / 100, 4) AS l_comi, ROUND(x.monto * (1 - p.comisi / 100), 4) AS l_netfac, p.comisi AS l_factor,
       NULL::float8 AS l_moniva, NULL::float8 AS l_totiva, m.ctacte, c.nombre, c.numer1::integer AS numer1,
       NULL::integer AS autori, NULL::varchar(2) AS medida, 0::smallint AS numsuc, d.codart AS articulo, m.tasa,
       d.preuni::float8 AS preuni, d.descue, (s.signo * d.cantid * d.preuni * COALESCE(d.descue, 0) / 100)::float8 AS totdes,
       NULL::numeric AS perc_ibr, NULL::numeric AS impo_ibr, NULL::numeric AS alic_ibr, r.unineg::bigint AS negoci,
       a.codafi, rn.nrocom AS nrorem, x.detrem AS idlinea, NULL::varchar(4) AS tiprem, rd.cantid AS canrem,
       rd.preuni AS punrem, rd.iva AS ivarem, ROUND(rd.cantid * rd.preuni * (1 - COALESCE(rd.descue, 0) / 100), 4) AS netrem
FROM det_liquidaciones_x_monto x
JOIN detmovcontables d ON d.asient = x.asient AND d.reglon = x.reglon
JOIN movcontables m ON m.asient = d.asient
JOIN comprobantes k ON k.codigo = m.compro
CROSS JOIN LATERAL (SELECT CASE WHEN k.signo = '-' THEN -1 ELSE 1 END AS signo,
                           d.preuni * (1 - COALESCE(d.descue, 0) / 100) AS neto) s
LEFT JOIN movcontables lq ON lq.asient = x.comliq
LEFT JOIN detmovnoconart rd ON rd.numint = x.detrem
LEFT JOIN movnocontables rn ON rn.numint = rd.numero
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN articulos a ON a.codigo = d.codart
LEFT JOIN subrubros_art sr ON sr.numero = a.subrub
LEFT JOIN rubros_art r ON r.numero = sr.rubro
LEFT JOIN listaprecios lp ON lp.numero = d.lispre
LEFT JOIN LATERAL (SELECT y.comisi FROM precios_x_listapre y
                   WHERE y.codart = d.codart AND y.lista = d.lispre AND y.fecvig <= m.fecha
                   ORDER BY y.fecvig DESC LIMIT 1) p ON true;
