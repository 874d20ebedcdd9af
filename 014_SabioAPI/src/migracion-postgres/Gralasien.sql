-- "Gralasien": los comprobantes de cada cuenta (MOVCONTABLES) como los lee CobrosPagosService (comprobantes pendientes
-- de aplicar), con los nombres entre comillas de su SQL: la cuenta, el asiento, la fecha, el código del comprobante,
-- el signo de su tipo (COMPROBANTES) y el TOTAL firmado por él (como CTACTE). ESTADO es validado (1), más baja (4)
-- si el comprobante está anulado. La fecha de desafectación no la guarda ninguna tabla: va en NULL.
CREATE OR REPLACE VIEW "Gralasien" AS
SELECT m.ctacte::smallint AS cuenta, m.asient, m.fecha, NULL::date AS desfin, TRIM(m.compro) AS codigo,
       (1 + CASE WHEN m.fecanu IS NULL THEN 0 ELSE 4 END)::integer AS estado, k.signo::text AS signo,
       CASE WHEN k.signo = '-' THEN -1 ELSE 1 END * COALESCE(m.total, 0) AS total, COALESCE(m.observ, '') AS despro
FROM movcontables m
LEFT JOIN comprobantes k ON k.codigo = m.compro;
-- El modelo (GralasienModel) lo lee en minúsculas, como pasa a Postgres todas las tablas.
CREATE OR REPLACE VIEW gralasien AS
SELECT * FROM "Gralasien";
