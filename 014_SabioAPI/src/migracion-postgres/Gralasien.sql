-- "Gralasien": los comprobantes de cada cuenta (MOVCONTABLES) como los lee CobrosPagosService (comprobantes pendientes
-- de aplicar), con los nombres entre comillas de su SQL: la cuenta, el asiento, la fecha, el signo de su tipo
-- (COMPROBANTES) y el TOTAL, sin signo (CrmFacturacion y ConciliacionIAService toman el sentido de SIGNO); CODIGO
-- (el código que lo aplica) va en NULL en este renglón. ESTADO es validado (1), más baja (4) si el comprobante está
-- anulado. DESFIN es el día en que quedó aplicado del todo (la fecha del último comprobante que lo aplicó,
-- DETAPLICACIONES); mientras tiene saldo, 0001-01-01 (DateTime.MinValue, que Npgsql escribe y lee como '-infinity').
-- Además, un renglón por cada código que puede aplicarlo (CODIGO): los cobros y pagos (TIPO 4 y 5) que arman grilla de
-- aplicaciones (APLICA <> 2), de signo contrario al suyo (o del mismo, si es un cobro o pago a cuenta: de tipo 4 o 5 y
-- sin aplicar nada, el crédito que CrmFacturacion resta del saldo) y del tipo de cuenta de la cuenta (TIPCUE: el suyo,
-- todas -1, deudoras -2, acreedoras -3). Esos renglones no son comprobantes: ESTADO 0 (ni validado ni facturado, así la
-- consulta no los lista) o cancelado (8) si el comprobante está anulado.
CREATE OR REPLACE VIEW "Gralasien" AS
WITH g AS (
SELECT m.ctacte::smallint AS cuenta, m.asient, m.fecha,
       CASE WHEN ap.aplicado >= ABS(COALESCE(m.total, 0)) THEN ap.ultima ELSE DATE '-infinity' END AS desfin,
       NULL::text AS codigo,
       (1 + CASE WHEN m.fecanu IS NULL THEN 0 ELSE 4 END)::integer AS estado, k.signo::text AS signo,
       COALESCE(m.total, 0) AS total, COALESCE(m.observ, '') AS despro
FROM movcontables m
LEFT JOIN comprobantes k ON k.codigo = m.compro
LEFT JOIN (SELECT a.destin, SUM(a.monto) AS aplicado, MAX(o.fecha) AS ultima
           FROM detaplicaciones a JOIN movcontables o ON o.asient = a.origen GROUP BY a.destin) ap ON ap.destin = m.asient)
SELECT * FROM g
UNION ALL
SELECT g.cuenta, g.asient, g.fecha, g.desfin, TRIM(r.codigo), CASE WHEN g.estado & 4 = 4 THEN 8 ELSE 0 END, g.signo,
       g.total, g.despro
FROM g
JOIN cuentas cu ON cu.numint = g.cuenta
LEFT JOIN tipocuenta tc ON tc.numero = cu.tipo
JOIN comprobantes r ON r.tipo IN (4, 5) AND r.aplica <> 2
                   AND (r.signo::text <> g.signo OR g.asient IN (SELECT m.asient FROM movcontables m
                        JOIN comprobantes k ON k.codigo = m.compro AND k.tipo IN (4, 5)
                        WHERE NOT EXISTS (SELECT 1 FROM detaplicaciones a WHERE a.origen = m.asient)))
                   AND r.tipcue IN (cu.tipo, -1, CASE WHEN tc.esdeud = 1 THEN -2 ELSE -3 END);
-- El modelo (GralasienModel) lo lee en minúsculas, como pasa a Postgres todas las tablas.
CREATE OR REPLACE VIEW gralasien AS
SELECT * FROM "Gralasien";
