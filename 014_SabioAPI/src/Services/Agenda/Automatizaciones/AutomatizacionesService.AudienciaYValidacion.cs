/*
 * Backs the automation screens: it previews who a mass automation would reach, loads stored
 * automations from parameter rows and maps them for display with any reason they cannot run,
 * checks the permissions an automation needs, and normalizes an incoming configuration. A request
 * config goes through Normalizar first, so the later checks such as EsMasiva see cleaned fields.
 * LeerFila turns a PARAMETROS row into a Fila, and MapearAsync turns a Fila into a DTO, using a
 * dictionary of users that the caller shares across rows so each user number is loaded once. The
 * Validar methods return null when allowed, or a user-facing message explaining what is missing.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using RalbeTia.Sdk;
using Serilog;
using SabioAPI.Services.Cubos;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
    {
        /// <summary>
        /// Checks run in a fixed order: company and user context, then the agenda requirement, then
        /// the mass-mailing permission. Only then is the config normalized and resolved, so a user
        /// without permission never triggers an audience query. Any exception is logged and
        /// returned as a generic 500 error.
        /// </summary>
        public async Task<AutomatizacionAudienciaDTO> AudienciaAsync(AutomatizacionGuardarRequestDTO request)
        {
            var dto = new AutomatizacionAudienciaDTO();
            try
            {
                var (alias, numero) = Contexto();
                if (alias == null)
                {
                    return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario. Volvé a iniciar sesión."));
                }
                if (!ConAgenda(alias))
                {
                    return Fallar(dto, ServiceErrorBase.CreateParameterError(MsgSoloEncargos));
                }
                var quien = await UsuarioAsync(alias, numero);
                // This is checked before knowing whether the config is mass at all, so a user
                // without it is refused even for a single-recipient config.
                if (!quien.Puede(PermisoMasivo))
                {
                    return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError($"Hace falta el permiso «{DescripcionPermisoMasivo}»."));
                }

                // Normalizing first matters: EsMasiva and the audience resolver see the cleaned
                // config, for example with Elegidos and Excluidos emptied when it is not mass.
                var config = Normalizar(request?.Config);
                if (!AutomatizacionReglas.EsMasiva(config))
                {
                    // A non-mass config has no audience to preview, so the DTO comes back unfilled
                    // and without an error.
                    return dto;
                }

                // Checked after the mass-mailing permission, since a Selrovik-built query or end
                // condition needs its own permission too.
                var falla = ValidarConsulta(quien, config);
                if (falla != null)
                {
                    return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError(falla));
                }

                // The resolver's own failure text is passed to the caller as a parameter error,
                // not as an exception.
                var resuelta = await _audiencias.ResolverAsync(alias, config, CancellationToken.None);
                if (resuelta.Falla != null)
                {
                    return Fallar(dto, ServiceErrorBase.CreateParameterError(resuelta.Falla));
                }

                // Reciben is the full count of recipients, while Candidatos below is capped at
                // MaxCandidatosPantalla; with 500 candidates and a cap of 100, Reciben can be 500
                // while the list holds 100.
                dto.Reciben = resuelta.Reciben.Count;
                dto.Afuera = resuelta.Afuera.ToList();
                // A candidate's several addresses are flattened into one comma-separated string
                // for display.
                dto.Candidatos = resuelta.Candidatos.Take(MaxCandidatosPantalla).Select(d => new AutomatizacionDestinatarioDTO
                {
                    Id = d.Id, Codigo = d.Codigo, Nombre = d.Nombre,
                    Mail = string.Join(", ", d.Mails), Saldo = d.Saldo,
                }).ToList();
                return dto;
            }
            catch (Exception ex)
            {
                Registrar(ex, "leer a quiénes les llega una automatización", $"audiencia {request?.Config?.Audiencia}");
                return Fallar(dto, ServiceErrorBase.CreateGenericError(
                    "No se pudo leer a quiénes les llegaría. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, 500));
            }
        }

        /// <summary>
        /// The database filter only narrows the load; LeerFila re-checks each trimmed code
        /// case-insensitively and drops rows it cannot read.
        /// </summary>
        private async Task<List<Fila>> FilasAsync(string alias, CancellationToken ct)
        {
            using var db = _dbFactory.CreateDbContext(alias);
            var filas = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo.StartsWith(PrefijoAutomatizacion) || p.Codigo.StartsWith(PrefijoCubos))
                .ToListAsync(ct);
            // LeerFila returns null for rows to skip, and OfType removes those nulls, so one bad
            // row never fails the whole list.
            return filas.Select(LeerFila).OfType<Fila>().ToList();
        }

        /// <summary>Una fila puede ser ilegible o de otro código (PARAMETROS.CODIGO ajeno): no cuenta, no rompe.</summary>
        internal static Fila LeerFila(ParametrosModel p)
        {
            // Codes are trimmed before the prefix check and the trimmed value is what the Fila
            // keeps.
            var codigo = p.Codigo.Trim();
            var deCubos = codigo.StartsWith(PrefijoCubos, StringComparison.OrdinalIgnoreCase);
            if (!deCubos && !codigo.StartsWith(PrefijoAutomatizacion, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var config = AutomatizacionJson.Leer<AutomatizacionConfigDTO>(p.Memo1);
            if (config == null)
            {
                return null;
            }
            if (deCubos)
            {
                // For cube rows the text after the prefix must be an integer: the prefix followed
                // by "12" gives Diseno 12, while the prefix followed by "abc" discards the row.
                if (!int.TryParse(codigo[PrefijoCubos.Length..], out var recordatorio))
                {
                    return null;
                }
                // Cube rows are forced to the CUBO template whatever their stored JSON says, with
                // the design number taken from the code.
                config.Plantilla = "CUBO";
                config.Diseno = recordatorio;
            }
            // The active flag lives in Boole1, not in the JSON, and a null Boole1 counts as
            // inactive.
            config.Activo = p.Boole1 == true;
            config.Dias ??= new List<int>();
            config.Entradas ??= new List<AutomatizacionEntradaDTO>();
            config.Items ??= new List<AutomatizacionItemDTO>();
            // Missing or unreadable state JSON yields a fresh state instead of discarding the row;
            // only an unreadable config discards it.
            var estado = AutomatizacionJson.Leer<AutomatizacionEstadoDTO>(p.Memo2) ?? new AutomatizacionEstadoDTO();
            estado.Historial ??= new List<AutomatizacionHistorialDTO>();
            return new Fila(p.Empres, codigo, config, estado, p.Texto2);
        }

        /// <summary>
        /// The creadores dictionary is shared across calls, so repeated user numbers in many rows
        /// are loaded once. A row whose template has no matching action still gets a DTO, with
        /// NoAplica explaining why.
        /// </summary>
        private async Task<AutomatizacionDTO> MapearAsync(string alias, Fila fila, AutomatizacionUsuario quienMira,
            Dictionary<int, AutomatizacionUsuario> creadores)
        {
            MarcarCorridasColgadas(fila.Estado);
            var dto = new AutomatizacionDTO
            {
                Codigo = fila.Codigo,
                Config = fila.Config,
                Estado = fila.Estado,
                DeCubos = fila.DeCubos,
                Editable = PuedeUsar(quienMira, fila.Config),
                CasoDeUso = fila.Config.Menu ? fila.Codigo : null,
            };
            // Accion returns null when no registered action has this template, so an old template
            // cannot break the list.
            var accion = Accion(fila.Config.Plantilla);
            if (accion == null)
            {
                dto.Titulo = fila.Config.Nombre ?? fila.Codigo;
                dto.NoAplica = "Es de una plantilla que ya no existe.";
                return dto;
            }
            var creador = await CreadorAsync(alias, fila.Config.CreadoPor, creadores);
            // Without a Responsable greater than zero, the automation runs for its creator.
            var corredor = fila.Config.Responsable > 0
                ? await CreadorAsync(alias, fila.Config.Responsable, creadores)
                : creador;
            // The description is built for the person it runs for, falling back to the creator and
            // then to the viewer when neither user could be loaded.
            var descripcion = await accion.DescribirAsync(alias, fila.Config, corredor ?? creador ?? quienMira);
            dto.Titulo = descripcion.Titulo;
            dto.Detalle = descripcion.Detalle;
            dto.Cubo = descripcion.Cubo;
            // The first non-null reason wins: the action's own reason, then a disabled responsible
            // user, then the creator checks. The ReferenceEquals test works because CreadorAsync
            // returns the same cached object for the same number, so when Responsable equals
            // CreadoPor the disabled case is reported once, by ValidarCreador.
            dto.NoAplica = descripcion.NoAplica
                ?? (corredor != null && !ReferenceEquals(corredor, creador) && !corredor.Habilitado
                        ? $"{corredor.Nombre}, para quien es, ya no está habilitado como usuario."
                        : null)
                ?? (creador == null ? null : ValidarCreador(creador, fila.Config));
            return dto;
        }

        /// <summary>Cada usuario se resuelve una vez: las filas repiten al mismo.</summary>
        private async Task<AutomatizacionUsuario> CreadorAsync(string alias, int numero, Dictionary<int, AutomatizacionUsuario> creadores)
        {
            // Zero or negative numbers mean no user and are never cached.
            if (numero <= 0)
            {
                return null;
            }
            if (!creadores.TryGetValue(numero, out var usuario))
            {
                // The loaded user, including a null result, is stored so later rows with the same
                // number skip the lookup.
                creadores[numero] = usuario = await UsuarioAsync(alias, (short)numero);
            }
            return usuario;
        }

        /// <summary>
        /// A disabled creator is still accepted for a SELROVIK automation assigned to a
        /// Responsable; otherwise the query permission is checked before the recipient rules, and
        /// the first failure is returned.
        /// </summary>
        private static string ValidarCreador(AutomatizacionUsuario creador, AutomatizacionConfigDTO config)
            => creador.Habilitado || (config.Plantilla == "SELROVIK" && config.Responsable > 0)
                ? ValidarConsulta(creador, config) ?? ValidarDestinatarios(creador, config)
                : $"Quien la creó ({creador.Nombre}) ya no está habilitado como usuario.";

        /// <summary>
        /// Compares two recipient lists ignoring case and order, keeping only valid addresses;
        /// duplicates still count, so "a, a" differs from "a".
        /// </summary>
        private static bool MismosMails(string a, string b)
            => CuboEnvioAgenda.Destinatarios(a).Validos.Select(m => m.ToLowerInvariant())
                .OrderBy(m => m).SequenceEqual(CuboEnvioAgenda.Destinatarios(b).Validos.Select(m => m.ToLowerInvariant()).OrderBy(m => m));

        /// <summary>
        /// Only a query or an end condition needs the SQL permission; a config with neither passes
        /// for any user.
        /// </summary>
        private static string ValidarConsulta(AutomatizacionUsuario usuario, AutomatizacionConfigDTO config)
        {
            if (string.IsNullOrWhiteSpace(config.Consulta) && string.IsNullOrWhiteSpace(config.TerminaCuando))
            {
                return null;
            }
            return usuario.Puede(AutomatizacionConsultas.Permiso)
                ? null : $"La consulta la arma Selrovik y pide el permiso «IA: ejecutar consultas SQL de solo lectura», que {usuario.Nombre} no tiene.";
        }

        /// <summary>
        /// Runs the query once against the company's data to prove it works, returning the engine's
        /// error text on failure and null when there is no query.
        /// </summary>
        private async Task<string> ProbarConsultaAsync(string alias, AutomatizacionConfigDTO config)
        {
            if (string.IsNullOrWhiteSpace(config.Consulta))
            {
                return null;
            }
            // The query is executed for real, so the test costs a full run of it.
            var probada = await _consultas.EjecutarAsync(alias, config.Consulta, CancellationToken.None);
            if (probada.Error != null)
            {
                return $"La consulta no corre: {probada.Error}";
            }
            // VIGIA and SELROVIK may return any columns. Other templates need the first column of the
            // first row to parse as an integer, since it identifies the recipient; an empty result
            // is accepted.
            return config.Plantilla is "VIGIA" or "SELROVIK" || probada.Filas.Count == 0
                || int.TryParse(Convert.ToString(probada.Filas[0].FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture), out _)
                ? null : "La primera columna de la consulta tiene que ser el número del destinatario (NUMINT de la cuenta, número del vendedor o del usuario).";
        }

        /// <summary>Definir a cuánta gente le llega ahora requiere un permiso propio: a cada cliente, a cada
        /// proveedor o a cada usuario. Recordarle a otros, a uno en particular, ya tenía el suyo.</summary>
        private static string ValidarDestinatarios(AutomatizacionUsuario usuario, AutomatizacionConfigDTO config)
        {
            // Mass configs are judged only by the mass permission; the per-address rules below
            // apply to the other configs.
            if (AutomatizacionReglas.EsMasiva(config))
            {
                if (!usuario.Puede(PermisoMasivo))
                {
                    return $"Sin el permiso «{DescripcionPermisoMasivo}», {usuario.Nombre} no puede mandarla a cada "
                        + $"{AutomatizacionReglas.NombreAudiencia(config.Audiencia, false)}.";
                }
                return null;
            }
            if (PuedeMandarAOtros(usuario, config.Plantilla))
            {
                return null;
            }
            // Only addresses that parse as valid are checked, so invalid text in Para does not
            // count as sending to others.
            var mails = CuboEnvioAgenda.Destinatarios(config.Para).Validos;
            // An empty list passes, since All is true on no items. A user with no email fails for
            // any address, because no address equals null.
            if (mails.All(d => string.Equals(d, usuario.Email, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            // The two messages differ so the administrator knows whether to load the user's mail
            // or grant the permission.
            return usuario.Email == null
                ? $"{usuario.Nombre} no tiene mail cargado en su usuario y no tiene el permiso «Agenda: recordar a otros y otros mails»: pedile al administrador que cargue el mail o que habilite el permiso."
                : $"Sin el permiso «Agenda: recordar a otros y otros mails», {usuario.Nombre} sólo puede mandársela a su mail ({usuario.Email}).";
        }

        /// <summary>
        /// Every user to be notified must be the viewer, the creator or the one it runs for, unless
        /// the user has the send-to-others permission; an empty or missing Avisar list passes.
        /// </summary>
        private static string ValidarAvisar(AutomatizacionUsuario usuario, AutomatizacionConfigDTO config)
            => (config.Evento?.Avisar ?? new List<int>()).All(u => u == usuario.Numero || u == config.CreadoPor || u == Corredor(config))
               || PuedeMandarAOtros(usuario, config.Plantilla)
                ? null
                : $"Sin el permiso «Agenda: recordar a otros y otros mails», {usuario.Nombre} no puede avisarle a otros usuarios.";

        /// <summary>Para los cubos alcanza también el permiso de sus envíos a usuarios.</summary>
        private static bool PuedeMandarAOtros(AutomatizacionUsuario usuario, string plantilla)
            => usuario.Puede("AGENDADEL")
               || (plantilla == "CUBO" && usuario.Puede(CubosService.PermisoDeEnvios.Item1));

        /// <summary>
        /// Registers the three permissions these checks use for the company, so they can be granted
        /// before anyone needs them.
        /// </summary>
        private async Task DeclararPermisosAsync(string alias)
        {
            await _sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, "AGENDADEL", "Agenda: recordar a otros y otros mails");
            var envios = CubosService.PermisoDeEnvios;
            await _sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, envios.Item1, envios.Item2);
            await _sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, PermisoMasivo, DescripcionPermisoMasivo);
        }

        /// <summary>
        /// Returns null when no action matches the template, which callers treat as a template that
        /// no longer exists.
        /// </summary>
        private IAutomatizacionAccion Accion(string plantilla)
            => _acciones.FirstOrDefault(a => a.Plantilla == plantilla);

        /// <summary>Los días van ordenados y sin los que no existen; lo que la plantilla no usa se vacía, para que si después
        /// se cambia la plantilla no quede con datos de la otra.</summary>
        private static AutomatizacionConfigDTO Normalizar(AutomatizacionConfigDTO entrada)
        {
            // A null input becomes an empty config, so callers always get an object back.
            var config = entrada ?? new AutomatizacionConfigDTO();
            // Para is rebuilt from its valid addresses only, joined with ", ", so invalid entries
            // are dropped here.
            config.Para = string.Join(", ", CuboEnvioAgenda.Destinatarios(config.Para).Validos);
            if (config.Evento is { } evento)
            {
                // Oido is compared later as lowercase text, so it is trimmed and lowercased first;
                // null becomes empty.
                evento.Oido = (evento.Oido ?? string.Empty).Trim().ToLowerInvariant();
                evento.Casos = (evento.Casos ?? new List<string>())
                    .Select(x => x?.Trim() ?? string.Empty).Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Table, operations and fields only apply when listening to a table; for any other
                // Oido they are cleared, and Casos is cleared in the opposite case.
                evento.Tabla = evento.Oido == "tabla" && !string.IsNullOrWhiteSpace(evento.Tabla)
                    ? evento.Tabla.Trim().ToUpperInvariant() : null;
                evento.Operaciones = evento.Oido == "tabla"
                    ? (evento.Operaciones ?? new List<string>())
                        .Select(o => o?.Trim().ToLowerInvariant() ?? string.Empty).Where(o => o.Length > 0).Distinct().ToList()
                    : new List<string>();
                evento.Campos = evento.Oido == "tabla"
                    ? (evento.Campos ?? new List<string>())
                        .Select(x => x?.Trim().ToUpperInvariant() ?? string.Empty).Where(x => x.Length > 0).Distinct().ToList()
                    : new List<string>();
                if (evento.Oido == "tabla")
                {
                    evento.Casos = new List<string>();
                }
                evento.Usuarios = (evento.Usuarios ?? new List<int>()).Where(u => u > 0).Distinct().ToList();
                evento.Avisar = (evento.Avisar ?? new List<int>()).Where(u => u > 0).Distinct().ToList();
                evento.Contiene = string.IsNullOrWhiteSpace(evento.Contiene) ? null : evento.Contiene.Trim();
                // Leading colons are stripped after trimming, so " :fecha " becomes "FECHA"; blank
                // becomes null.
                evento.NoRepetirPor = string.IsNullOrWhiteSpace(evento.NoRepetirPor) ? null : evento.NoRepetirPor.Trim().TrimStart(':').ToUpperInvariant();
            }
            // Days outside 0 to 6 are dropped, then duplicates are removed and the rest sorted:
            // [5, 1, 7, 1, -1] becomes [1, 5].
            config.Dias = (config.Dias ?? new List<int>()).Where(d => d >= 0 && d <= 6).Distinct().Order().ToList();
            config.Nombre = string.IsNullOrWhiteSpace(config.Nombre) ? null : config.Nombre.Trim();
            // Only the trailing run of semicolons is removed: "SELECT 1;;" becomes "SELECT 1".
            config.Consulta = string.IsNullOrWhiteSpace(config.Consulta) ? null : config.Consulta.Trim().TrimEnd(';').Trim();
            config.Color = AgendaColores.Valido(config.Color);

            // Selrovik works from an assignment and its own decision text, while the other templates
            // use subject and message; each side clears the other's fields.
            var selrovik = config.Plantilla == "SELROVIK";
            // For SELROVIK, subject and message are always null, while assignment and decision
            // text are kept only for SELROVIK.
            config.Asunto = selrovik || string.IsNullOrWhiteSpace(config.Asunto) ? null : config.Asunto.Trim();
            config.Mensaje = selrovik || string.IsNullOrWhiteSpace(config.Mensaje) ? null : config.Mensaje.Trim();
            config.Encargo = selrovik && !string.IsNullOrWhiteSpace(config.Encargo) ? config.Encargo.Trim() : null;
            config.DecideSolo = selrovik && !string.IsNullOrWhiteSpace(config.DecideSolo) ? config.DecideSolo.Trim() : null;
            config.TerminaCuando = string.IsNullOrWhiteSpace(config.TerminaCuando) ? null : config.TerminaCuando.Trim().TrimEnd(';').Trim();
            config.Entradas = LimpiarEntradas(config.Entradas);
            // Items only survive for COMBINADO and LIBRE; any item not typed INFORME is rebuilt as
            // a CUBO item keeping only its design and open flag.
            config.Items = config.Plantilla is "COMBINADO" or "LIBRE"
                ? (config.Items ?? new List<AutomatizacionItemDTO>()).Select(i => i.Tipo == "INFORME"
                    ? new AutomatizacionItemDTO { Tipo = i.Tipo, Informe = i.Informe, Formato = i.Formato, Entradas = LimpiarEntradas(i.Entradas) }
                    : new AutomatizacionItemDTO { Tipo = "CUBO", Diseno = i.Diseno, TodoAbierto = i.TodoAbierto }).ToList()
                : new List<AutomatizacionItemDTO>();

            // Each of the following blocks clears a field the template does not use, so switching
            // templates leaves no stale values behind.
            if (config.Plantilla is not ("CUBO" or "ALERTACUBO"))
            {
                config.Diseno = 0;
            }

            if (config.Plantilla != "CUBO")
            {
                config.TodoAbierto = false;
            }
            if (config.Plantilla != "INFORME")
            {
                config.Informe = 0;
                config.Entradas = new List<AutomatizacionEntradaDTO>();
            }
            // Desde y hasta sólo valen con el período personalizado.
            if (config.Periodo != CuboEnvioPeriodo.Personalizado)
            {
                config.Desde = config.Hasta = null;
            }
            // Vendor and balance filters only apply to account configs, and a negative vendor
            // becomes 0.
            var aCuentas = AutomatizacionReglas.EsACuentas(config);
            config.Vendedor = aCuentas ? Math.Max(0, config.Vendedor) : 0;
            config.SoloConSaldo = aCuentas && config.SoloConSaldo;
            config.SoloPendientes = config.Plantilla == "ESTADOCTA" && config.SoloPendientes;
            var masiva = AutomatizacionReglas.EsMasiva(config);
            // The mass check runs on the already cleaned config; chosen and excluded numbers are
            // kept positive, unique and sorted, or emptied when not mass.
            config.Elegidos = masiva ? (config.Elegidos ?? new List<int>()).Where(n => n > 0).Distinct().Order().ToList() : new List<int>();
            config.Excluidos = masiva ? (config.Excluidos ?? new List<int>()).Where(n => n > 0).Distinct().Order().ToList() : new List<int>();
            // A date only makes sense for a one-time run and keeps only its day part; any other
            // frequency drops it.
            config.Fecha = config.Frecuencia != CuboEnvioFrecuencia.UnaVez ? null : config.Fecha?.Date;
            return config;
        }
    }
}
