/*
 * Handles CRM ticket work for one tenant alias at a time. Each public method gets the alias either
 * from the signed-in HTTP user or from a parameter, opens a short-lived database context for that
 * alias through the factory, and disposes it on return. Every ticket-creation path ends in
 * CrearTicketInternoAsync. The WhatsApp path first checks the phone, links the contact and the
 * chat to a person, creates the ticket under that person, and then sends the opening message.
 * Contact lookup tries several digit variants of a phone, and creation runs under a per-alias lock
 * with a second lookup before inserting.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using SabioAPI.Interfaces.CRM;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        private const int EmpresaIndefinidaId = 9999;
        private const string NombreTipoContacto = "Contacto";
        private const string NombreMotivoSinAsignar = "Sin asignar";
        private const short MovimientoDelegacion = 2;

        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Both media dependencies can hold null, because the constructor parameters are nullable.
        /// </summary>
        private readonly ICrmMediaStorageService? _mediaStorage;
        private readonly ICrmMediaUrlSigner? _mediaUrlSigner;

        /// <summary>
        /// Also used as the maximum length when a contact name is written in
        /// ActualizarNombreGenericoAsync.
        /// </summary>
        private const int TopeBusqueda = 100;
        private const string CanalMail = "Mail";
        private const string CanalMiCuentaIbis = "MiCuenta";
        private const string CanalWhatsApp = "WhatsApp";

        public CRMTicketsService(
            ISabioDbContextFactory dbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            IServiceProvider serviceProvider,
            ICrmMediaStorageService? mediaStorage,
            ICrmMediaUrlSigner? mediaUrlSigner)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
            _configuration = configuration;
            // Used to resolve the chat-link store at call time; GetService returns null when it is
            // not registered, and the null-conditional call then skips the link.
            _serviceProvider = serviceProvider;
            _mediaStorage = mediaStorage;
            _mediaUrlSigner = mediaUrlSigner;
        }

        /// <summary>
        /// Números de los tickets a cargo del agente actual, todavía no cerrados, que están esperando respuesta.
        /// </summary>
        public async Task<List<int>> ObtenerSinResponderAsync()
        {
            // A missing alias or a user who is not a valid agent gives an empty list rather than
            // an error.
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return new List<int>();

            var agente = await ValidarAgenteActualAsync();
            if (agente is null)
                return new List<int>();

            using var db = _dbContextFactory.CreateDbContext(alias);

            // Closed-state numbers for this alias; relations in any of them are excluded from the
            // pending query.
            var cerrados = await ObtenerEstadosCerradosAsync(db, alias);

            // Los que todavía están a cargo del propio agente y no llegaron a un estado cerrado
            // son los que están esperando una respuesta suya.
            var queryPendientes = db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Agente == agente.AgenteNumero && !cerrados.Contains(r.Estado));

            // The pending relations go, with the AI agent id, to ObtenerTodosInternoAsync, and
            // only tickets flagged EsperaRespuesta are returned, as numbers.
            var tickets = await ObtenerTodosInternoAsync(db, ObtenerAgenteIAId(), queryPendientes);

            return tickets
                .Where(t => t.EsperaRespuesta)
                .Select(t => t.Numero)
                .ToList();
        }

        public async Task<CrmDashboardStatsDTO> ObtenerEstadisticasAsync()
        {
            // A missing alias is logged as a warning and gives empty stats; any other exception is
            // logged and rethrown with `throw`, which keeps the original stack trace.
            try
            {
                var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("CRMTicketsService.ObtenerEstadisticas: no se pudo obtener el alias");
                    return new CrmDashboardStatsDTO();
                }

                using var db = _dbContextFactory.CreateDbContext(alias);
                return await ObtenerEstadisticasInternoAsync(db, alias);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener estadísticas CRM");
                throw;
            }
        }

        public async Task<int> CrearTicketAsync(CrearTicketRequestDTO dto)
        {
            // Unlike the read methods, creation throws when the alias cannot be resolved.
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            using var db = _dbContextFactory.CreateDbContext(alias);
            var aliasTicket = _httpContextAccessor.HttpContext?.User.GetAlias();

            // Runs on the same context and DTO before creation, so anything it sets on dto is seen
            // by CrearTicketInternoAsync.
            await AplicarContactoAsync(db, dto);

            return await CrearTicketInternoAsync(db, dto, aliasTicket);
        }

        /// <summary>
        /// For callers without an HTTP user: the alias is supplied directly, and
        /// AplicarContactoAsync is not applied.
        /// </summary>
        public async Task<int> CrearTicketConAliasAsync(CrearTicketRequestDTO dto, string alias)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);
            return await CrearTicketInternoAsync(db, dto, alias);
        }

        public async Task<(int TicketNumero, CrmEnvioMensajeResultado Envio)> CrearTicketYEscribirPorWhatsAppAsync(CrearTicketRequestDTO dto)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            // ParaEnviar yields null for an unusable number, which turns into an exception whose
            // message gives the expected format.
            var telefono = Services.WhatsApp.TelefonoWhatsApp.ParaEnviar(dto.TelefonoWhatsApp)
                ?? throw new InvalidOperationException("El número de WhatsApp no es válido: poné la característica, por ejemplo 351 555 1234.");

            // The ticket must go to a real agent: a number of zero or less, or a channel agent, is
            // rejected before anything is written.
            if (dto.Agente <= 0 || EsAgenteCanal(dto.Agente))
                throw new InvalidOperationException("Para escribirle por WhatsApp, el ticket tiene que quedar a tu nombre.");

            // El contacto al que se le escribe queda vinculado a la cuenta indicada.
            var personaNumero = await VincularContactoAEmpresaAsync(dto.Contacto ?? 0, dto.Cuenta, telefono, null, null, alias);

            // El chat de ese teléfono queda fijado a esa persona y el ticket se arma bajo ella.
            _serviceProvider.GetService<Services.WhatsApp.IVinculoChatCuentaStore>()
                ?.Vincular(alias, Services.WhatsApp.TelefonoWhatsApp.Canonizar(telefono), personaNumero);

            // The caller's DTO is changed in place: the account becomes the linked person, and
            // SinAvisos is forced on before creation.
            dto.Cuenta = personaNumero;
            dto.SinAvisos = true;

            using var db = _dbContextFactory.CreateDbContext(alias);

            var numero = await CrearTicketInternoAsync(db, dto, alias);

            // Smallest detail number across the new ticket's movements, or 0 when there are none;
            // it is passed to MandarAlContactoAsync as the detail argument.
            var detalle = await db.Crm_Mov_Relaciones.AsNoTracking()
                .Where(m => m.Relacion == numero)
                .Join(
                    db.Crm_Det_Mov_Relaciones.AsNoTracking(),
                    m => m.Numero,
                    d => d.Movrelacion,
                    (m, d) => d.Numero)
                .MinAsync(n => (int?)n) ?? 0;

            // Name of the responsible agent, or null when no agent has that number.
            var responsable = await db.Crm_Agentes.AsNoTracking()
                .Where(a => a.Numero == dto.Agente)
                .Select(a => a.Nombre)
                .FirstOrDefaultAsync();

            // Only the second part of the split is used, as the sidecar; the full MensajeInicial
            // is still passed as the message.
            var (_, sidecar) = FirebirdIso88591Text.SepararSidecar(dto.MensajeInicial);
            var envio = await MandarAlContactoAsync(
                db, alias, numero, personaNumero, dto.Agente, responsable, dto.MensajeInicial, detalle,
                sidecar, null, null, comoAgenteHumano: true);

            return (numero, envio);
        }

        public async Task<List<CrmOpcionDTO>> ObtenerMotivosAsync(string alias, int? tipoRelacion = null)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);

            var query = db.Crm_Motivos.AsNoTracking().AsQueryable();
            // With no tipoRelacion, motives of every relation type are returned.
            if (tipoRelacion.HasValue)
                query = query.Where(m => m.Tiporelacion == tipoRelacion.Value);

            return await query
                .OrderBy(m => m.Numero)
                .Select(m => new CrmOpcionDTO
                {
                    Numero = m.Numero,
                    Nombre = m.Nombre,
                    Tiporelacion = m.Tiporelacion
                })
                .ToListAsync();
        }

        public async Task<List<CrmOpcionDTO>> ObtenerTiposRelacionAsync(string alias)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);

            return await db.Crm_Tipo_Relaciones.AsNoTracking()
                .OrderBy(t => t.Numero)
                .Select(t => new CrmOpcionDTO
                {
                    Numero = t.Numero,
                    Nombre = t.Nombre
                })
                .ToListAsync();
        }

        public async Task<List<CrmOpcionDTO>> ObtenerEstadosAsync(string alias, int? tipoRelacion = null)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);

            var query = db.Crm_Estados.AsNoTracking().AsQueryable();
            // Same filter rule as the motives: null returns every state.
            if (tipoRelacion.HasValue)
                query = query.Where(e => e.Tiporelacion == tipoRelacion.Value);

            return await query
                .OrderBy(e => e.Numero)
                .Select(e => new CrmOpcionDTO
                {
                    Numero = e.Numero,
                    Nombre = e.Nombre,
                    Tiporelacion = e.Tiporelacion
                })
                .ToListAsync();
        }

        public async Task<List<CrmOpcionDTO>> ObtenerAgentesAsync(string alias)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);
            // The AI agent is left out of the selectable agents, and the list is ordered by name.
            var agenteIAId = ObtenerAgenteIAId();

            return await db.Crm_Agentes.AsNoTracking()
                .Where(a => a.Numero != agenteIAId)
                .OrderBy(a => a.Nombre)
                .Select(a => new CrmOpcionDTO
                {
                    Numero = a.Numero,
                    Nombre = a.Nombre
                })
                .ToListAsync();
        }

        /// <summary>
        /// Busca una cuenta de tipo Contacto por número de teléfono.
        /// Si existe y su nombre es genérico, lo actualiza; si no existe, la crea.
        /// </summary>
        public async Task<int> BuscarOCrearCuentaContactoAsync(string alias, string telefono, string nombreContacto)
        {
            using var db = _dbContextFactory.CreateDbContext(alias);

            short tipoContacto;
            // Resolving the contact type inside the per-alias lock serialises it with other
            // callers that take the same lock for this alias.
            using (await CrmNumeracionCandado.TomarAsync(alias))
                tipoContacto = await AsegurarTipoContactoExisteAsync(db);

            // La búsqueda inicial no toma el candado.
            var existente = await BuscarCuentaContactoPorTelefonoAsync(db, telefono, tipoContacto);
            // A match found without the lock only has its name refreshed when the current name is
            // generic.
            if (existente != 0)
                return await ActualizarNombreGenericoAsync(db, existente, nombreContacto);

            // Verificar otra vez adentro del candado evita duplicados.
            using (await CrmNumeracionCandado.TomarAsync(alias))
            {
                var existenteConCandado = await BuscarCuentaContactoPorTelefonoAsync(db, telefono, tipoContacto);
                // A match found only on the re-check is returned without the name refresh done at
                // the earlier match.
                if (existenteConCandado != 0) return existenteConCandado;

                return await CrearCuentaPersonaContactoAsync(db, telefono, nombreContacto, tipoContacto, true);
            }
        }

        /// <summary>
        /// Returns cuentaId in every case. It writes only when the stored name is blank or starts
        /// with "WhatsApp - ", and then stores the new name cut to 100 characters. A blank new
        /// name, a missing account or a real name leaves the record untouched.
        /// </summary>
        private static async Task<int> ActualizarNombreGenericoAsync(SabioDbContext.SabioDbContext db, int cuentaId, string nombreContacto)
        {
            if (string.IsNullOrWhiteSpace(nombreContacto))
                return cuentaId;

            var cuenta = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == cuentaId);
            if (cuenta is null)
                return cuentaId;

            var nombreActualEsGenerico = string.IsNullOrWhiteSpace(cuenta.Nombre) ||
                cuenta.Nombre.StartsWith("WhatsApp - ", StringComparison.OrdinalIgnoreCase);
            if (!nombreActualEsGenerico)
                return cuentaId;

            cuenta.Nombre = Recortar(nombreContacto, TopeBusqueda);
            await db.SaveChangesAsync();
            return cuentaId;
        }

        private static async Task<int> BuscarCuentaContactoPorTelefonoAsync(SabioDbContext.SabioDbContext db, string telefono, short tipoContacto)
        {
            // Zero means "not found" here and for the callers, so a blank phone or a zero type
            // ends the search at once.
            if (string.IsNullOrWhiteSpace(telefono) || tipoContacto == 0) return 0;
            var variantes = ObtenerVariantesBusquedaTelefono(telefono);

            // Variants are tried in list order and the first account whose Movil or Telefo
            // contains one wins, so the full digit string is tried before the shorter cores.
            foreach (var variante in variantes)
            {
                if (string.IsNullOrEmpty(variante)) continue;
                var encontrado = await db.Cuentas
                    .Where(c => c.Tipo == tipoContacto &&
                        ((c.Movil != null && c.Movil.Contains(variante)) ||
                         (c.Telefo != null && c.Telefo.Contains(variante))))
                    .Select(c => c.Numint)
                    .FirstOrDefaultAsync();
                if (encontrado != 0) return encontrado;
            }

            // When no substring match turns up, the same variant list is handed to
            // BuscarNumintPorVariantesTelefonoAsync as a second strategy.
            return await BuscarNumintPorVariantesTelefonoAsync(tipoContacto, db, variantes);
        }

        /// <summary>
        /// Genera variantes para búsqueda en BD evitando el falso positivo de "549" + número corto.
        /// </summary>
        private static List<string> ObtenerVariantesBusquedaTelefono(string telefono)
        {
            var digitos = new string(telefono.Where(char.IsDigit).ToArray());
            // Input with no digits returns only the trimmed text, and skips the length filter at
            // the end.
            if (string.IsNullOrEmpty(digitos)) return new List<string> { telefono.Trim() };

            // A number written with '+' and a country code other than 54 is searched only as its
            // plain digits.
            if (telefono.TrimStart().StartsWith('+') && !digitos.StartsWith("54", StringComparison.Ordinal))
                return new List<string> { digitos };

            var variantes = new List<string> { digitos };

            var core = digitos;
            // The length guard keeps short numbers whole. For example, "+54 9 351 555-1234" gives
            // digits "5493515551234" (13 long), so core is "3515551234", while "5491234" (7 long)
            // is not stripped.
            if (digitos.StartsWith("549") && digitos.Length > 10)
                core = digitos[3..];
            else if (digitos.StartsWith("54") && digitos.Length > 10)
                core = digitos[2..];

            if (core != digitos && !variantes.Contains(core))
                variantes.Add(core);

            // A leading 0 is dropped only when the core is longer than 9 digits, so a short core
            // keeps its zero.
            var sinCeroInicial = core.StartsWith("0") && core.Length > 9 ? core[1..] : core;
            if (sinCeroInicial != core && !variantes.Contains(sinCeroInicial))
                variantes.Add(sinCeroInicial);

            // For the example, core "3515551234" adds "03515551234", giving the variants
            // 5493515551234, 3515551234 and 03515551234.
            var conCero = core.StartsWith("0") ? core : "0" + core;
            if (conCero != digitos && !variantes.Contains(conCero))
                variantes.Add(conCero);

            // Variants under 8 digits are dropped so that short fragments don't match unrelated
            // numbers through Contains; an input that yields only short variants returns an empty
            // list.
            return variantes
                .Where(v => v.Length >= 8)
                .Distinct()
                .ToList();
        }

    }
}
