-- V_LIQUIDO_PRODUCTO: cada renglón de venta (DETMOVCONTABLES de un comprobante de ventas no anulado, COMPROBANTES.TIPO 1)
-- con la liquidación que lo tomó (LIQPRO, la grabada con su MOVCONTABLES: número, observación, CAI, período, importes y
-- CAE; LP_COMISION es el porcentaje de su renglón), como lo leen la liquidación de no consignados (LiquidacionesService,
-- CompilarAsync), la consulta de comprobantes y el envío a Ralmevan. CANTID y TOTNET (cantidad por el precio con la
-- bonificación, NETO) van con el signo del comprobante (SIGNO). El negocio es la unidad de negocio del rubro del
-- artículo (RUBROS_ART.UNINEG); la lista es la del renglón (LISTAPRECIOS) y su comisión (L_FACTOR, en %) la del precio
-- del artículo en esa lista vigente a la fecha (PRECIOS_X_LISTAPRE). Lo que ninguna tabla guarda (sucursal, autorización,
-- medida, percepciones, comisiones por subrubro y rubro) va en NULL o, la sucursal, en 0.
CREATE OR REPLACE VIEW v_liquido_producto AS
SELECT d.asient, d.reglon, m.fecha, m.compro, m.nrocom, d.liqpro, lq.nrocom AS nroliq, lq.observ AS obsliq,
       lq.nrocai, lq.feccai, lq.feccbu AS fecdes, lq.feccan AS fechas,
       COALESCE(lq.neto1, 0) + COALESCE(lq.neto2, 0) + COALESCE(lq.nograb, 0) AS lp_subtotal, lq.alicu1 AS lp_alicuota,
       COALESCE(lq.iva1, 0) + COALESCE(lq.iva2, 0) AS lp_iva, NULL::numeric AS lp_percepcion, NULL::numeric AS lp_impo_ibr,
       (SELECT MAX(ld.descue) FROM detmovcontables ld WHERE ld.asient = lq.asient)::float8 AS lp_comision,
       lq.descue AS lp_imp_comision, lq.total AS lp_total, d.iva, d.codart, d.descri,
       (s.signo * d.cantid)::float8 AS cantid, s.neto::float8 AS neto, (s.signo * d.cantid * s.neto)::float8 AS totnet,
       NULL::float8 AS s_comisi, NULL::float8 AS s_netfac, NULL::numeric AS s_factor, NULL::float8 AS s_moniva,
       NULL::float8 AS s_totiva, sr.rubro, k.signo, a.tippro, d.lispre AS numlis, lp.descri AS nomlis,
       (s.signo * d.cantid * s.neto * p.comisi / 100)::float8 AS l_comisi,
       (s.signo * d.cantid * s.neto * (1 - p.comisi / 100))::float8 AS l_netfac, p.comisi::float8 AS l_factor,
       NULL::float8 AS l_moniva, NULL::float8 AS l_totiva, m.ctacte, c.nombre, c.numer1::integer AS numer1,
       NULL::integer AS autori, NULL::varchar(2) AS medida, 0::smallint AS numsuc, NULL::float8 AS r_comisi,
       NULL::float8 AS r_netfac, NULL::float8 AS r_factor, NULL::float8 AS r_moniva, NULL::float8 AS r_totiva,
       d.codart AS articulo, m.tasa, d.preuni::float8 AS preuni, d.descue,
       (s.signo * d.cantid * d.preuni * COALESCE(d.descue, 0) / 100)::float8 AS totdes, NULL::numeric AS perc_ibr,
       NULL::numeric AS impo_ibr, NULL::numeric AS alic_ibr, r.unineg::bigint AS negoci, a.codafi,
       lq.nrocae AS lp_nrocae, lq.feccae AS lp_feccae
FROM detmovcontables d
JOIN movcontables m ON m.asient = d.asient AND m.fecanu IS NULL
JOIN comprobantes k ON k.codigo = m.compro AND k.tipo = 1
CROSS JOIN LATERAL (SELECT CASE WHEN k.signo = '-' THEN -1 ELSE 1 END AS signo,
                           d.preuni * (1 - COALESCE(d.descue, 0) / 100) AS neto) s
LEFT JOIN movcontables lq ON lq.asient = d.liqpro
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN articulos a ON a.codigo = d.codart
LEFT JOIN subrubros_art sr ON sr.numero = a.subrub
LEFT JOIN rubros_art r ON r.numero = sr.rubro
LEFT JOIN listaprecios lp ON lp.numero = d.lispre
LEFT JOIN LATERAL (SELECT x.comisi FROM precios_x_listapre x
                   WHERE x.codart = d.codart AND x.lista = d.lispre AND x.fecvig <= m.fecha
                   ORDER BY x.fecvig DESC LIMIT 1) p ON true;
