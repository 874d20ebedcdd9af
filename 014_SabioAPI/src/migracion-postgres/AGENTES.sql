-- AGENTES: los agentes del CRM (CRM_AGENTES) con el login de su usuario (USUARIOS) en ALIAS, como los busca el resumen
-- de tickets (CRMTicketsService, ObtenerEstadisticasInternoAsync) por el alias de la sesión: el último movimiento
-- de un ticket hecho por otro agente que ése cuenta como atendido por una persona.
CREATE OR REPLACE VIEW agentes AS
SELECT a.numero, a.nombre, a.usuario, u.login AS alias
FROM crm_agentes a
LEFT JOIN usuarios u ON u.numero = a.usuario;
