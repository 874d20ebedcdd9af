-- V_FAC_AFIPCAE: los comprobantes contables (MOVCONTABLES) con CAE, con su punto de venta (la parte antes del
-- guion del número, 0 si no la tiene) en NUMEROTALONARIO, el vencimiento del CAE (FECCAE), el número del
-- comprobante (la parte después del guion) como número fiscal y de AFIP, y si está anulado (FECANU).
CREATE OR REPLACE VIEW v_fac_afipcae AS
SELECT m.compro,
       CASE WHEN m.nrocom ~ '^[0-9]{1,4}-[0-9]{1,9}$' THEN split_part(m.nrocom, '-', 1)::smallint ELSE 0::smallint END AS numerotalonario,
       m.nrocae, m.feccae AS venccae,
       CASE WHEN m.nrocom ~ '^[0-9]{1,4}-[0-9]{1,9}$' THEN split_part(m.nrocom, '-', 2)::integer END AS nrofiscal,
       CASE WHEN m.nrocom ~ '^[0-9]{1,4}-[0-9]{1,9}$' THEN split_part(m.nrocom, '-', 2)::integer END AS nroafip,
       (CASE WHEN m.fecanu IS NULL THEN 0 ELSE 1 END)::smallint AS anulado
FROM movcontables m
WHERE COALESCE(TRIM(m.nrocae), '') <> '';
