using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Implementación del romaneo de una faena: el armado de la faena tropa por tropa
/// y media por media, más los recálculos del costeo con los parámetros que resuelve
/// el service de parámetros. El cierre de la faena vive en el mismo service
/// (<see cref="CerrarFaenaAsync"/>), que también recalcula todos los costos antes de
/// cerrar.
/// </summary>
public class FaenasRomaneoService : FaenasServiceBase, IFaenasRomaneoService
{
    private ISabioDbContextFactory _contextFactory;
    private IPkSequenceService _pkSequenceService;
    private IFaenasParametrosService _parametrosService;

    public FaenasRomaneoService(
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IPkSequenceService pkSequenceService,
        IFaenasParametrosService parametrosService) : base(httpContextAccessor)
    {
        _contextFactory = sabioDbContextFactory;
        _pkSequenceService = pkSequenceService;
        _parametrosService = parametrosService;
    }

    #region Consulta

    /// <summary>
    /// Trae el romaneo de una faena: la cabecera con los pesos canal y el rinde, las
    /// tropas de la faena con la cantidad de medias que tiene cada una, y las medias
    /// paginadas. El alias se obtiene del contexto del usuario logueado. El detalle del
    /// romaneo siempre va ordenado por el correlativo asignado al cargar la media.
    /// </summary>
    /// <param name="filtros">Filtros de la consulta.</param>
    public async Task<FaenaRomaneoResponseDTO> ObtenerAsync(FaenaRomaneoFiltrosDTO filtros)
    {
        // Every failure path returns this same response object, filled in by the Fallar helpers,
        // instead of throwing.
        FaenaRomaneoResponseDTO response = new FaenaRomaneoResponseDTO();

        // The alias picks the company database; without one no context can be built, so the
        // request is refused before anything is opened.
        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            // Looks the faena up by its internal Numero, which is not the printed Nrofae.
            Fae_FaenasModel? faena = await db.Fae_Faenas.AsNoTracking()
                .FirstOrDefaultAsync(f => f.Numero == filtros.Faena);

            if (faena == null)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            // Zero stands in for a missing provider or slaughterhouse; the helper drops zeros, so
            // those names come back empty.
            Dictionary<int, string> nombresCuenta = await ConsultarNombresCuentaAsync(
                db, new List<int> { faena.Provee ?? 0, faena.Frigor ?? 0 });

            response.Faena = new FaenaCabeceraDTO
            {
                Numero = faena.Numero,
                NumeroFaena = faena.Nrofae,
                Fecha = faena.Fecha,
                Proveedor = faena.Provee ?? 0,
                NombreProveedor = nombresCuenta.GetValueOrDefault(faena.Provee ?? 0, string.Empty),
                Frigorifico = faena.Frigor ?? 0,
                NombreFrigorifico = nombresCuenta.GetValueOrDefault(faena.Frigor ?? 0, string.Empty),
                Cabezas = faena.Cabeza,
                KgVivo = faena.Kgvivo ?? 0,
                KgCanal = faena.Kgcanal ?? 0,
                Rinde = faena.Rinde ?? 0,
                ModoCompra = faena.Modcom,
                Parametros = faena.Parame ?? 0,
                Estado = faena.Estado,
                NombreEstado = FaenasEtiquetas.EstadoFaena(faena.Estado),
                Obsolmedornes = faena.Observ
            };

            List<Fae_TropasModel> tropas = await db.Fae_Tropas.AsNoTracking()
                .Where(t => t.Faena == faena.Numero)
                .OrderBy(t => t.Numero)
                .ToListAsync();

            Dictionary<int, string> productores = await ConsultarNombresCuentaAsync(
                db, tropas.Where(t => (t.Produc ?? 0) > 0).Select(t => t.Produc!.Value).ToList());

            // Medias with no tropa are left out here, so a tropa's count can be lower than the
            // faena total.
            Dictionary<int, int> mediasPorTropa = await db.Fae_Medias.AsNoTracking()
                .Where(m => m.Faena == faena.Numero && m.Tropa != null)
                .GroupBy(m => m.Tropa!.Value)
                .Select(g => new { Tropa = g.Key, Cantidad = g.Count() })
                .ToDictionaryAsync(x => x.Tropa, x => x.Cantidad);

            response.Tropas = tropas.Select(t => new FaenaTropaDTO
            {
                Numero = t.Numero,
                Serie = t.Serie,
                Tropa = t.Tropa,
                Productor = t.Produc ?? 0,
                NombreProductor = productores.GetValueOrDefault(t.Produc ?? 0, string.Empty),
                Cabezas = t.Cabeza ?? 0,
                KgVivo = t.Kgvivo ?? 0,
                Medias = mediasPorTropa.GetValueOrDefault(t.Numero, 0)
            }).ToList();

            IQueryable<Fae_MediasModel> queryMedias = db.Fae_Medias.AsNoTracking()
                .Where(m => m.Faena == faena.Numero);

            // Only a numeric search filters; any other text is ignored and every media of the
            // faena comes back.
            if (!string.IsNullOrWhiteSpace(filtros.Busqueda) &&
                int.TryParse(filtros.Busqueda, out int numero))
            {
                // One number matches either the correlativo or the garrón, so a search can return
                // more than one row.
                queryMedias = queryMedias.Where(m => m.Correl == numero || m.Garron == numero);
            }

            // The totals use the filtered query and ignore paging, so a search narrows the totals
            // as well as the list.
            response.TotalMedias = await queryMedias.CountAsync();
            // The cast to decimal? makes the sum of an empty set come back as null, which becomes
            // 0, instead of failing.
            response.TotalKilos = await queryMedias.SumAsync(m => (decimal?)m.Kilos) ?? 0;
            response.TotalCanal = await queryMedias.SumAsync(m => (decimal?)m.Subtot) ?? 0;

            // Destino "C" marks a quartered media, the same value that triggers the quartering
            // cost in RecalcularCostosAsync.
            int mediasCuarteo = await queryMedias.CountAsync(m => m.Destin == "C");
            response.MediasCuarteo = mediasCuarteo;
            response.MediasEnteras = response.TotalMedias - mediasCuarteo;
            // With no medias the average is 0. Example: 1000 kg over 4 medias gives 250.00.
            response.PesoPromedio = response.TotalMedias > 0
                ? Math.Round(response.TotalKilos / response.TotalMedias, 2)
                : 0;

            IQueryable<Fae_MediasModel> queryPaginable = queryMedias
                .OrderBy(m => m.Correl);

            // A zero or negative page size returns every media without paging.
            if (filtros.RegistrosPorPagina > 0)
            {
                // Pages start at 1, and page 0 or a negative page is treated as page 1. Example:
                // page 3 with 20 per page skips 40 rows.
                queryPaginable = queryPaginable
                    .Skip(Math.Max(0, filtros.Pagina - 1) * filtros.RegistrosPorPagina)
                    .Take(filtros.RegistrosPorPagina);
            }

            List<Fae_MediasModel> mediasModel = await queryPaginable.ToListAsync();
            // The tropa labels come from the tropas loaded above, all of which belong to this
            // faena.
            Dictionary<int, string> nombresTropa = tropas.ToDictionary(t => t.Numero, t => t.Tropa);

            response.Medias = mediasModel.Select(m => new FaenaMediaDTO
            {
                Numero = m.Numero,
                Tropa = m.Tropa ?? 0,
                NumeroTropa = m.Tropa.HasValue ? nombresTropa.GetValueOrDefault(m.Tropa.Value) : null,
                Correlativo = m.Correl,
                Garron = m.Garron ?? 0,
                Kilos = m.Kilos,
                Tipificacion = m.Tipifi,
                Clase = m.Clase,
                Gordura = m.Gordur ?? 0,
                Dc = m.Dc,
                KgDecomiso = m.Kgdeco ?? 0,
                Destino = m.Destin,
                PrecioKg = m.Prekg ?? 0,
                Subtotal = m.Subtot ?? 0,
                Flete = m.Flete ?? 0,
                CostoCuarteo = m.Coscua ?? 0,
                Total = m.Total ?? 0
            }).ToList();

            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasRomaneoService.ObtenerAsync");
            return FallarPorExcepcion(response, ex, "No se pudo obtener el romaneo de la faena.");
        }
    }

    #endregion

    #region Cabecera y tropas

    /// <summary>
    /// Guarda la cabecera de la faena. Con <c>Numero == 0</c> da el alta y asigna el
    /// número correlativo; con un número positivo modifica la existente. Los pesos
    /// canal, el rinde y el estado los calcula el sistema, así que el request no los
    /// trae. Si viene un Plan de Faena se lo liga a la faena, y siempre se recalcula el
    /// costeo.
    /// </summary>
    /// <param name="request">Cabecera a guardar.</param>
    public async Task<FaenaAccionResponseDTO> GuardarCabeceraAsync(FaenaCabeceraGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        // A default date means the request brought no date.
        if (request.Fecha == default)
        {
            return FallarParametro(response, "Indicá la fecha de la faena.");
        }

        if (request.Cabezas < 0)
        {
            return FallarParametro(response, "Las cabezas no pueden ser negativas.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            Fae_FaenasModel faena;

            if (request.Numero > 0)
            {
                Fae_FaenasModel? encontrada = await db.Fae_Faenas
                    .FirstOrDefaultAsync(f => f.Numero == request.Numero);

                if (encontrada == null)
                {
                    return FallarNotFound(response, "No se encontró la faena.");
                }

                // "C" is closed and "A" is annulled; in either state the header is read-only.
                if (encontrada.Estado is "C" or "A")
                {
                    return FallarParametro(response, "La faena está cerrada: no se puede modificar.");
                }

                faena = encontrada;
            }
            else
            {
                // A new faena starts in state "B" (base). GuardarMediasAsync moves it to "P" once
                // medias are loaded.
                faena = new Fae_FaenasModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<Fae_FaenasModel>(db),
                    Estado = "B",
                    Usucar = GetUsuario(),
                    Feccar = DateTime.Now
                };

                db.Fae_Faenas.Add(faena);
            }

            faena.Nrofae = request.NumeroFaena;
            // Only the date part is kept, so the time of day never reaches the header.
            faena.Fecha = request.Fecha.Date;
            faena.Provee = request.Proveedor;
            faena.Frigor = request.Frigorifico;
            faena.Cabeza = request.Cabezas;
            faena.Kgvivo = request.KgVivo;
            faena.Modcom = request.ModoCompra;
            faena.Observ = request.Obsolmedornes;

            // This first save stores the faena before a plan is pointed at its number.
            await db.SaveChangesAsync();

            // A plan number that does not exist is skipped without an error.
            if (request.PlanFaena > 0)
            {
                Fae_Plan_FaenaModel? plan = await db.Fae_Plan_Faena
                    .FirstOrDefaultAsync(p => p.Numero == request.PlanFaena);

                if (plan != null)
                {
                    plan.Faena = faena.Numero;
                    await db.SaveChangesAsync();
                }
            }

            // This runs on every save because Kgvivo may have changed, and the yield depends on
            // it.
            await RecalcularCostosAsync(db, faena.Numero);

            response.Numero = faena.Numero;
            // The message depends on whether the request brought a number, not on whether a row
            // was inserted.
            response.Mensaje = request.Numero > 0 ? "Faena actualizada." : "Faena creada.";
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasRomaneoService.GuardarCabeceraAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar la faena.");
        }
    }

    /// <summary>
    /// Agrega o modifica una tropa de la faena. Con <c>Numero == 0</c> da el alta con
    /// la siguiente secuencia disponible; con un número positivo modifica la tropa
    /// puntual. Si la faena ya está cerrada o anulada, no se puede tocar.
    /// </summary>
    /// <param name="request">Datos de la tropa.</param>
    public async Task<FaenaAccionResponseDTO> GuardarTropaAsync(FaenaTropaGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            Fae_FaenasModel? faena = await db.Fae_Faenas.AsNoTracking()
                .FirstOrDefaultAsync(f => f.Numero == request.Faena);

            if (faena == null)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            // Tropas cannot be changed once the faena is closed or annulled.
            if (faena.Estado is "C" or "A")
            {
                return FallarParametro(response, "La faena está cerrada: no se pueden tocar las tropas.");
            }

            Fae_TropasModel tropa;

            if (request.Numero > 0)
            {
                // Filtering by faena as well as number keeps a request from editing a tropa that
                // belongs to another faena.
                Fae_TropasModel? encontrada = await db.Fae_Tropas
                    .FirstOrDefaultAsync(t => t.Numero == request.Numero && t.Faena == request.Faena);

                if (encontrada == null)
                {
                    return FallarNotFound(response, "No se encontró la tropa.");
                }

                tropa = encontrada;
            }
            else
            {
                tropa = new Fae_TropasModel
                {
                    Numero = await _pkSequenceService.GetNextAsync<Fae_TropasModel>(db),
                    Faena = request.Faena
                };

                db.Fae_Tropas.Add(tropa);
            }

            tropa.Serie = request.Serie;
            tropa.Tropa = request.Tropa;
            // Zero means no producer, and it is stored as null.
            tropa.Produc = request.Productor == 0 ? null : request.Productor;
            tropa.Cabeza = request.Cabezas;
            tropa.Kgvivo = request.KgVivo;

            await db.SaveChangesAsync();

            response.Numero = tropa.Numero;
            response.Mensaje = request.Numero > 0 ? "Tropa actualizada." : "Tropa agregada.";
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasRomaneoService.GuardarTropaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar la tropa.");
        }
    }

    #endregion

    #region Medias y recálculo

    /// <summary>
    /// Guarda en bloque las medias de la faena: las que vienen con <c>Numero == 0</c>
    /// van como alta y las existentes como modificación. Al terminar recalcula los
    /// costos de todas las medias y el rinde de la cabecera, y la faena pasa de estado
    /// base a estado parcial.
    /// </summary>
    /// <param name="request">Medias a guardar, de la misma faena.</param>
    public async Task<FaenaAccionResponseDTO> GuardarMediasAsync(FaenaMediasGuardarRequestDTO request)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        if (request.Medias.Count == 0)
        {
            return FallarParametro(response, "No hay medias para guardar.");
        }

        // This check runs before the database is opened. A media of zero or negative weight would
        // leave the price, freight and yield meaningless.
        FaenaMediaGuardarDTO? pesoCero = request.Medias.FirstOrDefault(m => m.Kilos <= 0);
        if (pesoCero != null)
        {
            return FallarParametro(response,
                $"La media {pesoCero.Correlativo} tiene que pesar más de 0 kg.");
        }

        // Duplicate correlativos within the same request are rejected here. Clashes with medias
        // already stored are checked further down.
        var repetidos = request.Medias.GroupBy(m => m.Correlativo).FirstOrDefault(g => g.Count() > 1);
        if (repetidos != null)
        {
            return FallarParametro(response, $"El correlativo {repetidos.Key} viene repetido.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            Fae_FaenasModel? faena = await db.Fae_Faenas
                .FirstOrDefaultAsync(f => f.Numero == request.Faena);

            if (faena == null)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            if (faena.Estado is "C" or "A")
            {
                return FallarParametro(response, "La faena está cerrada: no se pueden tocar las medias.");
            }

            List<int> numeros = request.Medias
                .Where(m => m.Numero > 0)
                .Select(m => m.Numero)
                .ToList();

            // Only medias of this faena are loaded. A number that is not found among them is saved
            // as a new media with a new number.
            List<Fae_MediasModel> existentes = await db.Fae_Medias
                .Where(m => m.Faena == request.Faena && numeros.Contains(m.Numero))
                .ToListAsync();

            List<int> correlativos = request.Medias.Select(m => m.Correlativo).ToList();

            // Looks for a correlativo already used by another media of the faena. The medias being
            // edited are excluded, so one can keep its own correlativo.
            int? correlativoDuplicado = await db.Fae_Medias.AsNoTracking()
                .Where(m => m.Faena == request.Faena &&
                            correlativos.Contains(m.Correl) &&
                            !numeros.Contains(m.Numero))
                .Select(m => m.Correl)
                .FirstOrDefaultAsync();

            // When nothing clashes, the query returns the default value, and this check treats
            // that as no clash.
            if (correlativoDuplicado is > 0)
            {
                return FallarParametro(response,
                    $"El correlativo {correlativoDuplicado} ya está cargado en la faena.");
            }

            foreach (FaenaMediaGuardarDTO dto in request.Medias)
            {
                Fae_MediasModel? media = existentes.FirstOrDefault(m => m.Numero == dto.Numero);

                if (media == null)
                {
                    media = new Fae_MediasModel
                    {
                        Numero = await _pkSequenceService.GetNextAsync<Fae_MediasModel>(db),
                        Faena = request.Faena
                    };

                    db.Fae_Medias.Add(media);
                }

                // A tropa of zero is stored as null, so the media is left out of the per-tropa
                // counts.
                media.Tropa = dto.Tropa == 0 ? null : dto.Tropa;
                media.Correl = dto.Correlativo;
                media.Garron = dto.Garron;
                media.Kilos = dto.Kilos;
                // A blank tipificación is stored as null before the price is looked up by
                // tipificación.
                media.Tipifi = string.IsNullOrWhiteSpace(dto.Tipificacion) ? null : dto.Tipificacion;
                media.Clase = dto.Clase;
                media.Gordur = dto.Gordura;
                media.Dc = dto.Dc;
                media.Kgdeco = dto.KgDecomiso;
                media.Destin = dto.Destino;
            }

            // Only "B" moves to "P". A faena already in "P" keeps its state.
            if (faena.Estado == "B")
            {
                faena.Estado = "P";
            }

            // The medias are saved first so the recalculation reads them from the database with
            // their final numbers.
            await db.SaveChangesAsync();
            await RecalcularCostosAsync(db, request.Faena);

            response.Numero = request.Faena;
            response.Mensaje = $"Se guardaron {request.Medias.Count} medias.";
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasRomaneoService.GuardarMediasAsync");
            return FallarPorExcepcion(response, ex, "No se pudieron guardar las medias.");
        }
    }

    /// <summary>
    /// Recalcula los costos de todas las medias de la faena y el rinde de la cabecera
    /// contra los parámetros resueltos para la faena, y guarda. El precio por kilo sale
    /// de los tramos de tipificación y el flete primario se reparte en proporción a los
    /// kilos de cada media. El costo de cuarteo aplica solo a las medias en destino C y
    /// se calcula con los kilos obtenidos en el trozado cuando vienen informados.
    /// <see cref="CerrarFaenaAsync"/> llama a este mismo método al cerrar.
    /// </summary>
    /// <param name="db">Contexto de la empresa activa.</param>
    /// <param name="faena">Número de la faena.</param>
    public async Task RecalcularCostosAsync(SabioDbContext.SabioDbContext db, int faena)
    {
        Fae_FaenasModel? cabecera = await db.Fae_Faenas
            .FirstOrDefaultAsync(f => f.Numero == faena);

        if (cabecera == null)
        {
            // A faena that does not exist is skipped without an error, because this method is also
            // called from other flows.
            return;
        }

        List<Fae_MediasModel> medias = await db.Fae_Medias
            .Where(m => m.Faena == faena)
            .ToListAsync();

        // With no medias, the carcass weight and the yield drop to 0. No parameters are resolved
        // and nothing is divided.
        if (medias.Count == 0)
        {
            cabecera.Kgcanal = 0;
            cabecera.Rinde = 0;
            await db.SaveChangesAsync();
            return;
        }

        FaenaParametrosCosteoDTO parametros = await _parametrosService.ResolverAsync(db, cabecera);

        // El flete primario de la faena se reparte entre las medias según sus kilos.
        decimal kgTotales = medias.Sum(m => m.Kilos);
        // Example: 1000 of freight over 5000 kg gives 0.2 per kg, so a 250 kg media carries 50.
        decimal fletePorKg = kgTotales > 0 ? parametros.FletePrimarioTotal / kgTotales : 0;

        List<int> numerosMedia = medias.Select(m => m.Numero).ToList();

        // When the trozado records kilos for a media, the quartering cost uses those kilos instead
        // of the media's weight.
        Dictionary<int, decimal> kgBonacPorMedia = await db.Fae_Trozado.AsNoTracking()
            .Where(t => numerosMedia.Contains(t.Media))
            .ToDictionaryAsync(t => t.Media, t => t.Kgobt ?? 0);

        foreach (Fae_MediasModel media in medias)
        {
            decimal precioKg = CosteoFaenaCalculator.PrecioPorTipificacion(parametros.TramosTipificacion, media.Kilos, media.Tipifi);

            // Kilos from the trozado that are zero or missing fall back to the media's own weight.
            decimal kgCosteo = kgBonacPorMedia.TryGetValue(media.Numero, out decimal bonac) && bonac > 0
                ? bonac
                : media.Kilos;

            media.Prekg = Math.Round(precioKg, 4);
            // The subtotal always uses the weighed kilos, even when the quartering cost uses the
            // trozado kilos.
            media.Subtot = Math.Round(precioKg * media.Kilos, 4);
            media.Flete = Math.Round(fletePorKg * media.Kilos, 4);
            // Medias whose destino is not "C" get a quartering cost of 0.
            media.Coscua = media.Destin == "C"
                ? Math.Round(CosteoFaenaCalculator.CostoCuarteoMedia(parametros, kgCosteo), 4)
                : 0;
        }

        cabecera.Kgcanal = Math.Round(kgTotales, 4);
        // Yield is carcass over live weight, as a percentage. Example: 2750 kg carcass over 5000
        // kg live gives 55. Without a live weight the yield is 0.
        cabecera.Rinde = cabecera.Kgvivo > 0
            ? Math.Round(kgTotales / cabecera.Kgvivo.Value * 100, 4)
            : 0;

        await db.SaveChangesAsync();
    }

    #endregion

    #region Cierre

    /// <summary>
    /// Cierra la faena: recalcula todos los costos, le asigna los parámetros vigentes a
    /// la fecha si no tenía y la deja "cerrada". Solo cierra una faena con romaneo
    /// cargado y que no esté ya cerrada o anulada.
    /// </summary>
    /// <param name="faena">Número de la faena a cerrar.</param>
    public async Task<FaenaAccionResponseDTO> CerrarFaenaAsync(int faena)
    {
        FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();

        string alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(alias);

            Fae_FaenasModel? cabecera = await db.Fae_Faenas
                .FirstOrDefaultAsync(f => f.Numero == faena);

            if (cabecera == null)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            // Closing is refused for closed or annulled faenas, and for faenas with no medias.
            if (cabecera.Estado == "C")
            {
                return FallarParametro(response, "La faena ya está cerrada.");
            }

            if (cabecera.Estado == "A")
            {
                return FallarParametro(response, "La faena está anulada.");
            }

            bool haceRomaneo = await db.Fae_Medias.AnyAsync(m => m.Faena == faena);
            if (!haceRomaneo)
            {
                return FallarParametro(response, "No se puede cerrar una faena sin romaneo cargado.");
            }

            // The recalculation saves on its own, so the costs are stored before the state
            // changes. If the save below fails, the faena stays open with its costs already
            // updated.
            await RecalcularCostosAsync(db, faena);

            // Parameters are assigned only when the faena has none. The ones in effect on the
            // faena date are used, and any already assigned are kept.
            if ((cabecera.Parame ?? 0) == 0)
            {
                FaenaParametrosCosteoDTO parametros = await _parametrosService.ResolverVigenteAsync(db, cabecera.Fecha);
                cabecera.Parame = parametros.Numero;
            }

            // Closed ("C") blocks any later changes to the header, tropas and medias.
            cabecera.Estado = "C";
            await db.SaveChangesAsync();

            response.Numero = faena;
            response.Mensaje = "Faena cerrada.";
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error en FaenasRomaneoService.CerrarFaenaAsync");
            return FallarPorExcepcion(response, ex, "No se pudo cerrar la faena.");
        }
    }

    #endregion

    #region Auxiliares

    /// <summary>
    /// Arma un diccionario número → nombre para resolver en bloque los nombres de las
    /// cuentas (Proveedor y Frigorífico en la cabecera, Productor en las tropas) sin
    /// consultarlas una por una. Los ceros y los números duplicados se ignoran.
    /// </summary>
    /// <param name="db">Contexto de la empresa activa.</param>
    /// <param name="numint">Números internos de las cuentas a resolver.</param>
    private static async Task<Dictionary<int, string>> ConsultarNombresCuentaAsync(
        SabioDbContext.SabioDbContext db, List<int> numint)
    {
        // Filtering zeros and repeated numbers keeps the IN list short, and ToDictionary never
        // sees the same account twice.
        List<int> buscados = numint.Where(n => n > 0).Distinct().ToList();
        if (buscados.Count == 0)
        {
            // With nothing to look up, the database is not queried.
            return new Dictionary<int, string>();
        }

        return await db.Cuentas.AsNoTracking()
            .Where(c => buscados.Contains(c.Numint))
            .ToDictionaryAsync(c => c.Numint, c => c.Nombre ?? string.Empty);
    }

    #endregion
}
