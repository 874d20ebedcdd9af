/*
 * Lists recent saved simulations with suggested starting values, calculates a simulation without
 * storing it, and saves or updates a named one. Each public method reads the company alias from
 * the base class, opens a DbContext for that company, and turns failures into error responses
 * through the base helpers instead of throwing. Calculating and saving share one path: Validar,
 * then ResolverParametrosAsync picks a costing parameter set, then
 * SimulacionFaenaCalculator.Calcular. Saved rows keep inputs and result as JSON, which listing
 * reads back through Leer, while ArmarSugeridoAsync derives defaults from up to six recent
 * recorded batches.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using SabioDbContext;

namespace SabioAPI.Services.Faenas
{
    /// <summary>
    /// Simulación rápida de una faena. <c>Fae_Simul</c> guarda los parámetros y el
    /// resultado ya calculado; las columnas (nombre, cabezas, peso promedio,
    /// modalidad, mermas, fecha) acompañan al JSON.
    /// </summary>
    public class FaenasSimulacionService : FaenasServiceBase, IFaenasSimulacionService
    {
        /// <summary>
        /// Creates a context per company alias; every method creates its own and disposes it with
        /// using, so no context is shared between calls.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// Supplies the Numero for a new Fae_Simul row; it is only asked for when inserting.
        /// </summary>
        private readonly IPkSequenceService _pkSequenceService;
        /// <summary>
        /// Supplies the parameter set in force today when the request names none or names one that
        /// does not exist.
        /// </summary>
        private readonly IFaenasParametrosService _parametrosService;

        /// <summary>
        /// The same options are used to write Parjson/Resjson and to read them back, and
        /// case-insensitive matching lets stored JSON with differently cased property names still
        /// bind.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpciones = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public FaenasSimulacionService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService,
            IFaenasParametrosService parametrosService)
            : base(httpContextAccessor)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _pkSequenceService = pkSequenceService;
            _parametrosService = parametrosService;
        }

        /// <summary>
        /// Returns at most 30 simulations, newest by Fecha and then by Numero within the same date,
        /// plus the suggested parameters; an empty alias fails before any database access.
        /// </summary>
        public async Task<SimulacionResponseDTO> ObtenerAsync()
        {
            var response = new SimulacionResponseDTO();
            var empresa = GetAlias();
            if (string.IsNullOrEmpty(empresa))
                return FallarUnauthorized(response, "Alias de empresa no disponible.");

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(empresa);

                var simulaciones = await db.Fae_Simul.AsNoTracking()
                    .OrderByDescending(s => s.Fecha).ThenByDescending(s => s.Numero)
                    .Take(30)
                    .ToListAsync();

                // Leer never throws, so a row whose JSON is empty or malformed is still listed,
                // with default parameters and result.
                response.Simulaciones = simulaciones.Select(s => new SimulacionItemDTO
                {
                    Numero = s.Numero,
                    Nombre = s.Nombre,
                    Fecha = s.Fecha,
                    Parametros = Leer<SimulacionParametrosDTO>(s.Parjson),
                    Resultado = Leer<SimulacionResultadoDTO>(s.Resjson)
                }).ToList();

                // Runs after the list is built; an exception while suggesting falls into the same
                // catch as the list query.
                await ArmarSugeridoAsync(db, response);
                return response;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en FaenasSimulacionService.ObtenerAsync");
                return FallarPorExcepcion(response, ex, "No se pudieron obtener las simulaciones.");
            }
        }

        /// <summary>
        /// Computes a result without writing anything, so it can be called repeatedly while the
        /// user edits values; validation runs before a context is opened.
        /// </summary>
        public async Task<SimulacionCalcularResponseDTO> CalcularAsync(SimulacionCalcularRequestDTO request)
        {
            var response = new SimulacionCalcularResponseDTO();
            var empresa = GetAlias();
            if (string.IsNullOrEmpty(empresa))
                return FallarUnauthorized(response, "Alias de empresa no disponible.");

            var error = Validar(request.Parametros);
            if (error is not null)
                return FallarParametro(response, error);

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(empresa);

                var parametros = await ResolverParametrosAsync(db, request.Parametros);
                // The resolved parameter set goes first and the user's simulation inputs second.
                response.Resultado = SimulacionFaenaCalculator.Calcular(parametros, request.Parametros);
                return response;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en FaenasSimulacionService.CalcularAsync");
                return FallarPorExcepcion(response, ex, "No se pudo calcular la simulación.");
            }
        }

        /// <summary>
        /// A positive Numero updates that simulation, anything else inserts a new one; the result
        /// is always recalculated here from the parameters rather than taken from the request.
        /// </summary>
        public async Task<FaenaAccionResponseDTO> GuardarAsync(SimulacionGuardarRequestDTO request)
        {
            var response = new FaenaAccionResponseDTO();
            var empresa = GetAlias();
            if (string.IsNullOrEmpty(empresa))
                return FallarUnauthorized(response, "Alias de empresa no disponible.");

            // Whitespace-only names are rejected as well as empty ones.
            if (string.IsNullOrWhiteSpace(request.Nombre))
                return FallarParametro(response, "Ponele un nombre a la simulación para poder compararla después.");

            var error = Validar(request.Parametros);
            if (error is not null)
                return FallarParametro(response, error);

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(empresa);

                var parametros = await ResolverParametrosAsync(db, request.Parametros);
                var resultado = SimulacionFaenaCalculator.Calcular(parametros, request.Parametros);

                Fae_SimulModel simulacion;
                // A positive number that matches no row returns NotFound instead of creating a row
                // with that number.
                if (request.Numero > 0)
                {
                    var existente = await db.Fae_Simul.FirstOrDefaultAsync(s => s.Numero == request.Numero);
                    if (existente is null)
                        return FallarNotFound(response, "No se encontró la simulación.");
                    simulacion = existente;
                }
                else
                {
                    // Fecha, Usucar and Feccar are set only on creation, so an update keeps the
                    // original date and author.
                    simulacion = new Fae_SimulModel
                    {
                        Numero = await _pkSequenceService.GetNextAsync<Fae_SimulModel>(db),
                        Fecha = DateTime.Today,
                        Usucar = GetUsuario(),
                        Feccar = DateTime.Now
                    };
                    // Adding before the remaining fields are filled is fine, since the tracked
                    // entity's values are read at SaveChangesAsync.
                    db.Fae_Simul.Add(simulacion);
                }

                // The searchable columns duplicate values also stored in Parjson; the name is
                // trimmed so stored names carry no surrounding spaces.
                simulacion.Nombre = request.Nombre.Trim();
                simulacion.Cabeza = request.Parametros.Cabezas;
                simulacion.Pespro = request.Parametros.PesoPromedio;
                simulacion.Modcom = request.Parametros.ModoCompra;
                simulacion.Merc1 = request.Parametros.MermaFaena;
                simulacion.Mercua = request.Parametros.MermaCuarteo;
                simulacion.Merpro = request.Parametros.MermaProduccion;
                // Parjson stores the whole input DTO, including fields that have no column of
                // their own.
                simulacion.Parjson = JsonSerializer.Serialize(request.Parametros, JsonOpciones);
                simulacion.Resjson = JsonSerializer.Serialize(resultado, JsonOpciones);

                // One save writes either the insert or the update of the row.
                await db.SaveChangesAsync();

                response.Numero = simulacion.Numero;
                // The message depends on what the request asked for, matching the branch taken
                // above.
                response.Mensaje = request.Numero > 0 ? "Simulación actualizada." : "Simulación guardada.";
                return response;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en FaenasSimulacionService.GuardarAsync");
                return FallarPorExcepcion(response, ex, "No se pudo guardar la simulación.");
            }
        }

        /// <summary>
        /// Chequeos de frontera previos al cálculo.
        /// </summary>
        private static string? Validar(SimulacionParametrosDTO parametros)
        {
            // Returns the first failing message or null, checking heads, then weight, then losses.
            // Losses must be at least 0 and below 100: 99.99 passes, 100 fails.
            if (parametros.Cabezas <= 0)
                return "Indicá cuántas cabezas se faenan.";
            if (parametros.PesoPromedio <= 0)
                return "El peso promedio tiene que ser mayor que cero.";
            if (parametros.MermaFaena is < 0 or >= 100
                || parametros.MermaCuarteo is < 0 or >= 100
                || parametros.MermaProduccion is < 0 or >= 100)
                return "Las mermas van de 0 a 99%.";

            return null;
        }

        /// <summary>
        /// Trae el juego de parámetros a usar. Sin juego indicado (o si no existe)
        /// se usan los parámetros vigentes al día de hoy.
        /// </summary>
        private async Task<FaenaParametrosCosteoDTO> ResolverParametrosAsync(
            SabioDbContext.SabioDbContext db, SimulacionParametrosDTO entrada)
        {
            // Zero or negative means no set was chosen.
            if (entrada.Parametros <= 0)
                return await _parametrosService.ResolverVigenteAsync(db, DateTime.Today);

            var par = await db.Fae_Param.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Numero == entrada.Parametros);

            // An unknown number falls back silently to today's parameters instead of returning an
            // error.
            if (par is null)
                return await _parametrosService.ResolverVigenteAsync(db, DateTime.Today);

            // Builds the costing DTO straight from the stored row; nullable numeric columns become
            // 0 and BaseCuarteo is copied as it is.
            return new FaenaParametrosCosteoDTO
            {
                Numero = par.Numero,
                VigenteDesde = par.Vigdes,
                ModoCompra = par.Modcom,
                TramosTipificacion = FaenaParametrosCosteoDTO.LeerTramos(par.Partip),
                CompraPie = FaenaParametrosCosteoDTO.LeerObjeto<FaenaCompraPieDTO>(par.Parpie),
                ManoObra = FaenaParametrosCosteoDTO.LeerObjeto<FaenaManoObraDTO>(par.Parmo),
                FleteBase = par.Flebas ?? 0,
                FleteKm = par.Flekm ?? 0,
                Kilometros = par.Kms ?? 0,
                TarifaCuarteo = par.Tarcua ?? 0,
                BaseCuarteo = par.Bascua,
                TipoCambio = par.Tcusd ?? 0
            };
        }

        /// <summary>
        /// Las últimas faenas registradas definen los valores iniciales de la
        /// simulación; sin faenas no hay sugerido y el usuario completa a mano.
        /// </summary>
        private static async Task ArmarSugeridoAsync(SabioDbContext.SabioDbContext db, SimulacionResponseDTO response)
        {
            // Annulled batches ("4" or "A") and batches with no head are excluded, so they don't skew the
            // averages. Only the six most recent by date are sampled.
            var faenas = await db.Fae_Faenas.AsNoTracking()
                .Where(f => f.Estado != "4" && f.Estado != "A" && f.Cabeza > 0)
                .OrderByDescending(f => f.Fecha)
                .Take(6)
                .ToListAsync();

            // With no usable batches, Sugerido and FaenasHistorial stay at their defaults.
            if (faenas.Count == 0)
                return;

            response.FaenasHistorial = faenas.Count;

            var numeros = faenas.Select(f => f.Numero).ToList();

            // Grouping on a constant key gets both sums in one query; with no matching half rows
            // there is no group and the result is null, which the next line turns into 0.
            var canal = await db.Fae_Medias.AsNoTracking()
                .Where(m => numeros.Contains(m.Faena))
                .GroupBy(m => 1)
                .Select(g => new { Kilos = g.Sum(m => (decimal?)m.Kilos) ?? 0, Importe = g.Sum(m => m.Subtot) ?? 0 })
                .FirstOrDefaultAsync();
            var kilosCanal = canal?.Kilos ?? 0;

            // Heads from every sampled batch, averaged over all of them below.
            var cabezasTotales = faenas.Sum(f => f.Cabeza);

            // Live weight is only averaged over the batches that recorded it, and the slaughter
            // loss compares it against the carcass kilos of those same batches.
            var faenasConVivo = faenas.Where(f => (f.Kgvivo ?? 0) > 0).ToList();
            var cabezasConVivo = faenasConVivo.Sum(f => f.Cabeza);
            var kilosVivo = faenasConVivo.Sum(f => f.Kgvivo ?? 0);
            var numerosConVivo = faenasConVivo.Select(f => f.Numero).ToList();
            // This sum covers only batches with live weight, so the loss compares kilos from the
            // same batches: 12000 live kg against 6600 carcass kg gives 45.00%.
            var kilosCanalConVivo = await db.Fae_Medias.AsNoTracking()
                .Where(m => numerosConVivo.Contains(m.Faena))
                .SumAsync(m => m.Kilos);

            // Trozado rows have no batch number of their own, so they are tied to the sampled
            // batches through the half they came from.
            var trozados = await (from t in db.Fae_Trozado.AsNoTracking()
                                  join m in db.Fae_Medias.AsNoTracking() on t.Media equals m.Numero
                                  where numeros.Contains(m.Faena)
                                  select new { Kgent = t.Kgent ?? 0, Kgobt = t.Kgobt ?? 0 })
                .ToListAsync();

            var desposte = await db.Fae_Desposte.AsNoTracking()
                .Where(d => numeros.Contains(d.Faena))
                .Select(d => new { Kging = d.Kging ?? 0, Kgnobl = d.Kgnobl ?? 0 })
                .ToListAsync();

            // Average weight is live kilos over heads of weighed batches, for example 12000 / 30 =
            // 400.00, with 400 as the fallback; the price per kilo is amount over carcass kilos,
            // or 0 with no kilos.
            var sugerido = new SimulacionParametrosDTO
            {
                Cabezas = cabezasTotales / faenas.Count,
                PesoPromedio = cabezasConVivo > 0 && kilosVivo > 0
                    ? decimal.Round(kilosVivo / cabezasConVivo, 2)
                    : 400m,
                PrecioKgCanal = kilosCanal > 0 ? decimal.Round((canal?.Importe ?? 0) / kilosCanal, 2) : 0
            };

            // Each loss is set only when its divisor is positive; otherwise it keeps the DTO
            // default.
            if (kilosVivo > 0 && kilosCanalConVivo > 0)
                sugerido.MermaFaena = decimal.Round((kilosVivo - kilosCanalConVivo) / kilosVivo * 100m, 2);
            // Quartering loss from entry versus obtained kilos: 1000 in and 950 out gives 5.00%.
            var kilosEntradaCuarteo = trozados.Sum(t => t.Kgent);
            if (kilosEntradaCuarteo > 0)
                sugerido.MermaCuarteo = decimal.Round(
                    (kilosEntradaCuarteo - trozados.Sum(t => t.Kgobt)) / kilosEntradaCuarteo * 100m, 2);
            // Production loss uses the same formula on Kging against Kgnobl.
            var kilosDesposte = desposte.Sum(d => d.Kging);
            if (kilosDesposte > 0)
                sugerido.MermaProduccion = decimal.Round(
                    (kilosDesposte - desposte.Sum(d => d.Kgnobl)) / kilosDesposte * 100m, 2);

            response.Sugerido = sugerido;
        }

        /// <summary>
        /// Deserializa un payload JSON a <typeparamref name="T"/>; ante un payload
        /// vacío o malformado devuelve la instancia por defecto en vez de tirar —
        /// la simulación sigue listándose aunque su detalle no se pueda reconstruir.
        /// </summary>
        private static T Leer<T>(string? json) where T : new()
        {
            // Null, empty or whitespace-only text skips parsing and gives a new instance.
            if (string.IsNullOrWhiteSpace(json))
                return new T();

            try
            {
                // A literal JSON null deserializes to null, which is also replaced with a new
                // instance.
                return JsonSerializer.Deserialize<T>(json, JsonOpciones) ?? new T();
            }
            catch (JsonException)
            {
                return new T();
            }
        }
    }
}
