using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Most methods use the session's tenant. Overloads that take alias, or an aliasForzado, serve code
/// that runs without a session, such as background processes.
/// </summary>
public partial interface ICRMTicketsService
{
    /// <summary>
    /// Lista los tickets. Filtros opcionales: <paramref name="numero"/> = búsqueda exacta por
    /// número de ticket; <paramref name="diasCerrados"/> = tickets cerrados dentro de los
    /// últimos N días; <paramref name="texto"/> = búsqueda por texto.
    /// </summary>
    Task<List<TicketResumenDTO>> ObtenerTodosAsync(int? numero = null, int? diasCerrados = null, string? texto = null);

    /// <summary>Números de ticket sin responder.</summary>
    Task<List<int>> ObtenerSinResponderAsync();

    /// <summary>Estadísticas del dashboard.</summary>
    Task<CrmDashboardStatsDTO> ObtenerEstadisticasAsync();

    /// <summary>Resumen del dashboard.</summary>
    Task<CrmDashboardOverviewDTO> ObtenerDashboardOverviewAsync(int top = 10);

    /// <summary>Crea un ticket nuevo. Retorna el número asignado.</summary>
    Task<int> CrearTicketAsync(CrearTicketRequestDTO dto);

    /// <summary>Igual que CrearTicketAsync pero con alias forzado (para contexto sin sesion).</summary>
    Task<int> CrearTicketConAliasAsync(CrearTicketRequestDTO dto, string alias);

    /// <summary>
    /// Crea un ticket y manda un mensaje por WhatsApp. Devuelve el numero de ticket y el resultado del
    /// envio.
    /// </summary>
    Task<(int TicketNumero, CrmEnvioMensajeResultado Envio)> CrearTicketYEscribirPorWhatsAppAsync(CrearTicketRequestDTO dto);

    /// <summary>Lista los motivos del tipo de ticket solicitado.</summary>
    Task<List<CrmOpcionDTO>> ObtenerMotivosAsync(string alias, int? tipoRelacion = null);

    /// <summary>Lista los tipos de relacion disponibles.</summary>
    Task<List<CrmOpcionDTO>> ObtenerTiposRelacionAsync(string alias);

    /// <summary>Lista los estados de ticket.</summary>
    Task<List<CrmOpcionDTO>> ObtenerEstadosAsync(string alias, int? tipoRelacion = null);

    /// <summary>Lista los agentes disponibles para asignar.</summary>
    Task<List<CrmOpcionDTO>> ObtenerAgentesAsync(string alias);

    /// <summary>
    /// Busca una cuenta por numero de telefono y, si no la encuentra, la crea. Devuelve su numero.
    /// </summary>
    Task<int> BuscarOCrearCuentaContactoAsync(string alias, string telefono, string nombreContacto);

    /// <summary>
    /// Null when that ticket number has no detail.
    /// </summary>
    Task<TicketDetalleDTO?> ObtenerDetalleTicketAsync(int ticketNumero);

    /// <summary>
    /// Uses the session's tenant. Code with no session must call the overload that takes alias.
    /// </summary>
    Task<List<MensajeChatDTO>> ObtenerMensajesAsync(int ticketNumero);

    /// <summary>
    /// Lista mensajes de un ticket usando el alias forzado (para contextos sin sesion, como procesos en
    /// segundo plano).
    /// </summary>
    Task<List<MensajeChatDTO>> ObtenerMensajesAsync(string alias, int ticketNumero);

    /// <summary>
    /// notaInterna marks the text as an internal note. replyToPlatformMessageId ties the reply to a
    /// message on the platform. The result carries the send outcome.
    /// </summary>
    Task<CrmEnvioMensajeResultado> EnviarMensajeAgenteAsync(int ticketNumero, string texto, int agenteNumero, bool notaInterna = false, string? replyToPlatformMessageId = null);

    /// <summary>
    /// Escribe un mensaje automatico en el ticket, que no lo manda un agente.
    /// </summary>
    Task<bool> EnviarMensajeAutomaticoAsync(string alias, int ticketNumero, string texto, bool notaInterna = false);

    /// <summary>
    /// Adds an incoming customer message to the ticket under an explicit alias. Every media, id,
    /// time and file-name argument is optional.
    /// </summary>
    Task AgregarMensajeClienteAsync(string alias, int ticketNumero, string texto, int cuentaId, byte[]? mediaBytes = null, string? mediaExtension = null, string? tipomediaNombre = null, string? platformMessageId = null, string? replyToPlatformMessageId = null, string? idProveedor = null, DateTime? fechaHora = null, string? nombreArchivo = null);

    /// <summary>
    /// Marca un mensaje como editado y guarda el texto anterior.
    /// </summary>
    Task EditarMensajeAsync(string alias, int detalleNumero, string texto, string textoAnterior, DateTime? editadoEn);

    /// <summary>
    /// Busca una cuenta por email del cliente. Si no existe, crea una cuenta nueva. Devuelve la cuenta del
    /// cliente.
    /// </summary>
    Task<int> BuscarOCrearCuentaContactoPorMailAsync(string alias, string mail, string nombreContacto);

    /// <summary>
    /// Marca un mensaje como fallo de entrega, con el motivo.
    /// </summary>
    Task RegistrarFalloEntregaAsync(string alias, int detalleNumero, string motivo);

    /// <summary>
    /// Takes an explicit alias, so it can be used without a session.
    /// </summary>
    Task<bool> TieneTicketAbiertoAsync(string alias, int ticketNumero);

