namespace QuataTia.DTOs.CRM;

using QuataTia.DTOs.DTOModels;

public class AccesosRemotosArchivoDTO
{
    // Los accesos remotos a computadoras de clientes.
    public List<AccesoRemotoDTO> Remotos { get; set; } = new();
}

/// <summary>
/// Trabajar el ticket desde el CRM: cambiar el título, la descripción o el motivo.
/// </summary>
public class ActualizarTicketInfoRequestDTO
{
    /// <summary>
    /// An empty string counts as no change, so a title or description can't be cleared to empty
    /// this way.
    /// </summary>
    public string? Titulo { get; set; }       // null / vacío → no cambia
    public string? Descripcion { get; set; }  // null / vacío → no cambia
    /// <summary>
    /// Motivo is nullable, unlike in the other requests, so that a missing value means "leave as
    /// is".
    /// </summary>
    public int? Motivo { get; set; }          // null → no cambia
}

/// <summary>
/// Un agente del CRM con su número de usuario.
/// </summary>
public class AgenteValidacionDTO
{
    public int AgenteNumero { get; set; }
    public string AgenteNombre { get; set; } = string.Empty;
    public int UsuarioNumero { get; set; }
}

/// <summary>
/// Una card del kanban del CRM: la conversación y el estado del agente en ella,
/// sean chats de WhatsApp, Instagram o Facebook.
/// </summary>
public class ChatBandejaDTO
{
    /// <summary>
    /// The platform is kept as a lowercase string; any comparison has to match these exact values.
    /// </summary>
    public string Plataforma { get; set; } = "whatsapp";    // whatsapp | instagram | facebook
    /// <summary>
    /// ChatId is only unique within one Plataforma, since a phone number and a social network id
    /// can look alike.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;      // el número en WhatsApp; el id del usuario en las redes
    public string? ConversacionId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Telefono { get; set; }
    public string? Origen { get; set; }
    public string? FotoUrl { get; set; }
    public string? UltimoMensaje { get; set; }
    public DateTime? UltimoMensajeFecha { get; set; }
    public bool UltimoMensajeMio { get; set; }

    // Estado de entrega del último mensaje.
    public string? UltimoMensajeEstado { get; set; }

    public bool EsperaAtencion { get; set; }
    public bool Rechazado { get; set; }
    public bool Archivado { get; set; }

    public bool Visto { get; set; }

    public int CuentaNumint { get; set; }
    public string? CuentaNombre { get; set; }
    public bool EsContactoNuevo { get; set; }

    // True si ya está agendado como contacto de la cuenta.
    public bool ContactoAgendado { get; set; }

    public int? TicketNumero { get; set; }
    public string? TicketEstado { get; set; }

    public int AgenteNumero { get; set; }

    // Nombre del agente que tiene asignado el chat.
    public string? AgenteNombre { get; set; }

    // Nombre del agente que está en este momento mirando el chat en el CRM;
    // vacío si nadie lo está mirando.
    public string? ViendoAgenteNombre { get; set; }
}

public class BandejaRespuestaDTO
{
    /// <summary>
    /// Version lets the client tell an older inbox snapshot from a newer one and drop events it has
    /// already applied.
    /// </summary>
    public long Version { get; set; }
    /// <summary>
    /// The connection state starts as "sin_cuenta" until the server sets it.
    /// </summary>
    public string EstadoConexion { get; set; } = "sin_cuenta";
    public string? Error { get; set; }
    public List<ChatBandejaDTO> Chats { get; set; } = new();
}

/// <summary>
/// Lo que el agente escribe desde el CRM como respuesta a un chat.
/// El ReplyTo es para citar un mensaje por su id en la red.
/// </summary>
public class ResponderChatRequestDTO
{
    public string Texto { get; set; } = string.Empty;
    /// <summary>
    /// Null sends the reply without quoting any message.
    /// </summary>
    public string? ReplyToPlatformMessageId { get; set; }
}

/// <summary>
/// Reaccionar (❤ 👍) o borrar la reacción (Emoji vacío) a un mensaje del chat.
/// </summary>
public class ReaccionarMensajeRequestDTO
{
    public string ChatId { get; set; } = string.Empty;
    // El id que identifica al mensaje en la red social.
    public string MensajeId { get; set; } = string.Empty;
    // «❤», «👍» o «»: vacío = sacar la reacción.
    public string? Emoji { get; set; }
}

/// <summary>
/// Lo que vuelve cuando el agente le contesta a un chat.
/// </summary>
public class ResponderChatResultDTO
{
    public int TicketNumero { get; set; }
    public int CuentaNumint { get; set; }   // la cuenta para la que se mandó el mensaje
    public bool TicketCreado { get; set; }
    public string? Error { get; set; }

    // Por qué el mensaje no se pudo entregar.
    public string? MotivoNoEntregado { get; set; }
}

/// <summary>
/// El agente del CRM abrió o cerró un chat (ChatId vacío = salió).
/// </summary>
public class PresenciaChatRequestDTO
{
    /// <summary>
    /// A null or empty ChatId means the agent left every chat.
    /// </summary>
    public string? ChatId { get; set; }
}

/// <summary>
/// Un evento para la bandeja del CRM: una card nueva o un cambio en un chat
/// (mensaje nuevo, leído, asignado).
/// </summary>
public class BandejaEventoDTO
{
    public string ChatId { get; set; } = string.Empty;
    /// <summary>
    /// Compared with BandejaRespuestaDTO.Version so the client can ignore an event older than the
    /// inbox it already holds.
    /// </summary>
    public long Version { get; set; }

    // La card completa, si viene.
    public ChatBandejaDTO? Chat { get; set; }

    public int? TicketNumero { get; set; }

    // El avance de entrega de un mensaje.
    public EstadoMensajeChatDTO? Mensaje { get; set; }

    // Un mensaje editado.
    public MensajeEditadoChatDTO? Edicion { get; set; }

    // Un comentario de la página que llegó en vivo (o lo que cambió en él).
    public ComentarioRedDTO? Comentario { get; set; }

    // La clasificación del ticket.
    public CrmTriageDTO? Clasificacion { get; set; }
}
