-- CUENTA_PLAN: el plan de cuentas como lo leen el buscador de cuentas y el balance (ContabilidadConsultasService),
-- sobre lo que graba el plan de cuentas (PLANCUENTAS): NOMBRE_CTA es su descripción, TITULO la cuenta título (termina
-- en 0000, como la trata el plan) e IMPUTABLE la que no lo es, BAJA la que no está habilitada. El plan no guarda
-- cuenta de ajuste ni orden del balance impreso (AJUSTE, BALCONTABLE en NULL). La tabla que la precedía se quita.
DO $$ BEGIN IF to_regclass('cuenta_plan') IS NOT NULL AND (SELECT relkind FROM pg_class WHERE oid = to_regclass('cuenta_plan')) = 'r' THEN DROP TABLE cuenta_plan; END IF; END $$;
CREATE OR REPLACE VIEW cuenta_plan AS
SELECT p.cuenta::varchar(20) AS cuenta, p.descri::varchar(60) AS nombre_cta,
       (CASE WHEN right(p.cuenta, 4) = '0000' THEN 1 ELSE 0 END)::smallint AS titulo,
       (CASE WHEN right(p.cuenta, 4) = '0000' THEN 0 ELSE 1 END)::smallint AS imputable,
       (CASE WHEN COALESCE(p.habili, 0) = 0 THEN 1 ELSE 0 END)::smallint AS baja,
       NULL::varchar(20) AS ajuste, NULL::smallint AS balcontable
FROM plancuentas p;
