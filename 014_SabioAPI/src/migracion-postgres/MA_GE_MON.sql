-- "MA_GE_MON": las monedas (MONEDAS) con los nombres entre comillas que une el SQL del plan de cuentas del formulario
-- de cuentas (CuentasService, ObtenerLookupsABMAsync): el número, en texto como "MA_GE_PLA"."PLANMONCED", y el nombre.
CREATE OR REPLACE VIEW "MA_GE_MON" AS
SELECT numero::text AS "MONCODIGO", nombre AS "MONDESCRI"
FROM monedas;
