/*
 * Manages the scheduled mail sends of a cube design, plus a test send from the screen. Each
 * schedule is one Parametros row: its code is the prefix plus the design number, the config is
 * JSON in Memo1, the on/off flag is in Boole1, the design number is in Numer1, and the state JSON
 * is read from Memo2. Every public entry point first resolves the context; saving, removing and
 * testing then reject shortcut access and check the scheduling permission before touching data.
 * Saving and removing wake the agenda's automation worker and write an audit entry, and
 * ArmarEnvioAsync builds the subject, HTML body and Excel attachment that the send uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Cubos
{
    /// <summary>
    /// Cubos OLAP: los envíos programados por mail de un diseño, con el Excel adjunto.
    /// </summary>
    public sealed partial class CubosService : ServiceErrorBase, ICubosService
    {
        /// <summary>
        /// Sets the failure flag and the error on the same DTO and returns it, so callers can fail
        /// in one line while keeping fields already set, such as PuedeEditar or AvisoMail.
        /// </summary>
        private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            dto.Success = false;
            dto.Error = error;
            return dto;
        }

        /// <summary>
        /// El código del envío de un diseño: <c>CMAIL</c> más el número del diseño a cinco dígitos.
        /// </summary>
        private static string CodigoEnvio(int diseno) => $"{PrefijoEnvio}{diseno:00000}";

        /// <summary>
        /// "Ahora" en la hora de Argentina, lo mismo que el próximo turno: el calendario de la agenda
        /// se lee en esa hora. Se busca el huso por su código IANA y por el de Windows; si no está
        /// ninguno, se usa UTC-3 fijo.
        /// </summary>
        internal static DateTime AhoraArgentina(DateTime utc)
        {
            // The IANA id is found on Linux and macOS hosts, the Windows id on Windows hosts; only
            // a missing zone is caught, so any other exception from the lookup propagates.
            foreach (var id in new[] { "America/Argentina/Buenos_Aires", "Argentina Standard Time" })
            {
                try
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(id));
                }
                catch (TimeZoneNotFoundException)
                {
                }
            }

            // A fixed offset with no daylight rule: for example, 15:00 UTC becomes 12:00.
            return utc.AddHours(-3);
        }

        /// <summary>
        /// Read-only view of a design's schedule; a design without a row returns success with Envio
        /// null rather than an error.
        /// </summary>
        public async Task<CuboEnvioRespuestaDTO> ObtenerEnvioAsync(int diseno)
        {
            var dto = new CuboEnvioRespuestaDTO();
            try
            {
                var (ctx, error) = await ResolverContextoAsync();
                if (ctx is null) return Fallar(dto, error!);

                // Short-circuits, so through a shortcut (NroVista set) the permission is neither
                // registered nor checked, and editing is simply off.
                dto.PuedeEditar = ctx.NroVista is null && await PuedeProgramarAsync(ctx.Alias);
                dto.AvisoMail = await automatizacionEnvio.AvisoConfiguracionAsync(ctx.Alias);

                using var db = contextFactory.CreateDbContext(ctx.Alias);
                var codigo = CodigoEnvio(diseno);
                var fila = await db.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.Codigo == codigo);
                dto.Envio = fila is null ? null : LeerEnvio(fila, diseno);
                return dto;
            }
            catch (Exception ex)
            {
                Registrar(ex, "ver envío programado", $"diseño N° {diseno}");
                // Read failures, including database errors, are logged and turned into a generic
                // error instead of being thrown.
                return Fallar(dto, CreateGenericError(
                    "No se pudo leer el envío programado. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
            }
        }

        public async Task<CuboEnvioRespuestaDTO> GuardarEnvioAsync(CuboEnvioRequestDTO request)
        {
            var dto = new CuboEnvioRespuestaDTO { PuedeEditar = true };
            try
            {
                var (ctx, error) = await ResolverContextoAsync();
                if (ctx is null) return Fallar(dto, error!);
                if (ctx.NroVista is not null)
                    return Fallar(dto, CreateUnauthorizedError(
                        "Desde un acceso directo no se pueden programar envíos. Entrá por Cubos OLAP en el menú."));
                if (!await PuedeProgramarAsync(ctx.Alias))
                    return Fallar(dto, CreateUnauthorizedError(
                        "No tenés permiso para programar envíos de Cubos OLAP."));

                // A missing config becomes the defaults, which then must still pass the validation
                // below.
                var config = request.Config ?? new CuboEnvioConfigDTO();
                // One-time schedules are refused here, although Validar alone would accept them.
                if (config.Frecuencia == CuboEnvioFrecuencia.UnaVez)
                    return Fallar(dto, CreateParameterError(
                        "Los envíos de Cubos OLAP se repiten: para mandarlo una sola vez, usá una automatización de la Agenda."));

                // La misma validación que la agenda, pero siempre con destinatarios: el envío del cubo no
                // tiene sentido sin para quién.
                var error2 = CuboEnvioAgenda.Validar(config, conPara: true);
                if (error2 is not null) return Fallar(dto, CreateParameterError(error2));

                // The design is looked up only after the config is valid; its Cubo and Nombre are
                // used below for the company, the description and the audit.
                var info = await DisenoAsync(ctx.Alias, request.Diseno);
                if (info is null)
                    return Fallar(dto, CreateNotFoundError(
                        $"El diseño N° {request.Diseno} ya no existe: puede que otro usuario lo haya eliminado."));

                // Rebuilds Para from the valid addresses only, joined with ", ", so invalid
                // addresses are dropped without an error.
                config.Para = string.Join(", ", CuboEnvioAgenda.Destinatarios(config.Para).Validos);
                // Keeps weekdays 0–6, removes duplicates and sorts them: for example [5, 1, 9, 1]
                // is stored as [1, 5].
                config.Dias = (config.Dias ?? new List<int>()).Where(d => d is >= 0 and <= 6).Distinct().OrderBy(d => d).ToList();
                // Blank subject or message are stored as null, so the built mail falls back to the
                // default subject "Cubo: name (range)".
                config.Asunto = string.IsNullOrWhiteSpace(config.Asunto) ? null : config.Asunto.Trim();
                config.Mensaje = string.IsNullOrWhiteSpace(config.Mensaje) ? null : config.Mensaje.Trim();

                using var db = contextFactory.CreateDbContext(ctx.Alias);
                var codigo = CodigoEnvio(request.Diseno);
                // Tracked query (no AsNoTracking), so the changes below are saved on the existing
                // row.
                var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);
                var nuevo = fila is null;
                if (fila is null)
                {
                    // A new row takes Empres from the Parametros row whose code equals the cube's
                    // code; if there is none the default 0 comes back and 1 is used.
                    var empresa = await db.Parametros.AsNoTracking()
                        .Where(p => p.Codigo == info.Cubo).Select(p => p.Empres).FirstOrDefaultAsync();
                    // The creator is set only when the row is created.
                    config.CreadoPor = (int)UsuarioActual();
                    config.CreadoPorNombre = NombreUsuarioActual();
                    fila = new ParametrosModel { Empres = empresa == default ? (short)1 : empresa, Codigo = codigo };
                    db.Parametros.Add(fila);
                }
                else
                {
                    // On edit the creator comes from the stored JSON; if that JSON is blank or
                    // unreadable, or holds no positive id, the current user takes over.
                    var previa = LeerConfig(fila.Memo1);
                    config.CreadoPor = previa?.CreadoPor is > 0 ? previa.CreadoPor : UsuarioActual();
                    config.CreadoPorNombre = previa?.CreadoPorNombre ?? NombreUsuarioActual();
                }

                // The description is cut to MaxDescri so a long design name fits the column.
                fila.Descri = Recortar("Envío cubo: " + info.Nombre, MaxDescri);
                // Boole1 is what LeerEnvio later uses as the on/off state, overriding the Activo
                // inside the JSON.
                fila.Boole1 = config.Activo;
                fila.Numer1 = request.Diseno;
                // Memo2 is not written here, so the stored state survives an edit.
                fila.Memo1 = JsonSerializer.Serialize(config);
                // Saved before waking the worker, so the worker reads the new row.
                await db.SaveChangesAsync();

                // El despertador de la agenda vuelve a mirar los envíos ya.
                AgendaWorker.DespertarAutomatizaciones(ctx.Alias);

                // The audit counts the valid recipients again from the already cleaned Para.
                await AuditarAsync(ctx.Alias,
                    $"Cubos OLAP: {(nuevo ? "programó" : "modificó")} el envío por mail del diseño «{info.Nombre}» (N° {request.Diseno}) a " +
                    $"{CuboEnvioAgenda.Destinatarios(config.Para).Validos.Count} destinatario(s){(config.Activo ? string.Empty : " (apagado)")}.",
                    request.Diseno, codigo);

                // The response is re-read from the saved row, so it shows exactly what was stored,
                // state included.
                dto.Envio = LeerEnvio(fila, request.Diseno);
                dto.AvisoMail = await automatizacionEnvio.AvisoConfiguracionAsync(ctx.Alias);
                // Only an active schedule gets a next turn, computed in Argentina time like the
                // worker's calendar.
                var proximo = config.Activo ? CuboEnvioAgenda.ProximoTurno(config, AhoraArgentina(DateTime.UtcNow)) : null;
                // Three cases: off, active with a known next turn shown as weekday and day/month
                // in Spanish, or active without a computable next turn.
                dto.Mensaje = !config.Activo
                    ? "Envío guardado, apagado: no sale hasta que lo actives."
                    : proximo.HasValue
                        ? "Envío programado. El próximo sale el " + proximo.Value.ToString("dddd d/M 'a las' HH:mm", new CultureInfo("es-AR")) + "."
                        : "Envío programado.";
                return dto;
            }
            catch (Exception ex)
            {
                // request?.Diseno keeps logging working when the request itself is null, since
                // that failure lands in this catch.
                Registrar(ex, "guardar envío programado", $"diseño N° {request?.Diseno}");
                return Fallar(dto, CreateGenericError(
                    "No se pudo guardar el envío programado; no se cambió nada. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
            }
        }

        /// <summary>
        /// Removing a schedule that does not exist is a success with no change, no wake-up and no
        /// audit.
        /// </summary>
        public async Task<ResponseModelDTO> QuitarEnvioAsync(int diseno)
        {
            var dto = new ResponseModelDTO();
            try
            {
                var (ctx, error) = await ResolverContextoAsync();
                if (ctx is null) return Fallar(dto, error!);
                if (ctx.NroVista is not null)
                    return Fallar(dto, CreateUnauthorizedError(
                        "Desde un acceso directo no se pueden quitar envíos. Entrá por Cubos OLAP en el menú."));
                if (!await PuedeProgramarAsync(ctx.Alias))
                    return Fallar(dto, CreateUnauthorizedError(
                        "No tenés permiso para quitar envíos de Cubos OLAP."));

                using var db = contextFactory.CreateDbContext(ctx.Alias);
                var codigo = CodigoEnvio(diseno);
                var fila = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigo);
                if (fila is null) return dto;

                // Deletes the whole row, config and state together.
                db.Parametros.Remove(fila);
                await db.SaveChangesAsync();
                // The worker is woken so it stops considering the removed schedule.
                AgendaWorker.DespertarAutomatizaciones(ctx.Alias);
                await AuditarAsync(ctx.Alias, $"Cubos OLAP: quitó el envío por mail del diseño N° {diseno}.", diseno, codigo);
                return dto;
            }
            catch (Exception ex)
            {
                Registrar(ex, "quitar envío programado", $"diseño N° {diseno}");
                return Fallar(dto, CreateGenericError(
                    "No se pudo quitar el envío programado. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
            }
        }

        // ------------------------------ PROBAR EL ARMADO DEL MAIL DESDE LA PANTALLA ------------------------------

        public async Task<CuboEnvioRespuestaDTO> ProbarEnvioAsync(CuboEnvioRequestDTO request, CancellationToken ct)
        {
            // Builds and sends a real mail from the unsaved config on screen; nothing is stored,
            // and unlike saving there is no one-time check or cleanup of Para, days, subject or
            // message.
            var dto = new CuboEnvioRespuestaDTO { PuedeEditar = true };
            try
            {
                var (ctx, error) = await ResolverContextoAsync();
                if (ctx is null) return Fallar(dto, error!);
                if (ctx.NroVista is not null)
                    return Fallar(dto, CreateUnauthorizedError(
                        "Desde un acceso directo no se pueden programar envíos. Entrá por Cubos OLAP en el menú."));
                if (!await PuedeProgramarAsync(ctx.Alias))
                    return Fallar(dto, CreateUnauthorizedError(
                        "No tenés permiso para programar envíos de Cubos OLAP."));

                var config = request.Config ?? new CuboEnvioConfigDTO();
                var mensajeConfig = CuboEnvioAgenda.Validar(config, conPara: true);
                if (mensajeConfig is not null) return Fallar(dto, CreateParameterError(mensajeConfig));

                // The automation is built from the unsaved config for this design, with the
                // current user as creator.
                var automatizacion = AutomatizacionJson.DeEnvioCubo(config, request.Diseno);
                automatizacion.CreadoPor = (int)UsuarioActual();
                automatizacion.CreadoPorNombre = NombreUsuarioActual();

                // La pantalla está mirando: el armado tiene un tope de espera.
                AutomatizacionArmado armado;
                // The linked source cancels when either the caller's token fires or EsperaPantalla
                // elapses.
                using (var tope = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Only the building is limited; the send below uses the caller's token alone.
                    tope.CancelAfter(EsperaPantalla);
                    try
                    {
                        // prueba: true makes the subject start with "[Prueba] ".
                        armado = await ArmarEnvioAsync(ctx.Alias, request.Diseno, automatizacion, AhoraArgentina(DateTime.UtcNow), prueba: true, tope.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // El que cortó fue el tope, no el usuario;
                        armado = AutomatizacionArmado.Falla(MsgSigueLeyendo, apagar: false);
                    }
                }

                // A build that is still in progress reports the same message as a timeout, and
                // nothing is sent.
                if (armado.Progreso is not null) return Fallar(dto, CreateParameterError(MsgSigueLeyendo));
                if (armado.Motivo is not null) return Fallar(dto, CreateParameterError(armado.Motivo));

                // The second test flag goes to the sender; a failure reason comes back in Motivo
                // instead of an exception.
                var resultado = await automatizacionEnvio.EnviarAsync(ctx.Alias, automatizacion, armado, prueba: true, ct);
                if (resultado.Motivo is not null)
                    return Fallar(dto, CreateParameterError("No salió la prueba: " + resultado.Motivo));

                // Lists the recipients the sender reports, not the raw Para text.
                dto.Mensaje = "Prueba enviada a " + string.Join(", ", resultado.Destinatarios) + ".";
                return dto;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Reached only when the caller's own token was canceled, during building or
                // sending; a timeout of the limit alone is handled above.
                return Fallar(dto, CreateParameterError("Se canceló la prueba."));
            }
            catch (Exception ex)
            {
                Registrar(ex, "probar envío programado", $"diseño N° {request?.Diseno}");
                return Fallar(dto, CreateGenericError(
                    "No se pudo mandar la prueba. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
            }
        }
        /// <summary>Da de alta el permiso para programar envíos si falta y mira si el usuario lo tiene.</summary>
        private async Task<bool> PuedeProgramarAsync(string alias)
        {
            // Registers the permission use case if it is missing on every call, so the check below
            // always finds it defined.
            await sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, PermisoEnvios, DescripcionPermisoEnvios);
            return await sistemaConfig.TienePermisoAsync(alias, PermisoEnvios);
        }

        /// <summary>El permiso y su descripción, para darlo de alta en los datos de inicio.</summary>
        public static (string clave, string descripcion) PermisoDeEnvios => (PermisoEnvios, DescripcionPermisoEnvios);

        /// <summary>
        /// Quién programó el envío, con su nombre: el claim «User» del usuario conectado y, si no lo
        /// hay, «un usuario».
        /// </summary>
        private string NombreUsuarioActual()
        {
            // Without an HttpContext, or without a "User" claim, the fallback name is used.
            var claim = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "User");
            // A claim that is empty or only spaces yields an empty name, not the fallback, because
            // Trim never returns null.
            return claim?.Value?.Trim() ?? "un usuario";
        }

        /// <summary>
        /// Returns null for blank or malformed JSON, which callers treat as no previous config.
        /// </summary>
        private static CuboEnvioConfigDTO? LeerConfig(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonSerializer.Deserialize<CuboEnvioConfigDTO>(json, JsonEnvio); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Never returns null: blank, malformed or JSON "null" all give an empty state.
        /// </summary>
        private static CuboEnvioEstadoDTO LeerEstado(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new CuboEnvioEstadoDTO();
            try { return JsonSerializer.Deserialize<CuboEnvioEstadoDTO>(json, JsonEnvio) ?? new CuboEnvioEstadoDTO(); }
            catch (JsonException) { return new CuboEnvioEstadoDTO(); }
        }

        /// <summary>
        /// Used by reading and saving; a null Boole1 counts as off.
        /// </summary>
        private static CuboEnvioDTO LeerEnvio(ParametrosModel fila, int diseno)
        {
            var config = LeerConfig(fila.Memo1) ?? new CuboEnvioConfigDTO();
            config.Activo = fila.Boole1.GetValueOrDefault();
            return new CuboEnvioDTO { Diseno = diseno, Config = config, Estado = LeerEstado(fila.Memo2) };
        }

        // ------------------------------ EL MISMO ARMADO DEL EXCEL, PARA EL ENVÍO PROGRAMADO ------------------------------

        /// <summary>
        /// Como la exportación manual, pero sin HTTP: lo usan el envío programado y "Probar" desde la
        /// pantalla. El período del adjunto se calcula sobre la hora del turno.
        /// </summary>
        public async Task<AutomatizacionArmado> ArmarEnvioAsync(string alias, int numero, CuboEnvioConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
        {
            // A deleted design is the only failure built here with apagar true; every other
            // failure keeps it false.
            var info = await DisenoAsync(alias, numero);
            if (info is null)
                return AutomatizacionArmado.Falla($"El diseño N° {numero} ya no existe.", apagar: true);

            // The attachment's period comes from the config and the turn time, not from the moment
            // of building.
            var (desde, hasta) = CuboEnvioAgenda.Rango(config, turno);

            var carga = await DatosAsync(alias, info.Cubo, desde, hasta, false, ct);
            // Data still loading is handed back as in-progress, not as a failure.
            if (carga.EnProceso is not null) return AutomatizacionArmado.EnProceso(carga.EnProceso);
            if (carga.Datos is null)
                return AutomatizacionArmado.Falla(carga.Error?.Detail ?? "No se pudieron leer los datos del cubo.", apagar: false);

            var esquema = await EsquemaAsync(alias, info.Cubo, carga.Datos);
            var esquemaModel = esquema;
            var advertencias = new List<string>();
            // Uses the saved design layout when it can be read, else the schema's initial layout;
            // either way it goes through Normalizar before building the Excel.
            var layout = CuboDisenoFormato.Leer(info.Diseno, esquemaModel, carga.Datos, advertencias) ?? esquemaModel.LayoutInicial();
            Normalizar(layout, esquemaModel, advertencias);

            CuboArchivoDTO? archivo;
            PivotResultadoDTO? resultado;
            ErrorModelDTO? errorExcel;
            try
            {
                (archivo, resultado, errorExcel) = await ArmarExcelAsync(alias, info.Cubo, carga.Datos, esquemaModel, layout, desde, hasta,
                    config.TodoAbierto, info.Nombre, esperarCarga: true, ct, maxBytes: MaxBytesAdjunto);
            }
            catch (PivotDemasiadoGrandeException exGrande)
            {
                // The too-large message suggests turning off the fully expanded option only when
                // that option is on; otherwise it just suggests shortening the period.
                return AutomatizacionArmado.Falla(
                    exGrande.Message + (config.TodoAbierto ? " Destildá «abrir todo desplegado» o acotá" : " Acotá")
                    + " el período.", apagar: false);
            }

            // Either part missing means no mail; the Excel error detail is used when there is one.
            if (archivo is null || resultado is null)
                return AutomatizacionArmado.Falla(errorExcel?.Detail ?? "No se pudo armar el Excel.", apagar: false);

            // The attachment's size is checked again after decoding: for example 12,582,912 bytes
            // shows as 12.0 MB, and the limit is shown in whole MB by integer division.
            var adjuntos = Convert.FromBase64String(archivo.ContenidoBase64);
            if (adjuntos.Length > MaxBytesAdjunto)
                return AutomatizacionArmado.Falla(
                    $"El Excel pesa {adjuntos.Length / 1024.0 / 1024:N1} MB y el máximo para mandar por mail es {MaxBytesAdjunto / 1024 / 1024} MB. Acotá el período o cerrá niveles del diseño.", apagar: false);

            // A one-day period shows a single date; otherwise "from al to".
            var rango = desde == hasta ? $"{desde:dd/MM/yyyy}" : $"{desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}";
            // A custom subject replaces the whole default, including the period; the test prefix
            // is added either way.
            var asuntoFinal = (prueba ? "[Prueba] " : string.Empty)
                + (string.IsNullOrWhiteSpace(config.Asunto) ? $"Cubo: {info.Nombre} ({rango})" : config.Asunto.Trim());

            // Counts as no news when the cube returned zero rows or the total row has no values at
            // all.
            return new AutomatizacionArmado
            {
                Asunto = asuntoFinal,
                Html = CuerpoMail(info.Nombre, rango, config, resultado, prueba),
                Adjuntos = new[] { new AgendaAdjunto(archivo.NombreArchivo, adjuntos) },
                SinNovedades = carga.Datos.Filas == 0 || SinTotales(resultado)
            };
        }
        /// <summary>
        /// El valor de una medida en la última fila y la columna de total, o <c>null</c> si no está.
        /// </summary>
        private static double? Total(PivotResultadoDTO r, int medida)
        {
            // The last row and the first Total column are taken as the grand total, and each
            // column holds one value per measure: with 3 measures, total column 4 and measure 1,
            // pos is 4 × 3 + 1 = 13.
            var filaTotal = r.Filas.Count - 1;
            var idxTotal = r.Columnas.FindIndex(c => c.Tipo == PivotTipoColumna.Total);
            if (filaTotal < 0 || idxTotal < 0 || medida >= r.Medidas.Count) return null;
            var pos = idxTotal * r.Medidas.Count + medida;
            return pos < r.Valores[filaTotal].Length ? r.Valores[filaTotal][pos] : null;
        }

        /// <summary>
        /// ¿Quedó la última fila (el total) sin ningún valor?: en el envío programado eso cuenta como
        /// sin novedades.
        /// </summary>
        private static bool SinTotales(PivotResultadoDTO r)
        {
            // True with no rows, with no values row for the last row, or when every value is null;
            // an empty values row also counts as empty.
            var ultima = r.Filas.Count - 1;
            return ultima < 0 || r.Valores.Count <= ultima || r.Valores[ultima].All(v => v is null);
        }
    }
}
