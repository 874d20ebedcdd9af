/*
 * Builds and saves a plan that splits a slaughter's deboned kilos per product among receiving
 * branches, and prices the freight per branch. ObtenerAsync reads the slaughter header and the
 * available kilos per article. It then takes either the latest saved plan or, if there is none, a
 * split in proportion to the week's orders. GuardarAsync checks the requested assignments against
 * the same available kilos, reuses or creates the plan row, and rewrites its detail lines. Both
 * paths use the same helpers to price freight from the branch list, its zone rates and each
 * branch's dispatch type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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
    /// Servicio de Logística: planificación de la distribución del desposte de una faena
    /// entre las dependencias receptoras. Permite fraccionar un mismo producto entre varias
    /// dependencias, precarga el reparto según la proporción de los pedidos de la semana y
    /// calcula el costo de flete por dependencia según su zona tarifaria.
    /// </summary>
    public class FaenasLogisticaService : FaenasServiceBase, IFaenasLogisticaService
    {
        /// <summary>
        /// Creates one context per call from the company alias, so nothing database-related is held
        /// between requests.
        /// </summary>
        private readonly ISabioDbContextFactory _contextFactory;
        /// <summary>
        /// Supplies primary keys for new plan and detail rows; each Add below takes its key from
        /// here before saving.
        /// </summary>
        private readonly IPkSequenceService _pkSequenceService;

        public FaenasLogisticaService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPkSequenceService pkSequenceService) : base(httpContextAccessor)
        {
            _contextFactory = sabioDbContextFactory;
            _pkSequenceService = pkSequenceService;
        }

        //-------------------------------------------------
        //----------- Obtener plan / precargar ------------
        //-------------------------------------------------

        public async Task<LogisticaResponseDTO> ObtenerAsync(int faena)
        {
            LogisticaResponseDTO response = new LogisticaResponseDTO();
            // Every query is scoped to the company alias from the request; without it no context
            // can be created, so the call stops before touching the database.
            string aliasCompania = GetAlias();
            if (string.IsNullOrEmpty(aliasCompania))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }
            try
            {
                // The context lives only for this call; all reads go through AsNoTracking because
                // nothing here is written back.
                using (SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(aliasCompania))
                {
                    Fae_FaenasModel cabecera = await db.Fae_Faenas.AsNoTracking()
                        .FirstOrDefaultAsync(f => f.Numero == faena);
                    if (cabecera == null)
                    {
                        return FallarNotFound(response, "No se encontró la faena.");
                    }
                    response.Faena = new FaenaCabeceraDTO
                    {
                        Numero = cabecera.Numero,
                        NumeroFaena = cabecera.Nrofae,
                        Fecha = cabecera.Fecha,
                        Cabezas = cabecera.Cabeza,
                        KgCanal = cabecera.Kgcanal ?? 0,
                        Estado = cabecera.Estado,
                        NombreEstado = FaenasEtiquetas.EstadoFaena(cabecera.Estado)
                    };

                    // 1. Dependencias receptoras y tarifas por zona.
                    List<SucursalLogistica> sucursales = await ConsultarSucursalesAsync(db);
                    // Branches are returned in the Codsuc/Numero order set by
                    // ConsultarSucursalesAsync, regardless of whether they have any assignments.
                    response.Sucursales = sucursales.Select(s => s.Sucursal).ToList();
                    // Zone rates are computed once here and reused for every assignment's freight
                    // below, so all lines of the response use the same rate table.
                    response.TarifasZona = ResolverTarifasZona(sucursales);

                    // 2. Kilaje disponible por producto del desposte de la faena.
                    Dictionary<string, (string Descripcion, decimal Kilos)> disponibles =
                        await ConsultarDisponiblesAsync(db, faena);
                    // With no deboned kilos there is nothing to distribute; the response still
                    // carries the header, branches and rates, but no products or plan data.
                    if (disponibles.Count == 0)
                    {
                        return response;
                    }

                    // 3. Plan de distribución existente, si ya fue guardado.
                    Fae_DistribModel plan = await db.Fae_Distrib.AsNoTracking()
                        .Where(d => d.Faena == faena)
                        .OrderByDescending(d => d.Numero)
                        .FirstOrDefaultAsync();

                    // Tuples share one shape whether they come from saved detail rows or from the
                    // preload; preloaded rows carry Numero 0 because they have no detail row yet.
                    List<(string Articulo, short Deposito, decimal Kilos, int Numero)> asignaciones;
                    if (plan != null)
                    {
                        response.Distribucion = plan.Numero;
                        response.FechaPlan = plan.Fecpla;
                        response.Estado = plan.Estado;
                        // The total is the freight stored when the plan was saved, while the
                        // per-line freight below is recomputed from current rates, so the two can
                        // differ if rates changed since saving.
                        response.CostoFleteTotal = plan.Cosfle ?? 0;
                        List<Fae_Dist_DetModel> detalles = await db.Fae_Dist_Det.AsNoTracking()
                            .Where(d => d.Distri == plan.Numero)
                            .ToListAsync();
                        // Null article codes become empty strings, so such rows never match a
                        // product key and are left out of every product's totals.
                        asignaciones = detalles.Select(d => (d.Articu ?? string.Empty,
                            d.Deposi, d.Kgasig ?? 0, d.Numero)).ToList();
                    }
                    else
                    {
                        // 4. Sin plan guardado: precargar según la proporción de los pedidos.
                        asignaciones = await PrecargarDesdePedidosAsync(db, cabecera, disponibles, sucursales);
                        // The flag is true only when at least one branch got a positive share; an
                        // empty preload leaves every product with zero assigned.
                        response.PrecargadoDesdePedidos = asignaciones.Count > 0;
                    }

                    // Products come from the available kilos, not from the assignments, so a saved
                    // line for an article no longer in the deboning is not shown.
                    response.Productos = disponibles.Select(d => new LogisticaProductoDTO
                    {
                        Articulo = d.Key,
                        Descripcion = d.Value.Descripcion,
                        Disponible = decimal.Round(d.Value.Kilos, 4),
                        Asignado = decimal.Round(asignaciones.Where(a => a.Articulo == d.Key).Sum(a => a.Kilos), 4),
                        Asignaciones = asignaciones.Where(a => a.Articulo == d.Key && a.Kilos > 0)
                            .Select(a => new LogisticaAsignacionDTO
                            {
                                Numero = a.Numero,
                                Deposito = a.Deposito,
                                Kilos = decimal.Round(a.Kilos, 4),
                                TipoDespacho = TipoDespachoDe(sucursales, a.Deposito),
                                CostoFlete = decimal.Round(a.Kilos * TarifaDe(sucursales,
                                    response.TarifasZona, a.Deposito), 2)
                            }).ToList()
                    }).ToList();

                    // A preloaded plan has no stored total, so it is derived by adding the rounded
                    // line freights shown in the response.
                    if (plan == null)
                    {
                        response.CostoFleteTotal = decimal.Round(response.Productos
                            .Sum(p => p.Asignaciones.Sum(a => a.CostoFlete)), 2);
                    }
                    return response;
                }
            }
            catch (Exception exception)
            {
                MyLogger.logger.Error(exception, "Error en FaenasLogisticaService.ObtenerAsync");
                // Any failure, including database errors, is logged and turned into a failed
                // response instead of being thrown to the caller.
                return FallarPorExcepcion(response, exception, "No se pudo obtener el plan de distribución.");
            }
        }

        //-------------------------------------------------
        //----------- Guardar / Confirmar -----------------
        //-------------------------------------------------

        public async Task<FaenaAccionResponseDTO> GuardarAsync(LogisticaGuardarRequestDTO request)
        {
            FaenaAccionResponseDTO response = new FaenaAccionResponseDTO();
            string aliasCompania = GetAlias();
            if (string.IsNullOrEmpty(aliasCompania))
            {
                return FallarUnauthorized(response, "Alias de empresa no disponible.");
            }
            // Negative kilos are rejected before any database access; zero is allowed and later
            // means "remove this assignment".
            if (request.Asignaciones.Any(a => a.Kilos < 0))
            {
                return FallarParametro(response, "Los kilos asignados no pueden ser negativos.");
            }
            try
            {
                using (SabioDbContext.SabioDbContext db = _contextFactory.CreateDbContext(aliasCompania))
                {
                    Fae_FaenasModel faena = await db.Fae_Faenas.AsNoTracking()
                        .FirstOrDefaultAsync(f => f.Numero == request.Faena);
                    if (faena == null)
                    {
                        return FallarNotFound(response, "No se encontró la faena.");
                    }

                    // Availability is read again from the database rather than trusted from the
                    // client, so the overassignment check uses current kilos.
                    Dictionary<string, (string Descripcion, decimal Kilos)> disponibles =
                        await ConsultarDisponiblesAsync(db, request.Faena);

                    // Sobreasignación: la suma por producto no puede exceder el kilaje disponible.
                    List<string> sobreasignados = request.Asignaciones
                        .GroupBy(a => a.Articulo)
                        .Where(g => g.Sum(a => a.Kilos) > (disponibles.TryGetValue(g.Key, out var d)
                            ? d.Kilos : 0m))
                        .Select(g => disponibles.TryGetValue(g.Key, out var d) ? d.Descripcion : g.Key)
                        .ToList();
                    // Overassignment blocks only confirmation; a plain save still goes through and
                    // only adds a warning to the response.
                    if (sobreasignados.Count > 0)
                    {
                        if (request.Confirmar)
                        {
                            return FallarParametro(response, "No se puede confirmar: asignaste más de "
                                + "lo disponible en " + string.Join(", ", sobreasignados) + ".");
                        }
                        response.Advertencias.Add("Hay sobreasignación en "
                            + string.Join(", ", sobreasignados) + ".");
                    }

                    // Un solo plan por faena: se reutiliza el más reciente (re-guardado fluido).
                    Fae_DistribModel plan = await db.Fae_Distrib
                        .Where(d => d.Faena == request.Faena)
                        .OrderByDescending(d => d.Numero)
                        .FirstOrDefaultAsync();
                    // Only the newest plan for the slaughter is edited; a plan is created just
                    // when none exists yet.
                    if (plan == null)
                    {
                        // New plans start in state "B" with today's date and the current user as
                        // creator.
                        plan = new Fae_DistribModel
                        {
                            Numero = await _pkSequenceService.GetNextAsync<Fae_DistribModel>(db),
                            Faena = request.Faena,
                            Fecpla = DateTime.Today,
                            Estado = "B",
                            Usucar = GetUsuario(),
                            Feccar = DateTime.Now
                        };
                        db.Fae_Distrib.Add(plan);
                        // The new header is saved at once, before its detail lines are added in a
                        // later save, so it remains stored even if that later save fails.
                        await db.SaveChangesAsync();
                    }
                    else if (plan.Estado == "C")
                    {
                        // A plan in state "C" is locked: neither its lines nor its state can be
                        // changed through this method.
                        return FallarParametro(response,
                            "El plan ya está confirmado: no se puede modificar.");
                    }

                    // Reemplaza el detalle completo por lo recibido (las filas con kilos en
                    // cero se descartan, así se liberan dependencias).
                    List<Fae_Dist_DetModel> existentes = await db.Fae_Dist_Det
                        .Where(d => d.Distri == plan.Numero)
                        .ToListAsync();
                    // Removal and the inserts below are applied by the same final
                    // SaveChangesAsync, so the plan's lines are replaced as a whole by what the
                    // request sends.
                    db.Fae_Dist_Det.RemoveRange(existentes);

                    // Branches and zone rates are read fresh so the freight stored on each line
                    // matches the rates at save time.
                    List<SucursalLogistica> sucursales = await ConsultarSucursalesAsync(db);
                    Dictionary<string, decimal> tarifas = ResolverTarifasZona(sucursales);
                    decimal fleteTotal = 0;
                    // Zero-kilo assignments create no line, which is how a branch is released from
                    // a product.
                    foreach (LogisticaAsignacionGuardarDTO asignacion
                        in request.Asignaciones.Where(a => a.Kilos > 0))
                    {
                        // Stored freight is rounded to 4 decimals per line, while ObtenerAsync
                        // shows it rounded to 2; the plan total is the sum of these 4-decimal
                        // values.
                        decimal flete = decimal.Round(asignacion.Kilos * TarifaDe(sucursales,
                            tarifas, asignacion.Deposito), 4);
                        fleteTotal += flete;
                        // Each line gets its own key from the sequence service, awaited inside the
                        // loop, one call per positive assignment.
                        db.Fae_Dist_Det.Add(new Fae_Dist_DetModel
                        {
                            Numero = await _pkSequenceService.GetNextAsync<Fae_Dist_DetModel>(db),
                            Distri = plan.Numero,
                            Deposi = asignacion.Deposito,
                            Articu = asignacion.Articulo,
                            Denomi = disponibles.TryGetValue(asignacion.Articulo, out var e)
                                ? e.Descripcion : null,
                            Kgasig = asignacion.Kilos,
                            Tipdes = TipoDespachoDe(sucursales, asignacion.Deposito),
                            Cosfle = flete
                        });
                    }
                    // The header's total replaces any previous value; with no positive assignments
                    // it becomes 0.
                    plan.Cosfle = decimal.Round(fleteTotal, 4);
                    // Confirmation sets state "C" in the same save as the lines, so a confirmed
                    // plan always has the lines sent with it.
                    if (request.Confirmar)
                    {
                        plan.Estado = "C";
                    }
                    await db.SaveChangesAsync();

                    response.Numero = plan.Numero;
                    response.Mensaje = request.Confirmar
                        ? "Plan de distribución confirmado."
                        : "Plan de distribución guardado.";
                    return response;
                }
            }
            catch (Exception exception)
            {
                MyLogger.logger.Error(exception, "Error en FaenasLogisticaService.GuardarAsync");
                return FallarPorExcepcion(response, exception,
                    "No se pudo guardar el plan de distribución.");
            }
        }

        //-------------------------------------------------
        //----------------- Métodos internos --------------
        //-------------------------------------------------

        /// <summary>Kilaje total por artículo del desposte de la faena, con la descripción
        /// de cada artículo.</summary>
        private static async Task<Dictionary<string, (string Descripcion, decimal Kilos)>> ConsultarDisponiblesAsync(
            SabioDbContext.SabioDbContext db, int faena)
        {
            // Only the first deboning record found for the slaughter is used; without one, no
            // kilos are available.
            Fae_DesposteModel desposte = await db.Fae_Desposte.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Faena == faena);
            if (desposte == null)
            {
                return new Dictionary<string, (string, decimal)>();
            }

            // Lines are filtered by Tipo "E", Essubp "N" and a non-empty article, then summed per
            // article; a group whose kilos are all null sums to 0.
            var kilajes = await db.Fae_Desp_Det.AsNoTracking()
                .Where(d => d.Despos == desposte.Numero && d.Tipo == "E" && d.Essubp == "N"
                    && !string.IsNullOrEmpty(d.Articu))
                .GroupBy(d => d.Articu)
                .Select(g => new
                {
                    Articulo = g.Key,
                    Kilos = g.Sum(d => d.Kilos) ?? 0m
                })
                .ToListAsync();
            if (kilajes.Count == 0)
            {
                return new Dictionary<string, (string, decimal)>();
            }

            // Descriptions are fetched in one query for all article codes found, instead of one
            // lookup per article.
            List<string> codigos = kilajes.Select(e => e.Articulo).ToList();
            Dictionary<string, string> descripciones = await db.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .ToDictionaryAsync(a => a.Codigo, a => a.Descri);
            // When an article has no matching catalog entry, its code is used as the description.
            return kilajes.ToDictionary(e => e.Articulo,
                e => (descripciones.GetValueOrDefault(e.Articulo, e.Articulo), e.Kilos));
        }

        /// <summary>
        /// Pairs the branch data returned to the client with the zone, dispatch type and per-kg
        /// price used only inside this service.
        /// </summary>
        private sealed class SucursalLogistica
        {
            public FaenaSucursalDTO Sucursal { get; init; } = new FaenaSucursalDTO();
            public string Zona { get; init; } = string.Empty;
            /// <summary>
            /// "C" is the default dispatch type, the same fallback TipoDespachoDe uses for unknown
            /// branches.
            /// </summary>
            public string TipoDespacho { get; init; } = "C";
            public decimal PrecioKg { get; init; }
        }

        /// <summary>Dependencias receptoras con su zona tarifaria.</summary>
        private static async Task<List<SucursalLogistica>> ConsultarSucursalesAsync(
            SabioDbContext.SabioDbContext db)
        {
            // Left join on zone: branches without a zone or without a matching zone row are kept
            // with Prekg 0, and a branch matching several zone rows appears once per row.
            var filas = await (from c in db.Sucursales
                               join fsxz in db.SxZ on c.Zona equals fsxz.Zona into z
                               from zona in z.DefaultIfEmpty()
                               orderby c.Codsuc, c.Numero
                               select new { c.Deposi, c.Codsuc, c.Nombre, c.Marca, c.Zona,
                                   c.Tipdes, Prekg = zona != null ? (decimal)zona.Prekg : 0m, c.Esvirt }).ToListAsync();
            // Null codes and names become empty strings; the name falls back to the branch code,
            // and the "S" flags become booleans.
            return filas.Select(f => new SucursalLogistica
            {
                Sucursal = new FaenaSucursalDTO
                {
                    Deposito = f.Deposi,
                    Codigo = f.Codsuc ?? string.Empty,
                    Nombre = f.Nombre ?? f.Codsuc ?? string.Empty,
                    Marca = f.Marca == "S",
                    Zona = f.Zona ?? string.Empty,
                    EsVirtual = f.Esvirt == "S"
                },
                Zona = f.Zona ?? string.Empty,
                TipoDespacho = f.Tipdes,
                PrecioKg = f.Prekg
            }).ToList();
        }

        /// <summary>
        /// Branches without a zone are skipped; for each zone the highest PrecioKg among its
        /// branches is taken, so rates 0 and 1.5 in the same zone give 1.5.
        /// </summary>
        private static Dictionary<string, decimal> ResolverTarifasZona(List<SucursalLogistica> sucursales)
        {
            return sucursales.Where(s => !string.IsNullOrEmpty(s.Zona))
                .GroupBy(s => s.Zona)
                .ToDictionary(g => g.Key, g => g.Max(s => s.PrecioKg));
        }

        /// <summary>Tarifa por Kg de la dependencia: propia de la sucursal si es >0, si no, la de su zona.</summary>
        private static decimal TarifaDe(List<SucursalLogistica> sucursales,
            Dictionary<string, decimal> tarifasZona, short deposito)
        {
            // An unknown deposit gets rate 0, so its assignments carry no freight cost.
            SucursalLogistica sucursal = sucursales.FirstOrDefault(s => s.Sucursal.Deposito == deposito);
            if (sucursal == null)
            {
                return 0;
            }
            // PrecioKg comes from the branch's joined zone row; a positive value wins over the
            // zone table.
            if (sucursal.PrecioKg > 0)
            {
                return sucursal.PrecioKg;
            }
            // With PrecioKg 0 the zone's maximum is used; for example, PrecioKg 0 in a zone whose
            // maximum is 1.5 gives 1.5 per kg, so 200 kg cost 300.
            return tarifasZona.GetValueOrDefault(sucursal.Zona, 0);
        }

        private static string TipoDespachoDe(List<SucursalLogistica> sucursales, short deposito)
        {
            // Returns the first branch's dispatch type for the deposit, or "C" if the deposit is
            // not in the list.
            return sucursales.FirstOrDefault(s => s.Sucursal.Deposito == deposito)?.TipoDespacho ?? "C";
        }

        /// <summary>Sin plan guardado, precarga la distribución según la proporción de los pedidos
        /// de la semana a la que pertenece la faena: cada dependencia recibe el
        /// disponible × su Medtot / total del pedido.</summary>
        private static async Task<List<(string Articulo, short Deposito, decimal Kilos, int Numero)>>
            PrecargarDesdePedidosAsync(SabioDbContext.SabioDbContext db, Fae_FaenasModel faena,
                Dictionary<string, (string Descripcion, decimal Kilos)> disponibles,
                List<SucursalLogistica> sucursales)
        {
            // The week is the first one whose start and end dates both include the slaughter date;
            // with no such week nothing is preloaded.
            Fae_SemanasModel semana = await db.Fae_Semanas.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Fecdes <= faena.Fecha && s.Fechas >= faena.Fecha);
            if (semana == null)
            {
                return new List<(string, short, decimal, int)>();
            }

            // Pedidos de los planes de faena de la semana, sumados por dependencia.
            var pedidos = await (from p in db.Fae_Pedidos.AsNoTracking()
                                 join pf in db.Fae_Plan_Faena.AsNoTracking()
                                     on p.Planfa equals pf.Numero
                                 where pf.Semana == semana.Numero
                                 group p by p.Deposi into g
                                 select new { Deposito = g.Key, Medias = g.Sum(x => x.Medtot) })
                .ToListAsync();

            // The total includes orders from deposits that are not receiving branches, so the
            // shares of the branches kept below can add up to less than the available kilos.
            int totalMedias = pedidos.Sum(p => p.Medias);
            if (totalMedias <= 0)
            {
                return new List<(string, short, decimal, int)>();
            }
            // Only branches in the branch list with positive orders get a share; the total above
            // still includes the rest.
            var depositos = pedidos.Where(p => p.Medias > 0
                && sucursales.Any(s => s.Sucursal.Deposito == p.Deposito)).ToList();

            List<(string Articulo, short Deposito, decimal Kilos, int Numero)> resultado = new();
            foreach (KeyValuePair<string, (string Descripcion, decimal Kilos)> disponible in disponibles)
            {
                foreach (var dep in depositos)
                {
                    // Each share is rounded to 2 decimals, so shares need not add up exactly; for
                    // example 100 kg with 3 of 8 half-carcasses gives 37.5 kg, and 1 of 3 gives
                    // 33.33 kg.
                    decimal kilos = decimal.Round(disponible.Value.Kilos * dep.Medias / totalMedias, 2);
                    if (kilos > 0)
                    {
                        resultado.Add((disponible.Key, dep.Deposito, kilos, 0));
                    }
                }
            }
            return resultado;
        }
    }
}
