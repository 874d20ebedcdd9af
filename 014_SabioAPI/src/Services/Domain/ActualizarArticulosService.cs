// ============================================================
// File: Source/Backend/SabioAPI/Services/Domain/ActualizarArticulosService.cs
// Use Case: UC-12 · Actualizar Artículos · Backend service
// ============================================================
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Articulos.ActualizarArticulos;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// UC-12 · Actualizar Artículos.
///
/// Cambio masivo sobre todos los artículos que cumplen el filtro. Sin filtro no se pueden
/// cambiar datos generales, porque se modificarían todos los artículos.
///
/// Si hay un bloqueo por rango de códigos y el cambio toca un campo protegido, los artículos
/// del rango se saltean, salvo que se indique la clave del bloqueo.
///
/// Al final graba UNA versión con TODOS los artículos que tocó, y LOGUSOS en la misma
/// transacción, igual que UC-09. Toda esta clase va con el DbContext de la empresa elegida
/// en el login (alias).
/// </summary>
public sealed partial class ActualizarArticulosService : ServiceErrorBase, IActualizarArticulosService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _dbContextFactory;
    private readonly IFiltrosArticulosService _filtrosArticulosService;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;
    private readonly IVersionesService _versiones;

    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");
    private const string CasoLog = "MODIARTICU";
    private const short TipoCuentaProveedor = 2;

    public ActualizarArticulosService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IFiltrosArticulosService filtrosArticulosService,
        ISistemaConfigService sistemaConfigService,
        IUseCaseEventLogService useCaseEventLogService,
        IVersionesService versiones)
    {
        _httpContextAccessor = httpContextAccessor;
        _dbContextFactory = sabioDbContextFactory;
        _filtrosArticulosService = filtrosArticulosService;
        _sistemaConfigService = sistemaConfigService;
        _useCaseEventLogService = useCaseEventLogService;
        _versiones = versiones;
    }

    /// <summary>Las listas de la pantalla, las alícuotas de IVA y el estado del bloqueo por rango de códigos.</summary>
    public async Task<ActualizarArticulosLookupsDTO> ObtenerLookupsAsync()
    {
        var respuesta = new ActualizarArticulosLookupsDTO();
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
        {
            respuesta.Success = false;
            respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return respuesta;
        }

        try
        {
            respuesta.Filtros = await _filtrosArticulosService.ObtenerFiltrosArticulosAsync();

            await using var db = _dbContextFactory.CreateDbContext(alias);

            respuesta.Perfiles = await db.Perfiles.AsNoTracking()
                .OrderBy(p => p.Numero)
                .Select(p => new FiltroOpcionDTO { Numero = p.Numero, Nombre = p.Nombre ?? "" })
                .ToListAsync();

            respuesta.Monedas = await db.Monedas.AsNoTracking()
                .OrderBy(m => m.Numero)
                .Select(m => new FiltroOpcionDTO { Numero = m.Numero, Nombre = m.Nombre ?? "" })
                .ToListAsync();

            respuesta.Listas = await db.Listaprecios.AsNoTracking()
                .OrderBy(l => l.Numero)
                .Select(l => new FiltroOpcionDTO { Numero = l.Numero, Nombre = l.Descri ?? l.Numero.ToString() })
                .ToListAsync();

            respuesta.Presentaciones = await db.Presentaciones.AsNoTracking()
                .OrderBy(p => p.Numero)
                .Select(p => new FiltroOpcionDTO { Numero = p.Numero, Nombre = p.Nombre ?? "" })
                .ToListAsync();

            respuesta.Unidades = await db.Unidades.AsNoTracking()
                .OrderBy(u => u.Numero)
                .Select(u => new FiltroOpcionDTO { Numero = u.Numero, Nombre = u.Nombre ?? "" })
                .ToListAsync();

            respuesta.TiposMovimiento = await db.Tipomov.AsNoTracking()
                .OrderBy(t => t.Numero)
                .Select(t => new FiltroOpcionDTO { Numero = t.Numero, Nombre = t.Nombre ?? "" })
                .ToListAsync();

            respuesta.Ubicaciones = await db.Ubicaciones_Art.AsNoTracking()
                .OrderBy(u => u.Nombre)
                .Select(u => new FiltroOpcionDTO { Numero = u.Numero, Nombre = u.Nombre ?? "" })
                .ToListAsync();

            // Tipo = 2 es Proveedor. La lista completa de empresas tapaba a los proveedores
            // (funcional 10-Jul-2026).
            respuesta.Proveedores = await db.Cuentas.AsNoTracking()
                .Where(c => c.Tipo == TipoCuentaProveedor)
                .OrderBy(c => c.Nombre)
                .Select(c => new FiltroOpcionDTO { Numero = c.Numint, Nombre = c.Nombre ?? "" })
                .ToListAsync();

            var parametros = await _sistemaConfigService.GetParametrosAsync(alias);

            // Every parameter whose key starts with PORIVA and has Numer1 becomes a rate. Rates
            // are ordered by key, and a repeated value appears once.
            respuesta.Alicuotas = parametros.Where(kv => kv.Key.StartsWith("PORIVA", StringComparison.OrdinalIgnoreCase)
                                                         && kv.Value.Numer1 != null)
                .OrderBy(kv => kv.Key)
                .Select(kv => kv.Value.Numer1!.Value)
                .Distinct()
                .ToList();

            if (parametros.TryGetValue("PORIVA0001", out var iva) && iva.Numer1 != null)
            {
                respuesta.IvaPorDefecto = iva.Numer1.Value;
            }

            var bloqueo = LeerBloqueo(parametros);
            respuesta.BloqueoActivo = bloqueo.Activo;
            respuesta.BloqueoDesde = bloqueo.Desde;
            respuesta.BloqueoHasta = bloqueo.Hasta;
            // The key is only asked for when the lock is active and has a non-empty key. An active
            // lock without a key skips its articles instead.
            respuesta.BloqueoPideClave = bloqueo.Activo && bloqueo.Clave.Length > 0;

            return respuesta;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ActualizarArticulosService.ObtenerLookupsAsync");
            respuesta.Success = false;
            respuesta.Error = CreateGenericError("No se pudieron cargar las listas.", ex);
            return respuesta;
        }
    }

    /// <summary>
    /// Una página de los artículos que cumplen el filtro, con el total, y si alguno de ellos
    /// cae en el rango bloqueado.
    /// </summary>
    public async Task<ActualizarArticulosConsultaDTO> ConsultarAsync(ActualizarArticulosFiltrosDTO filtros, int pagina, int tamano)
    {
        var respuesta = new ActualizarArticulosConsultaDTO();
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
        {
            respuesta.Success = false;
            respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return respuesta;
        }

        // Page numbers start at 1. Size defaults to 50 when below 1 and is capped at 200.
        if (pagina < 1) { pagina = 1; }
        if (tamano < 1) { tamano = 50; }
        if (tamano > 200) { tamano = 200; }

        try
        {
            await using var db = _dbContextFactory.CreateDbContext(alias);

            // A null filter means no filter, so every article matches the query.
            var consulta = Filtrar(db, filtros ?? new ActualizarArticulosFiltrosDTO());

            // The total is counted before paging, so it covers every match, not only the rows on
            // this page.
            respuesta.Total = await consulta.CountAsync();

            respuesta.Filas = await consulta
                .OrderBy(f => f.Codigo)
                .Skip((pagina - 1) * tamano)
                .Take(tamano)
                .Select(f => new ActualizarArticulosFilaDTO
                {
                    Codigo = f.Codigo,
                    Descripcion = f.Descri,
                    Rubro = f.Rubro,
                    Marca = f.Marca
                })
                .ToListAsync();

            var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            var bloqueo = LeerBloqueo(parametros);

            // The full code list is read only when the lock is active and there are matches. It
            // covers every filtered article, not just the page shown.
            if (bloqueo.Activo && respuesta.Total > 0)
            {
                var codigos = await consulta.Select(f => f.Codigo).ToListAsync();
                respuesta.HayBloqueados = codigos.Any(c => EnRangoInclusivo(ValorCodigo(c), bloqueo.Desde, bloqueo.Hasta));
            }

            return respuesta;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ActualizarArticulosService.ConsultarAsync");
            respuesta.Success = false;
            respuesta.Error = CreateGenericError("No se pudo consultar los artículos.", ex);
            return respuesta;
        }
    }

    /// <summary>
    /// Resumen de una lista de precios para los artículos del filtro: cuántos no tienen fila
    /// vigente, cuántos tienen la fila vigente con precio vacío o en cero, y cuántos artículos
    /// hay por fecha de vigencia.
    /// </summary>
    public async Task<ActualizarArticulosListaResumenDTO> ResumirListaAsync(ActualizarArticulosFiltrosDTO filtros, short lista)
    {
        var respuesta = new ActualizarArticulosListaResumenDTO();

        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
        {
            respuesta.Success = false;
            respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return respuesta;
        }

        try
        {
            await using var db = _dbContextFactory.CreateDbContext(alias);

            var hoy = DateTime.Today;

            var codigos = (await Filtrar(db, filtros ?? new ActualizarArticulosFiltrosDTO())
                .Select(f => f.Codigo).ToListAsync()).ToHashSet(StringComparer.Ordinal);

            // La vigente de cada artículo es la última fecha de vigencia hasta hoy.
            var lote = await db.Precios_X_Listapre.AsNoTracking()
                .Where(p => p.Lista == lista && p.Fecvig <= hoy)
                .GroupBy(p => p.Codart)
                .Select(g => new { Codart = g.Key, Fecha = g.Max(p => p.Fecvig) })
                .ToListAsync();

            var vigentes = lote
                .Where(u => codigos.Contains(u.Codart))
                .ToDictionary(u => u.Codart, u => u.Fecha, StringComparer.Ordinal);

            var filas = await db.Precios_X_Listapre.AsNoTracking()
                .Where(p => p.Lista == lista && p.Fecvig <= hoy && (p.Precio == null || p.Precio == 0))
                .Select(p => new { p.Codart, p.Fecvig })
                .ToListAsync();

            // Filtered articles with no row dated today or earlier. Rows dated in the future do
            // not count.
            respuesta.SinFila = codigos.Count - vigentes.Count;

            // Only zero or null rows whose date equals the article's latest date are counted. An
            // older zero row behind a non-zero valid row is ignored.
            respuesta.EnCero = filas.Count(c => vigentes.TryGetValue(c.Codart, out var f) && f == c.Fecvig);

            // One entry per distinct valid date, newest first, with how many filtered articles
            // have that date as their latest.
            respuesta.Vigentes = vigentes.Values
                .GroupBy(f => f)
                .OrderByDescending(g => g.Key)
                .Select(g => new ActualizarArticulosFilasPorVigenciaDTO { Fecha = g.Key, Cantidad = g.Count() })
                .ToList();

            return respuesta;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ActualizarArticulosService.ResumirListaAsync");
            respuesta.Success = false;
            respuesta.Error = CreateGenericError("No se pudo mirar la lista de precios.", ex);
            return respuesta;
        }
    }

    /// <summary>
    /// Graba. Se hace en transacción y se vuelve a mirar qué artículos cumplen el filtro antes
    /// de tocar ninguno: si desde que el usuario miró la pantalla sumaron o sacaron, se graba
    /// lo que está ahora y no lo que se veía.
    ///
    /// Los artículos se traen y se guardan en lotes de 150.
    ///
    /// Si la base no tiene el historial de versiones no se modifica nada. El texto del log
    /// tiene un tope de 9.000 caracteres igual que el del UC-09.
    /// </summary>
    public async Task<ActualizarArticulosAplicarDTO> AplicarAsync(ActualizarArticulosFiltrosDTO filtros, ActualizarArticulosCambiosDTO cambios)
    {
        var respuesta = new ActualizarArticulosAplicarDTO();

        if (filtros == null) { filtros = new ActualizarArticulosFiltrosDTO(); }
        if (cambios == null) { cambios = new ActualizarArticulosCambiosDTO(); }

        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
        {
            respuesta.Success = false;
            respuesta.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return respuesta;
        }

        var rechazo = Validar(filtros, cambios);
        if (rechazo != null)
        {
            respuesta.Success = false;
            respuesta.Error = CreateParameterError(rechazo);
            return respuesta;
        }

        try
        {
            await using var db = _dbContextFactory.CreateDbContext(alias);

            // Sin artículos no se sigue de largo: la respuesta diría que se actualizaron
            // artículos, y no es verdad.
            var codigos = await Filtrar(db, filtros)
                .Select(f => f.Codigo).ToListAsync();

            if (codigos.Count == 0)
            {
                respuesta.Success = false;
                respuesta.Error = CreateParameterError("No hay artículos con ese filtro. No se modificó nada.");
                return respuesta;
            }

            // Los parámetros de hoy, una sola vez, ANTES de la transacción: son una lectura,
            // no tienen nada que hacer adentro y así la transacción se queda solo con lo que
            // cambia.
            var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
            var bloqueo = LeerBloqueo(parametros);

            // El bloqueo se mira con los códigos que se van a tocar, una sola vez, y solo si de
            // verdad hay algo en el rango: la clave se pide una sola vez y no por artículo. Y solo
            // corre cuando el cambio toca un campo que lo activa (guía de negocio, 17-May-2026).
            var protege = ProtegeCampos(cambios);
            var pusoClave = false;
            // The lock is checked against the codes about to be changed. This check does not look
            // at TiposExcluidos, so an article whose type is excluded can still make the key
            // necessary. A lock with an empty key never blocks here; its articles are skipped
            // later instead.
            if (protege && bloqueo.Activo
                && codigos.Any(c => EnRangoInclusivo(ValorCodigo(c), bloqueo.Desde, bloqueo.Hasta)))
            {
                if (bloqueo.Clave.Length > 0)
                {
                    // An ordinal comparison, so case and accents must match exactly. A null key
                    // from the client counts as an empty string and never matches a non-empty lock
                    // key.
                    if (!string.Equals(cambios.Clave ?? "", bloqueo.Clave, StringComparison.Ordinal))
                    {
                        respuesta.Success = false;
                        respuesta.Error = CreateParameterError("La clave no coincide. No se actualizó ningún artículo.");
                        return respuesta;
                    }
                    // Once the key matches, HayQueOmitir returns false for every article, so the
                    // whole range is changed.
                    pusoClave = true;
                }
            }

            // Quién, para la versión y para el log. Mismo origen que UC-09: la cuenta numérica
            // del login.
            var codigoUsuario = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // A missing, non-numeric, zero or negative UserId claim falls back to user 1 for the
            // version and the log.
            short usuari = short.TryParse(codigoUsuario, out var u) && u > 0 ? u : (short)1;

            var hoy = DateTime.Today;

            var modificados = 0;
            var omitidos = 0;
            var sinFilaEnLista = 0;
            var filasPorVigencia = new Dictionary<DateTime, int>();

            // Copying to the supplier only happens when a value change is also applied and the
            // filter names a supplier. Validar already rejects the flag without a supplier.
            var copiaProveedor = cambios.TipoValor != 0 && cambios.ActualizarPrecioProveedor && (filtros.Proveedor ?? 0) > 0;
            var proveeFiltro = filtros.Proveedor ?? 0;

            // This check runs before the transaction. If history is missing, nothing is read for
            // update and nothing is written.
            if (!await _versiones.DisponibleAsync(db))
            {
                respuesta.Success = false;
                respuesta.Error = CreateParameterError("Actualizá la estructura de la base antes de aplicar: falta el historial de versiones. No se modificó nada.");
                return respuesta;
            }

            int? numeroVersion = null;

            // La transacción va dentro de la estrategia de ejecución: si se reintenta, se
            // reintenta entera.
            var estrategia = db.Database.CreateExecutionStrategy();

            // Everything inside this delegate can run more than once. Any state it writes to must
            // be reset at its start, and every row must be reloaded from the database. Otherwise a
            // retry would add onto a partly applied attempt.
            await estrategia.ExecuteAsync(async () =>
            {
                // Al reintentar no quedan artículos a medio calcular.
                db.ChangeTracker.Clear();

                await using var tx = await db.Database.BeginTransactionAsync();
                try
                {
                    // Se arma cada vez entera: si este paso se reintentara, no se sigue encima de
                    // lo anotado en el intento anterior.
                    modificados = 0;
                    omitidos = 0;
                    sinFilaEnLista = 0;
                    filasPorVigencia.Clear();

                    var version = new VersionEnCurso { Tipo = "ARTICULOS", CasoDeUso = CasoLog, Usuario = usuari };
                    version.Tablas.UnionWith(new[] { "ARTICULOS", "ARTICULOS_X_PROVEEDOR", "PRECIOS_X_LISTAPRE" });

                    for (var i = 0; i < codigos.Count; i += 150)
                    {
                        var lote = codigos.Skip(i).Take(150).ToList();

                        var arts = await db.Articulos.Where(a => lote.Contains(a.Codigo)).ToListAsync();

                        var preciosProveedor = new Dictionary<string, List<Articulos_X_ProveedorModel>>(StringComparer.Ordinal);
                        if (copiaProveedor)
                        {
                            var filas = await db.Articulos_X_Proveedor
                                .Where(p => lote.Contains(p.Articu) && p.Provee == proveeFiltro)
                                .ToListAsync();
                            preciosProveedor = filas.GroupBy(p => p.Articu)
                                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
                        }

                        // This is the same condition Validar enforces. It is computed again per
                        // batch, so a zero or missing percentage never touches list rows.
                        var ajustaLista = cambios.AplicarLista
                            && (cambios.Lista ?? 0) > 0
                            && cambios.PorcentajeLista != null
                            && cambios.PorcentajeLista.Value != 0m;
                        var listaNumero = cambios.Lista ?? (short)0;

                        // La fila vigente de cada artículo, traída por lote. Un artículo sin fila
                        // no se crea en 0: se cuenta y se avisa (guía de negocio, 16-May-2026).
                        var precios = new Dictionary<string, Precios_X_ListapreModel>(StringComparer.Ordinal);
                        if (ajustaLista)
                        {
                            var filas = await db.Precios_X_Listapre
                                .Where(p => lote.Contains(p.Codart) && p.Lista == listaNumero && p.Fecvig <= hoy)
                                .ToListAsync();
                            // Several rows of the same list can be valid up to today. Only the one
                            // with the latest Fecvig is changed; older rows stay as they were.
                            precios = filas.GroupBy(p => p.Codart)
                                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Fecvig).First(), StringComparer.Ordinal);
                        }

                        foreach (var art in arts)
                        {
                            // Los del rango bloqueado quedan como estaban.
                            if (HayQueOmitir(art, cambios, bloqueo, pusoClave, protege)) { omitidos++; continue; }

                            AplicarFicha(art, cambios);

                            if (cambios.TipoValor != 0)
                            {
                                var aviso = AplicarValores(art, cambios);
                                // Throwing here, not returning, is what undoes the whole change.
                                // The catch below rolls back every batch already saved in this
                                // transaction. The outer catch for InvalidOperationException then
                                // turns the message into a parameter error.
                                if (aviso != null) { throw new InvalidOperationException(aviso); }
                            }

                            if (copiaProveedor)
                            {
                                // Copying the cost to the supplier needs a row for every article.
                                // One article without a row aborts the whole run, not just that
                                // article.
                                if (!preciosProveedor.TryGetValue(art.Codigo, out var precios2) || precios2.Count == 0)
                                {
                                    throw new InvalidOperationException(
                                        "El artículo " + art.Codigo + " no tiene precio cargado para ese proveedor. No se modificó ningún artículo.");
                                }
                                // This runs after AplicarValores, so the supplier price gets the
                                // cost already recalculated in this pass.
                                foreach (var px in precios2) { px.Precio = art.Cosrep; }
                            }

                            if (ajustaLista)
                            {
                                if (precios.TryGetValue(art.Codigo, out var precio))
                                {
                                    // The percentage is applied to the current price. A null or
                                    // zero price uses 1 as its base. Example: 0 at +10% becomes 0
                                    // + (1/100)*10 = 0.1; a price of 200 at -5% becomes 200 +
                                    // 2*(-5) = 190.
                                    var basePrecio = precio.Precio ?? 0m;
                                    if (basePrecio == 0m) { basePrecio = 1m; }
                                    precio.Precio = (precio.Precio ?? 0m) + (basePrecio / 100m) * cambios.PorcentajeLista!.Value;
                                    // Counts the changed list rows by valid-from date, so the
                                    // reply can show how many rows of each date moved.
                                    filasPorVigencia[precio.Fecvig] = filasPorVigencia.GetValueOrDefault(precio.Fecvig) + 1;
                                }
                                else
                                {
                                    // An article without a valid row is not created. It is only
                                    // counted, and it still counts as modified because its other
                                    // changes apply.
                                    sinFilaEnLista++;
                                }
                            }

                            modificados++;
                        }

                        // Un SaveChanges por cada 150: un SaveChanges por registro o uno solo al
                        // final son los dos extremos que se descartaron.
                        version.Anotar(db);
                        await db.SaveChangesAsync();
                    }

                    version.Titulo = modificados == 1
                        ? "Cambio masivo de 1 artículo"
                        : "Cambio masivo de " + modificados.ToString("#,0", Cultura) + " artículos";
                    version.Cantidad = modificados;
                    // The version number is written into the log entry. So the version must be
                    // saved first, inside the same transaction as the articles.
                    numeroVersion = await _versiones.GrabarAsync(alias, db, version);

                    var log = ArmarLog(cambios, filtros, modificados, omitidos);
                    // The log goes into the same context and transaction. A failure here also
                    // rolls back the article changes.
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, usuari, CasoLog, log, numeroVersion);
                    await db.SaveChangesAsync();

                    await tx.CommitAsync();
                }
                catch
                {
                    // Rolling back and rethrowing lets the execution strategy decide whether to
                    // retry. A validation InvalidOperationException reaches the outer catch only
                    // after rollback.
                    await tx.RollbackAsync();
                    throw;
                }
            });

            respuesta.Modificados = modificados;
            respuesta.Omitidos = omitidos;
            respuesta.Version = numeroVersion;
            respuesta.SinFilaEnLista = sinFilaEnLista;
            // Newest date first, matching the order that ResumirListaAsync uses.
            respuesta.FilasDeLista = filasPorVigencia
                .OrderByDescending(f => f.Key)
                .Select(f => new ActualizarArticulosFilasPorVigenciaDTO { Fecha = f.Key, Cantidad = f.Value })
                .ToList();
            respuesta.Mensaje = omitidos > 0
                ? $"Listo. {Articulos(modificados, "Se actualizó", "Se actualizaron")}. {omitidos} quedaron como estaban porque están en el rango bloqueado."
                : "Listo. " + Articulos(modificados, "Se actualizó", "Se actualizaron") + ".";

            return respuesta;
        }
        catch (InvalidOperationException ex)
        {
            // Rechazo de validación: la transacción ya se deshizo en el try interior.
            respuesta.Success = false;
            respuesta.Error = CreateParameterError(ex.Message);
            return respuesta;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ActualizarArticulosService.AplicarAsync");
            respuesta.Success = false;
            respuesta.Error = CreateGenericError("No se pudo completar la actualización masiva de artículos.", ex);
            return respuesta;
        }
    }

    // ------------------------------------------------------------------
    // Validación del lado del servidor: al usuario le llega el texto listo para mostrar,
    // nunca un error de base de datos.
    // ------------------------------------------------------------------
    private static string? Validar(ActualizarArticulosFiltrosDTO filtros, ActualizarArticulosCambiosDTO c)
    {
        // The order matters: the empty request and the missing filter are reported before any
        // single field.
        if (!HayAlgunCambio(c))
        {
            return "Marcá al menos un dato. Si no hay nada marcado, no se cambia ningún artículo.";
        }

        // Only general data needs a filter. Price, value and stock changes can run over every
        // article.
        if (TocaDatosGenerales(c) && !HayFiltro(filtros))
        {
            return "Para cambiar datos generales tenés que filtrar. Sin filtro se modificarían todos los artículos.";
        }

        if (c.AplicarSubrubro && (c.Subrubro ?? 0) <= 0) { return "Elegí el subrubro. El rubro del artículo sale de ahí."; }
        if (c.AplicarPerfil && (c.Perfil ?? 0) <= 0) { return "Elegí el perfil."; }
        if (c.AplicarUnidad && (c.Unidad ?? 0) <= 0) { return "Elegí la unidad de medida."; }
        if (c.AplicarFechaAlta && c.FechaAlta == null) { return "Elegí la fecha de alta."; }

        // La marca del artículo sale del modelo elegido.
        if (c.AplicarModelo && (c.Modelo ?? 0) <= 0) { return "Elegí el modelo. La marca del artículo pasa a ser la de ese modelo."; }
        if (c.AplicarTipoProducto && (c.TipoProducto ?? 0) <= 0) { return "Elegí el tipo de producto."; }
        if (c.AplicarUbicacion && (c.Ubicacion ?? 0) <= 0) { return "Elegí la ubicación."; }
        if (c.AplicarPresentacion && (c.Presentacion ?? 0) <= 0) { return "Elegí la presentación."; }
        if (c.AplicarObsolmedorn && string.IsNullOrWhiteSpace(c.Obsolmedorn))
        { return "Escribí la observación. Reemplaza el texto que el artículo ya tiene."; }
        if (c.AplicarGarantiaProveedor && c.GarantiaProveedor == null) { return "Indicá los meses de garantía del proveedor."; }
        if (c.AplicarGarantiaCliente && c.GarantiaCliente == null) { return "Indicá los meses de garantía al cliente."; }
        if (c.AplicarTipoMovimiento && (c.TipoMovimiento ?? 0) <= 0) { return "Elegí el tipo de movimiento."; }
        if (c.AplicarMoneda && (c.Moneda ?? 0) <= 0) { return "Elegí la moneda."; }
        if (c.AplicarAlicuota && c.Alicuota == null) { return "Elegí la alícuota de IVA."; }
        if (c.AplicarComision && c.Comision == null) { return "Indicá la comisión."; }

        if (c.AplicarLista && (c.Lista ?? 0) <= 0) { return "Elegí la lista de precios."; }
        if (c.AplicarLista && c.PorcentajeLista == null) { return "Indicá el porcentaje de la lista. Puede ser negativo."; }
        // Zero is rejected here only when a list is applied. AplicarAsync checks it again on its
        // own.
        if (c.AplicarLista && c.PorcentajeLista == 0m) { return "El porcentaje de la lista es cero: esos precios quedarían igual."; }

        if (c.ActualizarPrecioProveedor && (filtros.Proveedor ?? 0) <= 0)
        {
            return "Para copiar el costo al proveedor, primero filtrá por un proveedor.";
        }

        if (c.AplicarNivelMinimo && c.NivelMinimo == null) { return "Indicá el nivel mínimo de stock."; }
        if (c.AplicarNivelReposicion && c.NivelReposicion == null) { return "Indicá el nivel de reposición."; }
        if (c.AplicarNivelOptimo && c.NivelOptimo == null) { return "Indicá el nivel óptimo."; }

        // A TipoValor outside 1 to 5 passes validation. It still counts as a change in
        // HayAlgunCambio, but AplicarValores leaves every value as it was.
        switch (c.TipoValor)
        {
            case 1:
                if (c.PorcentajeCosto == null) { return "Indicá el porcentaje de costo. Puede ser negativo."; }
                if (c.PorcentajeCosto == 0m) { return "El porcentaje de costo es cero: el costo quedaría igual."; }
                break;
            case 2:
                if (c.Bonificacion == null) { return "Indicá la bonificación. Reemplaza la del artículo y recalcula el precio de lista."; }
                break;
            case 3:
                if (c.Utilidad == null) { return "Indicá la utilidad."; }
                break;
            case 4:
                if (c.PorcentajePrecio == null) { return "Indicá el porcentaje del precio de lista. Puede ser negativo."; }
                if (c.PorcentajePrecio == 0m) { return "El porcentaje del precio de lista es cero: el precio quedaría igual."; }
                break;
            case 5:
                if (c.MontoCosto == null) { return "Indicá el costo de reposición."; }
                // A zero amount is allowed when it replaces the cost, because setting the cost to
                // 0 is a real change.
                if (!c.CostoReemplaza && c.MontoCosto == 0m) { return "Sumar cero al costo no cambia nada."; }
                break;
        }

        return null;
    }

    private static bool HayAlgunCambio(ActualizarArticulosCambiosDTO c)
    {
        // This must list every flag that AplicarFicha, the lists and the values handle. A flag
        // missing here makes a request with only that flag be rejected as empty.
        return c.AplicarSubrubro || c.AplicarMueveStock || c.AplicarPerfil || c.AplicarUnidad
            || c.AplicarFechaAlta || c.AplicarModelo || c.AplicarTipoProducto || c.AplicarOcultarLista
            || c.AplicarObsolmedorn || c.AplicarSeriales || c.AplicarUbicacion || c.AplicarPresentacion
            || c.AplicarGarantiaProveedor || c.AplicarGarantiaCliente
            || c.AplicarTipoMovimiento || c.AplicarMoneda || c.AplicarAlicuota || c.AplicarComision
            || c.AplicarLista
            || c.TipoValor != 0
            || c.AplicarNivelMinimo || c.AplicarNivelReposicion || c.AplicarNivelOptimo || c.AplicarAptoWeb;
    }

    /// <summary>
    /// Los datos generales del bloque no tocan precios. Si el usuario aplica uno de
    /// estos sin filtro, le cambia la ficha a todos.
    /// </summary>
    private static bool TocaDatosGenerales(ActualizarArticulosCambiosDTO c)
    {
        return c.AplicarSubrubro || c.AplicarMueveStock || c.AplicarPerfil || c.AplicarUnidad
            || c.AplicarFechaAlta || c.AplicarModelo || c.AplicarTipoProducto || c.AplicarOcultarLista
            || c.AplicarObsolmedorn || c.AplicarSeriales || c.AplicarUbicacion || c.AplicarPresentacion
            || c.AplicarGarantiaProveedor || c.AplicarGarantiaCliente;
    }

    /// <summary>
    /// Los artículos que cumplen el filtro, con su rubro y su marca para la grilla. Cada criterio
    /// en cero o vacío no filtra (el mismo criterio que <see cref="HayFiltro"/>); cada palabra del
    /// texto tiene que estar en el código o en la descripción. La marca sale del modelo.
    /// </summary>
    private static IQueryable<ArticuloFiltrado> Filtrar(SabioDbContext.SabioDbContext db, ActualizarArticulosFiltrosDTO f)
    {
        IQueryable<ArticulosModel> q = db.Articulos.AsNoTracking();

        if ((f.Subrubro ?? 0) > 0) { q = q.Where(a => a.Subrub == f.Subrubro); }
        if ((f.Rubro ?? 0) > 0) { q = q.Where(a => db.Subrubros_Art.Any(s => s.Numero == a.Subrub && s.Rubro == f.Rubro)); }
        if ((f.Modelo ?? 0) > 0) { q = q.Where(a => a.Modelo == f.Modelo); }
        if ((f.Marca ?? 0) > 0) { q = q.Where(a => db.Modelo.Any(m => m.Numero == a.Modelo && m.Marca == f.Marca)); }
        if ((f.Perfil ?? 0) > 0) { q = q.Where(a => a.Perfil == f.Perfil); }
        if ((f.TipoProducto ?? 0) > 0) { q = q.Where(a => a.Tippro == f.TipoProducto); }
        if ((f.TipoMovimiento ?? 0) > 0) { q = q.Where(a => a.Tipmov == f.TipoMovimiento); }
        if ((f.Ubicacion ?? 0) > 0) { q = q.Where(a => a.Ubicac == f.Ubicacion); }
        if ((f.Proveedor ?? 0) > 0) { q = q.Where(a => db.Articulos_X_Proveedor.Any(p => p.Articu == a.Codigo && p.Provee == f.Proveedor)); }

        foreach (var palabra in (f.Texto ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var patron = $"%{palabra.ToUpperInvariant()}%";
            q = q.Where(a => EF.Functions.Like(a.Codigo!.ToUpper(), patron)
                || (a.Descri != null && EF.Functions.Like(a.Descri.ToUpper(), patron)));
        }

        return from a in q
               join s in db.Subrubros_Art.AsNoTracking() on a.Subrub equals s.Numero into sj
               from s in sj.DefaultIfEmpty()
               join r in db.Rubros_Art.AsNoTracking() on s.Rubro equals r.Numero into rj
               from r in rj.DefaultIfEmpty()
               join m in db.Modelo.AsNoTracking() on a.Modelo equals m.Numero into mj
               from m in mj.DefaultIfEmpty()
               join ma in db.Marca.AsNoTracking() on m.Marca equals (int?)ma.Numero into maj
               from ma in maj.DefaultIfEmpty()
               select new ArticuloFiltrado
               {
                   Codigo = a.Codigo!,
                   Descri = a.Descri ?? "",
                   Rubro = r.Nombre ?? "",
                   Marca = ma.Nombre
               };
    }

    /// <summary>Fila de <see cref="Filtrar"/>.</summary>
    private sealed class ArticuloFiltrado
    {
        public string Codigo { get; set; } = "";
        public string Descri { get; set; } = "";
        public string Rubro { get; set; } = "";
        public string? Marca { get; set; }
    }

    private static bool HayFiltro(ActualizarArticulosFiltrosDTO f)
    {
        // Zero or negative numbers count as no filter, and so does text made only of spaces.
        return (f.Proveedor ?? 0) > 0 || (f.Marca ?? 0) > 0 || (f.Perfil ?? 0) > 0
            || (f.TipoProducto ?? 0) > 0 || (f.Rubro ?? 0) > 0 || (f.Modelo ?? 0) > 0
            || (f.TipoMovimiento ?? 0) > 0 || (f.Subrubro ?? 0) > 0 || (f.Ubicacion ?? 0) > 0
            || (f.Texto ?? "").Trim().Length > 0;
    }

    /// <summary>
    /// Qué campos protege el bloqueo por rango de códigos: tipo de producto, unidad, lista de
    /// precios y alícuota de IVA. El resto (ficha, comisión, garantías) no lo activa
    /// (guía de negocio, 17-May-2026).
    /// </summary>
    private static bool ProtegeCampos(ActualizarArticulosCambiosDTO c)
    {
        // Only these four flags make the lock apply. Adding a protected field means adding it both
        // here and in HayQueOmitir's caller.
        return c.AplicarTipoProducto
               || c.AplicarUnidad
               || c.AplicarLista
               || c.AplicarAlicuota;
    }

    private static bool HayQueOmitir(ArticulosModel art, ActualizarArticulosCambiosDTO cambios,
        Bloqueo bloqueo, bool pusoClave, bool protege)
    {
        // No protected field, a matching key, or an inactive lock means nothing is skipped.
        if (!protege || pusoClave || !bloqueo.Activo) { return false; }
        // Articles of an excluded product type are changed even when their code falls inside the
        // range.
        if (bloqueo.TiposExcluidos.Contains(art.Tippro)) { return false; }

        var valor = ValorCodigo(art.Codigo);
        return EnRangoInclusivo(valor, bloqueo.Desde, bloqueo.Hasta);
    }

    /// <summary>Los campos que guardan su valor elegido tal cual, sin calcular nada.</summary>
    private static void AplicarFicha(ArticulosModel art, ActualizarArticulosCambiosDTO c)
    {
        // The nullable values were checked by Validar before this runs, so the null-forgiving
        // reads depend on that order.
        if (c.AplicarSubrubro) { art.Subrub = c.Subrubro!.Value; }
        // Only 1 means true. Any other value, including null, clears the flag.
        if (c.AplicarMueveStock) { art.Muestk = (c.MueveStock ?? 0) == 1; }
        if (c.AplicarPerfil) { art.Perfil = c.Perfil!.Value; }
        if (c.AplicarUnidad) { art.Unidad = c.Unidad!.Value; }
        if (c.AplicarFechaAlta) { art.Fecalt = c.FechaAlta; }
        if (c.AplicarModelo) { art.Modelo = c.Modelo!.Value; }
        if (c.AplicarTipoProducto) { art.Tippro = c.TipoProducto!.Value; }
        if (c.AplicarOcultarLista) { art.Muelis = (c.OcultarLista ?? 0) == 1; }
        if (c.AplicarObsolmedorn) { art.Observ = c.Obsolmedorn ?? ""; }
        if (c.AplicarSeriales) { art.Conser = (c.Seriales ?? 0) == 1; }
        if (c.AplicarUbicacion) { art.Ubicac = c.Ubicacion!.Value; }
        if (c.AplicarPresentacion) { art.Presen = c.Presentacion!.Value; }
        if (c.AplicarGarantiaProveedor) { art.Gtacom = c.GarantiaProveedor; }
        if (c.AplicarGarantiaCliente) { art.Gtavta = c.GarantiaCliente; }
        if (c.AplicarTipoMovimiento) { art.Tipmov = c.TipoMovimiento!.Value; }
        if (c.AplicarMoneda) { art.Moneda = c.Moneda!.Value; }
        if (c.AplicarAlicuota) { art.Iva = c.Alicuota; }
        if (c.AplicarComision) { art.Comisi = c.Comision; }
        if (c.AplicarNivelMinimo) { art.Nivmin = c.NivelMinimo; }
        if (c.AplicarNivelReposicion) { art.Nivrep = c.NivelReposicion; }
        if (c.AplicarNivelOptimo) { art.Nivopt = c.NivelOptimo; }
        if (c.AplicarAptoWeb) { art.Vtaweb = (c.AptoWeb ?? 0) == 1; }
    }

    /// <summary>
    /// Costo, bonificación, utilidad y precio de lista. Devuelve null si se puede aplicar, o
    /// el texto del error si no: con el costo bonificado en cero no se puede calcular la
    /// utilidad, y con la utilidad en -100% no se puede calcular el costo.
    /// UTILIDAD = 100 / (COSTO - ((COSTO / 100) * BONIFICACIÓN)) * (PRECIO - (COSTO - ((COSTO / 100) * BONIFICACIÓN)))
    /// </summary>
    private static string? AplicarValores(ArticulosModel art, ActualizarArticulosCambiosDTO c)
    {
        // Null fields count as zero. Only the fields flagged as touched are written back, so an
        // untouched null stays null.
        decimal costo = art.Cosrep ?? 0m;
        decimal precio = art.Prelis ?? 0m;
        decimal utilidad = art.Poruti ?? 0m;
        decimal bonificacion = art.Bonifi ?? 0m;

        bool tocaCosto = false, tocaPrecio = false, tocaUtilidad = false, tocaBonif = false;

        switch (c.TipoValor)
        {
            case 1: // Porcentaje del costo de reposición
                // Example: cost 100 at +10% becomes 110. With a bonus of 20%, the bonused cost is
                // 88.
                costo = costo * (1m + (c.PorcentajeCosto!.Value / 100m));
                tocaCosto = true;

                decimal costoConBonif = costo * (1m - bonificacion / 100m);

                // The two recalculation flags are exclusive in effect. If both are set,
                // recalculating the profit wins.
                if (c.CostoRecalculaUtilidad)
                {
                    // The cost itself can be non-zero here; a bonus of 100% also makes the bonused
                    // cost zero.
                    if (costoConBonif == 0m)
                    {
                        return "No se puede calcular la utilidad de " + art.Codigo
                             + " porque el costo con bonificación quedó en cero. No se modificó ningún artículo.";
                    }
                    // Example: bonused cost 88 and price 132 give 100/88*(132-88) = 50% profit.
                    utilidad = 100m / costoConBonif * (precio - costoConBonif);
                    tocaUtilidad = true;
                }
                else if (c.CostoRecalculaPrecio)
                {
                    precio = costoConBonif * (1m + utilidad / 100m);
                    tocaPrecio = true;
                }
                break;

            case 2: // Bonificación: recalcula el precio de lista EN TODOS LOS CASOS (v5.0)
                bonificacion = c.Bonificacion!.Value;
                tocaBonif = true;

                // Changing the bonus always recalculates the list price from the bonused cost and
                // the current profit. Example: cost 100, bonus 10 and profit 50 give 90*1.5 = 135.
                decimal costoBonif = costo * (1m - bonificacion / 100m);
                precio = costoBonif * (1m + utilidad / 100m);
                tocaPrecio = true;
                break;

            case 3: // Porcentaje de utilidad sugerida: suma o reemplaza
                // This either adds points to the current profit or replaces it. Example: 30 plus 5
                // gives 35.
                utilidad = c.UtilidadSuma ? (utilidad + c.Utilidad!.Value) : c.Utilidad!.Value;
                tocaUtilidad = true;

                if (c.UtilidadRecalculaCosto)
                {
                    // Con utilidad en -100% no hay costo posible: se aborta el lote y se avisa.
                    if (utilidad / 100m == -1m)
                    {
                        return "No se puede calcular el costo de " + art.Codigo
                             + " porque la utilidad queda en -100%. No se modificó ningún artículo.";
                    }
                    // Example: price 150 with profit 50 gives a cost of 150/1.5 = 100. The bonus
                    // is not used when going back to cost.
                    costo = precio / (1m + utilidad / 100m);
                    tocaCosto = true;
                }
                else if (c.UtilidadRecalculaPrecio)
                {
                    // Example: cost 100, bonus 10 and profit 50 give a price of 90*1.5 = 135.
                    precio = costo * (1m - bonificacion / 100m) * (1m + utilidad / 100m);
                    tocaPrecio = true;
                }
                break;

            case 4: // Porcentaje del precio de lista
                // Example: price 200 at -10% becomes 180.
                precio = precio * (1m + (c.PorcentajePrecio!.Value / 100m));
                tocaPrecio = true;

                if (c.PrecioRecalculaCosto)
                {
                    // Con utilidad en -100% no hay costo posible: el costo queda el precio calculado.
                    costo = (utilidad / 100m) == -1m
                        ? precio
                        : precio / (1m + utilidad / 100m);
                    tocaCosto = true;
                }
                else if (c.PrecioRecalculaUtilidad)
                {
                    decimal baseConBonif = costo * (1m - bonificacion / 100m);
                    utilidad = baseConBonif == 0m
                        ? precio
                        : 100m / baseConBonif * (precio - baseConBonif);
                    tocaUtilidad = true;
                }
                break;

            case 5: // Costo de reposición plano
                costo = c.CostoReemplaza ? c.MontoCosto!.Value : (costo + c.MontoCosto!.Value);
                tocaCosto = true;
                break;
        }

        // The cost and price are stored at full decimal precision. Only the text copies are
        // rounded or cut.
        if (tocaCosto) { art.Cosrep = costo; }
        if (tocaPrecio) { art.Prelis = precio; }
        if (tocaUtilidad)
        {
            art.Poruti = utilidad;
            // El texto de la utilidad se guarda redondeado a dos decimales.
            art.Struti = Texto(Math.Round(utilidad, 2, MidpointRounding.ToEven));
        }
        if (tocaBonif)
        {
            art.Bonifi = bonificacion;
            // The bonus text is not rounded first. "0.##" still shows at most two decimals.
            art.Strbon = Texto(bonificacion);
        }

        return null;
    }

    /// <summary>
    /// El texto del log (LOGUSOS · TEXUSO): cuántos se modificaron y omitieron, los filtros
    /// usados y cada dato aplicado con su valor, para poder verificar el cambio masivo
    /// (regla 11-May-2026, v5.0).
    /// </summary>
    private static string ArmarLog(ActualizarArticulosCambiosDTO c, ActualizarArticulosFiltrosDTO f, int modificados, int omitidos)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Actualizacion Masiva de Artículos");
        sb.Append("Modificados = ").Append(modificados).Append(" Omitidos = ").Append(omitidos).AppendLine();

        sb.AppendLine("Filtros:");
        if ((f.Proveedor ?? 0) > 0) { sb.AppendLine("PROVEE = " + f.Proveedor); }
        if ((f.Rubro ?? 0) > 0) { sb.AppendLine("RUBRO = " + f.Rubro); }
        if ((f.Subrubro ?? 0) > 0) { sb.AppendLine("SUBRUB = " + f.Subrubro); }
        if ((f.Marca ?? 0) > 0) { sb.AppendLine("MARCA = " + f.Marca); }
        if ((f.Modelo ?? 0) > 0) { sb.AppendLine("MODELO = " + f.Modelo); }
        if ((f.Perfil ?? 0) > 0) { sb.AppendLine("PERFIL = " + f.Perfil); }
        if ((f.TipoProducto ?? 0) > 0) { sb.AppendLine("TIPART = " + f.TipoProducto); }
        if ((f.TipoMovimiento ?? 0) > 0) { sb.AppendLine("TIPMOV = " + f.TipoMovimiento); }
        if ((f.Ubicacion ?? 0) > 0) { sb.AppendLine("UBICAC = " + f.Ubicacion); }
        if ((f.Texto ?? "").Trim().Length > 0) { sb.AppendLine("ARTDES = " + f.Texto!.Trim()); }

        sb.AppendLine("Datos Generales:");
        Linea(sb, c.AplicarSubrubro, "SUBRUB", c.Subrubro);
        Linea(sb, c.AplicarMueveStock, "MUESTK", c.MueveStock);
        Linea(sb, c.AplicarPerfil, "PERFIL", c.Perfil);
        Linea(sb, c.AplicarUnidad, "UNIDAD", c.Unidad);
        Linea(sb, c.AplicarFechaAlta, "FECALT", c.FechaAlta?.ToString("dd/MM/yyyy", Cultura));
        Linea(sb, c.AplicarModelo, "MODELO", c.Modelo);
        Linea(sb, c.AplicarTipoProducto, "TIPART", c.TipoProducto);
        Linea(sb, c.AplicarOcultarLista, "OCULIS", c.OcultarLista);
        Linea(sb, c.AplicarObsolmedorn, "OBSERV", c.Obsolmedorn);
        Linea(sb, c.AplicarSeriales, "CONSER", c.Seriales);
        Linea(sb, c.AplicarUbicacion, "UBICAC", c.Ubicacion);
        Linea(sb, c.AplicarPresentacion, "PRESEN", c.Presentacion);
        Linea(sb, c.AplicarGarantiaProveedor, "GTAPRO", c.GarantiaProveedor);
        Linea(sb, c.AplicarGarantiaCliente, "GTACLI", c.GarantiaCliente);

        sb.AppendLine("Datos de Precios:");
        Linea(sb, c.AplicarTipoMovimiento, "TIPMOV", c.TipoMovimiento);
        Linea(sb, c.AplicarMoneda, "MONEDA", c.Moneda);
        Linea(sb, c.AplicarAlicuota, "ALICUO", c.Alicuota);
        Linea(sb, c.AplicarComision, "COMISI", c.Comision);

        if (c.AplicarLista)
        {
            sb.Append("PRELIS = ").AppendLine(c.Lista?.ToString(CultureInfo.InvariantCulture));
            sb.Append("%PRELI = ").AppendLine(Texto(c.PorcentajeLista ?? 0m));
        }

        if (c.ActualizarPrecioProveedor) { sb.AppendLine("PROVEE = Si"); }

        sb.AppendLine("Datos de Valores:");
        sb.Append("TIPVAL = ").AppendLine(c.TipoValor.ToString(CultureInfo.InvariantCulture));
        if (c.TipoValor == 1)
        {
            sb.Append("%COSRE = ").AppendLine(Texto(c.PorcentajeCosto ?? 0m));
            if (c.CostoRecalculaUtilidad) { sb.AppendLine("COSUTI = Si"); }
            if (c.CostoRecalculaPrecio) { sb.AppendLine("COSPRE = Si"); }
        }
        if (c.TipoValor == 2)
        {
            sb.Append("BONIFI = ").AppendLine(Texto(c.Bonificacion ?? 0m));
        }
        if (c.TipoValor == 3)
        {
            sb.Append("UTILID = ").AppendLine(Texto(c.Utilidad ?? 0m));
            if (c.UtilidadSuma) { sb.AppendLine("UTISUM = Si"); }
            if (c.UtilidadRecalculaCosto) { sb.AppendLine("UTICOS = Si"); }
            if (c.UtilidadRecalculaPrecio) { sb.AppendLine("UTIPRE = Si"); }
        }
        if (c.TipoValor == 4)
        {
            sb.Append("PRELIS = ").AppendLine(Texto(c.PorcentajePrecio ?? 0m));
            if (c.PrecioRecalculaCosto) { sb.AppendLine("PRECOS = Si"); }
            if (c.PrecioRecalculaUtilidad) { sb.AppendLine("PREUTI = Si"); }
        }
        if (c.TipoValor == 5)
        {
            sb.Append("COSREP = ").AppendLine(Texto(c.MontoCosto ?? 0m));
            sb.AppendLine(c.CostoReemplaza ? "COSREE = Si" : "COSSUM = Si");
        }

        sb.AppendLine("Datos de Stock:");
        Linea(sb, c.AplicarNivelMinimo, "NIVMIN", c.NivelMinimo);
        Linea(sb, c.AplicarNivelReposicion, "NIVREP", c.NivelReposicion);
        Linea(sb, c.AplicarNivelOptimo, "NIVOPT", c.NivelOptimo);
        Linea(sb, c.AplicarAptoWeb, "VTAWEB", c.AptoWeb);

        // Tope igual que en UC-09: lo cortado afecta a las últimas filas de abajo y no a la
        // orden que va primero.
        var log = sb.ToString();
        // The log is cut at a fixed 9,000 characters, even in the middle of a line. The counts and
        // filters come first, so they survive the cut.
        return log.Length <= 9000 ? log : log.Substring(0, 9000);
    }

    /// <summary>
    /// A line is written only when its field is applied. A null value leaves the text after " = "
    /// empty.
    /// </summary>
    private static void Linea(StringBuilder sb, bool aplica, string clave, object? valor)
    {
        if (!aplica) { return; }
        sb.Append(clave).Append(" = ").AppendLine(valor?.ToString() ?? "");
    }

    /// <summary>El número como texto, con hasta dos decimales y a lo sumo 20 caracteres.</summary>
    private static string Texto(decimal valor)
    {
        // This uses the es-AR format, so the decimal separator is a comma. Texts over 20
        // characters are cut, not rounded.
        var texto = valor.ToString("0.##", Cultura);
        return texto.Length > 20 ? texto.Substring(0, 20) : texto;
    }

    private static Bloqueo LeerBloqueo(IReadOnlyDictionary<string, ParametrosModel> parametros)
    {
        if (!parametros.TryGetValue("BLOQARTICU", out var p))
        {
            return new Bloqueo(false, 0, 0, "", new HashSet<short>());
        }

        // The decimal parameters are truncated to whole numbers. A value of 1500.9 gives a bound
        // of 1500.
        var desde = (long)(p.Numer1 ?? 0);
        var hasta = (long)(p.Numer2 ?? 0);
        // Texto2 is a comma list of product types the lock leaves alone. Blank entries,
        // non-numeric entries and 0 are dropped.
        var tipos = (p.Texto2 ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => short.TryParse(t, out var n) ? n : (short)0)
            .Where(n => n != 0)
            .ToHashSet();

        // The lock is active only when Desde is positive and Hasta is strictly greater. Equal
        // bounds or a zero bound leave it off. Example: 1000..1999 is active; 1000..1000 is not.
        return new Bloqueo(desde > 0 && hasta > desde, desde, hasta, (p.Texto1 ?? "").Trim(), tipos);
    }

    /// <summary>
    /// Los códigos son texto, pero el rango se compara como ENTERO, no como texto: de lo
    /// contrario el "2" dejaría afuera el "1260" (PED-UC12-PANTALLA.txt, ítem 4, 19-Jul-2026).
    /// Se toman las cifras del principio del código (con signo opcional); si no tiene ninguna
    /// vale 0.
    /// </summary>
    private static long ValorCodigo(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) { return 0; }

        var digitos = new StringBuilder();
        var codigoTrim = codigo.Trim();
        for (int i = 0; i < codigoTrim.Length; i++)
        {
            char c = codigoTrim[i];
            if (char.IsDigit(c)) { digitos.Append(c); continue; }
            // A sign is accepted only before the first digit. Parsing stops at the first other
            // character. Example: "0123AB" gives 123, "-45X" gives -45, and "AB12" gives 0.
            if (digitos.Length == 0 && (c == '-' || c == '+')) { digitos.Append(c); continue; }
            break;
        }

        // A lone sign, or digits beyond the range of long, fail to parse and give 0. An article
        // valued 0 is never inside an active range, because Desde is always above 0.
        return long.TryParse(digitos.ToString(), out var valor) ? valor : 0;
    }

    /// <summary>Los extremos inclusive.</summary>
    private static bool EnRangoInclusivo(long codigo, long desde, long hasta)
    {
        return codigo >= desde && codigo <= hasta;
    }

    private string? Alias()
    {
        var user = _httpContextAccessor.HttpContext?.User;
        // The alias is lowercased to pick the company context. A missing claim stops every public
        // method before it touches the database.
        return user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
    }

    private static string Articulos(int cantidad, string uno, string varios)
    {
        // Example: 1 gives "Se actualizó 1 artículo" and 3 gives "Se actualizaron 3 artículos".
        return cantidad == 1 ? uno + " 1 artículo" : varios + " " + cantidad + " artículos";
    }

    /// <summary>Fila reducida para la cuadrícula y los cálculos previos; lo pesado se trae por lotes.</summary>
    private sealed class FilaArticulo
    {
        public string Codigo { get; set; } = "";
        public string Descri { get; set; } = "";
        public string Rubro { get; set; } = "";
        public string Marca { get; set; } = "";
        public short Subrub { get; set; }
        public short RubroNumero { get; set; }
        public int Modelo { get; set; }
        public int MarcaNumero { get; set; }
        public short Perfil { get; set; }
        public short Tippro { get; set; }
        public short Tipmov { get; set; }
        public int Ubicac { get; set; }
    }

    private sealed record Bloqueo(bool Activo, long Desde, long Hasta, string Clave, HashSet<short> TiposExcluidos);
}
