using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        /// <summary>Un candado por alias para buscar y crear el ticket de chat de a uno.</summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _candadosTicketChat = new();
        /// <summary>Resuelve el agente del usuario actual (1:1 por patrón UserId=Crm_Agentes.Usuario, guardado en el JWT).</summary>
        private async Task<int> ResolverAgenteActualAsync(SabioDbContext.SabioDbContext db)
        {
            var userIdClaim = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;

            // A missing or non-numeric UserId claim skips the lookup and goes straight to the
            // exception.
            if (int.TryParse(userIdClaim, out var userNumero))
            {
                var agenteUsuario = await db.Crm_Agentes
                    .AsNoTracking()
                    .Where(a => a.Usuario == (short)userNumero)
                    .Select(a => a.Numero)
                    .FirstOrDefaultAsync();

                // Numero 0 is what FirstOrDefault returns when no row matches, so it is read as
                // "no agent". The code then falls through to the exception.
                if (agenteUsuario != 0)
                    return agenteUsuario;
            }

            throw new InvalidOperationException(
                $"El usuario no está registrado como agente CRM. Debe registrarse en CRM_AGENTES antes de interactuar con tickets.");
        }

        // ──────────────────────────────── VALIDACIÓN AGENTE ────────────────────────────────
        public async Task<AgenteValidacionDTO?> ValidarAgenteActualAsync()
        {
            var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return null;

            var userIdClaim = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            
            // This returns null instead of throwing when the alias or claim is missing or the user
            // has no agent row.
            if (!int.TryParse(userIdClaim, out var userNumero))
                return null;

            var db = _dbContextFactory.CreateDbContext(alias);
            try
            {
                var resultado = await db.Crm_Agentes
                    .AsNoTracking()
                    .Where(a => a.Usuario == (short)userNumero)
                    .Select(a => new AgenteValidacionDTO
                    {
                        AgenteNumero = a.Numero,
                        AgenteNombre = a.Nombre,
                        UsuarioNumero = userNumero
                    })
                    .FirstOrDefaultAsync();

                return resultado;
            }
            finally
            {
                db.Dispose();
            }
        }

        // ──────────────────────────────── TICKET DE CHAT (CREAR O REUTILIZAR ABIERTO) ────────────────────────────────

        /// <summary>
        /// Chat CRM: devuelve el ticket abierto de la cuenta o crea uno.
        /// </summary>
        public async Task<(int TicketNumero, bool Creado)> ObtenerOCrearTicketDeChatAsync(string alias, int cuentaId, int agenteNumero, string nombreContacto,
            string? canal = null, string? origen = null, CrmTriageDTO? clasificacion = null,
            string? conversacionId = null, string? contactoRed = null)
        {
            var db = _dbContextFactory.CreateDbContext(alias);
            SemaphoreSlim? candadoChat = null;
            try
            {
                // Las reparaciones previas escriben con el candado.
                using (await CrmNumeracionCandado.TomarAsync(alias))
                {
                    // Both calls can write setup rows, so they run under the same candado as
                    // numbering. This keeps two chats on the same alias from creating them twice.
                    await AsegurarBaseDelCrmAsync(db);
                    await AsegurarAgenteDelCanalAsync(db);
                }

            // Buscar y crear el ticket se hace de a uno por alias.
            var candado = _candadosTicketChat.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
            await candado.WaitAsync();
            candadoChat = candado;

            // Reusar ticket existente: no cerrado
            var cerrados = await ObtenerEstadosCerradosAsync(db, alias);
            // A ticket counts as open when its state is not in the closed set. If the account has
            // several open tickets, the highest number is reused.
            var ticketAbierto = await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Cuenta == cuentaId && !cerrados.Contains(r.Estado))
                .OrderByDescending(r => r.Numero)
                .Select(r => (int?)r.Numero)
                .FirstOrDefaultAsync();

            // The existing ticket is returned without running the opening trigger. Only newly
            // created tickets call DispararAperturaDeChatAsync.
            if (ticketAbierto.HasValue)
            {
                await VincularClicsAsync(db, alias, ticketAbierto.Value, cuentaId, conversacionId, contactoRed);
                return (ticketAbierto.Value, creado: false);
            }

            // No hay ticket abierto: se abre en "Nuevo" (1).
            var estadoNuevo = await db.Crm_Estados.AsNoTracking()
                .Where(e => e.Nombre == "Nuevo")
                .Select(e => e.Numero)
                .FirstOrDefaultAsync();
            // If no state is named "Nuevo", the ticket is created with state 1.
            if (estadoNuevo == 0)
                estadoNuevo = 1;

            int tipo;
            int motivo;
            // Type and reason are resolved under the candado because this call can also write
            // rows.
            using (await CrmNumeracionCandado.TomarAsync(alias))
            {
                (tipo, motivo) = await TipoYMotivoDeChatAsync(db, clasificacion, origen);
            }

            var dto = new CrearTicketRequestDTO
            {
                Titulo = Recortar($"{canal ?? CanalWhatsApp} - {SanitizarTextoFirebird(nombreContacto)}", 250),
                Descripcion = null,
                Cuenta = cuentaId,
                Motivo = motivo,
                Tiporelacion = tipo,
                Estado = estadoNuevo,
                Agente = agenteNumero,
                Canal = CrmCanalClave.Desde(canal) ?? "whatsapp",
                Origen = origen
            };

                var nuevoTicket = await CrearTicketInternoAsync(db, dto, alias);

                await VincularClicsAsync(db, alias, nuevoTicket, cuentaId, conversacionId, contactoRed);

                await DispararAperturaDeChatAsync(alias, nuevoTicket, agenteNumero);

                return (nuevoTicket, creado: true);
            }
            finally
            {
                candadoChat?.Release();
                db.Dispose();
            }
        }

        /// <summary>Vincula los clics de anuncio de la conversación al ticket recién resuelto. Best-effort: un
        /// fallo de atribución no debe reventar el chat, así que se loguea y se sigue.</summary>
        private static async Task VincularClicsAsync(SabioDbContext.SabioDbContext db, string alias, int ticket, int cuenta,
            string? conversacionId, string? contactoRed)
        {
            // With neither a conversation id nor a network contact, there is nothing to match
            // clicks by.
            if (string.IsNullOrWhiteSpace(conversacionId) && string.IsNullOrWhiteSpace(contactoRed))
                return;

            try
            {
                await CrmAnunciosClics.VincularTicketAsync(db, ticket, cuenta, conversacionId, contactoRed);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex,
                    "[CRM-Anuncios] No se pudieron pasar los clics de la conversación {Conversacion} al ticket #{Ticket} ({Alias})",
                    conversacionId, ticket, alias);
            }
        }

        /// <summary>
        /// Inserta un mensaje histórico en un ticket, conservando la fecha original si viene.
        /// Si el mensaje es del agente queda como mensaje del agente con su número; si no, se atribuye a la IA.
        /// </summary>
        public async Task RegistrarMensajeHistoricoAsync(string alias, int ticketNumero, string texto, int cuentaId,
            bool esDelAgente, int? agenteNumero, DateTime? fechaHora, string? platformMessageId = null,
            string? replyToPlatformMessageId = null, string? idProveedor = null,
            MediaPendienteCrm? media = null, string? nombreArchivo = null)
        {
            // An empty or whitespace-only text stores nothing, including any media that came with
            // it.
            if (string.IsNullOrWhiteSpace(texto))
                return;

            var db = _dbContextFactory.CreateDbContext(alias);
            try
            {
                var contactoInfo = await ResolverContactoAsync(db, cuentaId);

                int agente;
                if (esDelAgente)
                {
                    // An agent number of 0 or below counts as absent. In that case the current
                    // user's agent is used, which throws if the user is not registered as one.
                    agente = (agenteNumero.HasValue && agenteNumero.Value > 0)
                        ? agenteNumero.Value
                        : await ResolverAgenteActualAsync(db);
                }
                else
                {
                    agente = ObtenerAgenteIAId();
                }

                var estado = await ResolverEstadoMovimientoAsync(db, ticketNumero);

                // Sin estado resuelto, se usa el 1.
                if (estado <= 0)
                    estado = 1;

                // A missing date falls back to local server time, and the 24-hour check below uses
                // the same clock.
                var fecha = fechaHora ?? DateTime.Now;
                var (textoFb, textoUtf8) =
                    FirebirdIso88591Text.SepararSidecar(texto);

                // Messages without media use type 1. Messages with media use the type resolved
                // from media.Tipomedia.
                var tipomediaId = media is null
                    ? 1 // TIPOSMEDIA.NUMERO = 1 = Mensaje de texto
                    : await ResolverTipomediaAsync(db, media.Tipomedia);

                int nextDet = 0;
                var strategy = db.Database.CreateExecutionStrategy();

                using (await CrmNumeracionCandado.TomarAsync(alias))
                {
                    // Con el candado tomado se vuelve a mirar: un mensaje sólo se mete una vez.
                    if (_mediaStorage.BuscarDetallePorIdMensaje(alias,
                            platformMessageId, idProveedor).HasValue)
                        return;

                    // The execution strategy may run this delegate again on a transient failure.
                    // nextDet and archivoGuardado are reassigned on each attempt, so a retry
                    // starts from a fresh MAX read.
                    await strategy.ExecuteAsync(async () =>
                    {
                        var transaction = await db.Database.BeginTransactionAsync();
                        try
                        {
                            string? archivoGuardado = null;
                            try
                            {
                                // The next movement number is MAX+1 read inside the transaction.
                                // Only the per-alias candado keeps two writers from reading the
                                // same maximum, so this must stay inside the locked block. On an
                                // empty table the result is 1.
                                var lastMovId = await db.Crm_Mov_Relaciones.MaxAsync(m => (int?)m.Numero) ?? 0;
                                var nextMov = lastMovId + 1;

                                db.Crm_Mov_Relaciones.Add(new Crm_Mov_RelacionesModel
                                {
                                    Numero = nextMov,
                                    Relacion = ticketNumero,
                                    Fechahora = fecha,
                                    Estado = estado,
                                    Cuenta = contactoInfo.Cuenta,
                                    Contacto = contactoInfo.Contacto,
                                    Agente = agente,
                                    Origen = nextMov
                                });
                                await db.SaveChangesAsync();

                                // Same MAX+1 rule for the detail number. It is read after the
                                // movement is saved, so the movement and its detail each get their
                                // own sequence.
                                var lastDetId = await db.Crm_Det_Mov_Relaciones.MaxAsync(d => (int?)d.Numero) ?? 0;
                                nextDet = lastDetId + 1;

                                db.Crm_Det_Mov_Relaciones.Add(new Crm_Det_Mov_RelacionesModel
                                {
                                    Numero = nextDet,
                                    Movrelacion = nextMov,
                                    Tipomedia = tipomediaId,
                                    Texto = textoFb,
                                    Archivo = media is null ? null : NombreDeArchivo(nombreArchivo)
                                });
                                await db.SaveChangesAsync();

                                // Guardamos el archivo con el número del detalle.
                                if (media is not null)
                                {
                                    // The file is named after nextDet and written before the
                                    // commit. If anything fails from here on, the catch rolls back
                                    // the rows and deletes the file, so no file is left pointing
                                    // at a detail that doesn't exist.
                                    archivoGuardado = await _mediaStorage.GuardarArchivoAsync(
                                        alias, nextDet, media.Data, media.Extension);
                                }

                                await transaction.CommitAsync();
                                return;
                            }
                            catch
                            {
                                // archivoGuardado stays null when the failure happens before the
                                // file is written. In that case only the rollback has any effect.
                                await transaction.RollbackAsync();
                                BorrarArchivoHuerfano(archivoGuardado);
                                throw;
                            }
                        }
                        finally { await transaction.DisposeAsync(); }
                    });

                    // Los IDs del mensaje se anotan tras el commit.
                    if (nextDet > 0)
                        _mediaStorage.RegistrarIdsMensaje(alias, nextDet, platformMessageId, idProveedor);
                } // candado soltado

                // nextDet stays 0 when the early duplicate return happens. This block only runs
                // for a message that was actually inserted.
                if (nextDet > 0)
                {
                    // Si era la cita de un mensaje anterior, la guardamos.
                    await _mediaStorage.GuardarCitaWhatsAppAsync(alias, nextDet,
                        platformMessageId, replyToPlatformMessageId, textoUtf8);

                    AvisarTicket(alias, ticketNumero);
                    if (!esDelAgente)
                    {
                        // Una nota de voz se convierte en texto.
                        TranscribirSiEsAudio(alias, ticketNumero, nextDet, media?.Tipomedia, media?.Data);

                        // Los mensajes de más de 24 horas no se leen como comprobante.
                        if (!(fechaHora.HasValue && fechaHora.Value <= DateTime.Now.AddHours(-24)))
                            LeerSiEsComprobante(alias, ticketNumero, nextDet, media?.Tipomedia, media?.Data);
                    }
                }
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>Actualiza título, descripción y motivo de un ticket existente.
        /// Título y motivo solo se sobreescriben si vienen con valor; la descripción se reemplaza siempre.</summary>
        public async Task ActualizarTicketInfoAsync(string alias, int ticketNumero, string? titulo, string? descripcion, int? motivo)
        {
            var db = _dbContextFactory.CreateDbContext(alias);
            try
            {
                var ticket = await db.Crm_Relaciones
                    .FirstOrDefaultAsync(r => r.Numero == ticketNumero)
                    ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");

                // An empty title keeps the current one. A longer title is cut to 250 characters,
                // the same limit used when the ticket is created.
                if (!string.IsNullOrEmpty(titulo))
                    ticket.Titulo = titulo.Length > 250 ? titulo[..250] : titulo;

                // Recortar si excede 1024 (límite Firebird).
                ticket.Descripcion = string.IsNullOrWhiteSpace(descripcion)
                    ? null
                    : (descripcion.Length > 1024
                        ? descripcion[..1024]
                        : descripcion);

                // A reason of 0 or below keeps the current reason.
                if (motivo.HasValue && motivo.Value > 0)
                    ticket.Motivo = motivo.Value;

                await db.SaveChangesAsync();
                AvisarTicket(alias, ticketNumero);
            }
            finally
            {
                db.Dispose();
            }
        }

        private static async Task<bool> EsCuentaPersonaDeChatAsync(SabioDbContext.SabioDbContext db, int contactoNumint, int empresaNumint)
        {
            // The sender can't be used as its own person account when it is empty, when it is the
            // undefined company, or when it is the chosen company itself.
            if (contactoNumint <= 0 || contactoNumint == EmpresaIndefinidaId || contactoNumint == empresaNumint)
                return false;

            var existe = await db.Cuentas
                .AsNoTracking()
                .AnyAsync(c => c.Numint == contactoNumint);

            if (!existe)
                return false;

            var yaEsContactoDeOtraEmpresa = await db.Crm_Contactos
                .AsNoTracking()
                .AnyAsync(c => c.Cuenta == contactoNumint && c.Contacto != contactoNumint);

            // An account already listed as a contact under another account is not taken as a
            // chat-only person. In that case the caller looks the person up by phone instead.
            return !yaEsContactoDeOtraEmpresa;
        }

        // ──────────────────────────────── RESOLVER CONTACTO A UN TICKET ────────────────────────────────

        /// <summary>
        /// Si el request trae Contacto, lo valida como directorio de la cuenta elegida
        /// y el ticket pasa a la cuenta del contacto.
        /// </summary>
        private static async Task AplicarContactoAsync(SabioDbContext.SabioDbContext db, CrearTicketRequestDTO dto)
        {
            // No contact, a non-positive one, or the account itself leaves dto.Cuenta unchanged.
            if (dto.Contacto is null || dto.Contacto <= 0 || dto.Contacto == dto.Cuenta)
                return;

            var existe = await db.Crm_Contactos
                .AsNoTracking()
                .AnyAsync(c => c.Cuenta == dto.Cuenta && c.Contacto == dto.Contacto);

            if (!existe)
                throw new InvalidOperationException("Ese contacto no está agendado en la cuenta elegida.");

            // After validation, the ticket belongs to the contact's own account, not the company
            // that lists it.
            dto.Cuenta = dto.Contacto.Value;
        }

        // ──────────────────────────────── CREAR CONTACTO ────────────────────────────────

        /// <summary>
        /// Crea un contacto-persona con el tipo de contacto del CRM.
        /// </summary>
        public async Task<int> CrearContactoAsync(string nombre, string telefono)
        {
            var alias = _httpContextAccessor.HttpContext?.User?.GetAlias();

            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            var db = _dbContextFactory.CreateDbContext(alias);
            try
            {
                var tipoContacto = await AsegurarTipoContactoExisteAsync(db);
                return await CrearCuentaPersonaContactoAsync(db, telefono, nombre, tipoContacto, true);
            }
            finally
            {
                db.Dispose();
            }
        }

        /// <summary>
        /// Agenda al remitente del chat como contacto de la empresa elegida y cuelga el ticket de ella.
        /// Sin empresa (vacía o la 9999 "sin definir") se crea una desde el nombre indicado.
        /// <paramref name="aliasForzado"/>: cuando se llama desde un sistema externo, el alias de la
        /// empresa viene con cada pedido y no hay usuario logueado que lo lea del token.
        /// </summary>
        public async Task<int> VincularContactoAEmpresaAsync(int contactoNumint, int empresaNumint, string telefono, string nombreContacto, string? nombreNuevaCuenta = null, string? aliasForzado = null)
        {
            var alias = aliasForzado ?? _httpContextAccessor.HttpContext?.User?.GetAlias();

            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            var db = _dbContextFactory.CreateDbContext(alias);
            try
            {
                var tipoContacto = await AsegurarTipoContactoExisteAsync(db);

                // Sin cuenta de empresa (vacía o la 9999 "sin definir"): la empresa nace desde el
                // nombre que se escribió. Se resuelve aquí, antes de elegir persona.
                if (empresaNumint <= 0 || empresaNumint == EmpresaIndefinidaId)
                    empresaNumint = await CrearCuentaEmpresaDesdeCeroAsync(db, nombreNuevaCuenta ?? string.Empty);
                // This check runs again after creation, because CrearCuentaEmpresaDesdeCeroAsync
                // may still return 0 or the undefined id.
                if (empresaNumint <= 0 || empresaNumint == EmpresaIndefinidaId)
                    throw new InvalidOperationException("Elegí una cuenta real para agendar el contacto.");

                // 1) Si el contacto del ticket es una cuenta-persona propia del chat, se usa tal cual;
                //    si no, se busca por teléfono o se crea.
                var esCuentaPersonaDeChat = await EsCuentaPersonaDeChatAsync(db, contactoNumint, empresaNumint);

                // A sender that fails the chat-person test is resolved by phone first, and only
                // created when no match is found.
                var persona = esCuentaPersonaDeChat ? contactoNumint : 0;

                if (persona == 0)
                    persona = await BuscarCuentaContactoPorTelefonoAsync(db, telefono, tipoContacto);

                if (persona == 0)
                    persona = await CrearCuentaPersonaContactoAsync(db, telefono, nombreContacto, tipoContacto, false);

                if (persona <= 0)
                    throw new InvalidOperationException("No se pudo resolver la cuenta-persona del contacto. Hace falta el teléfono.");

                // A phone lookup can land on the company account itself, so that case is rejected
                // here.
                if (persona == empresaNumint)
                    throw new InvalidOperationException("La empresa no puede ser el mismo contacto.");

                var empresaExiste = await db.Cuentas
                    .AsNoTracking()
                    .AnyAsync(c => c.Numint == empresaNumint);

                if (!empresaExiste)
                    throw new InvalidOperationException("No se encontró la empresa elegida.");

                // 2) Si la persona ya está agendada en la empresa, no hay nada más que hacer.
                var yaEsDeLaEmpresa = await db.Crm_Contactos
                    .AsNoTracking()
                    .AnyAsync(c => c.Cuenta == empresaNumint && c.Contacto == persona);

                // The method returns early so the same company and person pair is never added to
                // the directory twice.
                if (yaEsDeLaEmpresa)
                    return persona;

                // 3) Directorio de la empresa: se agenda a la persona con el rol por defecto.
                var rol = await RolPorDefectoAsync(db);
                db.Crm_Contactos.Add(new Crm_ContactosModel
                {
                    Cuenta = empresaNumint,
                    Contacto = persona,
                    Rol = rol
                });
                await db.SaveChangesAsync();

                return persona;
            }
            finally
            {
                db.Dispose();
            }
        }
    }
}
