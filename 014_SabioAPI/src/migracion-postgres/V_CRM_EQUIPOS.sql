-- V_CRM_EQUIPOS: cada equipo que reporta un servicio de una cuenta en una sucursal (CRM_EQUIPOS_EVENTS), con
-- la cuenta (CUENTAS), la sucursal (CRM_SUCURSALES), el equipo (CRM_EQUIPOS), el servicio y su última versión
-- (CRM_SERVICIOS, CRM_SERVICIOS_CUENTA), los avisos de los últimos 7 y 30 días y el estado comercial de la
-- cuenta (CRM_EXPEDIENTE, CRM_ESTADOS_COMERCIALES).
CREATE OR REPLACE VIEW v_crm_equipos AS
SELECT e.cuenta AS numint, c.nombre, c.cuit, e.sucursal AS nrosuc, s.nombre AS sucursal, s.test,
       e.equipo_id AS id_equipo, q.descri AS descri_equipo, q.estado AS estado_equipo, q.intern AS interno,
       q.nombre AS nombre_equipo, e.nroser, sv.nombre AS servicio, sc.version AS ultver, e.cant7, e.cant30,
       x.estado AS nro_estado, ec.nombre AS estado_comercial
FROM (SELECT cuenta, sucursal, equipo_id, COALESCE(nroser, 0) AS nroser,
             COUNT(*) FILTER (WHERE fechahora >= CURRENT_DATE - 7) AS cant7,
             COUNT(*) FILTER (WHERE fechahora >= CURRENT_DATE - 30) AS cant30
      FROM crm_equipos_events WHERE cuenta IS NOT NULL
      GROUP BY cuenta, sucursal, equipo_id, COALESCE(nroser, 0)) e
JOIN cuentas c ON c.numint = e.cuenta
LEFT JOIN crm_sucursales s ON s.numero = e.sucursal
LEFT JOIN crm_equipos q ON q.id = e.equipo_id
LEFT JOIN crm_servicios sv ON sv.numero = e.nroser
LEFT JOIN crm_servicios_cuenta sc ON sc.cuenta = e.cuenta AND sc.nroser = e.nroser AND sc.sucursal IS NOT DISTINCT FROM e.sucursal
LEFT JOIN crm_expediente x ON x.cuenta = e.cuenta
LEFT JOIN crm_estados_comerciales ec ON ec.numero = x.estado;
