-- TELEFONOS: los teléfonos de cada cuenta, como los lee el resumen de tickets (CRMTicketsService,
-- ObtenerEstadisticasInternoAsync) para separar los canales: el de la cuenta (CUENTAS.TELEFO) con WHATSAPP 'N' y el
-- contacto de cada ticket que entró por WhatsApp (CRM_RELACIONES con CANAL 'whatsapp', su CONTACTORED) con 'S'.
CREATE OR REPLACE VIEW telefonos AS
SELECT numint AS cuenta, telefo AS telefono, 'N'::varchar(1) AS whatsapp
FROM cuentas
WHERE COALESCE(TRIM(telefo), '') <> ''
UNION
SELECT cuenta, contactored, 'S'::varchar(1)
FROM crm_relaciones
WHERE canal = 'whatsapp';
