/*
 * Reads and saves the breakdown rows of one faena under the company alias taken from the request,
 * each call opening its own context from the factory. ObtenerAsync loads the faena header, its
 * Fae_Desposte record and the detail rows, adds product descriptions and splits the rows into
 * ingresos and egresos with cost totals. GuardarAsync validates the request, creates or updates
 * the Fae_Desposte record and its rows, prices each row through Valorizar, saves, and then
 * RecalcularCabeceraAsync rereads the stored rows to refresh the kilo and merma totals. Both
 * public methods report errors through the base class helpers on the response DTO instead of
 * throwing.
 */
using Comunes;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using SabioAPI.Interfaces;

using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

using SabioDbContext;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Desposte de la faena: consulta del detalle, guardado valorizado y recálculo de totales.
    /// </summary>
    public class FaenasDesposteService : FaenasServiceBase, IFaenasDesposteService
    {
        /// <summary>
        /// Creates a context per call from the alias, so no context is held between requests.
        /// </summary>
        private readonly ISabioDbContextFactory _dbContextFactory;
        /// <summary>
        /// Supplies primary keys for new Fae_DesposteModel and Fae_Desp_DetModel rows, since keys
        /// are assigned before Add.
        /// </summary>
        private readonly IPkSequenceService _pkSequenceService;
        private readonly IFaenasParametrosService _parametrosService;

        // Cuartos en gancho: sin mano de obra ni bolsas.
        private static readonly string[] CuartosEnGancho = ["CARE", "COSTILLAR"];

        // Artículos sin mano de obra.
        private static readonly string[] ArticulosSinManoObra = ["4515", "4516"];

        public FaenasDesposteService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService,
            IFaenasParametrosService parametrosService)
            : base(httpContextAccessor)
        {
            _dbContextFactory = sabioDbContextFactory;
            _pkSequenceService = pkSequenceService;
            _parametrosService = parametrosService;
        }

        /// <summary>
        /// Read-only: every query uses AsNoTracking, and a faena that exists but has no
        /// Fae_Desposte record returns only the header with empty row lists.
        /// </summary>
        public async Task<FaenaDesposteResponseDTO> ObtenerAsync(int faena)
        {
            var response = new FaenaDesposteResponseDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            try
            {
                using var db = _dbContextFactory.CreateDbContext(alias);

                // Faenas are looked up by Numero, not by Nrofae, which is only copied into
                // NumeroFaena.
                var fa = await db.Fae_Faenas.AsNoTracking().FirstOrDefaultAsync(f => f.Numero == faena);
                if (fa == null)
                {
                    return FallarNotFound(response, "No se encontró la faena.");
                }

                response.Faena = new FaenaCabeceraDTO
                {
                    Numero = fa.Numero,
                    NumeroFaena = fa.Nrofae,
                    Fecha = fa.Fecha,
                    Cabezas = fa.Cabeza,
                    KgCanal = fa.Kgcanal ?? 0,
                    Rinde = fa.Rinde ?? 0,
                    ModoCompra = fa.Modcom,
                    Parametros = fa.Parame ?? 0,
                    Estado = fa.Estado,
                    NombreEstado = FaenasEtiquetas.EstadoFaena(fa.Estado),
                };

                var desposte = await db.Fae_Desposte.AsNoTracking().FirstOrDefaultAsync(d => d.Faena == faena);
                if (desposte == null)
                {
                    return response; // Faena válida aún sin desposte: renglones vacíos.
                }

                response.Desposte = desposte.Numero;
                response.NumeroReporte = desposte.Nrorep;
                response.Fecha = desposte.Fecha;
                response.KgIngreso = desposte.Kging ?? 0;
                response.KgEgreso = desposte.Kgegr ?? 0;
                response.KgNoble = desposte.Kgnobl ?? 0;
                response.MermaKg = desposte.Mermkg ?? 0;
                // Only the percentage is rounded here, to 2 decimals; the kilo values are returned
                // as stored.
                response.MermaPorcentaje = Math.Round(desposte.Mermpc ?? 0, 2);

                // The order by Cuarto then Articu carries over into the Ingresos and Egresos lists
                // built below.
                var detalle = await db.Fae_Desp_Det.AsNoTracking()
                    .Where(d => d.Despos == desposte.Numero)
                    .OrderBy(d => d.Cuarto)
                    .ThenBy(d => d.Articu)
                    .ToListAsync();

                // Descripción de productos desde Articulos; renglones sin artículo usan el cuarto.
                var codigos = detalle
                    .Where(d => !string.IsNullOrEmpty(d.Articu))
                    .Select(d => d.Articu!)
                    .Distinct()
                    .ToList();
                // One query for all distinct codes; a null Descri becomes an empty description
                // rather than falling back to the code.
                var descripciones = await db.Articulos.AsNoTracking()
                    .Where(a => codigos.Contains(a.Codigo))
                    .ToDictionaryAsync(a => a.Codigo, a => a.Descri ?? string.Empty);

                // A code missing from Articulos shows the code itself as its description, and a
                // row with no article shows its Cuarto, or an empty string when that is null too.
                var renglones = detalle.Select(d => new FaenaDesposteDetalleDTO
                {
                    Numero = d.Numero,
                    Tipo = d.Tipo,
                    Articulo = d.Articu,
                    Descripcion = !string.IsNullOrEmpty(d.Articu)
                        ? descripciones.GetValueOrDefault(d.Articu, d.Articu)
                        : (d.Cuarto ?? string.Empty),
                    Cuarto = d.Cuarto,
                    CorrelativoOrigen = d.Corref ?? 0,
                    Kilos = d.Kilos ?? 0,
                    Cajas = d.Cajas ?? 0,
                    TipoBolsa = d.Tipbol,
                    UnidadesBolsa = d.Unibol ?? 0,
                    NivelFrralsarendo = d.Tippro,
                    EsSubproducto = d.Essubp == "S",
                    ManoObraKg = d.Mokg ?? 0,
                    CostoBolsas = d.Bolars ?? 0,
                    CostoCajas = d.Cajars ?? 0,
                }).ToList();

                // Rows whose Tipo is neither "I" nor "E" are left out of both lists and out of the
                // totals.
                response.Ingresos = renglones.Where(f => f.Tipo == "I").ToList();
                response.Egresos = renglones.Where(f => f.Tipo == "E").ToList();
                // Totals come only from egresos, matching Valorizar, which zeroes costs on every
                // non-egreso row.
                response.TotalManoObra = Math.Round(response.Egresos.Sum(e => e.ManoObraTotal), 2);
                response.TotalBolsas = Math.Round(response.Egresos.Sum(e => e.CostoBolsas), 2);
                response.TotalCajas = Math.Round(response.Egresos.Sum(e => e.CostoCajas), 2);

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasDesposteService.ObtenerAsync");
                return FallarPorExcepcion(response, ex, "No se pudo obtener el desposte de la faena.");
            }
        }

        /// <summary>
        /// Upserts the whole request: rows whose Numero matches an existing row of this desposte
        /// are updated, all others are inserted, and stored rows missing from the request are left
        /// untouched.
        /// </summary>
        public async Task<FaenaAccionResponseDTO> GuardarAsync(FaenaDesposteGuardarRequestDTO request)
        {
            var response = new FaenaAccionResponseDTO();
            var alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            // Both checks run before any database access, so an empty list or one negative Kilos
            // value rejects the entire request.
            if (request.Detalle.Count == 0)
            {
                return FallarParametro(response, "No hay renglones de desposte para guardar.");
            }

            if (request.Detalle.Any(d => d.Kilos < 0))
            {
                return FallarParametro(response, "Los kilos del desposte no pueden ser negativos.");
            }

            try
            {
                using var db = _dbContextFactory.CreateDbContext(alias);

                var fa = await db.Fae_Faenas.AsNoTracking()
                    .FirstOrDefaultAsync(f => f.Numero == request.Faena);
                if (fa == null)
                {
                    return FallarNotFound(response, "No se encontró la faena.");
                }

                // Faenas in state "C" or "A" are refused before any row is touched.
                if (fa.Estado == "C" || fa.Estado == "A")
                {
                    return FallarParametro(response, "La faena está cerrada: no se puede modificar el desposte.");
                }

                // Parámetros de la faena para la valorización.
                var parametros = await _parametrosService.ResolverAsync(db, fa);

                // Costos de bolsas y cajas.
                var bolsas = await db.Fae_Bolsas.AsNoTracking().ToListAsync();
                // Both cost tables are loaded whole once, so Valorizar can look up each row in
                // memory.
                var cajas = await db.Fae_Cajas.AsNoTracking().ToListAsync();

                // Tracked query, so changes to Nrorep and Fecha are written by the
                // SaveChangesAsync below.
                var desposte = await db.Fae_Desposte.FirstOrDefaultAsync(d => d.Faena == request.Faena);
                if (desposte == null)
                {
                    // The new record gets its key immediately because the detail rows need it in
                    // Despos before anything is saved.
                    desposte = new Fae_DesposteModel
                    {
                        Numero = await _pkSequenceService.GetNextAsync<Fae_DesposteModel>(db),
                        Faena = request.Faena,
                    };
                    db.Fae_Desposte.Add(desposte);
                }
                desposte.Nrorep = request.NumeroReporte;
                desposte.Fecha = request.Fecha;

                // Renglones existentes del desposte, a actualizar por Numero.
                var numeros = request.Detalle.Where(d => d.Numero > 0).Select(d => d.Numero).ToList();
                var existentes = await db.Fae_Desp_Det
                    .Where(d => d.Despos == desposte.Numero && numeros.Contains(d.Numero))
                    .ToListAsync();

                foreach (var dto in request.Detalle)
                {
                    var fila = existentes.FirstOrDefault(d => d.Numero == dto.Numero);
                    if (fila == null)
                    {
                        fila = new Fae_Desp_DetModel
                        {
                            Numero = await _pkSequenceService.GetNextAsync<Fae_Desp_DetModel>(db),
                            Despos = desposte.Numero,
                        };
                        db.Fae_Desp_Det.Add(fila);
                    }

                    fila.Tipo = dto.Tipo;
                    // A blank article is stored as null, which makes ObtenerAsync describe the row
                    // by its Cuarto.
                    fila.Articu = string.IsNullOrWhiteSpace(dto.Articulo) ? null : dto.Articulo;
                    fila.Cuarto = dto.Cuarto;
                    // Zero or negative is stored as null and reads back as 0 in ObtenerAsync.
                    fila.Corref = dto.CorrelativoOrigen > 0 ? dto.CorrelativoOrigen : null;
                    fila.Kilos = dto.Kilos;
                    fila.Cajas = dto.Cajas;
                    fila.Tipbol = dto.TipoBolsa;
                    fila.Unibol = dto.UnidadesBolsa;
                    fila.Tippro = dto.NivelFrralsarendo;
                    fila.Essubp = dto.EsSubproducto ? "S" : "N";

                    // Valorizar reads its inputs from the DTO, not from fila, and overwrites Mokg,
                    // Bolars and Cajars on every row, new or existing.
                    Valorizar(fila, dto, parametros, bolsas, cajas);
                }

                // The rows must be saved first: RecalcularCabeceraAsync sums from a fresh database
                // query, which would not see unsaved rows.
                await db.SaveChangesAsync();
                await RecalcularCabeceraAsync(db, desposte);

                response.Numero = desposte.Numero;
                response.Mensaje = $"Se guardaron {request.Detalle.Count} renglones de desposte.";
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasDesposteService.GuardarAsync");
                return FallarPorExcepcion(response, ex, "No se pudo guardar el desposte.");
            }
        }

        /// <summary>
        /// Valoriza un egreso comercial: mano de obra por kilo según nivel fraccionado
        /// (0 en cuartos de gancho y artículos 4515/4516), más bolsas y cajas según unidades/cantidad.
        /// Ingresos y subproductos no llevan valorización.
        /// </summary>
        private static void Valorizar(
            Fae_Desp_DetModel fila,
            FaenaDesposteDetalleGuardarDTO dto,
            QuataTia.Calculators.Faenas.FaenaParametrosCosteoDTO parametros,
            List<Fae_BolsasModel> bolsas,
            List<Fae_CajasModel> cajas)
        {
            // Also zeroes costs previously stored on a row that has since become an ingreso or a
            // subproduct.
            if (dto.Tipo != "E" || dto.EsSubproducto)
            {
                fila.Mokg = 0;
                fila.Bolars = 0;
                fila.Cajars = 0;
                return;
            }

            // Cuarto is matched ignoring case, while the article check below is an exact match.
            var enGancho = !string.IsNullOrEmpty(dto.Cuarto)
                           && CuartosEnGancho.Contains(dto.Cuarto, StringComparer.OrdinalIgnoreCase);
            var sinManoObra = enGancho
                              || (!string.IsNullOrEmpty(dto.Articulo) && ArticulosSinManoObra.Contains(dto.Articulo));
            // A cuarto listed in CuartosEnGancho clears both labor and bags, but not the box cost
            // computed below.
            fila.Mokg = sinManoObra ? 0 : parametros.TarifaManoObra(dto.NivelFrralsarendo);

            // The bag is found by Medida equal to TipoBolsa; an unknown size gives a cost of 0
            // rather than an error.
            var bolsa = enGancho || string.IsNullOrWhiteSpace(dto.TipoBolsa)
                ? null
                : bolsas.FirstOrDefault(b => b.Medida == dto.TipoBolsa);
            fila.Bolars = bolsa == null
                ? 0
                : Math.Round(QuataTia.Calculators.Faenas.CosteoFaenaCalculator.CostoBolsas(dto.UnidadesBolsa, bolsa.Preusd ?? 0, parametros.TipoCambio), 4);

            // Costo de la caja: la del artículo, o si no la hay, la primera caja no pendiente.
            Fae_CajasModel? caja = dto.Cajas > 0
                ? cajas.FirstOrDefault(c => c.Codigo == dto.Articulo) ?? cajas.FirstOrDefault(c => c.Pendie == "N")
                : null;
            // With Cajas 3 and Costo 2.5 this gives 7.5; a null Costo makes the product null and
            // the cost 0.
            fila.Cajars = caja == null ? 0 : Math.Round(dto.Cajas * caja.Costo ?? 0, 4);
        }

        /// <summary>
        /// Recalcula los totales del desposte: kilos de ingreso, egreso y noble,
        /// y la merma en kilos y porcentaje.
        /// </summary>
        private static async Task RecalcularCabeceraAsync(SabioDbContext.SabioDbContext db, Fae_DesposteModel desposte)
        {
            // Sums every stored row of the desposte, including rows not sent in this request.
            var renglones = await db.Fae_Desp_Det.AsNoTracking()
                .Where(d => d.Despos == desposte.Numero)
                .Select(d => new { d.Tipo, d.Essubp, Kilos = d.Kilos ?? 0 })
                .ToListAsync();

            var ingreso = renglones.Where(d => d.Tipo == "I").Sum(d => d.Kilos);
            var egreso = renglones.Where(d => d.Tipo == "E").Sum(d => d.Kilos);
            // Noble kilos count only egresos whose Essubp is exactly "N"; with egresos of 60 "N"
            // and 30 "S" kilos, egreso is 90 and noble is 60.
            var noble = renglones.Where(d => d.Tipo == "E" && d.Essubp == "N").Sum(d => d.Kilos);

            var (mermaKg, mermaPorcentaje) = QuataTia.Calculators.Faenas.CosteoFaenaCalculator.Merma(ingreso, egreso);

            // Loaded again with tracking so the new totals are written by the SaveChangesAsync
            // that follows.
            var registro = await db.Fae_Desposte.FirstAsync(d => d.Numero == desposte.Numero);
            registro.Kging = Math.Round(ingreso, 4);
            registro.Kgegr = Math.Round(egreso, 4);
            registro.Kgnobl = Math.Round(noble, 4);
            registro.Mermkg = Math.Round(mermaKg, 4);
            // The percentage keeps 6 decimals here, while ObtenerAsync shows it rounded to 2.
            registro.Mermpc = Math.Round(mermaPorcentaje, 6);
            await db.SaveChangesAsync();
        }
    }
}
