/*
 * Lists and saves the trozado rows of one faena's medias, in a company database chosen by the
 * alias that GetAlias returns for the current request. ObtenerAsync loads the faena header and
 * resolves its parameters through the parameters service. It then joins each media to its trozado
 * row, derives merma and cuarteo cost per row, totals the rows and pages them. GuardarAsync checks
 * that the faena is open and that every requested correlativo belongs to it, then creates or
 * updates one trozado per media. It saves and then has the romaneo service recalculate the faena's
 * costs on the same context. Failures come back inside the response DTO rather than as exceptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using SabioDbContext;
using static Comunes.MyLogger;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Trozado de medias: lectura y guardado de Fae_Trozado.
    /// Al guardar se recalculan los costos de la faena.
    /// </summary>
    public class FaenasTrozadoService : FaenasServiceBase, IFaenasTrozadoService
    {
        /// <summary>
        /// The service keeps no context of its own; each call builds one from the factory for the
        /// current alias and disposes it when the call ends.
        /// </summary>
        private readonly ISabioDbContextFactory _factory;
        private readonly IPkSequenceService _pkSequenceService;
        private readonly IFaenasParametrosService _parametrosService;
        private readonly IFaenasRomaneoService _romaneoService;

        public FaenasTrozadoService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService,
            IFaenasParametrosService parametrosService,
            IFaenasRomaneoService romaneoService)
            : base(httpContextAccessor)
        {
            _factory = sabioDbContextFactory;
            _pkSequenceService = pkSequenceService;
            _parametrosService = parametrosService;
            _romaneoService = romaneoService;
        }

        public async Task<FaenaTrozadoResponseDTO> ObtenerAsync(FaenaTrozadoFiltrosDTO filtros)
        {
            var response = new FaenaTrozadoResponseDTO();

            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias)) return FallarUnauthorized(response, "Alias de empresa no disponible.");

            try
            {
                // This one context also goes to ResolverAsync, so parameters and trozado rows are
                // read from the same company database.
                using var db = _factory.CreateDbContext(alias);

                var faena = await db.Fae_Faenas.AsNoTracking().FirstOrDefaultAsync(f => f.Numero == filtros.Faena);
                if (faena == null) return FallarNotFound(response, "No se encontró la faena.");

                response.Faena = new FaenaCabeceraDTO
                {
                    Numero = faena.Numero,
                    NumeroFaena = faena.Nrofae,
                    Fecha = faena.Fecha,
                    Cabezas = faena.Cabeza,
                    KgCanal = faena.Kgcanal ?? 0m,
                    Rinde = faena.Rinde ?? 0m,
                    ModoCompra = faena.Modcom,
                    Parametros = faena.Parame ?? 0,
                    Estado = faena.Estado,
                    NombreEstado = FaenasEtiquetas.EstadoFaena(faena.Estado)
                };

                var parametros = await _parametrosService.ResolverAsync(db, faena);
                response.BaseCuarteo = parametros.BaseCuarteo;
                response.TarifaCuarteo = parametros.TarifaCuarteo;

                var medias = db.Fae_Medias.AsNoTracking();
                var trozado = db.Fae_Trozado.AsNoTracking();

                // This inner join drops medias that have no trozado row, so only trozado rows
                // appear in the list; the medias without a row are counted separately below.
                var filas = await medias
                    .Join(
                        trozado,
                        m => m.Numero,
                        t => t.Media,
                        (m, t) => new { Media = m, Trozado = t })
                    .Where(x => x.Media.Faena == filtros.Faena)
                    .OrderBy(x => x.Media.Correl)
                    .Select(x => new { x.Media, x.Trozado })
                    .ToListAsync();

                // cuántas medias todavía no tienen trozado
                response.MediasSinTrozado = await medias
                    .Where(m => m.Faena == filtros.Faena
                             && !db.Fae_Trozado.Any(t => t.Media == m.Numero))
                    .CountAsync();

                // Rows are built in memory after the query, since the calculator and the rounding
                // run as plain C#.
                var items = filas
                    .Select(x =>
                    {
                        // A null Kgent falls back to the media's Kilos and a null Kgobt counts as
                        // zero, so a row saved without weights still yields a merma.
                        var entrada = x.Trozado.Kgent ?? x.Media.Kilos;
                        var obtenido = x.Trozado.Kgobt ?? 0m;
                        // MermaExcedida compares the unrounded percentage, so 2.004 against an
                        // UmbralMerma of 2.00 is flagged even though the row shows 2.00.
                        var (kgMerma, mermaPorcentaje) = CosteoFaenaCalculator.Merma(entrada, obtenido);

                        return new FaenaTrozadoItemDTO
                        {
                            Numero = x.Trozado.Numero,
                            Media = x.Media.Numero,
                            Correlativo = x.Media.Correl,
                            NumeroTroceo = x.Trozado.Nrotro,
                            Fecha = x.Trozado.Fecha,
                            TipoMedia = x.Trozado.Tipmed,
                            KgEntrada = entrada,
                            KgObtenido = obtenido,
                            MermaKg = decimal.Round(kgMerma, 4),
                            MermaPorcentaje = decimal.Round(mermaPorcentaje, 2),
                            KgCortito = x.Trozado.Kgcort ?? 0m,
                            KgCare = x.Trozado.Kgcare ?? 0m,
                            KgPierna = x.Trozado.Kgpier ?? 0m,
                            KgCostillar = x.Trozado.Kgcost ?? 0m,
                            NivelCortito = x.Trozado.Nivcor ?? "N1",
                            NivelCare = x.Trozado.Nivcar ?? "N1",
                            NivelPierna = x.Trozado.Nivpie ?? "N1",
                            CostoCuarteo = decimal.Round(CosteoFaenaCalculator.CostoCuarteoMedia(parametros, obtenido), 2),
                            MermaExcedida = mermaPorcentaje > filtros.UmbralMerma
                        };
                    })
                    .ToList();

                // This filter runs before the totals, so with SoloExcedidas the totals cover only
                // the flagged rows, while MediasSinTrozado stays unfiltered.
                if (filtros.SoloExcedidas)
                {
                    items = items.Where(i => i.MermaExcedida).ToList();
                }

                // TotalItems and all totals cover the whole filtered list, not just the page
                // returned below.
                response.TotalItems = items.Count;
                response.TotalKgEntrada = decimal.Round(items.Sum(i => i.KgEntrada), 4);
                response.TotalKgObtenido = decimal.Round(items.Sum(i => i.KgObtenido), 4);
                response.TotalMermaKg = decimal.Round(items.Sum(i => i.MermaKg), 4);
                response.TotalCostoCuarteo = decimal.Round(items.Sum(i => i.CostoCuarteo), 2);
                // The total percentage is taken from the rounded totals, not averaged over rows: 5
                // kg of merma over 200 kg entering gives 2.50. When no kilos entered, it is 0 and
                // no division happens.
                response.TotalMermaPorcentaje = response.TotalKgEntrada > 0m
                    ? decimal.Round(response.TotalMermaKg / response.TotalKgEntrada * 100m, 2)
                    : 0m;

                // Pagina counts from 1, and 0 or less acts as page 1. Pagina 3 with 20 rows per
                // page skips 40 and takes 20. A RegistrosPorPagina of 0 or less returns every row.
                response.Items = filtros.RegistrosPorPagina > 0
                    ? items.Skip(Math.Max(0, filtros.Pagina - 1) * filtros.RegistrosPorPagina)
                        .Take(filtros.RegistrosPorPagina)
                        .ToList()
                    : items;

                return response;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into a failure response, so callers only ever
                // get a DTO.
                logger.Error(ex, "Error en FaenasTrozadoService.ObtenerAsync");
                return FallarPorExcepcion(response, ex, "No se pudo obtener el trozado de la faena.");
            }
        }

        public async Task<FaenaAccionResponseDTO> GuardarAsync(FaenaTrozadoGuardarRequestDTO request)
        {
            var response = new FaenaAccionResponseDTO();

            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias)) return FallarUnauthorized(response, "Alias de empresa no disponible.");

            // An empty list is rejected before any database work is done.
            if (request.Items.Count == 0)
                return FallarParametro(response, "No hay filas de trozado para guardar.");

            try
            {
                using var db = _factory.CreateDbContext(alias);

                var faena = await db.Fae_Faenas.AsNoTracking().FirstOrDefaultAsync(f => f.Numero == request.Faena);
                if (faena == null) return FallarNotFound(response, "No se encontró la faena.");
                // Faenas in state "C" or "A" are read-only for trozado.
                if (faena.Estado is "C" or "A")
                    return FallarParametro(response, "La faena está cerrada: no se puede modificar el trozado.");

                // solo se trozan medias de la faena
                var correlativos = request.Items.Select(i => i.Correlativo).ToList();
                // These medias are tracked, unlike on the read path, because each one's Destin is
                // changed and saved below.
                var medias = await db.Fae_Medias
                    .Where(m => m.Faena == request.Faena && correlativos.Contains(m.Correl))
                    .ToListAsync();

                // One correlativo that does not belong to the faena rejects the whole request
                // before anything is added to the context, so nothing is written.
                var itemAjeno = request.Items.FirstOrDefault(i => medias.All(m => m.Correl != i.Correlativo));
                if (itemAjeno != null)
                    return FallarParametro(response, $"El correlativo {itemAjeno.Correlativo} no está en el romaneo de la faena.");

                var numerosMedia = medias.Select(m => m.Numero).ToList();
                // The existing rows are tracked, so the assignments in the loop update them in
                // place.
                var existentes = await db.Fae_Trozado.Where(t => numerosMedia.Contains(t.Media)).ToListAsync();

                foreach (var item in request.Items)
                {
                    // First cannot fail here, because the check above matched every correlativo to
                    // a loaded media.
                    var media = medias.First(m => m.Correl == item.Correlativo);
                    var trozado = existentes.FirstOrDefault(t => t.Media == media.Numero);
                    if (trozado == null)
                    {
                        trozado = new Fae_TrozadoModel { Numero = await _pkSequenceService.GetNextAsync<Fae_TrozadoModel>(db), Media = media.Numero };
                        db.Fae_Trozado.Add(trozado);
                        // The new row is added to existentes, so if the request repeats a
                        // correlativo, the later item overwrites this same row instead of adding a
                        // second one.
                        existentes.Add(trozado);
                    }

                    // A KgEntrada of 0 or less falls back to the media's Kilos.
                    var kgEntrada = item.KgEntrada > 0m ? item.KgEntrada : media.Kilos;
                    // KgObtenido is always the sum of the four cuts: 30 + 25 + 35 + 15 gives 105,
                    // and against 110 kg entering the calculator gets (110, 105).
                    var kgObtenido = item.KgCortito + item.KgCare + item.KgPierna + item.KgCostillar;
                    var (kgMerma, mermaPorcentaje) = CosteoFaenaCalculator.Merma(kgEntrada, kgObtenido);

                    trozado.Nrotro = item.NumeroTroceo;
                    trozado.Fecha = item.Fecha;
                    trozado.Tipmed = item.TipoMedia;
                    trozado.Kgent = kgEntrada;
                    trozado.Kgobt = kgObtenido;
                    trozado.Mermkg = decimal.Round(kgMerma, 4);
                    // The percentage is stored to 6 decimals, while ObtenerAsync shows it to 2.
                    trozado.Mermpc = decimal.Round(mermaPorcentaje, 6);
                    trozado.Kgcort = item.KgCortito;
                    trozado.Kgcare = item.KgCare;
                    trozado.Kgpier = item.KgPierna;
                    trozado.Kgcost = item.KgCostillar;
                    trozado.Nivcor = item.NivelCortito;
                    trozado.Nivcar = item.NivelCare;
                    trozado.Nivpie = item.NivelPierna;

                    media.Destin = "C";
                }

                // Saving comes before the recalculation, and there is no enclosing transaction
                // here, so if recalculation throws, the saved trozado rows stay saved while the
                // caller gets a failure response.
                await db.SaveChangesAsync();
                await _romaneoService.RecalcularCostosAsync(db, request.Faena);

                response.Numero = request.Faena;
                // The count is taken from the request, so a repeated correlativo adds to it even
                // though it wrote only one row.
                response.Mensaje = $"Se guardaron {request.Items.Count} filas de trozado.";
                return response;
            }
            catch (Exception ex)
            {
                // Exceptions from the save or from the recalculation end up here.
                logger.Error(ex, "Error en FaenasTrozadoService.GuardarAsync");
                return FallarPorExcepcion(response, ex, "No se pudo guardar el trozado.");
            }
        }
    }
}
