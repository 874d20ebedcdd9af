-- V_ESTADISMOV_1: los renglones de artículo (DETMOVNOCONART) de los comprobantes no contables (MOVNOCONTABLES)
-- y los de los contables no anulados (DETMOVCONTABLES por ASIENT de MOVCONTABLES, TABLA 'MOVCONTABLES': el vendedor
-- es el de MOVVENTAS, el responsable y la marca de presupuesto los de su asiento, ASIENTOS, el depósito el del
-- renglón) para las estadísticas, con las dimensiones que guardan la cuenta (CUENTAS), el vendedor (VENDEDORES), el
-- artículo y su subrubro, rubro, modelo y marca, el tipo de comprobante (COMPROBANTES) y el depósito (DEPOSITOS).
-- NETO es cantidad por precio; TOTAL le suma el IVA del renglón; TOTCOS es cantidad por costo de reposición;
-- MONTO es TOTAL con el signo del comprobante. Lo que ninguna tabla guarda queda en NULL (o en 0 si el modelo
-- no lo admite nulo).
CREATE OR REPLACE VIEW v_estadismov_1 AS
SELECT n.ctacte AS numcta, c.nombre AS nomcta, n.vended::integer AS numven, v.nombre AS nomven,
       c.catego::integer AS numcat, NULL::varchar AS nomcat, d.codart, d.descri AS desart, c.locali AS numloc,
       NULL::varchar AS nomloc, 0 AS numpro, NULL::varchar AS nompro, s.rubro AS numrub, r.nombre AS nomrub,
       a.subrub AS numsub, s.nombre AS nomsub, mo.marca AS nummar, ma.nombre AS nommar, c.zona::integer AS numzon,
       NULL::varchar AS nomzon, NULL::smallint AS numtim, NULL::varchar AS nomtim, c.activi::integer AS numact,
       NULL::varchar AS nomact, n.respon AS numres, NULL::varchar AS nomres, n.forpag::integer AS numfor,
       NULL::varchar AS nomfor, n.compro AS codcom, k.descri AS descom, COALESCE(n.moneda, 0)::integer AS nummon,
       NULL::varchar AS nommon, n.deposi AS numdep, dp.nombre AS nomdep, 0::smallint AS numsuc,
       NULL::varchar AS nomsuc, COALESCE(k.tipo, 0)::smallint AS tipcom, COALESCE(n.unineg, 0)::integer AS unineg,
       n.fecha, a.modelo AS nummod, mo.nombre AS nommod, d.cantid::float8 AS cantid, d.preuni,
       COALESCE(d.descue, 0) AS descue, d.iva, n.pordes, (d.cantid * d.preuni)::float8 AS neto,
       (d.cantid * d.preuni * (1 + COALESCE(d.iva, 0) / 100))::float8 AS total,
       (d.cantid * d.cosrep)::float8 AS totcos, n.nrocom, k.signo,
       ROUND(CASE WHEN k.signo = '-' THEN -1 ELSE 1 END * d.cantid * d.preuni * (1 + COALESCE(d.iva, 0) / 100), 4) AS monto,
       n.numint AS asient, 'MOVNOCONTABLES'::varchar AS tabla, NULL::integer AS numvpe, NULL::varchar AS nomvpe,
       NULL::integer AS numcaj, 0 AS turcaj, k.presup::integer AS presup, a.muestk::integer AS muestk,
       COALESCE(a.tippro, 0)::smallint AS tippro, (d.cantid * a.peso)::float8 AS kilos
FROM detmovnoconart d
JOIN movnocontables n ON n.numint = d.numero
LEFT JOIN comprobantes k ON k.codigo = n.compro
LEFT JOIN cuentas c ON c.numint = n.ctacte
LEFT JOIN vendedores v ON v.numero = n.vended
LEFT JOIN depositos dp ON dp.numero = n.deposi
LEFT JOIN articulos a ON a.codigo = d.codart
LEFT JOIN subrubros_art s ON s.numero = a.subrub
LEFT JOIN rubros_art r ON r.numero = s.rubro
LEFT JOIN modelo mo ON mo.numero = a.modelo
LEFT JOIN marca ma ON ma.numero = mo.marca
UNION ALL
SELECT m.ctacte, c.nombre, mv.vended::integer, v.nombre,
       c.catego::integer, NULL, d.codart, d.descri, c.locali,
       NULL, 0, NULL, s.rubro, r.nombre,
       a.subrub, s.nombre, mo.marca, ma.nombre, c.zona::integer,
       NULL, NULL, NULL, c.activi::integer,
       NULL, asi.respon, NULL, m.forpag::integer,
       NULL, m.compro, k.descri, COALESCE(m.moneda, 0)::integer,
       NULL, d.deposi, dp.nombre, 0::smallint,
       NULL, COALESCE(k.tipo, 0)::smallint, COALESCE(m.unineg, 0)::integer,
       m.fecha, a.modelo, mo.nombre, d.cantid::float8, d.preuni,
       COALESCE(d.descue, 0), d.iva, m.pordes::numeric(10, 2), (d.cantid * d.preuni)::float8,
       (d.cantid * d.preuni * (1 + COALESCE(d.iva, 0) / 100))::float8,
       (d.cantid * d.cosrep)::float8, m.nrocom, k.signo,
       ROUND(CASE WHEN k.signo = '-' THEN -1 ELSE 1 END * d.cantid * d.preuni * (1 + COALESCE(d.iva, 0) / 100), 4),
       m.asient, 'MOVCONTABLES', NULL, NULL,
       NULL, 0, asi.presup::integer, a.muestk::integer,
       COALESCE(a.tippro, 0)::smallint, (d.cantid * a.peso)::float8
FROM detmovcontables d
JOIN movcontables m ON m.asient = d.asient
LEFT JOIN asientos asi ON asi.numero = m.asient
LEFT JOIN movventas mv ON mv.asient = m.asient
LEFT JOIN comprobantes k ON k.codigo = m.compro
LEFT JOIN cuentas c ON c.numint = m.ctacte
LEFT JOIN vendedores v ON v.numero = mv.vended
LEFT JOIN depositos dp ON dp.numero = d.deposi
LEFT JOIN articulos a ON a.codigo = d.codart
LEFT JOIN subrubros_art s ON s.numero = a.subrub
LEFT JOIN rubros_art r ON r.numero = s.rubro
LEFT JOIN modelo mo ON mo.numero = a.modelo
LEFT JOIN marca ma ON ma.numero = mo.marca
WHERE m.fecanu IS NULL;
