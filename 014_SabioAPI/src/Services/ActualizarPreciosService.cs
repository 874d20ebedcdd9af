using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.Calculators;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Articulos.ActualizarPrecios;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SabioAPI.Services;

/// <summary>
/// Servicio del Actualizador Masivo de Precios (750B · UC MODIARTICU): consulta el catálogo
/// para la grilla editable, calcula una columna de precios y graba. SIN ninguna dependencia de
/// WinForms. <c>FormModPrecios.VB</c> consulta y <c>BtnGraba_Click</c> (75.0G) graba.
/// <para>Todos los cálculos se delegan a <see cref="ActualizarPreciosCalculoMotor"/>; el
/// servicio solo orquesta filtros, consultas, bloqueo y escritura.</para>
/// </summary>
public partial class ActualizarPreciosService : ServiceErrorBase, IActualizarPreciosService
{
    /// <summary>Mensaje único para el bloqueo "activo pero sin lista de lectura" (usado en Consultar y Grabar).</summary>
    private const string MensajeBloqueoSinLista = "El tipo de producto elegido tiene los precios bloqueados (BLOQARTICU): se leen y se graban en una lista de precios. Elegí en Filtros la lista en \"Lee de L.Precios\" y consultá de nuevo.";

    private readonly IVersionesService _versiones;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IFiltrosArticulosService _filtrosArticulosService;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;

