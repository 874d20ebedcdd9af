/*
 * Part of the mail service contract. It covers connecting accounts, handling the code, state and
 * error return parameters, shared mailboxes, folders, messages, actions, sending, sorting and
 * intake of incoming notices. Request-style members name a mailbox by a buzon string. Members used
 * with an explicit alias and usuario work for a given user. Some results are tuples that pair data
 * with an error instead of a single DTO.
 */
using System.Text.Json.Nodes;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Agenda.Mail
{
    public partial interface IAgendaMailService
    {
        Task<MailCuentasDTO> CuentasAsync();
        /// <summary>
        /// When google is omitted it defaults to false.
        /// </summary>
        Task<MailConectarDTO> ConectarAsync(string urlApi, string volver, string cuenta, bool compartidos, bool google = false);
        Task<AgendaVideoVuelta> VolverAsync(JsonObject datos, string code, string state, string error, string urlApi);
        /// <summary>
        /// Returns a tuple: ok reports the outcome and error carries a message string.
        /// </summary>
        Task<(bool ok, string error)> GuardarConexionAsync(AgendaConexionPendiente conexion);
        Task<MailCuentasDTO> DesconectarAsync(string cuenta);
        Task<MailCuentasDTO> AgregarCompartidoAsync(string cuenta, string direccion);
        Task<MailCuentasDTO> QuitarCompartidoAsync(string cuenta, string direccion);
        Task<MailCarpetasDTO> CarpetasAsync(string buzon, CancellationToken ct);
        /// <summary>
        /// Filtering is split across foco, buscar, a MailFiltro and an optional etiqueta. Because
        /// etiqueta defaults to null, callers can leave it out.
        /// </summary>
        Task<MailListaDTO> MensajesAsync(string buzon, string carpeta, string foco, string buscar,
            MailFiltro filtro, string siguiente, CancellationToken ct, string? etiqueta = null);
        /// <summary>
        /// May return null. All three bool options default to true, so a caller must pass false to
        /// turn any of them off.
        /// </summary>
        Task<MailHiloDTO?> HiloAsync(string buzon, string mensaje, CancellationToken ct,
            bool marcarLeido = true, bool conImagenes = true, bool bajarIncrustadas = true);
        /// <summary>
        /// Returns the bytes with a type and a name. A null return means no tuple at all.
        /// </summary>
        Task<(byte[] Contenido, string Tipo, string Nombre)?> AdjuntoAsync(string buzon, string mensaje, string adjunto, CancellationToken ct);
        Task<ResponseModelDTO> AccionAsync(MailAccionRequestDTO request, CancellationToken ct);
        /// <summary>
        /// Returns the data and an ErrorModelDTO side by side in one tuple.
        /// </summary>
        Task<(MailRemitentes Datos, ErrorModelDTO Error)> RemitentesAsync(string buzon, CancellationToken ct);
        Task<MailListaDTO> BuscarKqlAsync(string buzon, string kql, CancellationToken ct);
        Task<MailContactosDTO> ContactosAsync(string texto, CancellationToken ct);
        Task<MailContactosDTO> SugerenciasAsync(string texto, bool sinBuzon, CancellationToken ct);
        Task<MailListaDTO> EsperandoAsync(string buzon, CancellationToken ct);
        Task<MailOrdenarDTO> OrdenarAsync(MailOrdenarRequestDTO request, CancellationToken ct);
        Task<ResponseModelDTO> OrdenAutoAsync(MailOrdenAutoRequestDTO request);
        Task<ResponseModelDTO> EtiquetarAsync(MailEtiquetarRequestDTO request, CancellationToken ct);
        Task<MailOrdenEstado> OrdenEstadoAsync(string alias, int usuario, string buzon);
        Task<List<int>> UsuariosConOrdenAutoAsync(string alias, CancellationToken ct);
        Task<List<string>> BuzonesConOrdenAutoAsync(string alias, int usuario);
        Task<List<MailParaOrdenar>> ParaOrdenarAsync(string alias, int usuario, string buzon,
            IReadOnlyCollection<string> ids, CancellationToken ct);
        /// <summary>
        /// Takes the alias, user and buzon explicitly, with the list of MailDecision items, and
        /// returns an int.
        /// </summary>
        Task<int> AplicarDecisionesAsync(string alias, int usuario, string buzon,
            IReadOnlyList<MailDecision> decisiones, CancellationToken ct);
        Task<int> NoLeidosPrioritariosAsync(string alias, int usuario, CancellationToken ct);
        Task MantenerEnVivoAsync(string alias, int usuario, CancellationToken ct);
        Task<MailEnviarDTO> EnviarAsync(MailEnviarRequestDTO request, CancellationToken ct);
        Task<MailNovedadesDTO> NovedadesAsync(DateTime desdeUtc, CancellationToken ct);
        Task<MailCuentasDTO> FirmaAsync(string cuenta, string html);
        Task<MailQuienDTO> QuienAsync(string direccion);
        Task<bool> PuedeVerCuentasAsync(CancellationToken ct);
        Task<bool> EnVivoAsync(string urlApi, CancellationToken ct);
        /// <summary>
        /// conOyentes defaults to true and comes after the token, so it has to be passed by
        /// position after ct or by name.
        /// </summary>
        Task<List<MailEventoDTO>> AvisosAsync(string alias, int usuario, IReadOnlyList<JsonNode> avisos, CancellationToken ct, bool conOyentes = true);
        /// <summary>
        /// Gmail variant: it takes an account string and a ulong historial in place of a list of
        /// JsonNode notices.
        /// </summary>
        Task<List<MailEventoDTO>> AvisosGmailAsync(string alias, int usuario, string cuenta, ulong historial, CancellationToken ct, bool conOyentes = true);
        Task ConocerSuscripcionesAsync(string alias, int usuario);
        Task<byte[]?> FotoMicrosoftAsync(CancellationToken ct);
        Task<MailLimpiezaDTO> LimpiezaAsync(string buzon, CancellationToken ct);
        Task<MailBajaDTO> DarseDeBajaAsync(MailBajaRequestDTO request, CancellationToken ct);
        Task<MailArchivarRemitenteDTO> ArchivarRemitenteAsync(MailBajaRequestDTO request, CancellationToken ct);
        /// <summary>
        /// Returns an AgendaEnvioCuenta, so callers must handle Incierto as well as Salio and
        /// NoSalio.
        /// </summary>
        Task<AgendaEnvioCuenta> EnviarComoUsuarioAsync(string alias, int usuario, IReadOnlyList<string> para,
            string asunto, string html, IReadOnlyList<MailAdjuntoNuevoDTO> adjuntos, CancellationToken ct);
    }
}