    /// <summary>
    /// Envía un mensaje del agente con adjunto (foto, documento, audio) y lo guarda en la BD.
    /// </summary>
    Task<CrmEnvioMensajeResultado> EnviarMensajeAgenteConMediaAsync(
        int ticketNumero,
        string texto,
        int agenteNumero,
        byte[] mediaBytes,
        string fileName,
        string tipomediaNombre,
        bool notaInterna = false,
        string? replyToPlatformMessageId = null,
        string? aliasForzado = null);

    /// <summary>
    /// Sets the ticket's agent directly, with no returned result.
    /// </summary>
    Task AsignarAgenteAsync(int ticketNumero, int agenteNumero);

    /// <summary>
    /// Hands the ticket to agenteDestino with an optional note. The returned string is the outcome
    /// for the caller.
    /// </summary>
    Task<string> DelegarTicketAsync(int ticketNumero, int agenteDestino, string? nota = null);

    /// <summary>
    /// Claims the ticket for agenteNumero only when it is free. The returned string reports the
    /// outcome.
    /// </summary>
    Task<string> ReclamarSiLibreAsync(int ticketNumero, int agenteNumero);

    /// <summary>
    /// motivo is optional.
    /// </summary>
    Task CambiarEstadoTicketAsync(int ticketNumero, int nuevoEstado, string? motivo = null);

    Task EliminarTicketAsync(int ticketNumero);

    /// <summary>
    /// A null prioridad is accepted.
    /// </summary>
    Task CambiarPrioridadAsync(int ticketNumero, int? prioridad);

    /// <summary>
    /// Null when the ticket has no account under that alias.
    /// </summary>
    Task<int?> ObtenerCuentaDelTicketAsync(string alias, int ticketNumero);

    /// <summary>
    /// Validates the agent of the current session.
    /// </summary>
    Task<AgenteValidacionDTO> ValidarAgenteActualAsync();

    /// <summary>
    /// Devuelve el ticket de chat de la cuenta y si lo acaba de crear.
    /// </summary>
    Task<(int TicketNumero, bool Creado)> ObtenerOCrearTicketDeChatAsync(
        string alias,
        int cuentaId,
        int agenteNumero,
        string nombreContacto,
        string? canal = null,
        string? origen = null,
        CrmTriageDTO? clasificacion = null,
        string? conversacionId = null,
        string? contactoRed = null);

    /// <summary>
    /// Registra un mensaje del historial en el ticket sin generar respuesta automática.
    /// </summary>
    Task RegistrarMensajeHistoricoAsync(
        string alias,
        int ticketNumero,
        string texto,
        int cuentaId,
        bool esDelAgente,
        int? agenteNumero,
        DateTime? fechaHora,
        string? platformMessageId = null,
        string? replyToPlatformMessageId = null,
        string? idProveedor = null,
        MediaPendienteCrm? media = null,
        string? nombreArchivo = null);

    /// <summary>
    /// Actualiza el título, la descripción y el motivo de un ticket existente.
    /// </summary>
    Task ActualizarTicketInfoAsync(string alias, int ticketNumero, string titulo, string descripcion, int? motivo);

    /// <summary>
    /// Busca cuentas por texto parcial para mostrar en la agenda.
    /// </summary>
    Task<List<CuentaAgendaItemDTO>> BuscarCuentasParaAgendarAsync(string texto);

    /// <summary>
    /// Searches accounts by partial text so one can be linked to a ticket.
    /// </summary>
    Task<List<CuentaAgendaItemDTO>> BuscarParaTicketAsync(string texto);

    /// <summary>
    /// Lists the contacts under one company account.
    /// </summary>
    Task<List<CuentaAgendaItemDTO>> ContactosDeEmpresaAsync(int empresa);

    /// <summary>
    /// El agente toma el ticket como agente IA si está disponible.
    /// Retorna false si ya fue tomado por otro.
    /// </summary>
    Task<bool> TomarComoAgenteIAAsync(string alias, int ticketNumero, int agenteCrm);

    /// <summary>
    /// Libera el ticket del agente IA.
    /// </summary>
    Task SoltarAgenteIAAsync(string alias, int ticketNumero, int agenteCrm);

    /// <summary>
    /// Envía un mensaje del agente IA.
    /// </summary>
    Task<CrmEnvioMensajeResultado> EnviarMensajeDeAgenteIAAsync(
        string alias,
        int ticketNumero,
        string texto,
        int agenteCrm,
        bool notaInterna);

    /// <summary>
    /// Crea un nuevo contacto. Retorna numint del contacto creado.
    /// </summary>
    Task<int> CrearContactoAsync(string nombre, string telefono);

    /// <summary>
    /// Vincula un contacto a una cuenta/empresa existente.
    /// Retorna el numint de la empresa a la que quedó asociado.
    /// </summary>
    Task<int> VincularContactoAEmpresaAsync(int contactoNumint, int empresaNumint, string telefono, string nombreContacto, string? nombreNuevaCuenta = null, string? aliasForzado = null);

    /// <summary>
    /// Devuelve el numero del agente CRM que usan los canales WhatsApp.
    /// </summary>
    int ObtenerAgenteCanalWhatsAppId();

    /// <summary>
    /// alias is optional, for callers that run without a session.
    /// </summary>
    Task GuardarTranscripcionMensajeAsync(int detalleNumero, string transcripcion, string? alias = null);
}
