-- CRMUSUARIOS: los responsables comerciales del CRM (RESPONSABLES_RELACIONES): IDSC002 es su número y SC002U su
-- nombre como clave (la CLAVE que graba el alta; si no la tiene, el nombre en mayúsculas y sin espacios de más).
CREATE OR REPLACE VIEW crmusuarios AS
SELECT r.numero::integer AS idsc002, COALESCE(r.clave, UPPER(TRIM(r.nombre)))::text AS sc002u
FROM responsables_relaciones r;
