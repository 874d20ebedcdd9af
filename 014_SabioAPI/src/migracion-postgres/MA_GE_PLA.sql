-- "MA_GE_PLA": el plan de cuentas (PLANCUENTAS) como lo lee la lista de cuentas contables del formulario de cuentas
-- (CuentasService, ObtenerLookupsABMAsync), con los nombres entre comillas de su SQL y todo en texto (lo lee con
-- GetString): la cuenta, su nombre, su tipo como rubro (se une a "Sistema_MA_GE_RUB"), su moneda (se une a
-- "MA_GE_MON") y la marca de caja o banco. Lo que el plan no guarda (recibos y pagos, afecta ventas, otros, fondo y
-- la cuenta equivalente) va en NULL.
CREATE OR REPLACE VIEW "MA_GE_PLA" AS
SELECT p.cuenta::text AS "PLANCODIGO", p.cuenta::text AS "PLANCOD", p.descri::text AS "PLANNOMBRE",
       p.tipcue::text AS "PLANRUB", p.moneda::text AS "PLANMONCED", NULL::text AS "PLANRECPAG",
       p.moneda::text AS "PLANMONEDA", NULL::text AS "PLANAFEVTA", NULL::text AS "PLANOTROS",
       p.cuecaj::text AS "PLANCAJBAN", NULL::text AS "PLANFONDO", NULL::text AS "EquivalenteCPP",
       NULL::text AS "NombreCuentaCPP"
FROM plancuentas p;
