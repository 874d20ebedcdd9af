-- "Sistema_MA_GE_RUB": los rubros del plan de cuentas con los nombres entre comillas que une el SQL del plan del
-- formulario de cuentas (CuentasService, ObtenerLookupsABMAsync): los tipos de cuenta (TIPOPLANCUENTA), el número en
-- texto como "MA_GE_PLA"."PLANRUB", y su nombre.
CREATE OR REPLACE VIEW "Sistema_MA_GE_RUB" AS
SELECT numero::text AS "RUBCODIGO", nombre::text AS "RUBDESCRI"
FROM tipoplancuenta;
