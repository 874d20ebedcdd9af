-- "Prosalaes": las aplicaciones (DETAPLICACIONES) de cada comprobante aplicado (ASIENT = DESTI = su DESTIN), con la
-- cuenta del comprobante. Dos clases de renglón, como los lee CobrosPagosService: uno por aplicación vigente (Z 0:
-- CARGO y ORIGEN el comprobante que aplica, APLICADO y TOTAL su monto) y uno por comprobante aplicado con Z 1 (el
-- que la consulta muestra): TOTAL lo aplicado en suma y el último comprobante que aplicó (código, número y fecha).
-- Lo que ninguna tabla guarda (boleta, factura, lista) va en NULL.
CREATE OR REPLACE VIEW "Prosalaes" AS
SELECT d.ctacte::smallint AS cuenta, a.destin AS asient, a.origen AS cargo, 0 AS z, a.destin AS desti, a.origen,
       a.monto AS aplicado, a.monto AS total, NULL::text AS listacom, TRIM(o.compro) AS compro, 0 AS estado,
       0::smallint AS baja, o.nrocom::text AS numcom, o.nrocom::text AS recibo, o.fecha AS feccom,
       NULL::numeric AS mboleta, NULL::numeric AS tasab, NULL::numeric AS montfa, NULL::numeric AS tasaf
FROM detaplicaciones a
JOIN movcontables d ON d.asient = a.destin
LEFT JOIN movcontables o ON o.asient = a.origen
UNION ALL
SELECT d.ctacte::smallint, a.destin, MAX(a.origen), 1, a.destin, MAX(a.origen), SUM(a.monto), SUM(a.monto), NULL,
       MAX(TRIM(o.compro)), 0, 0::smallint, MAX(o.nrocom)::text, MAX(o.nrocom)::text, MAX(o.fecha),
       NULL, NULL, NULL, NULL
FROM detaplicaciones a
JOIN movcontables d ON d.asient = a.destin
LEFT JOIN movcontables o ON o.asient = a.origen
GROUP BY d.ctacte, a.destin;
-- El modelo (ProsalaesModel) lo lee en minúsculas, como pasa a Postgres todas las tablas.
CREATE OR REPLACE VIEW prosalaes AS
SELECT * FROM "Prosalaes";
