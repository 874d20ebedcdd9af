-- ESTADOS: los estados de los tickets del CRM (CRM_ESTADOS) con el nombre en DESCRIP, como los lee el resumen de
-- tickets (CRMTicketsService, ObtenerEstadisticasInternoAsync): el ticket (CRM_RELACIONES.ESTADO) se une por NUMERO y
-- cuenta como finalizado el estado cuyo nombre empieza con FINALIZ.
CREATE OR REPLACE VIEW estados AS
SELECT numero, nombre AS descrip, tiporelacion
FROM crm_estados;
