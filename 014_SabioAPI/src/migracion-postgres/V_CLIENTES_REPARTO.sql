-- V_CLIENTES_REPARTO: las cuentas de clientes (CUENTAS de tipo 1) como las lee la herramienta de reparto: IDCLIENTE es
-- el número de la cuenta (el de V_SALIDA_REPARTO), con su localidad (LOCALIDADES); ACTIVO es 1 mientras la fecha
-- de actividad de la cuenta no pasó.
CREATE OR REPLACE VIEW v_clientes_reparto AS
SELECT c.numint, COALESCE(c.numero, 0) AS idcliente, c.nombre AS razonsocial, c.cuit, c.domici AS direccion, lo.nombre AS localidad,
       c.telefo AS telefono, c.movil AS telefonocontacto, c.mail, c.respon AS responsable,
       CASE WHEN c.activo IS NULL OR c.activo >= CURRENT_DATE THEN 1 ELSE 0 END AS activo
FROM cuentas c
LEFT JOIN localidades lo ON lo.numero = c.locali
WHERE c.tipo = 1;
