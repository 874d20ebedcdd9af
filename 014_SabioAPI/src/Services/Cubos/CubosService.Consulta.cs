/*
 * Serves the OLAP cube module's desktop design actions and its pivot queries. AccionDisenoAsync
 * renames, duplicates or toggles the menu shortcut of a DETCUBOS design inside one retried
 * transaction, then invalidates menu caches and audits. ConsultarAsync resolves the design and
 * cube allowed by the caller's context and loads data through DatosAsync under a time cap. It then
 * builds and normalizes a layout, runs PivotMotor and optionally compares with the previous year.
 * CancelarAsync and AvisarAlTerminarAsync rebuild the same cache key from cube and period, so they
 * can stop a running load or attach a Web Push notice to it.
 */
using System.Diagnostics;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.WhatsApp;

namespace SabioAPI.Services.Cubos
{
    /// <summary>
    /// Servicio del módulo "Diseño de Cubos OLAP".
    /// </summary>
    public sealed partial class CubosService : ServiceErrorBase, ICubosService
    {
        /// <summary>
        /// Dependencies are only stored. The scope factory matters later: the push notice runs
        /// after the request has ended, so it resolves its own ICrmWebPushService from a fresh
        /// scope.
        /// </summary>
        public CubosService(ISabioDbContextFactory sabioDbContextFactory, IHttpContextAccessor httpContextAccessor,
            ISistemaConfigService sistemaConfigService, CuboDatosCache cache, IServiceScopeFactory scopeFactory,
            ICrmWebPushService webPush, IUseCaseEventLogService auditoria, IAutomatizacionEnvio envio)
        {
            contextFactory = sabioDbContextFactory;
            this.httpContextAccessor = httpContextAccessor;
            sistemaConfig = sistemaConfigService;
            datosCache = cache;
            this.scopeFactory = scopeFactory;
            this.webPush = webPush;
            eventLog = auditoria;
            automatizacionEnvio = envio;
        }

