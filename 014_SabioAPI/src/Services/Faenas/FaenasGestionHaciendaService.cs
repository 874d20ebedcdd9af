/*
 * Manages hacienda loads (faena rows with their tropa) and the desposte type catalog in the
 * company database chosen by the request's alias. The operations are listing, reading, validating
 * and saving, deleting, and computing results. Each public method checks the alias, opens its own
 * context from the factory, and returns a response DTO. It turns any exception into a logged
 * failure response instead of throwing. ObtenerResultadosAsync reuses ObtenerAsync and then
 * overlays dated costing parameters onto prototype defaults before calling the calculator. Saving
 * or deleting a desposte type is paired with a FAE_FORPED sync or deactivation. Vendor and
 * frigorífico names come from one shared account-name lookup.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using SabioDbContext;

namespace SabioAPI.Services.Faenas
{
    public class FaenasGestionHaciendaService : FaenasServiceBase, IFaenasGestionHaciendaService
    {
        /// <summary>
        /// Collaborators injected once and shared by every method: the factory opens a fresh
        /// context per call, the sequence service issues primary keys for new faena and tropa rows,
        /// the parameters service resolves dated costing values, and the config service feeds the
        /// save-permission flag.
        /// </summary>
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IPkSequenceService _pkSequenceService;
        private readonly IFaenasParametrosService _parametrosService;
        private readonly ISistemaConfigService _sistemaConfigService;

        /// <summary>
        /// The HTTP context accessor goes to the base class, which the alias and user lookups below
        /// rely on.
        /// </summary>
        public FaenasGestionHaciendaService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService,
            IFaenasParametrosService parametrosService,
            ISistemaConfigService sistemaConfigService)
            : base(httpContextAccessor)
        {
            _dbContextFactory = sabioDbContextFactory;
            _pkSequenceService = pkSequenceService;
            _parametrosService = parametrosService;
            _sistemaConfigService = sistemaConfigService;
        }

        /// <summary>
        /// Builds the load list in memory. It reads the faenas in the date range first, then
        /// filters them by tropa and by vendor name, and finally projects each remaining row with
        /// its joined tropas, names and romaneo flag.
        /// </summary>
        public async Task<FaenasGestionListadoResponseDTO> ListarAsync(FaenasGestionFiltrosDTO filtros)
        {
            FaenasGestionListadoResponseDTO response = new FaenasGestionListadoResponseDTO();
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);

                // Both bounds are truncated to midnight. With no dates given, the range runs from
                // the first day of the current month through today, and a missing FechaDesde alone
                // defaults to the first day of FechaHasta's month.
                DateTime hasta = (filtros.FechaHasta ?? DateTime.Today).Date;
                DateTime desde = (filtros.FechaDesde ?? new DateTime(hasta.Year, hasta.Month, 1)).Date;
                string tropaFiltro = (filtros.Tropa ?? string.Empty).Trim();
                string proveeFiltro = (filtros.Proveedor ?? string.Empty).Trim();

                // Rows in estado "4" are never listed. Ordering is newest date first, then highest
                // number within the same date.
                List<Fae_FaenasModel> cargas = await db.Fae_Faenas.AsNoTracking()
                    .Where(f => f.Fecha >= desde && f.Fecha <= hasta && f.Estado != "4")
                    .OrderByDescending(f => f.Fecha)
                    .ThenByDescending(f => f.Numero)
                    .ToListAsync();

                // Taken before the tropa and vendor filters, so the tropa and romaneo queries
                // below cover every faena in the date range.
                List<int> numeros = cargas.Select(f => f.Numero).ToList();

                var tropasPlanas = await db.Fae_Tropas.AsNoTracking()
                    .Where(t => numeros.Contains(t.Faena))
                    .Select(t => new { t.Faena, t.Tropa })
                    .ToListAsync();

                // Joins all tropa names of a faena, skipping blanks. For example, tropas "A", ""
                // and "B" on one faena give "A, B". A faena with no tropa row is absent from the
                // map and later shows an empty string.
                Dictionary<int, string> tropaPorFaena = tropasPlanas
                    .GroupBy(t => t.Faena)
                    .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Tropa).Where(n => !string.IsNullOrWhiteSpace(n))));

                if (!string.IsNullOrEmpty(tropaFiltro))
                {
                    // Partial, case-insensitive match against any tropa of the faena. Filter "12"
                    // keeps a faena whose tropas include "T-120".
                    HashSet<int> conTropa = tropasPlanas
                        .Where(t => (t.Tropa ?? string.Empty).Contains(tropaFiltro, StringComparison.OrdinalIgnoreCase))
                        .Select(t => t.Faena)
                        .ToHashSet();
                    cargas = cargas.Where(f => conTropa.Contains(f.Numero)).ToList();
                }

                // Nombres resueltos de vendedor y frigorífico.
                var codigos = new List<int>();
                // Null vendor or frigorífico codes become 0 here. ConsultarNombresCuentaAsync
                // drops them, so those rows resolve to an empty name.
                codigos.AddRange(cargas.Select(f => f.Provee.GetValueOrDefault()));
                codigos.AddRange(cargas.Select(f => f.Frigor.GetValueOrDefault()));
                Dictionary<int, string> cuentas = await ConsultarNombresCuentaAsync(db, codigos);

                if (!string.IsNullOrEmpty(proveeFiltro))
                {
                    // The vendor filter matches the resolved account name, not the code. A faena
                    // whose vendor has no account name is dropped whenever a vendor filter is
                    // given.
                    cargas = cargas.Where(f => cuentas.GetValueOrDefault(f.Provee.GetValueOrDefault(), string.Empty)
                        .Contains(proveeFiltro, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // Cargas ligadas a romaneo: no se pueden eliminar.
                List<int> conRomaneo = await db.Fae_Medias.AsNoTracking()
                    .Where(m => numeros.Contains(m.Faena))
                    .Select(m => m.Faena)
                    .Distinct()
                    .ToListAsync();

                // TieneRomaneo marks loads that EliminarAsync would refuse. KgCanal falls back to
                // 0 when the column is null.
                response.Cargas = cargas.Select(f => new HaciendaCargaListadoItemDTO
                {
                    Numero = f.Numero,
                    NumeroFaena = f.Nrofae,
                    Fecha = f.Fecha,
                    Tropa = tropaPorFaena.GetValueOrDefault(f.Numero, string.Empty),
                    Proveedor = cuentas.GetValueOrDefault(f.Provee.GetValueOrDefault(), string.Empty),
                    Frigorifico = cuentas.GetValueOrDefault(f.Frigor.GetValueOrDefault(), string.Empty),
                    Cabezas = f.Cabeza,
                    KgCanal = f.Kgcanal.GetValueOrDefault(),
                    Estado = f.Estado,
                    NombreEstado = FaenasEtiquetas.EstadoFaena(f.Estado),
                    TieneRomaneo = conRomaneo.Contains(f.Numero)
                }).ToList();

                // Computed once per call and returned with the list so the client can enable or
                // disable editing.
                response.PuedeGrabar = await PuedeGrabarModuloAsync(_sistemaConfigService);
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionHaciendaService.ListarAsync");
                return FallarPorExcepcion(response, ex, "No se pudieron obtener las cargas de hacienda.");
            }
        }

        /// <summary>
        /// Returns the load detail together with the desposte types valid for hacienda. A
        /// non-positive number is treated as a new entry and produces a blank load instead of a
        /// lookup.
        /// </summary>
        public async Task<FaenasGestionDetalleResponseDTO> ObtenerAsync(int numero)
        {
            FaenasGestionDetalleResponseDTO response = new FaenasGestionDetalleResponseDTO();
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);
                List<HaciendaTipoDesposteDTO> tipos = await FaeTipDesposteCatalogo.ListarAsync(db);
                // The catalog is filtered to EsParaHacienda for the picker, but
                // CompletarTipoDesposte below searches the unfiltered list.
                response.TiposDesposte = tipos.Where(t => t.EsParaHacienda).ToList();
                response.PuedeGrabar = await PuedeGrabarModuloAsync(_sistemaConfigService);
                // The alta path never touches Fae_Faenas. Only the merma cuarteo default is
                // preloaded: the configured MERMACUART value, or 4.
                if (numero <= 0)
                {
                    // Alta nueva: sólo el default de merma cuarteo fijo (sin tropa).
                    HaciendaCargaDetalleDTO alta = new HaciendaCargaDetalleDTO
                    {
                        MermaCuarteo = await LeerMermaCuarteoAsync(db)
                    };
                    CompletarTipoDesposte(alta, tipos);
                    response.Carga = alta;
                    return response;
                }

                Fae_FaenasModel? faena = await db.Fae_Faenas.AsNoTracking().FirstOrDefaultAsync(f => f.Numero == numero);
                if (faena == null)
                {
                    return FallarNotFound(response, "No se encontró la carga.");
                }

                // Only the lowest-numbered tropa of the faena is shown and edited. Other tropa
                // rows of the same faena stay out of the detail.
                Fae_TropasModel? tropa = await db.Fae_Tropas.AsNoTracking()
                    .Where(t => t.Faena == numero)
                    .OrderBy(t => t.Numero)
                    .FirstOrDefaultAsync();

                // One lookup resolves both names. A code of 0 or an unknown account gives an empty
                // name.
                Dictionary<int, string> nombres = await ConsultarNombresCuentaAsync(db, new List<int>
                {
                    faena.Provee.GetValueOrDefault(),
                    faena.Frigor.GetValueOrDefault()
                });

                HaciendaCargaDetalleDTO carga = new HaciendaCargaDetalleDTO
                {
                    Numero = faena.Numero,
                    NumeroFaena = faena.Nrofae,
                    Fecha = faena.Fecha,
                    Proveedor = faena.Provee.GetValueOrDefault(),
                    NombreProveedor = nombres.GetValueOrDefault(faena.Provee.GetValueOrDefault(), string.Empty),
                    Frigorifico = faena.Frigor.GetValueOrDefault(),
                    NombreFrigorifico = nombres.GetValueOrDefault(faena.Frigor.GetValueOrDefault(), string.Empty),
                    Cabezas = faena.Cabeza,
                    KgVivo = faena.Kgvivo.GetValueOrDefault(),
                    KgCanal = faena.Kgcanal.GetValueOrDefault(),
                    TropaNumero = tropa?.Numero ?? 0,
                    Tropa = tropa?.Tropa,
                    Serie = tropa?.Serie,
                    Estado = faena.Estado,
                    NombreEstado = FaenasEtiquetas.EstadoFaena(faena.Estado)
                };
                // Runs after the initializer and before CompletarTipoDesposte, so any fields
                // restored from the stored Observ text, the desposte type included, are in place
                // before the catalog lookup fills the type's name, merma and CARE flag.
                HaciendaCargaObsolmedorn.Aplicar(carga, faena.Observ);
                CompletarTipoDesposte(carga, tipos);
                response.Carga = carga;
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionHaciendaService.ObtenerAsync");
                return FallarPorExcepcion(response, ex, "No se pudo obtener la carga.");
            }
        }

        /// <summary>
        /// Computes results for a saved load by fetching the detail through ObtenerAsync and
        /// passing it with parameters to HaciendaResultadosCalculator.
        /// </summary>
        public async Task<HaciendaResultadosResponseDTO> ObtenerResultadosAsync(int numero)
        {
            HaciendaResultadosResponseDTO response = new HaciendaResultadosResponseDTO();

            FaenasGestionDetalleResponseDTO detalle = await ObtenerAsync(numero);
            // Failures from ObtenerAsync, such as a missing alias, a missing faena or an
            // exception, are copied through as they are.
            if (!detalle.Success || detalle.Carga == null)
            {
                response.Success = detalle.Success;
                response.Error = detalle.Error;
                return response;
            }

            // ObtenerAsync answers a non-positive number with a blank new-entry load rather than a
            // not-found. That is why the check comes after the call and rejects the request
            // explicitly.
            if (numero <= 0)
            {
                return FallarParametro(response, "Indicá la carga para ver los resultados.");
            }

            // Parámetros del prototipo. Si hay FAE_PARAM vigente para la fecha
            // de la faena, se aplica como overlay sobre los defaults del prototipo.
            HaciendaResultadosParametrosDTO parametros = HaciendaResultadosParametrosDTO.DelPrototipo();
            string? alias = GetAlias();
            if (!string.IsNullOrEmpty(alias))
            {
                try
                {
                    using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);
                    FaenaParametrosCosteoDTO costeo = await _parametrosService.ResolverVigenteAsync(db, detalle.Carga.Fecha);
                    // Only positive values override the prototype. A zero tarifa or tipo de cambio
                    // from the resolved parameters keeps the default.
                    if (costeo.TarifaCuarteo > 0m)
                    {
                        parametros.MoCuarteo = costeo.TarifaCuarteo;
                    }

                    if (costeo.TipoCambio > 0m)
                    {
                        parametros.Tc = costeo.TipoCambio;
                    }
                }
                catch (Exception ex)
                {
                    // An overlay failure is only a warning. The calculation still runs with
                    // whatever parameters were set up to that point. A missing alias skips the
                    // overlay entirely.
                    MyLogger.logger.Warning(ex, "No se pudieron overlayar FAE_PARAM en Resultados de hacienda.");
                }
            }

            response.Carga = detalle.Carga;
            response.Resultado = HaciendaResultadosCalculator.Calcular(detalle.Carga, parametros);
            return response;
        }

        /// <summary>
        /// Validates the request, then creates or updates the faena and its tropa. Several request
        /// fields are overwritten from the catalog and parameters before they are stored.
        /// </summary>
        public async Task<FaenaAccionResponseDTO> GuardarAsync(HaciendaCargaGuardarRequestDTO request)
        {
            FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            // Cheap field checks run before any database work, in a fixed order, and the first
            // failing one is the only message returned.
            if (request.Fecha == default)
            {
                return FallarParametro(response, "Indicá la fecha de faena.");
            }

            if (request.Proveedor <= 0)
            {
                return FallarParametro(response, "Indicá el vendedor / proveedor.");
            }

            if (string.IsNullOrWhiteSpace(request.Tropa))
            {
                return FallarParametro(response, "Indicá el número de tropa.");
            }

            if (request.Cabezas <= 0)
            {
                return FallarParametro(response, "Indicá el total de cabezas.");
            }

            // Dos calidades: los kg canal salen de los kg por calidad y hacen falta los dos precios gancho.
            if (request.DosCalidades)
            {
                // With two qualities, both hook prices and all three kg amounts must be positive.
                // The kg canal sent by the client is ignored and replaced by the request's
                // KgCanalCalidades value.
                if (request.PrecioGancho <= 0m || request.PrecioGancho2 <= 0m)
                {
                    return FallarParametro(response, "Con dos calidades hay que indicar los dos precios gancho.");
                }

                if (request.KgCalidad1 <= 0m)
                {
                    return FallarParametro(response, "Indicá los kg de calidad 1 (RB).");
                }

                if (request.KgMamiCordoba <= 0m)
                {
                    return FallarParametro(response, "Indicá los kg de Mami Córdoba.");
                }

                if (request.KgMamiMendoza <= 0m)
                {
                    return FallarParametro(response, "Indicá los kg de Mami Mendoza.");
                }

                request.KgCanal = request.KgCanalCalidades;
            }
            else
            {
                // In single-quality mode the client-sent KgCanal is used as is, and only the first
                // hook price is required.
                if (request.KgCanal <= 0m)
                {
                    return FallarParametro(response, "Indicá los kg faena.");
                }

                if (request.PrecioGancho <= 0m)
                {
                    return FallarParametro(response, "Indicá el precio $/kg en gancho.");
                }
            }

            if (request.TipoDesposte <= 0)
            {
                return FallarParametro(response, "Indicá el tipo de desposte.");
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);

                List<HaciendaTipoDesposteDTO> tipos = await FaeTipDesposteCatalogo.ListarAsync(db);
                // The type must exist in the catalog and be marked for hacienda. A type meant for
                // pedidos is rejected even when its id is valid.
                HaciendaTipoDesposteDTO? tipo = tipos.FirstOrDefault(t => t.Id == request.TipoDesposte);
                if (tipo == null)
                {
                    return FallarParametro(response, "El tipo de desposte no existe.");
                }

                if (!tipo.EsParaHacienda)
                {
                    return FallarParametro(response, "Ese tipo es de pedido, no de carga de hacienda.");
                }

                // Merma fija del tipo; cuarteo desde su tabla (o default si no informaron).
                request.MermaDesposte = tipo.Merma;
                request.IncluyeCare = HaciendaTipoDesposteDTO.IncluyeCareDesdeNombre(tipo.Nombre);
                if (request.MermaCuarteo <= 0m)
                {
                    request.MermaCuarteo = await LeerMermaCuarteoAsync(db);
                }

                Fae_FaenasModel faena;
                if (request.Numero > 0)
                {
                    // Loaded with tracking, so the field assignments below are written by
                    // SaveChangesAsync. Editing is allowed only in estado "1".
                    Fae_FaenasModel? existente = await db.Fae_Faenas.FirstOrDefaultAsync(f => f.Numero == request.Numero);
                    if (existente == null)
                    {
                        return FallarNotFound(response, "No se encontró la carga.");
                    }

                    if (existente.Estado != "1")
                    {
                        return FallarParametro(response, "Sólo se edita una carga en estado Carga inicio.");
                    }

                    faena = existente;
                }
                else
                {
                    // New loads start in estado "1", record the current user and local time, and
                    // take their number from the sequence service before anything is saved.
                    faena = new Fae_FaenasModel
                    {
                        Numero = await _pkSequenceService.GetNextAsync<Fae_FaenasModel>(db),
                        Estado = "1",
                        Modcom = "R",
                        Usucar = GetUsuario(),
                        Feccar = DateTime.Now
                    };
                    db.Fae_Faenas.Add(faena);
                }

                // Tropa y serie SA: 15 = ancho de columna.
                string tropaNorm = request.Tropa.Trim();
                // These length checks come after a new faena has been added to the context, but
                // returning here skips SaveChangesAsync. The added row is discarded when the
                // context is disposed.
                if (tropaNorm.Length > 15)
                {
                    return FallarParametro(response, "La tropa no puede tener más de 15 caracteres.");
                }

                if ((request.Serie ?? string.Empty).Length > 15)
                {
                    return FallarParametro(response, "El nro. de serie SA no puede tener más de 15 caracteres.");
                }

                // Tropa names must be unique across the whole table, compared trimmed and
                // case-insensitively. The tropa row being edited is excluded. With TropaNumero 0
                // every existing tropa counts, so " t-7" conflicts with "T-7".
                List<string> otrasTropas = await db.Fae_Tropas.AsNoTracking()
                    .Where(t => request.TropaNumero == 0 || t.Numero != request.TropaNumero)
                    .Select(t => t.Tropa)
                    .ToListAsync();
                if (otrasTropas.Any(t => string.Equals((t ?? string.Empty).Trim(), tropaNorm, StringComparison.OrdinalIgnoreCase)))
                {
                    return FallarParametro(response, "La tropa no se puede repetir.");
                }

                faena.Nrofae = request.NumeroFaena;
                faena.Fecha = request.Fecha.Date;
                faena.Provee = request.Proveedor;
                faena.Frigor = request.Frigorifico;
                faena.Cabeza = request.Cabezas;
                faena.Kgvivo = request.KgVivo;
                faena.Kgcanal = request.KgCanal;
                // Extra fields with no column of their own, such as the desposte type and
                // qualities, are packed into Observ. ObtenerAsync unpacks them with Aplicar.
                faena.Observ = HaciendaCargaObsolmedorn.Combinar(request);
                // Rinde % = kg faena / kg vivo (columna FAE_FAENAS.Rinde).
                if (request.KgVivo > 0m && request.KgCanal > 0m)
                {
                    // Rinde is the percentage of kg canal over kg vivo, rounded to 4 decimals. For
                    // example, 250 / 450 × 100 gives 55.5556. When either value is not positive,
                    // an edited load keeps its previous Rinde.
                    faena.Rinde = decimal.Round(request.KgCanal / request.KgVivo * 100m, 4);
                }

                // The faena is saved on its own before the tropa is written. If the second save
                // fails, the faena changes are already stored.
                await db.SaveChangesAsync();

                Fae_TropasModel tropa;
                if (request.TropaNumero > 0)
                {
                    // The tropa is matched by both its number and this faena. If no such row
                    // exists, a new row with a fresh number is created instead of failing.
                    tropa = await db.Fae_Tropas.FirstOrDefaultAsync(t => t.Numero == request.TropaNumero && t.Faena == faena.Numero)
                        ?? new Fae_TropasModel();
                    if (tropa.Numero == 0)
                    {
                        tropa.Numero = await _pkSequenceService.GetNextAsync<Fae_TropasModel>(db);
                        tropa.Faena = faena.Numero;
                        db.Fae_Tropas.Add(tropa);
                    }
                }
                else
                {
                    tropa = new Fae_TropasModel
                    {
                        Numero = await _pkSequenceService.GetNextAsync<Fae_TropasModel>(db),
                        Faena = faena.Numero
                    };
                    db.Fae_Tropas.Add(tropa);
                }

                // The tropa repeats the load's head count and kg vivo, so both tables carry the
                // same figures after each save.
                tropa.Tropa = request.Tropa.Trim();
                tropa.Serie = request.Serie;
                tropa.Cabeza = request.Cabezas;
                tropa.Kgvivo = request.KgVivo;
                await db.SaveChangesAsync();

                response.Numero = faena.Numero;
                // The message depends on whether the request carried a number, not on whether a
                // row was actually created.
                response.Mensaje = request.Numero > 0 ? "Carga actualizada." : "Carga creada.";
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionHaciendaService.GuardarAsync");
                return FallarPorExcepcion(response, ex, "No se pudo guardar la carga.");
            }
        }

        /// <summary>
        /// Deletes a load only while it is in estado "1" and has no romaneo rows in Fae_Medias. The
        /// checks run in that order.
        /// </summary>
        public async Task<FaenaAccionResponseDTO> EliminarAsync(int numero)
        {
            FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            if (numero <= 0)
            {
                return FallarParametro(response, "Indicá la carga a eliminar.");
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);

                Fae_FaenasModel? faena = await db.Fae_Faenas.FirstOrDefaultAsync(f => f.Numero == numero);
                if (faena == null)
                {
                    return FallarNotFound(response, "No se encontró la carga.");
                }

                if (faena.Estado != "1")
                {
                    return FallarParametro(response, "Sólo se elimina una carga en estado Carga inicio.");
                }

                bool conRomaneo = await db.Fae_Medias.AsNoTracking().AnyAsync(m => m.Faena == numero);
                if (conRomaneo)
                {
                    return FallarParametro(response, "La carga tiene romaneo: no se puede eliminar.");
                }

                // Planning rows are kept and only unlinked by clearing their faena reference.
                // Tropas are removed. The unlinking and both removals are committed together by
                // one SaveChangesAsync.
                List<Fae_Plan_FaenaModel> planes = await db.Fae_Plan_Faena.Where(p => p.Faena == numero).ToListAsync();
                foreach (Fae_Plan_FaenaModel plan in planes)
                {
                    plan.Faena = null;
                }

                List<Fae_TropasModel> tropas = await db.Fae_Tropas.Where(t => t.Faena == numero).ToListAsync();
                db.Fae_Tropas.RemoveRange(tropas);
                db.Fae_Faenas.Remove(faena);

                await db.SaveChangesAsync();
                response.Numero = numero;
                response.Mensaje = "Carga eliminada.";
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionHaciendaService.EliminarAsync");
                return FallarPorExcepcion(response, ex, "No se pudo eliminar la carga.");
            }
        }

        /// <summary>
        /// Returns the full catalog, including types not meant for hacienda, and uses the read to
        /// refresh FAE_FORPED as a side effect.
        /// </summary>
        public async Task<HaciendaTipoDesposteListadoResponseDTO> ListarTiposDesposteAsync()
        {
            HaciendaTipoDesposteListadoResponseDTO response = new HaciendaTipoDesposteListadoResponseDTO();
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);
                response.Tipos = await FaeTipDesposteCatalogo.ListarAsync(db);
                response.PuedeGrabar = await PuedeGrabarModuloAsync(_sistemaConfigService);

                // The sync runs after the response is filled. Its failures are logged as warnings
                // and swallowed, so the listing succeeds anyway. When FaePedidosContext.Desde
                // returns null, the sync is skipped.
                try
                {
                    await using FaePedidosContext? ped = FaePedidosContext.Desde(db);
                    if (ped != null)
                    {
                        await FaeForpedDesdeTipos.SincronizarAsync(db, ped);
                    }
                }
                catch (Exception exSync)
                {
                    MyLogger.logger.Warning(exSync, "No se pudo sincronizar FAE_FORPED desde tipo de desposte.");
                }

                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionHaciendaService.ListarTiposDesposteAsync");
                return FallarPorExcepcion(response, ex, "No se pudieron obtener los tipos de desposte.");
            }
        }

        /// <summary>
        /// Catalog validation lives in FaeTipDesposteCatalogo.GuardarAsync, and its error text is
        /// returned as a parameter failure.
        /// </summary>
        public async Task<FaenaAccionResponseDTO> GuardarTipoDesposteAsync(HaciendaTipoDesposteDTO request)
        {
            FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);
                (bool ok, int numero, string error) resultado =
                    await FaeTipDesposteCatalogo.GuardarAsync(db, request);
                if (!resultado.ok)
                {
                    return FallarParametro(response, resultado.error);
                }

                // Sincroniza FAE_FORPED desde los tipos de desposte.
                await using FaePedidosContext? ped = FaePedidosContext.Desde(db);
                if (ped != null)
                {
                    await FaeForpedDesdeTipos.SincronizarAsync(db, ped);
                }

                response.Numero = resultado.numero;
                // As with loads, the message depends on the request id rather than on what
                // GuardarAsync did.
                response.Mensaje = request.Id > 0 ? "Tipo de desposte actualizado." : "Tipo de desposte creado.";
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionHaciendaService.GuardarTipoDesposteAsync");
                return FallarPorExcepcion(response, ex, "No se pudo guardar el tipo de desposte.");
            }
        }

        /// <summary>
        /// Deletion is refused if any desposte uses the type. Otherwise the related FAE_FORPED
        /// entries are deactivated first and the catalog row is removed after that.
        /// </summary>
        public async Task<FaenaAccionResponseDTO> EliminarTipoDesposteAsync(int id)
        {
            FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();
            string? alias = GetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }

            if (id <= 0)
            {
                return FallarParametro(response, "Indicá el tipo de desposte a eliminar.");
            }

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);

                if (await FaeTipDesposteCatalogo.UsadoEnDesposteAsync(db, id))
                {
                    return FallarParametro(response, "El tipo está usado en un desposte: no se puede eliminar.");
                }

                await FaeForpedDesdeTipos.DesactivarPorTipoAsync(db, id);
                (bool ok, string error) resultado = await FaeTipDesposteCatalogo.EliminarAsync(db, id);
                if (!resultado.ok)
                {
                    return FallarParametro(response, resultado.error);
                }

                response.Numero = id;
                response.Mensaje = "Tipo de desposte eliminado.";
                return response;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en FaenasGestionHaciendaService.EliminarTipoDesposteAsync");
                return FallarPorExcepcion(response, ex, "No se pudo eliminar el tipo de desposte.");
            }
        }

        /// <summary>Merma cuarteo desde el parámetro MERMACUART; si falta o no es válida, 4.</summary>
        private static async Task<decimal> LeerMermaCuarteoAsync(SabioDbContext.SabioDbContext db)
        {
            // Reads the first MERMACUART parameter's numeric value. Only values above 0 and up to
            // 100 are accepted, so null, 0, -2 or 120 all give 4, while 3.5 is returned unchanged.
            const string codigo = "MERMACUART";
            decimal? valor = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo == codigo)
                .Select(p => p.Numer1)
                .FirstOrDefaultAsync();
            return valor.HasValue && valor.Value > 0m && valor.Value <= 100m
                ? valor.Value
                : 4m;
        }

        /// <summary>Completa nombre, merma y cálculo CARE desde el catálogo.</summary>
        private static void CompletarTipoDesposte(HaciendaCargaDetalleDTO carga, List<HaciendaTipoDesposteDTO> tipos)
        {
            // A type id that is zero or negative, or missing from the catalog, leaves the load's
            // name, merma and CARE fields untouched.
            if (carga.TipoDesposte <= 0)
            {
                return;
            }

            HaciendaTipoDesposteDTO? tipo = tipos.FirstOrDefault(t => t.Id == carga.TipoDesposte);
            if (tipo == null)
            {
                return;
            }

            carga.NombreTipoDesposte = tipo.Nombre;
            carga.MermaDesposte = tipo.Merma;
            carga.IncluyeCare = HaciendaTipoDesposteDTO.IncluyeCareDesdeNombre(tipo.Nombre);
        }

        /// <summary>
        /// Maps account codes to names. Zero or negative codes and duplicates are removed first,
        /// and an empty list returns an empty map without querying. Codes with no account are
        /// absent from the result, and a null name becomes an empty string.
        /// </summary>
        private static async Task<Dictionary<int, string>> ConsultarNombresCuentaAsync(SabioDbContext.SabioDbContext db, List<int> numint)
        {
            List<int> buscados = numint.Where(n => n > 0).Distinct().ToList();
            if (buscados.Count == 0)
            {
                return new Dictionary<int, string>();
            }

            return await db.Cuentas.AsNoTracking()
                .Where(c => buscados.Contains(c.Numint))
                .ToDictionaryAsync(c => c.Numint, c => c.Nombre ?? string.Empty);
        }
    }
}