    public ActualizarPreciosService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IFiltrosArticulosService filtrosArticulosService,
        ISistemaConfigService sistemaConfigService,
        IUseCaseEventLogService useCaseEventLogService,
        IVersionesService versiones)
    {
        _versiones = versiones;
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _filtrosArticulosService = filtrosArticulosService;
        _sistemaConfigService = sistemaConfigService;
        _useCaseEventLogService = useCaseEventLogService;
    }

    /// <inheritdoc />
    public async Task<ActualizarPreciosLookupsDTO> ObtenerLookupsAsync()
    {
        // Without an alias claim, empty lookups are returned instead of an error.
        string? alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new ActualizarPreciosLookupsDTO();
        }

        FiltrosArticulosConfigDTO filtrosArticulos = await _filtrosArticulosService.ObtenerFiltrosArticulosAsync();
        List<SabioDbContext.ListapreciosModel> listas = await _sistemaConfigService.GetListasPreciosAsync(alias);

        // VB: "Consulta Con Precios... From PERFILES Order by Numero".
        using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        var perfiles = await db.Perfiles
            .AsNoTracking()
            .OrderBy(p => p.Numero)
            .Select(p => new FiltroOpcionDTO { Numero = p.Numero, Nombre = p.Nombre ?? string.Empty })
            .ToListAsync();

        // BLOQARTICU viaja como config informativo para la grilla. El servidor lo relee
        // en cada consulta y grabación.
        ActualizarPreciosConfigDTO config = new();
        await EnriquecerConfigBloqueoAsync(alias, config);

        return new ActualizarPreciosLookupsDTO
        {
            FiltrosArticulos = filtrosArticulos,
            Perfiles = perfiles,
            ListasPrecios = listas
                .Select(l => new FiltroOpcionDTO
                {
                    Numero = l.Numero,
                    Nombre = string.IsNullOrWhiteSpace(l.Descri) ? l.Numero.ToString() : l.Descri,
                })
                .ToList(),
            BloqueoArticulos = config.BloqueoArticulos,
            // Solo cuentan como "liberados" los tipos no vacíos: Texto2 vacío es el caso
            // normal (sin bloqueo por tipo) y la grilla debe marcar como bloqueados a TODOS
            // los productos cuando el bloqueo está activo.
            TiposProductoLiberados = config.BloqueoArticulos
                ? ParsearTiposProducto(config.BloqueoTiposProducto)
                : new List<short>(),
        };
    }

    /// <inheritdoc />
    public async Task<ActualizarPreciosResponseDTO> ConsultarAsync(
        ActualizarPreciosFiltrosDTO filtros,
        ActualizarPreciosConfigDTO config)
    {
        // Config is echoed in the response. If it came in null, an empty one is created and reused
        // below so the response shows the server-side values.
        ActualizarPreciosResponseDTO response = new()
        {
            Config = config ?? new ActualizarPreciosConfigDTO(),
        };
        filtros ??= new ActualizarPreciosFiltrosDTO();
        config ??= response.Config;

        try
        {
            string? alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            // Filling the config here overwrites whatever block values the client sent.
            ReglaBloqueo regla = await EnriquecerConfigBloqueoAsync(alias, config, filtros.TipoProducto);

            // FormModPrecios.vb:494-513: el flag "leer de lista" gobierna la lectura (sus
            // precios salen destacados en rojo en la grilla); Grabar gobierna la escritura.
            bool usaListaLectura = filtros.ListaLectura is > 0;
            bool usaListaGrabacion = filtros.ListaGrabacion is > 0;
            response.UsaListaLectura = usaListaLectura;
            response.UsaListaGrabacion = usaListaGrabacion;

            // Con BLOQARTICU activo y SIN lista de lectura la consulta no se ejecuta: sin lista
            // no hay precio contra el cual comparar.
            if (config.BloqueoActivo && usaListaLectura != true)
            {
                response.Success = false;
                response.Error = CreateParameterError(MensajeBloqueoSinLista);
                return response;
            }

            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            IQueryable<CatalogoPrecioRow> query = await ConstruirQueryFiltradaAsync(db, filtros, config);
            // Sorting by code keeps Skip/Take stable between pages.
            IOrderedQueryable<CatalogoPrecioRow> querySorted = query.OrderBy(x => x.Codart);

            // Proyección de las filas de la página (con datos para la marca de bloqueo).
            IQueryable<ArticuloPrecioFilaConsulta> queryFilas = querySorted.Select(x => new ArticuloPrecioFilaConsulta
            {
                Codart = x.Codart,
                Descri = x.Descri,
                Simbol = x.Simbol,
                Cosrep = x.Cosrep,
                Strbon = x.Strbon,
                Bonifi = x.Bonifi,
                Struti = x.Struti,
                Poruti = x.Poruti,
                Iva = x.Iva,
                Impint = x.Impint,
                Prelis = x.Prelis,
                Escomp = x.Escomp,
                Muelis = x.Muelis,
                Muestk = x.Muestk,
                Sinpre = x.Sinpre,
                Tippro = x.Tippro,
            });

            // 1) Totales sobre el CONJUNTO COMPLETO filtrado (un COUNT/SUM, sin cargar filas).
            int totalCount = await queryFilas.CountAsync();
            response.TotalCount = totalCount;

            // Sin leer nada, toda fila del filtro está al 100% de su valor actual (Variación 0%).
            int pageSize = filtros.PageSize > 0 ? filtros.PageSize : 20;
            int pagina = filtros.Pagina > 0 ? filtros.Pagina : 1;

            // Totals are calculated only on the first page. Later pages leave Totales at its
            // default value.
            if (pagina == 1)
            {
                // The sum uses the ARTICULOS price, even with a read list, and a null price counts
                // as 0.
                decimal sumaActual = await query.SumAsync(x => x.Prelis ?? 0M);
                response.Totales = new ActualizarPreciosTotalesDTO
                {
                    Cantidad = totalCount,
                    ValorActual = Math.Round(sumaActual, 4),
                    ValorRestante = Math.Round(sumaActual, 4),
                    DiferenciaPorcentaje = 0M,
                };
            }

            // 2) Filas de la página.
            List<ArticuloPrecioFilaConsulta> filas = await queryFilas
                .Skip((pagina - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            (List<ArticuloPrecioItemDTO> items, decimal subtotalPrecios) = await ConstruirItemsDesdeFilasAsync(
                db,
                filas,
                usaListaLectura,
                filtros.ListaLectura,
                regla);

            response.Items = items;
            response.Success = true;
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[ActualizarPrecios] Error en ConsultarAsync: {Message}", ex.Message);
            response.Success = false;
            response.Error = CreateGenericError("Error al consultar artículos para actualización de precios.", ex);
            return response;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Recalcula UNA fila (una copia del ítem recibido) con el motor de cálculo según el
    /// campo editado.
    /// </remarks>
    public RecalcularPrecioResponseDTO RecalcularFila(RecalcularPrecioRequestDTO request)
    {
        RecalcularPrecioResponseDTO response = new();

        try
        {
            request ??= new RecalcularPrecioRequestDTO();
            // Only an Item is required. CampoEditado and the flags are passed to the engine as
            // they arrive.
            if (request.Item is null)
            {
                response.Success = false;
                response.Error = CreateParameterError("Item requerido.");
                return response;
            }

            // The engine mutates the item it receives, so it works on a copy and the request
            // object is left unchanged.
            ArticuloPrecioItemDTO item = ClonarItem(request.Item);
            ActualizarPreciosCalculoMotor.Recalcular(item, request.CampoEditado, new ActualizarPreciosCalculoOptions
            {
                UsaListaLectura = request.UsaListaLectura,
                BloqueoArticulos = request.BloqueoArticulos,
            });

            response.Item = item;
            response.Success = true;
            return response;
        }
        catch (Exception ex)
        {
            response.Success = false;
            response.Error = CreateGenericError("Error al recalcular precios.", ex);
            return response;
        }
    }

    /// <summary>
    /// Grabación en bloque dentro de una ExecutionStrategy reintentable, con una transacción por
    /// tentativa. Con lista de destino el precio se escribe en PRECIOS_X_LISTAPRE; sin ella, en
    /// ARTICULOS. Si el cliente no pasó lista de grabación, se usa la lista de lectura.
    /// </summary>
    public async Task<GrabarPreciosResponseDTO> GrabarAsync(GrabarPreciosRequestDTO request)
    {
        GrabarPreciosResponseDTO response = new();

        if (request is null)
        {
            request = new GrabarPreciosRequestDTO();
        }

        try
        {
            string? alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            string? userIdClaim = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            // A missing, non-numeric, zero or negative UserId claim falls back to user 1 for the
            // audit log and the version.
            short usuari = short.TryParse(userIdClaim, out short userId) && userId > 0 ? userId : (short)1;

            // BLOQARTICU (FormModPrecios.vb:380-388): el precio se LEE de la lista de lectura y se
            // GRABA en la de grabación; sin lista de lectura elegida el Actualizador se niega a correr.
            ActualizarPreciosConfigDTO config = new();
            ReglaBloqueo regla = await EnriquecerConfigBloqueoAsync(
                alias, config,
                request.Filtros?.TipoProducto);
            // The read list counts only when the client flag is set and the filter carries a
            // positive list number. Otherwise L* values are not used for writing.
            short? listaLectura = request.UsaListaLectura &&
                request.Filtros?.ListaLectura is { } lec && lec > 0
                    ? lec : null;

            // A top-level ListaGrabacion takes precedence over the one inside Filtros. Zero or
            // negative values mean "no list".
            short? listaGrabacion = (request.ListaGrabacion ?? request.Filtros?.ListaGrabacion) is { } gra && gra > 0
                ? gra
                : null;
            // Without a write list, prices go back into the read list. With neither, they go to
            // ARTICULOS.
            short? listaDestino = listaGrabacion ?? listaLectura;
            // Con lista de grabación elegida se graba todo el filtro, no solo lo editado a mano.
            bool copiaTodoElFiltro = listaGrabacion is not null;

            // BloqueoActivo already accounts for the selected product type, so a released type may
            // proceed without a read list.
            if (config.BloqueoActivo && listaLectura is null)
            {
                response.Success = false;
                response.Error = CreateParameterError(MensajeBloqueoSinLista);
                return response;
            }

            // Solo las filas marcadas como modificadas (homologación VB).
            List<ArticuloPrecioItemDTO> filas = (request.Items ?? [])
                .Where(i => i.Modifi == 1)
                .ToList();
            // Zero-percent operations are discarded so they neither trigger the filter reload nor
            // run through the engine.
            List<ActualizarPreciosOpMasivaDTO> operaciones = (request.OperacionesMasivas ?? [])
                .Where(o => o.Porcentaje != decimal.Zero)
                .ToList();
            string obsolmedornes = ConstruirObsolmedornes(request);

            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            // Con BLOQARTICU activo, lo bloqueado sale primero de la selección (FormModPrecios.vb:
            // 492-514).
            int omitidosPorBloqueo = await DescartarBloqueadosAsync(db, filas, regla);
            // "Todo el filtro" u operaciones masivas: las filas se releen con los mismos filtros
            // de la consulta, salteando las ya tocadas a mano.
            if ((operaciones.Count > 0 || copiaTodoElFiltro) && request.Filtros is not null)
            {
                (List<ArticuloPrecioItemDTO> filasFiltro, int filasBloqueadasFiltro) =
                    await ArmarFilasDelFiltroAsync(
                        db, request, config, regla, operaciones, filas, listaLectura, copiaTodoElFiltro);
                // The filter rows exclude every code already in filas, so no article is written
                // twice in the same batch.
                filas.AddRange(filasFiltro);
                // The total combines blocked hand-edited rows and blocked filter rows, so the
                // message reports both.
                omitidosPorBloqueo += filasBloqueadasFiltro;
            }
            string avisoBloqueados = omitidosPorBloqueo > 0
                ? $" {omitidosPorBloqueo} artículo(s) bloqueado(s) por BLOQARTICU (código en el rango y tipo de producto no exceptuado) quedaron como estaban."
                : string.Empty;

            // When nothing is left after removing blocked rows, no transaction, log or version is
            // created. The response still succeeds.
            if (filas.Count == 0)
            {
                // FormModPrecios: si nada se modificó, no graba (no registra nada).
                response.Success = true;
                response.FilasGrabadas = 0;
                response.Mensaje = "No había precios modificados: no se grabó nada." + avisoBloqueados;
                return response;
            }

            // El log de auditoría anota la pantalla que grabó; el código se valida contra USECASE.
            string codigoCasoUso = await ResolverCasoUsoLogAsync(db, request.CodigoCasoUso);

            // A version snapshot is taken only for batches of two or more rows, and only when the
            // versioning service reports it is available on this database.
            bool conVersion = filas.Count > 1 && await _versiones.DisponibleAsync(db);
            IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
            int grabadas = 0;

            int? numeroVersion = null;
            await estrategia.ExecuteAsync(async () =>
            {
                // The strategy may run this lambda more than once. The counter and the log list
                // are rebuilt on every attempt so a failed attempt doesn't inflate the count or
                // repeat log lines.
                grabadas = 0;
                var logs = new List<LogAuditoriaFila>(filas.Count);
                // Una transacción por tentativa de ExecutionStrategy: si falla una fila, se
                // deshace todo el lote y el reintento parte de datos limpios.
                await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync();
                try
                {
                    foreach (ArticuloPrecioItemDTO fila in filas)
                    {
                        // The entity is tracked, so the assignments made by the write helpers are
                        // persisted by the SaveChanges below.
                        ArticulosModel? articulo = await db.Articulos
                            .FirstOrDefaultAsync(a => a.Codigo == fila.Codigo);

                        if (articulo is null)
                        {
                            // Throwing here aborts the whole batch. The catch rolls back and
                            // clears the tracker, so no row of this batch is kept.
                            throw new InvalidOperationException($"No se encontró el artículo {fila.Codigo}.");
                        }

                        if (listaDestino is short lista)
                        {
                            // Passing whether a read list exists makes the helper write the L*
                            // values read from the list instead of the article values.
                            logs.Add(await GrabarEnListaAsync(db, articulo, fila, lista, listaLectura is not null, request, obsolmedornes));
                        }
                        else
                        {
                            logs.Add(GrabarEnArticulo(articulo, fila, obsolmedornes));
                        }
                        grabadas++;
                    }

                    if (conVersion)
                    {
                        // The version row is annotated on the same context, so it rides in the
                        // same SaveChanges and commit as the prices.
                        VersionEnCurso version = new() { Tipo = "PRECIOS" };
                        version.Titulo = listaDestino is { } listaAffected
                            ? $"Actualizador de precios · lista {listaAffected} · {grabadas} artículos"
                            : $"Actualizador de precios · {grabadas} artículos";
                        version.CasoDeUso = codigoCasoUso;
                        version.Usuario = usuari;
                        version.Cantidad = grabadas;
                        version.Tablas.UnionWith(["ARTICULOS", "PRECIOS_X_LISTAPRE"]);
                        version.Anotar(db);
                        // La versión se grabó dentro de la misma transacción.
                        numeroVersion = await _versiones.GrabarAsync(
                            alias, db, version);
                    }

                    // El log se agrega ANTES del SaveChanges para viajar en la
                    // misma transacción que los precios: o queda todo grabado,
                    // o queda todo como estaba.
                    await _useCaseEventLogService.AgregarPendientesAsync(db, usuari, codigoCasoUso, logs);

                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                }
                catch
                {
                    await tx.RollbackAsync();
                    // Limpia los cambios pendientes del ChangeTracker, de lo contrario
                    // el próximo reintento de ExecutionStrategy re-aplica las entradas
                    // que el rollback ya deshizo en la base.
                    db.ChangeTracker.Clear();
                    throw;
                }
            });

            response.Success = true;
            response.FilasGrabadas = grabadas;
            response.Version = numeroVersion;
            response.Mensaje = listaDestino is { } lstDestino
                ? $"Se grabaron {grabadas} precio(s) en la lista {lstDestino}."
                : $"Se grabaron {grabadas} artículo(s) correctamente.";
            response.Mensaje += avisoBloqueados;
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[ActualizarPrecios] Error en GrabarAsync: {Message}", ex.Message);
            response.Success = false;
            response.Error = CreateGenericError(
                "No se pudo actualizar el precio de los artículos. No se grabó ninguno: revisá el detalle y volvé a intentar.",
                ex);
            return response;
        }
    }

    /// <summary>
    /// Graba en PRECIOS_X_LISTAPRE de la lista elegida el precio, las bonificaciones
    /// (STRBON/BONIFI/STRUTI/PORUTI), el máximo (MAXBON) y la fecha (FECVIG):
    /// si ya existía el registro de esa lista y fecha se actualiza, si no se agrega uno nuevo.
    /// </summary>
    private static async Task<LogAuditoriaFila> GrabarEnListaAsync(
        SabioDbContext.SabioDbContext db,
        ArticulosModel articulo,
        ArticuloPrecioItemDTO fila,
        short lista,
        bool usaListaLectura,
        GrabarPreciosRequestDTO request,
        string obsolmedornes)
    {
        // Con lista de lectura se graban los valores leídos de la lista (L*); si no, los del artículo.
        string? strbon = CombinarStr(usaListaLectura ? fila.LStrbon : fila.Strbon, fila.Otrbon);
        decimal bonifi = usaListaLectura ? fila.LBonifi : fila.Bonifi;
        string? struti = CombinarStr(usaListaLectura ? fila.LStruti : fila.Struti, fila.Otruti);
        decimal poruti = usaListaLectura ? fila.LPoruti : fila.Poruti;
        decimal precio = usaListaLectura ? fila.LPrelis : fila.Prelis;

        // Si "artcosto" = 1 cambia también el costo, las bonificaciones y el precio de ARTICULOS.
        if (request.ArtCosto == 1)
        {
            articulo.Cosrep = fila.Cosrep;
            articulo.Strbon = strbon;
            articulo.Bonifi = bonifi;
            articulo.Struti = struti;
            articulo.Poruti = poruti;
            articulo.Prelis = precio;
        }

        // Precedence is request date, then row date, then today. The time part is dropped so the
        // lookup below matches whole-day FECVIG values.
        DateTime fecVig = (request.FechaVigencia
            ?? fila.Fecvig
            ?? DateTime.Today).Date;

        // The key is list, article and effective date. The same date updates that row, and a new
        // date inserts another row, leaving earlier dates untouched.
        Precios_X_ListapreModel? existente = await db.Precios_X_Listapre
            .FirstOrDefaultAsync(p =>
                p.Lista == lista &&
                p.Codart == fila.Codigo &&
                p.Fecvig == fecVig);

        if (existente is not null)
        {
            // A null previous price is logged as 0.
            decimal precioAnterior = existente.Precio ?? 0M;
            existente.Strbon = strbon;
            existente.Bonifi = bonifi;
            existente.Struti = struti;
            existente.Poruti = poruti;
            existente.Precio = precio;
            existente.Maxbon = fila.Maxbon;
            return new LogAuditoriaFila(
                $"Se modificó precio lista {lista} Articulo: {fila.Codigo}\r\nAntes: {precioAnterior:N} Ahora: {precio:N} Fec.Vig.: {fecVig:d}\r\n{obsolmedornes}",
                0, fila.Codigo, null, null);
        }

        // The new row is only added to the tracker here. It is inserted by the caller's
        // SaveChanges inside the transaction.
        db.Precios_X_Listapre.Add(new Precios_X_ListapreModel
        {
            Lista = lista,
            Codart = fila.Codigo,
            Fecvig = fecVig,
            Strbon = strbon,
            Bonifi = bonifi,
            Struti = struti,
            Poruti = poruti,
            Precio = precio,
            Maxbon = fila.Maxbon,
        });
        return new LogAuditoriaFila(
            $"Se agrego precio lista {lista} Articulo: {fila.Codigo}\r\nPrecio: {precio:N} Fec.Vig.: {fecVig:d}\r\n{obsolmedornes}",
            0, fila.Codigo, null, null);
    }

    private static LogAuditoriaFila GrabarEnArticulo(ArticulosModel articulo, ArticuloPrecioItemDTO fila, string obsolmedornes)
    {
        // Strbon and Struti are stored recombined with their second part (Otrbon/Otruti), the
        // reverse of the split done on load.
        articulo.Cosrep = fila.Cosrep;
        articulo.Strbon = CombinarStr(fila.Strbon, fila.Otrbon);
        articulo.Bonifi = fila.Bonifi;
        articulo.Struti = CombinarStr(fila.Struti, fila.Otruti);
        articulo.Poruti = fila.Poruti;
        articulo.Prelis = fila.Prelis;
        return new LogAuditoriaFila(
            $"Se modificó precio de: {fila.Codigo} a {fila.Prelis:N}\r\n{obsolmedornes}",
            0, fila.Codigo, null, null);
    }

    /// <summary>
    /// Resuelve el código de USECASE a registrar en el log. Orden:
    /// 1) el código que mandó la pantalla en el cuerpo del POST,
    /// 2) el que llega en el header de caso de uso,
    /// 3) MODIARTICU como respaldo.
    /// Las dos primeras opciones deben existir en USECASE (recortadas a 10 caracteres).
    /// </summary>
    private async Task<string> ResolverCasoUsoLogAsync(SabioDbContext.SabioDbContext db, string? codigoPantalla)
    {
        // The body code is tried before the header code, and the first one found in USECASE wins.
        string?[] candidatos =
        [
            codigoPantalla,
            UseCaseHeaderReader.GetEffectiveUseCaseCode(_httpContextAccessor.HttpContext),
        ];

        foreach (string? candidato in candidatos)
        {
            if (string.IsNullOrWhiteSpace(candidato))
            {
                continue;
            }

            string codigo = candidato.Trim();
            // Codes are compared after trimming and cutting to 10 characters. For example, "
            // MODIARTICU2  " becomes "MODIARTICU" before the lookup.
            if (codigo.Length > 10)
            {
                codigo = codigo[..10];
            }

            // The lookup is not tracked so that it doesn't add entities to the context that
            // SaveChanges later writes.
            if (await db.Usecase.AsNoTracking().AnyAsync(uc => uc.Codigo == codigo))
            {
                return codigo;
            }
        }

        return "MODIARTICU";
    }

    /// <summary>
    /// Aplica TODOS los filtros de la pantalla FormModPrecios a la query del catálogo.
    /// Cada condición está condicionada a su flag.
    /// </summary>
    private static IQueryable<CatalogoPrecioRow> AplicarFiltros(
        IQueryable<CatalogoPrecioRow> query,
        ActualizarPreciosFiltrosDTO filtros,
        ActualizarPreciosConfigDTO config,
        SabioDbContext.SabioDbContext db)
    {
        // Código: con "+" se combinan varios; cada uno exige coincidencia exacta o parcial.
        if (!string.IsNullOrWhiteSpace(filtros.Codigo))
        {
            // Each code adds another Where, so the conditions are combined with AND. In partial
            // mode, "AB+12" matches codes containing both "AB" and "12". In exact mode, two
            // different codes match nothing.
            string[] codigos = filtros.Codigo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string codigo in codigos)
            {
                // The value is uppercased here and the column is uppercased in SQL, so the
                // comparison ignores case.
                string c = codigo.ToUpperInvariant();
                query = filtros.Exacta
                    ? query.Where(x => x.Codart.ToUpper() == c)
                    : query.Where(x => EF.Functions.Like(x.Codart.ToUpper(), $"%{c}%"));
            }
        }

        if (!string.IsNullOrWhiteSpace(filtros.Descripcion))
        {
            string desc = filtros.Descripcion.Trim().ToUpperInvariant();
            query = filtros.Exacta
                ? query.Where(x => x.Descri != null && x.Descri.ToUpper() == desc)
                : query.Where(x => x.Descri != null && EF.Functions.Like(x.Descri.ToUpper(), $"%{desc}%"));
        }

        // Texto libre: busca en la descripción o en el código.
        if (!string.IsNullOrWhiteSpace(filtros.ArtDes))
        {
            string artDes = filtros.ArtDes.Trim().ToUpperInvariant();
            query = query.Where(x => (x.Descri != null && EF.Functions.Like(x.Descri.ToUpper(), $"%{artDes}%"))
                                  || EF.Functions.Like(x.Codart.ToUpper(), $"%{artDes}%"));
        }

        if (filtros.Perfil is > 0)
        {
            short perfil = filtros.Perfil.Value;
            query = query.Where(x => x.Perfil == perfil);
        }

        if (filtros.TipoProducto is > 0)
        {
            short tipo = filtros.TipoProducto.Value;
            query = query.Where(x => x.Tippro == tipo);
        }

        if (filtros.Rubro is > 0)
        {
            short rubro = filtros.Rubro.Value;
            query = query.Where(x => x.Rubro == rubro);
        }

        if (filtros.Subrubro is > 0)
        {
            short subrubro = filtros.Subrubro.Value;
            query = query.Where(x => x.Subrub == subrubro);
        }

        if (filtros.Marca is > 0)
        {
            int marca = filtros.Marca.Value;
            query = query.Where(x => x.Marca == marca);
        }

        if (filtros.Modelo is > 0)
        {
            int modelo = filtros.Modelo.Value;
            query = query.Where(x => x.Modelo == modelo);
        }

        // FormModPrecios.vb:478-481
        if (filtros.Proveedor is > 0)
        {
            int proveedor = filtros.Proveedor.Value;
            query = query.Where(x => db.Articulos_X_Proveedor.Any(ap =>
                ap.Articu == x.Codart && ap.Provee == proveedor));
        }

        // Checkboxes "Muestra Li." y "Muestra St.": con 0 o 1 se filtra por ese valor.
        if (filtros.MuestraLista is 0 or 1)
        {
            // A null MUELIS counts as 0. Any MuestraLista value other than 0 or 1 leaves this
            // filter off.
            query = query.Where(x => (x.Muelis ?? 0) == filtros.MuestraLista);
        }

        if (filtros.MuestraStock is 0 or 1)
        {
            // A null MUESTK counts as 0, so it matches MuestraStock = 0.
            query = query.Where(x => ((x.Muestk == true) ? 1 : 0) == filtros.MuestraStock);
        }

        // Checkbox "Muestra Articulos Especiales": con 0 o 1 se filtra por SINPRE.
        if (filtros.ArticulosEspeciales is 0 or 1)
        {
            // A null SINPRE counts as 0, the same as false.
            query = query.Where(x => ((x.Sinpre == true) ? 1 : 0) == filtros.ArticulosEspeciales);
        }

        if (!string.IsNullOrWhiteSpace(filtros.ArticuloCompuesto))
        {
            string padre = filtros.ArticuloCompuesto.Trim();
            // Only the direct children of the given parent code in GRUPO_ART match.
            query = query.Where(x => db.Grupo_Art.Any(g => g.Padre == padre && g.Hijo == x.Codart));
        }

        // Rango de subrubros: solo si el tipo elegido no queda bloqueado (FormModPrecios.vb:480-485).
        List<short> tiposLiberados = config.BloqueoArticulos
            ? ParsearTiposProducto(config.BloqueoTiposProducto)
            : new List<short>();
        // The subrubro range applies only when the chosen product type is not blocked under the
        // current BLOQARTICU configuration.
        if (!QuataTia.DTOs.Articulos.ActualizarPrecios.ActualizarPreciosLookupsDTO.TipoBloqueado(
                config.BloqueoArticulos, tiposLiberados, filtros.TipoProducto))
        {
            // Si hay lista de lectura seleccionada se omite el filtro de rangos de subrubro
            // (FormModPrecios.vb:489-490: "Limite Solo Si No Bloquea Articu").
            if (filtros.ListaLectura is not > 0 &&
                (filtros.SubrubroDesde is > 0 || filtros.SubrubroHasta is > 0))
            {
                // A missing bound is left open. Only Desde = 5 gives 5 to int.MaxValue, and only
                // Hasta = 9 gives 0 to 9.
                int desde = filtros.SubrubroDesde ?? 0;
                int hasta = filtros.SubrubroHasta ?? int.MaxValue;
                query = query.Where(x => x.Subrub >= desde && x.Subrub <= hasta);
            }
        }

        return query;
    }

    /// <summary>
    /// El catálogo ARTICULOS como filas de precio: el rubro sale del subrubro, la marca del modelo y el
    /// símbolo de la moneda del artículo; sin subrubro, modelo o moneda quedan en 0 o vacíos.
    /// </summary>
    private static IQueryable<CatalogoPrecioRow> ConstruirQueryBase(SabioDbContext.SabioDbContext db)
    {
        return from a in db.Articulos.AsNoTracking()
               join s in db.Subrubros_Art.AsNoTracking() on a.Subrub equals s.Numero into sj
               from s in sj.DefaultIfEmpty()
               join m in db.Modelo.AsNoTracking() on a.Modelo equals m.Numero into mj
               from m in mj.DefaultIfEmpty()
               join mo in db.Monedas.AsNoTracking() on a.Moneda equals mo.Numero into moj
               from mo in moj.DefaultIfEmpty()
               select new CatalogoPrecioRow
               {
                   Codart = a.Codigo ?? string.Empty,
                   Descri = a.Descri,
                   Simbol = mo != null ? mo.Simbol : null,
                   Cosrep = a.Cosrep,
                   Strbon = a.Strbon,
                   Bonifi = a.Bonifi,
                   Struti = a.Struti,
                   Poruti = a.Poruti,
                   Iva = a.Iva,
                   Impint = a.Impint,
                   Prelis = a.Prelis,
                   Escomp = a.Escomp,
                   Muelis = a.Muelis == null ? null : a.Muelis == true ? (short?)1 : (short?)0,
                   Muestk = a.Muestk,
                   Sinpre = a.Sinpre,
                   Perfil = a.Perfil,
                   Tippro = a.Tippro,
                   Rubro = s != null ? s.Rubro : (short)0,
                   Subrub = a.Subrub,
                   Marca = m != null && m.Marca != null ? m.Marca.Value : 0,
                   Modelo = a.Modelo,
               };
    }

    /// <summary>
    /// Construye el query del catálogo ARTICULOS con los filtros de la pantalla. Si hay lista
    /// de LECTURA y esa lista está marcada como excluida, además se restringe a los artículos
    /// que tienen precio en esa lista (PRECIOS_X_LISTAPRE).
    /// </summary>
    private static async Task<IQueryable<CatalogoPrecioRow>> ConstruirQueryFiltradaAsync(
        SabioDbContext.SabioDbContext db,
        ActualizarPreciosFiltrosDTO filtros,
        ActualizarPreciosConfigDTO config)
    {
        IQueryable<CatalogoPrecioRow> query = AplicarFiltros(ConstruirQueryBase(db), filtros, config, db);

        if (filtros.ListaLectura is not > 0)
        {
            return query;
        }

        short listaLectura = filtros.ListaLectura.Value;

        // A list number that doesn't exist reads as null and then false, so the query is not
        // restricted.
        bool listaExcluye = await db.Listaprecios
            .AsNoTracking()
            .Where(l => l.Numero == listaLectura)
            .Select(l => (bool?)l.Exclus)
            .FirstOrDefaultAsync() == true;

        if (!listaExcluye)
        {
            return query;
        }

        // This stays an IQueryable, so Contains becomes a subquery in the same SQL statement and
        // codes are not loaded into memory.
        IQueryable<string> codigosEnLista = db.Precios_X_Listapre
            .AsNoTracking()
            .Where(p => p.Lista == listaLectura)
            .Select(p => p.Codart);

        // The restriction covers any row in the list, of any date, including future-dated ones.
        return query.Where(x => codigosEnLista.Contains(x.Codart));
    }

    /// <summary>
    /// Los tipos de producto liberados del BLOQARTICU.TEXTO2 vienen como texto
    /// delimitado ("1,3;102"); cualquier texto que no sea entero positivo se descarta.
    /// </summary>
    private static List<short> ParsearTiposProducto(string? texto)
    {
        // For example, "1,3;102, x,-2,3" gives [1, 3, 102]. Text that does not parse or is not
        // positive is dropped, and duplicates are removed.
        return (texto ?? string.Empty)
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => short.TryParse(t, out short n) ? n : (short)0)
            .Where(n => n > 0)
            .Distinct()
            .ToList();
    }

    private static async Task<Dictionary<string, PrecioListaRow>> ObtenerPreciosListaBatchAsync(
        SabioDbContext.SabioDbContext db,
        List<string> codigos,
        short numeroLista)
    {
        if (codigos.Count == 0)
        {
            return new Dictionary<string, PrecioListaRow>(StringComparer.OrdinalIgnoreCase);
        }

        Dictionary<string, PrecioListaRow> result = new(codigos.Count, StringComparer.OrdinalIgnoreCase);
        // Codes are sent in chunks of 400 so each IN list stays bounded. For example, 1,000 codes
        // make 3 queries (400, 400 and 200).
        const int chunkSize = 400;

        for (int offset = 0; offset < codigos.Count; offset += chunkSize)
        {
            List<string> chunk = codigos.Skip(offset).Take(chunkSize).ToList();
            Dictionary<string, PrecioListaRow> batch = await ObtenerPreciosListaBatchCoreAsync(db, chunk, numeroLista);
            foreach (KeyValuePair<string, PrecioListaRow> kv in batch)
            {
                // Keys are compared without regard to case. A later chunk overwrites an equal key
                // from an earlier one.
                result[kv.Key] = kv.Value;
            }
        }

        return result;
    }

    private static async Task<Dictionary<string, PrecioListaRow>> ObtenerPreciosListaBatchCoreAsync(
        SabioDbContext.SabioDbContext db,
        List<string> codigos,
        short numeroLista)
    {
        // Rows dated after today are ignored, so a price scheduled for the future does not replace
        // the current one.
        DateTime hoy = DateTime.Today;

        // El precio vigente de cada artículo es el de la fecha de vigencia más reciente que ya
        // empezó: se busca la fecha máxima por artículo y se cruza con la tabla.
        var recientes = db.Precios_X_Listapre.AsNoTracking()
            .Where(x => x.Lista == numeroLista && codigos.Contains(x.Codart) && x.Fecvig <= hoy)
            .GroupBy(x => x.Codart)
            .Select(g => new { Codart = g.Key, MaxFec = g.Max(v => v.Fecvig) });

        List<PrecioListaRow> filas = await db.Precios_X_Listapre.AsNoTracking()
            .Join(recientes,
                pl => new { pl.Codart, pl.Fecvig },
                mv => new { mv.Codart, Fecvig = mv.MaxFec },
                (pl, mv) => new { pl, mv })
            .Where(x => x.pl.Lista == numeroLista)
            .Select(x => new PrecioListaRow
            {
                Codart = x.pl.Codart,
                Precio = x.pl.Precio ?? 0M,
                Strbon = x.pl.Strbon,
                Bonifi = x.pl.Bonifi ?? 0M,
                Struti = x.pl.Struti,
                Poruti = x.pl.Poruti ?? 0M,
                Maxbon = x.pl.Maxbon ?? 0M,
                Fecvig = x.pl.Fecvig,
            })
            .ToListAsync();

        return filas.ToDictionary(x => x.Codart, x => x, StringComparer.OrdinalIgnoreCase);
    }

    private async Task<ReglaBloqueo> EnriquecerConfigBloqueoAsync(
        string alias,
        ActualizarPreciosConfigDTO config,
        short? tipoProducto = null)
    {
        // The incoming config values are discarded and reread from PARAMETROS, so the client
        // cannot turn the block off.
        config.BloqueoArticulos = false;
        config.BloqueoTiposProducto = null;
        ReglaBloqueo regla = ReglaBloqueo.Ninguna;

        Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
        // The mere presence of BLOQARTICU enables the block. Null Numer1 or Numer2 become 0, which
        // leaves ReglaBloqueo inactive even though BloqueoArticulos is true.
        if (parametros.TryGetValue("BLOQARTICU", out ParametrosModel? bloqueo))
        {
            config.BloqueoArticulos = true;
            config.BloqueoTiposProducto = bloqueo.Texto2;
            // Texto2 vacío es el caso normal: sin tipos liberados y todo artículo del rango queda bloqueado.
            regla = new ReglaBloqueo(
                (long)bloqueo.Numer1.GetValueOrDefault(),
                (long)bloqueo.Numer2.GetValueOrDefault(),
                ParsearTiposProducto(bloqueo.Texto2).ToHashSet());
        }

        // El bloqueo efectivo depende del tipo de producto elegido.
        config.BloqueoActivo = QuataTia.DTOs.Articulos.ActualizarPrecios.ActualizarPreciosLookupsDTO.TipoBloqueado(
            config.BloqueoArticulos, ParsearTiposProducto(config.BloqueoTiposProducto), tipoProducto);
        return regla;
    }

    /// <summary>
    /// Only one set is split, depending on whether the read list is used. The other set keeps its
    /// combined text.
    /// </summary>
    private static void SepararOperacionesCompuestas(ArticuloPrecioItemDTO item, bool usaLista)
    {
        // FormModPrecios.vb: al cargar un artículo, la operación combinada ("+", "-", "$")
        // se separa en el porcentaje y la segunda parte (OtrBon/OtrUti).
        if (usaLista)
        {
            (item.LStrbon, item.Otrbon) = ActualizarPreciosCalculoMotor.SepararOperacionCompuesta(item.LStrbon);
            (item.LStruti, item.Otruti) = ActualizarPreciosCalculoMotor.SepararOperacionCompuesta(item.LStruti);
            return;
        }

        (item.Strbon, item.Otrbon) = ActualizarPreciosCalculoMotor.SepararOperacionCompuesta(item.Strbon);
        (item.Struti, item.Otruti) = ActualizarPreciosCalculoMotor.SepararOperacionCompuesta(item.Struti);
    }

    private static string? CombinarStr(string? principal, string? adicional)
        => ActualizarPreciosCalculoMotor.CombinarOperacion(principal, adicional);

    private static string ConstruirObsolmedornes(GrabarPreciosRequestDTO request)
    {
        StringBuilder sb = new();
        if (!string.IsNullOrWhiteSpace(request.Obsolmedornes))
        {
            sb.AppendLine(request.Obsolmedornes);
        }
        if (request.AumentoMasivoPorcentaje is { } aumento && aumento != 0)
        {
            // The es-AR culture prints the percentage with a decimal comma. For example, 12.5
            // becomes "Aumento masivo: 12,5%".
            sb.AppendLine(string.Format(CultureInfo.GetCultureInfo("es-AR"), "Aumento masivo: {0}%", request.AumentoMasivoPorcentaje));
        }
        // Trim removes the last line break. The result is empty when there are no notes and no
        // percentage.
        return sb.ToString().Trim();
    }

    private static ArticuloPrecioItemDTO ClonarItem(ArticuloPrecioItemDTO src) => new()
    {
        Codigo = src.Codigo,
        Descripcion = src.Descripcion,
        Simbolo = src.Simbolo,
        Cosrep = src.Cosrep,
        Strbon = src.Strbon,
        LStrbon = src.LStrbon,
        Otrbon = src.Otrbon,
        Bonifi = src.Bonifi,
        LBonifi = src.LBonifi,
        Struti = src.Struti,
        LStruti = src.LStruti,
        Otruti = src.Otruti,
        Poruti = src.Poruti,
        LPoruti = src.LPoruti,
        Prelis = src.Prelis,
        LPrelis = src.LPrelis,
        Iva = src.Iva,
        Impint = src.Impint,
        Valiva = src.Valiva,
        Total = src.Total,
        Maxbon = src.Maxbon,
        Fecvig = src.Fecvig,
        Modifi = src.Modifi,
        Escomp = src.Escomp,
    };

    // Arma los ítems de la grilla desde las filas del catálogo, con los precios de la lista de
    // lectura si corresponde, los valores derivados y la marca de bloqueo de cada artículo.
    private static async Task<(List<ArticuloPrecioItemDTO> Items, decimal Subtotal)> ConstruirItemsDesdeFilasAsync(
        SabioDbContext.SabioDbContext db,
        IReadOnlyList<ArticuloPrecioFilaConsulta> filas,
        bool usaListaLectura,
        short? listaLectura,
        ReglaBloqueo regla)
    {
        Dictionary<string, PrecioListaRow> preciosListaPorCodigo = new();
        // List prices are loaded in one batch for the page's codes, and only when reading from a
        // list.
        if (usaListaLectura && listaLectura is > 0 && filas.Count > 0)
        {
            preciosListaPorCodigo = await ObtenerPreciosListaBatchAsync(
                db,
                filas.Select(x => x.Codart).ToList(),
                listaLectura.Value);
        }

        List<ArticuloPrecioItemDTO> items = [];
        decimal subtotal = 0M;

        foreach (ArticuloPrecioFilaConsulta f in filas)
        {
            // An article with no current price in the list falls back to its own ARTICULOS values
            // for every L* field.
            preciosListaPorCodigo.TryGetValue(f.Codart, out PrecioListaRow? precioLista);

            ArticuloPrecioItemDTO item = new()
            {
                Codigo = f.Codart,
                Descripcion = f.Descri ?? string.Empty,
                Simbolo = f.Simbol,
                Cosrep = f.Cosrep ?? 0M,
                Strbon = f.Strbon,
                Bonifi = f.Bonifi ?? 0M,
                Struti = f.Struti,
                Poruti = f.Poruti ?? 0M,
                Prelis = f.Prelis ?? 0M,
                Iva = f.Iva ?? 0M,
                Impint = f.Impint ?? 0M,
                Escomp = f.Escomp ?? false,
                Modifi = 0,
                LStrbon = precioLista?.Strbon ?? f.Strbon,
                LBonifi = precioLista?.Bonifi ?? f.Bonifi ?? 0M,
                LStruti = precioLista?.Struti ?? f.Struti,
                LPoruti = precioLista?.Poruti ?? f.Poruti ?? 0M,
                LPrelis = precioLista?.Precio ?? f.Prelis ?? 0M,
                // Si la búsqueda fue por lista, el máximo grabado de la lista (de lo contrario 0).
                Maxbon = precioLista?.Maxbon ?? 0M,
                // Vigencia de la lista o, si no aplica/sin precio, hoy.
                Fecvig = precioLista?.Fecvig ?? DateTime.Today,
                Bloqueado = regla.Bloquea(f.Codart, f.Tippro),
            };
            // The split must come first because the derived values are calculated from the already
            // separated percentage and second part.
            SepararOperacionesCompuestas(item, usaListaLectura);
            ActualizarPreciosCalculoMotor.CalcularValoresDerivados(item, usaListaLectura);

            subtotal += item.Total;
            items.Add(item);
        }

        return (items, subtotal);
    }

    /// <summary>
    /// Arma las filas ADICIONALES a grabar: relee de la base todo el filtro (salteando los
    /// códigos ya editados a mano), descarta las bloqueadas, aplica las operaciones masivas
    /// y devuelve las que quedaron modificadas.
    /// </summary>
    /// <param name="operaciones">
    /// Operaciones masivas, aplicadas en orden sobre cada lote.
    /// </param>
    private static async Task<(List<ArticuloPrecioItemDTO> Items, int Omitidos)> ArmarFilasDelFiltroAsync(
        SabioDbContext.SabioDbContext db,
        GrabarPreciosRequestDTO request,
        ActualizarPreciosConfigDTO config,
        ReglaBloqueo regla,
        List<ActualizarPreciosOpMasivaDTO> operaciones,
        List<ArticuloPrecioItemDTO> yaEditadas,
        short? listaLectura,
        bool todoElFiltro)
    {
        // The caller only invokes this method when Filtros is not null.
        ActualizarPreciosFiltrosDTO filtros = request.Filtros!;

        // Exclusion compares trimmed codes without regard to case, both those edited in the grid
        // and those already in the batch.
        HashSet<string> excluidos = new(StringComparer.OrdinalIgnoreCase);
        foreach (string c in request.CodigosEditadosAMano)
        {
            if (!string.IsNullOrWhiteSpace(c)) excluidos.Add(c.Trim());
        }
        foreach (ArticuloPrecioItemDTO fila in yaEditadas)
        {
            if (!string.IsNullOrWhiteSpace(fila.Codigo)) excluidos.Add(fila.Codigo.Trim());
        }

        // The same filters as the query are reused, so the rows written match what the grid showed
        // for that filter.
        IQueryable<CatalogoPrecioRow> query = await ConstruirQueryFiltradaAsync(db, filtros, config);

        List<string> codigos = await query
            .Select(x => x.Codart)
            .ToListAsync();

        // The complete list of filtered codes is loaded first. Each group of 150 is then reloaded
        // with full data.
        List<string> pendientes = codigos.Where(c => !excluidos.Contains(c)).ToList();

        List<ArticuloPrecioItemDTO> resultado = [];
        int omitidos = 0;
        bool usaLista = listaLectura is not null;
        const int lote = 150;

        for (int i = 0; i < pendientes.Count; i += lote)
        {
            List<string> grupo = pendientes.Skip(i).Take(lote).ToList();
            // The group reuses the filtered query, so an article that left the filter between the
            // two reads is not returned.
            List<CatalogoPrecioRow> filasGrupo = await query
                .Where(x => grupo.Contains(x.Codart))
                .ToListAsync();

            (List<ArticuloPrecioItemDTO> items, _) = await ConstruirItemsDesdeFilasAsync(
                db, filasGrupo.Select(f => new ArticuloPrecioFilaConsulta
                {
                    Codart = f.Codart, Descri = f.Descri, Simbol = f.Simbol, Cosrep = f.Cosrep,
                    Strbon = f.Strbon, Bonifi = f.Bonifi, Struti = f.Struti, Poruti = f.Poruti,
                    Iva = f.Iva, Impint = f.Impint, Prelis = f.Prelis, Escomp = f.Escomp,
                    Tippro = f.Tippro,
                }).ToList(), usaLista, listaLectura, regla);

            // Las filas bloqueadas por BLOQARTICU se cuentan como omitidas.
            List<ArticuloPrecioItemDTO> habilitados = items.Where(x => !x.Bloqueado).ToList();
            // Blocked rows are counted and do not reach the mass operations.
            omitidos += items.Count - habilitados.Count;

            // Las operaciones se aplican en orden: cada una parte del resultado de la anterior.
            foreach (ActualizarPreciosOpMasivaDTO op in operaciones)
            {
                if (op.EsUtilidad)
                    ActualizarPreciosCalculoMotor.AplicarAumentoMasivoUtilidad(
                        habilitados, op.Porcentaje, usaLista, config.BloqueoActivo);
                else
                    ActualizarPreciosCalculoMotor.AplicarAumentoMasivo(
                        habilitados, op.Porcentaje, op.PorCosto, usaLista, config.BloqueoActivo);
            }

            // When copying the whole filter to the write list, every unblocked row is written,
            // whether or not an operation changed it.
            if (todoElFiltro)
            {
                foreach (ArticuloPrecioItemDTO item in habilitados)
                {
                    item.Modifi = 1;
                }
            }

            // Without copying the whole filter, only rows the operations marked as modified
            // remain.
            resultado.AddRange(habilitados.Where(item => item.Modifi == 1));
        }

        return (resultado, omitidos);
    }

    private static async Task<int> DescartarBloqueadosAsync(
        SabioDbContext.SabioDbContext db,
        List<ArticuloPrecioItemDTO> filas,
        ReglaBloqueo regla)
    {
        // With an inactive rule or no rows, the database is not queried.
        if (!regla.Activa || filas.Count == 0)
        {
            return 0;
        }

        List<string> codigos = filas.Select(f => f.Codigo).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var tipos = await db.Articulos
            .AsNoTracking()
            .Where(a => codigos.Contains(a.Codigo))
            .Select(a => new { a.Codigo, a.Tippro })
            .ToListAsync();

        // Codes are matched without regard to case, the same way as the other code lookups in this
        // service.
        Dictionary<string, short> tipoPorCodigo = tipos.ToDictionary(t => t.Codigo, t => t.Tippro, StringComparer.OrdinalIgnoreCase);

        // Rows whose code does not appear in ARTICULOS are not removed here. The return value is
        // the number removed.
        return filas.RemoveAll(f =>
            tipoPorCodigo.TryGetValue(f.Codigo, out short t) && regla.Bloquea(f.Codigo, t));
    }

    private string? ObtenerAlias()
    {
        // The alias is lowercased so the same tenant resolves to one context regardless of the
        // claim's casing.
        return _httpContextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
    }

    /// <summary>
    /// Regla de BLOQARTICU vigente: código dentro del rango + tipo de producto FUERA de la lista
    /// de exceptuados (FormModPrecios.vb:492-514).
    /// </summary>
    private sealed record ReglaBloqueo(long Desde, long Hasta, IReadOnlySet<short> Exceptuados)
    {
        /// <summary>
        /// A shared empty rule. Because Activa is false, Bloquea always returns false.
        /// </summary>
        public static readonly ReglaBloqueo Ninguna = new(0, 0, new HashSet<short>());

        /// <summary>
        /// The rule is active only when Desde is positive and Hasta is strictly greater. Desde
        /// equal to Hasta, or the Ninguna instance (0, 0), never blocks anything.
        /// </summary>
        public bool Activa => Desde > 0 && Hasta > Desde;

        public bool Bloquea(string codigo, short tipoProducto)
        {
            if (!Activa)
            {
                return false;
            }
            long valor = ValorCodigo(codigo);
            // The range is inclusive at both ends. With Desde 1000, Hasta 1999 and Exceptuados
            // {3}, code "1500X" with type 2 is blocked, with type 3 it is not, and "2000" is not
            // blocked.
            return valor >= Desde && valor <= Hasta && !Exceptuados.Contains(tipoProducto);
        }

        /// <summary>
        /// Valor numérico de los dígitos iniciales del código (con signo opcional); 0 si no hay.
        /// </summary>
        private static long ValorCodigo(string? codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return 0L;
            StringBuilder solo = new();
            string trimmed = codigo.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Only digits are kept, plus one leading sign. For example, "1500AB" gives 1500,
                // "-7X" gives -7, and "AB12" gives 0 because the loop stops at the first
                // non-digit. A lone "+" or "-" fails TryParse and also yields 0.
                if (!char.IsDigit(c) && !(solo.Length == 0 && (c == '-' || c == '+'))) break;
                solo.Append(c);
            }
            return long.TryParse(solo.ToString(), out long n) ? n : 0L;
        }
    }

    private sealed class CatalogoPrecioRow
    {
        public string Codart { get; set; } = string.Empty;
        public string? Descri { get; set; }
        public string? Simbol { get; set; }
        public decimal? Cosrep { get; set; }
        public string? Strbon { get; set; }
        public decimal? Bonifi { get; set; }
        public string? Struti { get; set; }
        public decimal? Poruti { get; set; }
        public decimal? Iva { get; set; }
        public decimal? Impint { get; set; }
        public decimal? Prelis { get; set; }
        public bool? Escomp { get; set; }
        public short? Muelis { get; set; }
        public bool? Muestk { get; set; }
        public bool? Sinpre { get; set; }
        public short Perfil { get; set; }
        public short Tippro { get; set; }
        public short Rubro { get; set; }
        public short Subrub { get; set; }
        public int Marca { get; set; }
        public int Modelo { get; set; }
    }

    private sealed class PrecioListaRow
    {
        public string Codart { get; set; } = string.Empty;
        public decimal Precio { get; set; }
        public string? Strbon { get; set; }
        public decimal Bonifi { get; set; }
        public string? Struti { get; set; }
        public decimal Poruti { get; set; }
        public decimal Maxbon { get; set; }
        public DateTime Fecvig { get; set; }
    }
}