        /// <summary>
        /// Diseño de escritorio: acción sobre un diseño del catálogo del cubo (DETCUBOS):
        /// "renombrar" (recibe NOMBRE), "duplicar" (recibe NOMBRE, copia sin acceso directo) o
        /// "acceso" (recibe ACCESO_DIRECTO: generar o dar de baja el acceso directo del menú).
        /// Se trabaja contra la fila fresca del diseño (si otro usuario lo borró, 404 con el
        /// mensaje de «ya no existe»).
        /// Usecase tiene ACLARABLE (clave + label) y DESCRI, ambos a 40: el label y la descripción
        /// llevan el nombre del diseño recortado a 40.
        /// </summary>
        public async Task<CuboAdminDetalleDTO> AccionDisenoAsync(string accion, CuboDisenoAccionRequestDTO request)
        {
            var detalle = new CuboAdminDetalleDTO();
            // A null request yields number 0, which goes through the same lookup and error path as
            // any other number.
            var numero  = request?.Numero ?? 0;
            try
            {
                var (ctx, error) = await ContextoAdminAsync();
                if (ctx == null) return Fallar(detalle, error!);
                using var db = contextFactory.CreateDbContext(ctx.Alias);
                // EF Core only allows a user-started transaction under a retrying strategy when
                // the whole unit runs inside ExecuteAsync, so a retry replays the read, the branch
                // and the commit together.
                var estrategia = db.Database.CreateExecutionStrategy();
                var (cubo, texto, menu) = await estrategia.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();
                    // InvalidOperationException is the not-found signal: the catch below turns it
                    // into a 404 with this message.
                    var fila = await db.Detcubos.FirstOrDefaultAsync(d => d.Numero == numero)
                        ?? throw new InvalidOperationException($"El diseño N° {numero} ya no existe: puede que otro usuario lo haya eliminado.");
                    var codigoCubo = fila.Cubo.Trim();
                    var codigoAcceso = CodigoAcceso(numero);
                    var uc = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigoAcceso);
                    var menu = false;
                    string descripcion;
                    switch (accion)
                    {
                        case "renombrar":
                            // The design's own number is passed as the exception, so renaming to
                            // the same name with different case or spacing doesn't collide with
                            // itself.
                            var dl = await NombreDisenoValidoAsync(db, request.Nombre, numero);
                            descripcion = $"renombró el diseño «{fila.Nombre.Trim()}» (N° {numero}) a «{dl}»";
                            fila.Nombre = dl;
                            // Only an existing shortcut gets the new label; menu=true makes the
                            // caller drop the cached menu after commit.
                            if (uc != null) { uc.Label = Recortar(dl, MaxDescri); uc.Descri = Recortar(dl, MaxDescri); menu = true; }
                            break;
                        case "duplicar":
                            // Mismo cubo y diseño, sin acceso directo.
                            var nombre = await NombreDisenoValidoAsync(db, request.Nombre, null);
                            // New number is the current maximum plus one, or 1 on an empty table.
                            // Example: max 12 gives 13, and if a Usecase with code for 13 still
                            // exists the loop moves on to 14.
                            var nuevoNumero = (await db.Detcubos.MaxAsync(d => (int?)d.Numero) ?? 0) + 1;
                            // Se saltea el número cuyo acceso directo quedó oculto al borrar su diseño.
                            while (await db.Usecase.AnyAsync(u => u.Codigo == CodigoAcceso(nuevoNumero)))
                                nuevoNumero++;
                            db.Detcubos.Add(new DetcubosModel { Numero = nuevoNumero, Cubo = fila.Cubo, Nombre = nombre, Diseno = fila.Diseno });
                            descripcion = $"duplicó el diseño «{fila.Nombre.Trim()}» (N° {numero}) como «{nombre}» (N° {nuevoNumero})";
                            break;
                        case "acceso":
                            // Null and false both take the removal branch.
                            if (request.AccesoDirecto == true)
                            {
                                // El mismo registro siempre; si estaba dado de baja, vuelve a verse.
                                if (uc != null)
                                {
                                    uc.Oculta  = false;
                                    uc.Label   = Recortar(fila.Nombre.Trim(), MaxDescri);
                                    uc.Descri  = Recortar(fila.Nombre.Trim(), MaxDescri);
                                    uc.Formul  = FormularioCubos;
                                    uc.Parame  = $"NroVista={numero}";
                                }
                                else
                                {
                                    db.Usecase.Add(new UsecaseModel
                                    {
                                        Codigo  = codigoAcceso,
                                        Descri  = Recortar(fila.Nombre.Trim(), MaxDescri),
                                        Label   = Recortar(fila.Nombre.Trim(), MaxDescri),
                                        Bloque  = false,
                                        Rama    = ctx.Rama,
                                        Esnodo  = true,
                                        Nodo    = codigoAcceso,
                                        Formul  = FormularioCubos,
                                        Parame  = $"NroVista={numero}",
                                        Oculta  = false
                                    });
                                    await db.SaveChangesAsync(); // el acceso directo queda guardado antes del permiso
                                    await HabilitarAlUsuarioAsync(db, ctx.Alias, codigoAcceso);
                                }
                                descripcion = $"generó el acceso directo {codigoAcceso} al diseño «{fila.Nombre.Trim()}»";
                                menu = true;
                            }
                            else
                            {
                                // Removing a shortcut that doesn't exist is reported as a
                                // parameter error, not a not-found.
                                if (uc == null) throw new ArgumentException("Ese diseño no tiene acceso directo en el menú.");
                                // Si tiene registros en el log se oculta; si no, se borra.
                                var tieneDatos = await db.Logs.AnyAsync(l => l.Casous == codigoAcceso);
                                if (tieneDatos) uc.Oculta = true;
                                else db.Usecase.Remove(uc);
                                descripcion = $"sacó del menú el acceso directo {codigoAcceso} al diseño «{fila.Nombre.Trim()}»";
                                menu = true;
                            }
                            break;
                        default:
                            throw new ArgumentException("Acción desconocida sobre el diseño.");
                    }
                    // One save persists whatever the branch changed; if anything above throws, the
                    // transaction is disposed without commit and nothing is written.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                    // Values leave the strategy as a tuple so cache invalidation and the audit run
                    // only after a successful commit.
                    return (Cubo: codigoCubo, Descripcion: descripcion, Menu: menu);
                });
                // Duplication leaves menu false: the copy has no shortcut, so menu caches stay as
                // they are.
                if (menu)
                {
                    // El acceso directo aparece o se va al refrescar el menú, con los permisos frescos.
                    await sistemaConfig.InvalidateNodosCacheAsync(ctx.Alias);
                    await sistemaConfig.InvalidatePermisosCacheAsync(ctx.Alias);
                }
                // Audit text reads like "Cubos OLAP: renombró el diseño «A» (N° 5) a «B»." and is
                // tied to the design number and cube.
                await AuditarAsync(ctx.Alias, "Cubos OLAP: " + texto + ".", numero, cubo);
                return await DetalleAdminAsync(ctx.Alias, cubo, detalle);
            }
            catch (ArgumentException ex) { return Fallar(detalle, CreateParameterError(ex.Message)); }
            catch (InvalidOperationException ex) { return Fallar(detalle, CreateNotFoundError(ex.Message)); }
            catch (Exception ex)
            {
                // Unexpected failures are logged with the action and number; the user is told
                // nothing changed, which holds because the commit is the last step.
                Registrar(ex, "configurar cubos", $"{accion} el diseño N° {numero}");
                return Fallar(detalle, CreateGenericError("No se pudo hacer el cambio en el diseño; no se tocó nada. " +
                    "Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
            }
        }

        /// <summary>Nombre del diseño: obligatorio, a 80 y sin otro diseño del mismo nombre.
        /// El de la fila que se está editando no choca consigo mismo.</summary>
        private static async Task<string> NombreDisenoValidoAsync(SabioDbContext.SabioDbContext db, string? nombre, int? excepto)
        {
            // Null becomes empty so it fails the required-name check instead of throwing on Trim.
            var n = (nombre ?? string.Empty).Trim();
            if (n.Length == 0) throw new ArgumentException("Poné un nombre para el diseño.");
            if (n.Length > MaxNombre) throw new ArgumentException($"El nombre del diseño puede tener hasta {MaxNombre} caracteres.");
            var mayus = n.ToUpper();
            // Both sides are trimmed and upper-cased, so "Ventas" clashes with a stored " VENTAS
            // ". With no excepto, -1 is used as the number to skip.
            var repetido = await db.Detcubos.AnyAsync(d => d.Nombre.Trim().ToUpper() == mayus && d.Numero != (excepto ?? -1));
            if (repetido) throw new ArgumentException($"Ya hay un diseño que se llama «{n}». Elegí otro nombre.");
            return n;
        }

        /// <summary>
        /// Calcula el pivot. Si la carga pasa de la espera de la pantalla, responde
        /// {enProceso, progreso} para que la pantalla vuelva a preguntar.
        /// </summary>
        public async Task<PivotResultadoDTO> ConsultarAsync(PivotConsultaRequestDTO request, CancellationToken cancellationToken)
        {
            var dto = new PivotResultadoDTO();
            // The linked source cancels on either the client's token or the EsperaPantalla limit.
            // Its token goes to both data loads, so a slow load can reply in progress instead of
            // holding the request.
            using var tope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            tope.CancelAfter(EsperaPantalla);
            try
            {
                var (ctx, error) = await ResolverContextoAsync();
                if (ctx == null) return Fallar(dto, error!);

                // With no design in the request, the context's fixed view is used; a user bound to
                // a view can query only that design.
                var nroDiseno = request.Diseno ?? ctx.NroVista;
                if (ctx.NroVista.HasValue && nroDiseno != ctx.NroVista.Value)
                    return Fallar(dto, CreateUnauthorizedError(MsgSoloSuDiseno));

                var codigoCubo = request.Cubo;
                DetcubosInfo? info = null;
                if (nroDiseno.HasValue)
                {
                    var nro = nroDiseno.Value;
                    info = await DisenoAsync(ctx.Alias, nro);
                    if (info == null)
                        return Fallar(dto, CreateNotFoundError($"El diseño N° {nro} ya no existe: puede que otro usuario lo haya eliminado. Elegí otro de la lista."));
                    // A design fixes the cube: request.Cubo is ignored once a design is resolved.
                    codigoCubo = info.Cubo;
                }
                // Checked after the design lookup, so a design belonging to another cube is also
                // rejected for a user bound to one cube.
                if (ctx.CuboFijo != null && !string.Equals(codigoCubo, ctx.CuboFijo, StringComparison.OrdinalIgnoreCase))
                    return Fallar(dto, CreateUnauthorizedError(MsgSoloSuCubo));

                var carga = await DatosAsync(ctx.Alias, codigoCubo, request.Desde, request.Hasta, request.Recargar, tope.Token, true);
                // In progress returns a bare DTO with progress and no error; the screen asks again
                // until data arrives.
                if (carga.EnProceso != null)
                {
                    dto.EnProceso = true;
                    dto.Progreso = carga.EnProceso;
                    return dto;
                }
                if (carga.Datos == null) return Fallar(dto, carga.Error);

                var datos = carga.Datos;
                var desdeCache = carga.DesdeCache;
                var esquema = await EsquemaAsync(ctx.Alias, codigoCubo, datos);
                var avisos = new List<string>();
                PivotLayoutDTO? layout = null;
                if (info != null)
                {
                    // The stored layout is read only when the request carries none, so an edited
                    // layout on screen overrides the saved one.
                    if (request.Layout == null)
                        layout = CuboDisenoFormato.Leer(info.Diseno, esquema, datos, avisos);
                    dto.Diseno = new CuboDisenoResumenDTO
                    {
                        Numero = info.Numero,
                        Cubo = info.Cubo,
                        Nombre = info.Nombre,
                        EsEscritorio = CuboDisenoFormato.EsEscritorio(info.Diseno)
                    };
                }
                // Order of preference: request layout, then the stored design's, then the schema's
                // initial layout.
                layout ??= request.Layout ?? esquema.LayoutInicial();
                Normalizar(layout, esquema, avisos);

                CuboDatos? anterior = null;
                if (UsaAnioAnterior(layout))
                {
                    // The comparison period is the same range shifted one year back via AddYears;
                    // a 29 February bound becomes 28 February.
                    if (request.Desde is DateTime desde && request.Hasta is DateTime hasta)
                    {
                        var previa = await DatosAsync(ctx.Alias, codigoCubo, desde.AddYears(-1), hasta.AddYears(-1), request.Recargar, tope.Token, true);
                        // The previous-year load shares the time cap and can also leave the query
                        // in progress.
                        if (previa.EnProceso != null)
                        {
                            dto.EnProceso = true;
                            dto.Progreso = previa.EnProceso;
                            return dto;
                        }
                        if (previa.Datos == null) return Fallar(dto, previa.Error);
                        anterior = previa.Datos;
                    }
                    else
                    {
                        // Without both bounds no previous-year data is loaded and anterior stays
                        // null; the user is only warned.
                        avisos.Add("La comparación con el año anterior necesita Desde y Hasta: poné el período y consultá.");
                    }
                }

                // The stopwatch covers only the pivot calculation and comparison; load time comes
                // separately from MsCarga.
                var reloj = Stopwatch.StartNew();
                // Row and cell limits bound the result size; an oversized pivot reported as
                // PivotDemasiadoGrandeException becomes a parameter error, not a logged failure.
                var resultado = new PivotMotor(datos, esquema, layout, MaxFilasPivot, MaxCeldasPivot, Dia(request.Desde), Dia(request.Hasta)).Calcular();
                if (UsaAnioAnterior(layout))
                    CompararConAnioAnterior(resultado, anterior, layout, Dia(request.Desde), Dia(request.Hasta), MaxFilasPivot, MaxCeldasPivot, esquema.Config);
                reloj.Stop();

                // The result is a new object, so the design summary set on dto earlier has to be
                // copied over.
                resultado.Esquema = esquema.Dto;
                resultado.Layout = layout;
                resultado.Diseno = dto.Diseno;
                resultado.Avisos = avisos;
                resultado.DesdeCache = desdeCache;
                resultado.CargadoEn = datos.CargadoEn;
                resultado.MsCarga = datos.MsCarga;
                resultado.MsCalculo = reloj.ElapsedMilliseconds;
                return resultado;
            }
            catch (PivotDemasiadoGrandeException ex) { return Fallar(dto, CreateParameterError(ex.Message)); }
            catch (OperationCanceledException) { return Fallar(dto, CreateParameterError("La consulta se canceló.")); }
            catch (Exception ex)
            {
                // The log line includes cube, design, period and a layout summary so a failing
                // combination can be reproduced.
                Registrar(ex, "consultar",
                    $"cubo {request.Cubo}, diseño {request.Diseno?.ToString() ?? "-"}, período {Periodo(request.Desde, request.Hasta)}, {Resumen(request.Layout)}");
                return Fallar(dto, CreateGenericError("No se pudo calcular el cubo con este diseño. Probá deshacer el último cambio " +
                    "(sacar el campo o la medida que agregaste). Si vuelve a pasar, avisale al administrador del sistema: " +
                    "el detalle quedó registrado.", ex, MaxFilasPrueba));
            }
        }

        /// <summary>Cancela la carga en curso del cubo y período pedidos.</summary>
        public async Task<ResponseModelDTO> CancelarAsync(PivotConsultaRequestDTO request)
        {
            var dto = new ResponseModelDTO();
            var (ctx, error) = await ResolverContextoAsync();
            if (ctx == null) return Fallar(dto, error!);

            string codigo;
            // If the design no longer exists, the request's cube code is used instead.
            if (request.Diseno is int nro)
                codigo = (await DisenoAsync(ctx.Alias, nro))?.Cubo ?? request.Cubo;
            else
                codigo = request.Cubo;

            // Same cube restriction as ConsultarAsync, so a user bound to one cube can't cancel
            // another cube's load.
            if (ctx.CuboFijo != null && !string.Equals(codigo, ctx.CuboFijo, StringComparison.OrdinalIgnoreCase))
                return Fallar(dto, CreateUnauthorizedError(MsgSoloSuCubo));

            // The key is derived from company, cube and period, the same inputs as the load, so
            // Cancelar reaches the load that ConsultarAsync started.
            var (clave, _, errorClave) = await ClaveAsync(ctx.Alias, codigo, request.Desde, request.Hasta);
            if (errorClave != null) return Fallar(dto, errorClave);

            datosCache.Cancelar(clave);
            return dto;
        }

        /// <summary>Anota al usuario para recibir un Web Push cuando termine la carga en curso.</summary>
        public async Task<CuboAvisoDTO> AvisarAlTerminarAsync(CuboAvisoRequestDTO request)
        {
            var dto = new CuboAvisoDTO();
            var (ctx, error) = await ResolverContextoAsync();
            if (ctx == null) return Fallar(dto, error!);

            // A missing inner query becomes an empty one rather than a null reference.
            var consulta = request.Consulta ?? new PivotConsultaRequestDTO();
            string codigo;
            if (consulta.Diseno is int nro)
                codigo = (await DisenoAsync(ctx.Alias, nro))?.Cubo ?? consulta.Cubo;
            else
                codigo = consulta.Cubo;

            if (ctx.CuboFijo != null && !string.Equals(codigo, ctx.CuboFijo, StringComparison.OrdinalIgnoreCase))
                return Fallar(dto, CreateUnauthorizedError(MsgSoloSuCubo));

            var (clave, _, errorClave) = await ClaveAsync(ctx.Alias, codigo, consulta.Desde, consulta.Hasta);
            if (errorClave != null) return Fallar(dto, errorClave);

            // The user id comes from the "UserId" claim and must parse as a positive integer.
            var idUsuario = httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            if (!int.TryParse(idUsuario, out var usuario) || usuario <= 0)
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar tu usuario. Volvé a iniciar sesión y probá de nuevo."));

            // Suscripto is reported even when no notice is scheduled, so the screen can offer to
            // subscribe.
            dto.Suscripto = webPush.TieneSuscripciones(ctx.Alias, usuario);
            var entrada = datosCache.Existente(clave);
            // No running entry, or one already finished, means there is nothing to wait for; the
            // screen can just query again.
            if (entrada == null || entrada.Carga.IsCompleted)
            {
                dto.YaTermino = true;
                return dto;
            }
            // TryAdd makes registration per user idempotent: a second call for the same load
            // returns without attaching another continuation.
            if (!dto.Suscripto || !entrada.Avisar.TryAdd(usuario, 0)) return dto;

            // Only a site-relative path is kept; "//host" would be protocol-relative and leave the
            // site, so it falls back to "/".
            var url = (request.Url?.StartsWith('/') ?? false) && !request.Url.StartsWith("//") ? request.Url : "/";
            var titulo = string.IsNullOrWhiteSpace(request.Titulo) ? codigo : request.Titulo.Trim();
            // Values are copied to locals so the continuation doesn't depend on request-scoped
            // objects after the response is sent.
            var alias = ctx.Alias;
            // Fire-and-forget: the async lambda's inner task is discarded, so every failure must
            // be caught inside and only logged.
            _ = entrada.Carga.ContinueWith(async (Task<CuboDatos> t) =>
            {
                // A cancelled load sends nothing, whether cancelled through the task or the
                // entry's token.
                if (t.IsCanceled || entrada.Cancelacion.IsCancellationRequested) return;
                try
                {
                    using var scope = scopeFactory.CreateScope();
                    var push = scope.ServiceProvider.GetRequiredService<ICrmWebPushService>();
                    // Elapsed time is measured from the load's start, not from when the user asked
                    // to be notified.
                    var segundos = (int)(DateTime.UtcNow - entrada.Progreso.Inicio).TotalSeconds;
                    if (t.IsCompletedSuccessfully)
                    {
                        // Both messages use the same tag built from the key hash, so a later
                        // notice for the same cube and period replaces the earlier one instead of
                        // stacking.
                        await push.NotificarUsuarioAsync(alias, usuario, "Cubo listo: " + titulo,
                            $"{t.Result.Filas:N0} filas en {segundos} s. Tocá para abrirlo.", url, "cubo-" + HashEstable(clave),
                            CancellationToken.None, null, null);
                        return;
                    }
                    // Reached when the load faulted; error details are left for the screen.
                    await push.NotificarUsuarioAsync(alias, usuario, "El cubo " + titulo + " no terminó",
                        "Hubo un error al leer los datos. Abrilo para ver el detalle.", url, "cubo-" + HashEstable(clave),
                        CancellationToken.None, null, null);
                }
                catch (Exception ex)
                {
                    // A failed push is logged as a warning only; the load result is unaffected.
                    MyLogger.logger.Warning(ex, "Cubos OLAP · aviso de fin de carga: no se pudo mandar el Web Push del cubo {Cubo} al usuario {Usuario} (empresa {Alias})",
                        codigo, usuario, alias);
                }
            }, TaskScheduler.Default);
            return dto;
        }
    }
}
