/*
 * The service behind the Agenda automation screen. ObtenerAsync assembles what the screen shows
 * the signed-in user: templates, visible automations, mailboxes, WhatsApp state, and assignable
 * users and branches. EntradasInformeAsync lists the inputs a report template asks for, and
 * GuardarAsync validates and stores one automation. Each public method first resolves the company
 * alias and user number from the request context, reports problems through Fallar with an error
 * DTO instead of throwing, and logs unexpected exceptions with Registrar. An automation is a
 * Parametros row whose whole configuration is JSON in Memo1, with its on/off flag in Boole1 and
 * its design or report number in Numer1.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
    {
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISistemaConfigService _sistemaConfig;
        /// <summary>
        /// Every registered action. ObtenerAsync walks all of them to build the template catalog,
        /// and EntradasInformeAsync takes the first AccionEnvioInforme among them.
        /// </summary>
        private readonly IEnumerable<IAutomatizacionAccion> _acciones;
        private readonly IAutomatizacionEnvio _envio;
        private readonly AutomatizacionAudiencias _audiencias;
        private readonly AutomatizacionConsultas _consultas;
        private readonly IUseCaseEventLogService _auditoria;
        private readonly ISelrovikWhatsAppAvisos _whatsApp;
        private readonly IConfiguration _configuration;
        private readonly IAutomatizacionEncargos _encargos;
        private readonly IGestionUsuariosService _gestionUsuarios;
        private readonly RalbeTiaChatHistorialStore _chats;
        private readonly IAgendaMailService _mailAgenda;
        private readonly AutomatizacionEscuchas _escuchas;
        /// <summary>
        /// Optional dependency: the constructor defaults it to null, so the service can still be
        /// built when nothing is registered for it.
        /// </summary>
        private readonly IAutomatizacionSelrovik? _selrovik;

        internal const string PrefijoAutomatizacion = "AUTOM";
        /// <summary>
        /// Codes starting with this prefix mark sends scheduled from Cubos OLAP. GuardarAsync keeps
        /// their stored description instead of overwriting it with the automation title.
        /// </summary>
        internal const string PrefijoCubos = "CMAIL";

        /// <summary>
        /// Permission that turns on PuedeEnvioMasivo in ObtenerAsync, which is also the condition
        /// for loading the vendor list.
        /// </summary>
        internal const string PermisoMasivo = "AGEMASIVO";
        internal const string DescripcionPermisoMasivo = "Agenda: envíos a cada cliente, proveedor, vendedor o usuario";

        private const int MaxCandidatosPantalla = 20000;
        private const string CasoAuditoria = "AGENDAAUT";
        private const string MsgAvisarAdmin = "Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.";
        private const string MsgSigueLeyendo = "Los datos del cubo para ese período se siguen leyendo (pasaron dos minutos y medio). La lectura sigue sola: probá de nuevo en un rato y sale enseguida.";
        private const int MaxSaltosPorMinuto = 20;
        private const int DiasDePrueba = 30;
        private const int EventosDePrueba = 300;
        private const int ConsultasDePrueba = 40;

        public const string FormularioMenu = "Automatizacion";
        internal const string PermisoSeguridad = "ABMSEGURI";

        internal const string RamaPorDefecto = "Automatiz";
        private const string EtiquetaRamaPorDefecto = "Automatizaciones";

        private const string MsgSoloEncargos = "Esta empresa no tiene la Agenda: acá sólo hay encargos a Selrovik.";
        private const string MsgSinAgendaSoloApagar = "Esta empresa no tiene la Agenda: esta automatización se puede apagar o borrar, pero no prender ni cambiar.";

        internal const int MaxIntentos = 3;

        private const int AnotarCada = 10;

        private const int MaxFallasSeguidas = 5;

        private const int MaxFallasListadas = 30;

        private const int MaxBytesResumen = 9_437_184;

        public AutomatizacionesService(ISabioDbContextFactory dbFactory, IHttpContextAccessor httpContextAccessor, ISistemaConfigService sistemaConfig, IEnumerable<IAutomatizacionAccion> acciones, IAutomatizacionEnvio envio, AutomatizacionAudiencias audiencias, AutomatizacionConsultas consultas, IUseCaseEventLogService auditoria, ISelrovikWhatsAppAvisos whatsApp, IConfiguration configuration, IAutomatizacionEncargos encargos, IGestionUsuariosService gestionUsuarios, RalbeTiaChatHistorialStore chats, IAgendaMailService mailAgenda, AutomatizacionEscuchas escuchas, IAutomatizacionSelrovik? selrovik = null)
        {
            _dbFactory = dbFactory;
            _httpContextAccessor = httpContextAccessor;
            _sistemaConfig = sistemaConfig;
            _acciones = acciones;
            _envio = envio;
            _audiencias = audiencias;
            _consultas = consultas;
            _auditoria = auditoria;
            _whatsApp = whatsApp;
            _configuration = configuration;
            _encargos = encargos;
            _gestionUsuarios = gestionUsuarios;
            _chats = chats;
            _mailAgenda = mailAgenda;
            _escuchas = escuchas;
            _selrovik = selrovik;
        }

        /// <summary>
        /// Builds the screen model in a fixed order: identity and permissions, the company-level
        /// switches, then the template catalog, then the automations this user may see, and finally
        /// the sorted list. Any exception is logged and turned into a generic error DTO.
        /// </summary>
        public async Task<AutomatizacionesDTO> ObtenerAsync()
        {
            AutomatizacionesDTO dto = new AutomatizacionesDTO();
            try
            {
                (string? alias, short numero) = Contexto();

                // A null alias means the request context could not identify the company. Nothing
                // else is read in that case.
                if (alias == null)
                {
                    return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
                }

                // Runs on every opening, before the user is loaded and before any of the
                // permission checks below.
                await DeclararPermisosAsync(alias);

                AutomatizacionUsuario usuario = await UsuarioAsync(alias, numero);
                bool conAgenda = ConAgenda(alias);
                dto.Usuario = usuario.Numero;
                dto.EsRoot = usuario.EsRoot;
                dto.ConAgenda = conAgenda;

                // Mailboxes are only looked up for companies with the Agenda. Otherwise Buzones
                // and AvisoBuzones keep the DTO's defaults.
                if (conAgenda)
                {
                    (List<string> buzones, string? avisoBuzones) = await BuzonesAsync();
                    dto.Buzones = buzones;
                    dto.AvisoBuzones = avisoBuzones;
                }

                dto.PuedeAsignar = PuedeAsignar(usuario);
                dto.PuedeEscuchar = usuario.Puede(AutomatizacionConsultas.Permiso);

                dto.MiMail = usuario.Email;
                dto.AvisoMail = await _envio.AvisoConfiguracionAsync(alias);

                dto.WhatsAppDisponible = _whatsApp.Disponible(alias);
                dto.WhatsAppVinculado = _whatsApp.Vinculado(alias, usuario.Numero);
                dto.PuedeEnvioMasivo = usuario.Puede(PermisoMasivo);

                // The vendor list is only needed, and only loaded, for users allowed to send to
                // every client, vendor and so on.
                if (dto.PuedeEnvioMasivo)
                {
                    dto.Vendedores = await _audiencias.VendedoresAsync(alias);
                }

                foreach (IAutomatizacionAccion accion in _acciones)
                {
                    // The Selrovik action is listed only when it is available for this company.
                    if (accion is AccionEncargoSelrovik selrovik && !selrovik.Disponible(alias))
                    {
                        continue;
                    }

                    // Sin Agenda sólo queda la de los _encargos.
                    if (accion is not AccionEncargoSelrovik && !conAgenda)
                    {
                        continue;
                    }

                    // Each action describes itself for this user. PuedeMandarAOtros is then worked
                    // out per template code, so the same user may address others with one template
                    // but not with another.
                    AutomatizacionPlantillaDTO descripcion = await accion.CatalogoAsync(alias, usuario);
                    descripcion.PuedeMandarAOtros = PuedeMandarAOtros(usuario, descripcion.Codigo);
                    dto.Plantillas.Add(descripcion);
                }

                // Shared across every MapearAsync call for the rows below, seeded with the current
                // user, so each row can be mapped against an already resolved user by number.
                var usuarios = new Dictionary<int, AutomatizacionUsuario>
                {
                    [usuario.Numero] = usuario
                };

                foreach (Fila fila in await FilasAsync(alias, CancellationToken.None))
                {
                    // Rows the user may not see are skipped silently, so the list only ever holds
                    // automations that pass PuedeVer.
                    if (PuedeVer(usuario, fila.Config))
                    {
                        dto.Automatizaciones.Add(await MapearAsync(alias, fila, usuario, usuarios));
                    }
                }

                if (dto.PuedeAsignar)
                {
                    // Target users and menu branches are loaded only for users who can assign
                    // automations to others.
                    dto.Usuarios = await ObtenerUsuariosDestinoAsync(alias);
                    dto.Ramas = await ListarOpcionesRamas(alias);
                }

                // Las apagadas después de las que andan.
                dto.Automatizaciones = [.. dto.Automatizaciones
                    .OrderBy(a => a.Config.Activo ? 0 : 1)
                    .ThenBy(a => a.Titulo, StringComparer.CurrentCultureIgnoreCase)];

                // Filled last, after the list is complete and sorted.
                dto.CasoDeUsoCubos = await CasoDeUsoCubosAsync(alias, usuario);

                return dto;
            }
            catch (Exception error)
            {
                // The third argument is extra context for the log; there is none here beyond the
                // operation itself.
                Registrar(error, "abrir las automatizaciones", string.Empty);
                return Fallar(dto, CreateGenericError("No se pudieron abrir las automatizaciones. " + MsgAvisarAdmin, error));
            }
        }

        /// <summary>
        /// Builds a throwaway INFORME config for the requested report and asks the report action to
        /// describe it for this user. A non-null NoAplica means the user cannot use that report and
        /// comes back as unauthorized; otherwise the report's inputs are returned.
        /// </summary>
        public async Task<AutomatizacionEntradasDTO> EntradasInformeAsync(int informe)
        {
            var dto = new AutomatizacionEntradasDTO();

            try
            {
                (string? alias, short numero) = Contexto();

                if (alias == null)
                {
                    return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
                }

                // Report inputs belong to the Agenda, so companies without it get the "only
                // commissions" message before any lookup.
                if (!ConAgenda(alias))
                {
                    return Fallar(dto, CreateParameterError(MsgSoloEncargos));
                }

                // Only the first registered report action is used. When none is registered, the
                // template counts as not available.
                AccionEnvioInforme? accion = _acciones.OfType<AccionEnvioInforme>().FirstOrDefault();

                if (accion == null)
                {
                    return Fallar(dto, CreateNotFoundError("La plantilla de informes no está disponible."));
                }

                AutomatizacionUsuario usuario = await UsuarioAsync(alias, numero);
                var config = new AutomatizacionConfigDTO { Plantilla = "INFORME", Informe = informe };
                string? negado = (await accion.DescribirAsync(alias, config, usuario)).NoAplica;

                if (negado != null)
                {
                    return Fallar(dto, CreateUnauthorizedError(negado));
                }

                dto.Entradas = await accion.EntradasAsync(alias, informe);
                return dto;
            }
            catch (Exception error)
            {
                Registrar(error, "leer las entradas de un informe", $"informe N° {informe}");
                return Fallar(dto, CreateGenericError("No se pudieron leer los datos que pide el informe. " + MsgAvisarAdmin, error));
            }
        }

        /// <summary>
        /// Validation runs cheapest first: static rules, template existence, the Agenda gate,
        /// ownership of an existing row, permissions, recipients, event listening, and test runs of
        /// the queries. Only then is the row written. Publishing in the menu, waking the worker and
        /// auditing happen after SaveChangesAsync, so a failure in the menu step leaves the saved
        /// row in place.
        /// </summary>
        public async Task<AutomatizacionRespuestaDTO> GuardarAsync(AutomatizacionGuardarRequestDTO request)
        {
            var dto = new AutomatizacionRespuestaDTO();

            try
            {
                (string? alias, short numero) = Contexto();

                if (alias == null)
                {
                    return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
                }

                // Runs before any database access, so malformed configs are rejected without
                // opening a context.
                AutomatizacionConfigDTO config = Normalizar(request?.Config);
                string? invalido = AutomatizacionReglas.Validar(config);

                if (invalido != null)
                {
                    return Fallar(dto, CreateParameterError(invalido));
                }

                IAutomatizacionAccion? accion = Accion(config.Plantilla);

                if (accion == null)
                {
                    return Fallar(dto, CreateParameterError("Esa plantilla no existe."));
                }

                string? corchos = UnaVezQuePaso(config);

                if (corchos != null)
                {
                    return Fallar(dto, CreateParameterError(corchos));
                }

                // Without the Agenda only SELROVIK templates can be saved. A blank Codigo means a new
                // automation, which gets the "only commissions" message; an existing one gets the
                // "can only be turned off" message.
                if (config.Plantilla != "SELROVIK" && !ConAgenda(alias))
                {
                    return Fallar(dto, CreateParameterError(string.IsNullOrWhiteSpace(request.Codigo) ? MsgSoloEncargos : MsgSinAgendaSoloApagar));
                }

                AutomatizacionUsuario usuario = await UsuarioAsync(alias, numero);

                using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

                // A null or blank code after trimming means a new automation; anything else must
                // match an existing Parametros row.
                string codigo = request.Codigo?.Trim();
                SabioDbContext.ParametrosModel? fila = null;
                Fila? anterior = null;

                if (!string.IsNullOrEmpty(codigo))
                {
                    fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);
                    anterior = fila == null ? null : LeerFila(fila);

                    // A missing row, or one that LeerFila does not turn into an automation, is
                    // reported as deleted so the user reloads.
                    if (anterior == null)
                    {
                        return Fallar(dto, CreateNotFoundError("Esa automatización ya no existe: puede que la hayan borrado. Recargá la agenda."));
                    }

                    // The right to edit is checked against the stored config, not the incoming
                    // one, so a request cannot grant itself access by changing the responsible
                    // user.
                    if (!PuedeUsar(usuario, anterior.Config))
                    {
                        return Fallar(dto, CreateUnauthorizedError(anterior.Config.Responsable > 0 ? "La cambia quien la trabaja, Seguridad o un usuario root." : "La puede cambiar quien la creó (o un usuario root)."));
                    }

                    // A Cubos send stays tied to its design: the template must remain CUBO with
                    // the same Diseno, and it cannot be switched to a one-time send.
                    if (anterior.DeCubos && (config.Plantilla != "CUBO" || config.Diseno != anterior.Config.Diseno))
                    {
                        return Fallar(dto, CreateParameterError("Es el envío de un diseño programado desde Cubos OLAP: el diseño no se cambia. Para mandar otro, duplicala."));
                    }

                    if (anterior.DeCubos && config.Frecuencia == CuboEnvioFrecuencia.UnaVez)
                    {
                        return Fallar(dto, CreateParameterError("Los envíos programados desde Cubos OLAP se repiten: para mandarlo una sola vez, duplicala."));
                    }

                    // The creator is carried over from the stored config. If the stored CreadoPor
                    // is 0, the editing user becomes the creator; for example, an old row with
                    // CreadoPor 0 edited by user 7 is saved with CreadoPor 7.
                    config.CreadoPor = anterior.Config.CreadoPor > 0 ? anterior.Config.CreadoPor : usuario.Numero;
                    config.CreadoPorNombre = anterior.Config.CreadoPor > 0 ? anterior.Config.CreadoPorNombre : usuario.Nombre;
                }
                else
                {
                    config.CreadoPor = usuario.Numero;
                    config.CreadoPorNombre = usuario.Nombre;
                }

                // Receives the previous config (null for a new one) so the permission rules can
                // compare what changed.
                string? permiso = await ValidarConfigAsync(config, anterior?.Config, usuario, alias);

                if (permiso != null)
                {
                    return Fallar(dto, CreateUnauthorizedError(permiso));
                }

                // The creator is only loaded again when it is not the caller. The stored number is
                // cast to short to match UsuarioAsync.
                AutomatizacionUsuario creador = config.CreadoPor == usuario.Numero
                    ? usuario
                    : await UsuarioAsync(alias, (short)config.CreadoPor);

                // The template is described with the user returned by Corredor, reusing the
                // creator when it is the same number.
                AutomatizacionUsuario corredor = Corredor(config) == creador.Numero
                    ? creador
                    : await UsuarioAsync(alias, (short)Corredor(config));

                AutomatizacionDescripcion descripcion = await accion.DescribirAsync(alias, config, corredor);

                // True for a new automation or when either query text changed after trimming. An
                // editor without query permission can therefore still save an automation whose
                // unchanged queries someone else wrote.
                bool consulta = anterior == null || !string.Equals(anterior.Config.Consulta?.Trim(), config.Consulta?.Trim(), StringComparison.Ordinal) || !string.Equals(anterior.Config.TerminaCuando?.Trim(), config.TerminaCuando?.Trim(), StringComparison.Ordinal);
                bool repartoCambio = anterior == null || !MismosMails(anterior.Config.Para, config.Para);

                // The first non-null message wins: the template's own NoAplica, then query
                // permission, then the creator's right to the recipients. The editor's own right
                // to the recipients is checked only when the recipients changed and the editor is
                // not the creator.
                string? validado = descripcion.NoAplica
                    ?? (consulta ? ValidarConsulta(usuario, config) : null)
                    ?? ValidarDestinatarios(creador, config)
                    ?? (repartoCambio && usuario.Numero != creador.Numero ? ValidarDestinatarios(usuario, config) : null);

                if (validado != null)
                {
                    return Fallar(dto, CreateUnauthorizedError(validado));
                }

                if (config.Evento != null)
                {
                    // The event counts as changed when there was none before or when its JSON
                    // serialization differs from the stored one.
                    bool escucha = anterior?.Config.Evento == null || AutomatizacionJson.Escribir(anterior.Config.Evento) != AutomatizacionJson.Escribir(config.Evento);

                    // The creator must always be allowed to listen to the event. The editor is
                    // checked too only when the event changed and is a different user, and
                    // ValidarAvisar runs last.
                    if ((ValidarEscucha(creador, config.Evento) ?? (escucha && usuario.Numero != creador.Numero ? ValidarEscucha(usuario, config.Evento) : null) ?? ValidarAvisar(usuario, config)) is string sobreEscuchar)
                    {
                        return Fallar(dto, CreateUnauthorizedError(sobreEscuchar));
                    }

                    if (await ValidarCasosAsync(alias, config.Evento) is string sobreCasos)
                    {
                        return Fallar(dto, CreateParameterError(sobreCasos));
                    }

                    // The event summary is recomputed on every save, so it follows the current
                    // config rather than the stored one.
                    config.Evento.Resumen = await ResumenDeEventoAsync(alias, config);
                }

                // An event with its own query is tested with the event-specific run; every other
                // config goes through the regular query test. Either failure aborts before
                // anything is written.
                string? valida = config.Evento != null && !string.IsNullOrWhiteSpace(config.Consulta)
                    ? await ProbarConsultaDeEventoAsync(alias, config)
                    : await ProbarConsultaAsync(alias, config);

                if (valida != null)
                {
                    return Fallar(dto, CreateParameterError(valida));
                }

                string? yaTermino = null;

                // The end condition is run once now. An error aborts the save, but rows coming
                // back only add a warning, since the automation is still saved and switches itself
                // off on its next run.
                if (!string.IsNullOrWhiteSpace(config.TerminaCuando))
                {
                    AutomatizacionConsultas.Resultado termina = await _consultas.EjecutarAsync(alias, config.TerminaCuando, CancellationToken.None);

                    if (termina.Error != null)
                    {
                        return Fallar(dto, CreateParameterError("La consulta de «termina cuando» no corre: " + termina.Error));
                    }

                    if (termina.Filas.Count > 0)
                    {
                        yaTermino = "Ojo: lo que espera para terminar ya se cumple hoy, así que en la próxima vuelta se apaga sola.";
                    }
                }

                // Captured before a new row is created below, because fila stops being null from
                // that point on.
                bool nueva = fila == null;

                if (fila == null)
                {
                    // New rows take the number of the first company found, or 1 when the Empresas
                    // table is empty.
                    short? empresa = await db.Empresas.AsNoTracking().Select(e => (short?)e.Numero).FirstOrDefaultAsync();

                    fila = new SabioDbContext.ParametrosModel { Empres = empresa ?? 1 };
                    fila.Codigo = await ProximoCodigoAsync(db);

                    db.Parametros.Add(fila);
                }

                // Los envíos de Cubos conservan el nombre de su diseño; sólo las automatizaciones propias usan su título.
                if (!fila.Codigo.StartsWith(PrefijoCubos, StringComparison.OrdinalIgnoreCase))
                {
                    fila.Descri = Recortar("Automatización: " + descripcion.Titulo, ConsultasDePrueba);
                }

                fila.Boole1 = config.Activo;
                // The design number takes priority over the report number; for example, Diseno 0
                // with Informe 12 stores 12, and Diseno 5 stores 5.
                fila.Numer1 = config.Diseno > 0 ? config.Diseno : config.Informe;
                fila.Memo1 = AutomatizacionJson.Escribir(config);

                // Adjusts the row before saving, so it is persisted in the same SaveChangesAsync
                // call.
                SaltearTurnoPasado(fila, config);

                await db.SaveChangesAsync();

                string? enMenu;

                // Wrapped on its own because the row is already committed: a menu failure only
                // adds a note to the success message instead of reporting the whole save as
                // failed.
                try
                {
                    enMenu = await PublicarEnMenuAsync(alias, fila.Codigo.Trim(), descripcion.Titulo, config, anterior?.Config);
                }
                catch (Exception error)
                {
                    Registrar(error, "poner una automatización en el menú", $"código {fila.Codigo}, rama {config.Rama ?? RamaPorDefecto}");
                    enMenu = "Pero no se pudo poner en el menú; volvé a guardarla en un rato. " + MsgAvisarAdmin;
                }

                // Wakes the Agenda worker for this company so the new or changed schedule is
                // picked up.
                AgendaWorker.DespertarAutomatizaciones(alias);

                // Mass sends are described by their audience; all others by the count of valid
                // addresses in Para.
                string mas = AutomatizacionReglas.EsMasiva(config) ? $"a cada {AutomatizacionReglas.NombreAudiencia(config.Audiencia, false)}" : $"a {CuboEnvioAgenda.Destinatarios(config.Para).Validos.Count} destinatario(s)";
                await AuditarAsync(alias, usuario.Numero, $"Agenda: {(nueva ? "creó" : "modificó")} la automatización «{descripcion.Titulo}» ({descripcion.Detalle}) {mas}{(config.Activo ? string.Empty : " (apagada)")}.", fila.Codigo.Trim());

                // Re-read from the saved row so the response reflects exactly what was stored. The
                // creator and the runner are seeded into the user dictionary, and when both are
                // the same number the second assignment just overwrites the first.
                Fila guardada = LeerFila(fila);
                dto.Automatizacion = await MapearAsync(alias, guardada, usuario, new Dictionary<int, AutomatizacionUsuario> { [creador.Numero] = creador, [corredor.Numero] = corredor });
                // The base message is extended with the menu note and the early-end warning, each
                // only when present.
                dto.Mensaje = MensajeGuardado(config) + (enMenu == null ? string.Empty : " " + enMenu) + (yaTermino == null ? string.Empty : " " + yaTermino);

                return dto;
            }
            catch (Exception error)
            {
                // Request fields are read null-safely here so logging itself cannot fail on a
                // missing body.
                Registrar(error, "guardar una automatización", $"código {request?.Codigo ?? "(nueva)"}, plantilla {request?.Config?.Plantilla}");

                return Fallar(dto, CreateGenericError("No se pudo guardar la automatización; no se cambió nada. " + MsgAvisarAdmin, error));
            }
        }
    }
}
