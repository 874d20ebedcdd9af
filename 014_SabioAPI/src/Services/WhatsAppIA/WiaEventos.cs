using SabioAPI.Services.WhatsApp;

namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// Cola persistente de los avisos recibidos por Zernio para una cuenta de WhatsApp IA.
/// Comparte la mecánica de espera, hidratación y reintento con el canal del CRM, usando un
/// directorio propio para no mezclar el estado operativo de ambos flujos.
/// </summary>
public sealed class WiaEventos() : ZernioEventosStore("whatsapp-ia-eventos");
