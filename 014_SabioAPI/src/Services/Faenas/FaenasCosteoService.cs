/*
 * Builds the cost summary of a faena by collecting its header, parameter version, delivery freight
 * and media, trozado and desposte rows from a per-company database context, then passing them to
 * CosteoFaenaCalculator.Calcular. ObtenerResumenAsync returns a stored JSON snapshot only when the
 * faena is in state "C" and the snapshot can be read; otherwise it recalculates through
 * CalcularAsync. GenerarSnapshotAsync recalculates and stores the result as a new Fae_Resumen row,
 * fixes the parameter version if none is set, and can then ask the romaneo service to close the
 * faena. ObtenerAnalisisAsync takes the faenas in a date range and builds cost evolution, supplier
 * share and per-stage shrinkage from them. The three response-returning methods first check the
 * company alias and turn any exception into a failure response.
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
using System.Text.Json;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Costeo de la faena y snapshot del resumen (<c>FAE_RESUMEN</c>).
///
/// El resumen no es un consolidado materializado: los cálculos viven en
/// <see cref="CosteoFaenaCalculator"/> y este servicio se
/// limita a juntar los parámetros y las materias y, cuando la faena
/// está cerrada y se pide, congelar el resultado en el snapshot.
///
/// Un resumen vigente recalcula en cada consulta (calculado primero, congelado sólo
/// al cerrar): así una corrección de costos o de parámetros se refleja sin pasos
/// extra.
/// </summary>
public class FaenasCosteoService : FaenasServiceBase, IFaenasCosteoService
{
    /// <summary>El <c>snapshot</c> es JSONb: la (de)serialización es explícita en el
    /// servicio y no distingue mayúsculas en los nombres de las propiedades.</summary>
    private static readonly JsonSerializerOptions SnapshotOpciones = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The dependencies are stored exactly as injected, even if null; every method dereferences
    /// them with !, so they rely on the container supplying all four.
    /// </summary>
    private ISabioDbContextFactory? sabioDbContextFactory;
    private IPkSequenceService? pkSequenceService;
    private IFaenasParametrosService? parametrosService;
    private IFaenasRomaneoService? romaneoService;

    public FaenasCosteoService(
        IHttpContextAccessor? httpContextAccessor,
        ISabioDbContextFactory? sabioDbContextFactory,
        IPkSequenceService? pkSequenceService,
        IFaenasParametrosService? parametrosService,
        IFaenasRomaneoService? romaneoService)
        : base(httpContextAccessor)
    {
        this.sabioDbContextFactory = sabioDbContextFactory;
        this.pkSequenceService = pkSequenceService;
        this.parametrosService = parametrosService;
        this.romaneoService = romaneoService;
    }

    /// <inheritdoc />
    public async Task<FaenaResumenResponseDTO> ObtenerResumenAsync(int faena)
    {
        // The response is created before the alias check so that the failure helpers fill and
        // return this same instance.
        var response = new FaenaResumenResponseDTO();
        var alias = GetAlias();

        // The alias selects the company database, so without it no context can be created.
        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            // The context is disposed when the try block ends, whether it returns normally or
            // throws.
            using var db = sabioDbContextFactory!.CreateDbContext(alias);

            var cabecera = await db.Fae_Faenas.AsNoTracking()
                .FirstOrDefaultAsync(f => f.Numero == faena);

            if (cabecera == null)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            // Nullable weights, yield and parameter number on the header are reported as 0 rather
            // than null.
            response.Faena = new FaenaCabeceraDTO
            {
                Numero = cabecera.Numero,
                NumeroFaena = cabecera.Nrofae,
                Fecha = cabecera.Fecha,
                Cabezas = cabecera.Cabeza,
                KgVivo = cabecera.Kgvivo ?? 0,
                KgCanal = cabecera.Kgcanal ?? 0,
                Rinde = cabecera.Rinde ?? 0,
                ModoCompra = cabecera.Modcom,
                Parametros = cabecera.Parame ?? 0,
                Estado = cabecera.Estado,
                NombreEstado = FaenasEtiquetas.EstadoFaena(cabecera.Estado)
            };

            // The resolved parameter version is reported even when a frozen snapshot is returned
            // below.
            var parametros = await parametrosService!.ResolverAsync(db, cabecera);
            response.Parametros = parametros.Numero;
            response.VigenciaParametros = parametros.VigenteDesde;
            response.BaseCuarteo = parametros.BaseCuarteo;

            // The freight is also resolved again inside CalcularAsync for the calculator input;
            // this copy only fills the response.
            var (fleteCordoba, fleteMendoza) = await ResolverFletesEntregaAsync(db);
            response.FleteEntregaCordoba = fleteCordoba;
            response.FleteEntregaMendoza = fleteMendoza;

            // Snapshot vigente: cuentas congeladas al cerrar la faena.
            var snapshot = await db.Fae_Resumen.AsNoTracking()
                .Where(r => r.Faena == faena)
                .OrderByDescending(r => r.Genen)
                .FirstOrDefaultAsync();

            // The snapshot query orders by Genen descending, so this is the most recent snapshot,
            // and it replaces the calculation only once the faena is in state "C".
            if (snapshot != null && cabecera.Estado == "C")
            {
                // Deserializar returns null for empty or unreadable JSON, and in that case control
                // falls through to a fresh calculation.
                var congelado = Deserializar(snapshot.Datos);
                if (congelado != null)
                {
                    response.Costeo = congelado;
                    response.Snapshot = snapshot.Numero;
                    response.SnapshotGeneradoEn = snapshot.Genen;
                    response.DesdeSnapshot = true;
                    return response;
                }
            }

            // For a faena that is not closed, or whose snapshot could not be read, the latest
            // snapshot number and time are still reported, but DesdeSnapshot is not set.
            if (snapshot != null)
            {
                response.Snapshot = snapshot.Numero;
                response.SnapshotGeneradoEn = snapshot.Genen;
            }

            // CalcularAsync returns null when the faena has no media rows, so the caller receives
            // an empty result instead of null.
            response.Costeo = await CalcularAsync(db, faena) ?? new CosteoFaenaResultadoDTO();
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasCosteoService.ObtenerResumenAsync");
            return FallarPorExcepcion(response, ex, "No se pudo obtener el resumen de costos.");
        }
    }

    /// <inheritdoc />
    public async Task<FaenaAccionResponseDTO> GenerarSnapshotAsync(FaenaResumenSnapshotRequestDTO request)
    {
        var response = new FaenaAccionResponseDTO();
        var alias = GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using var db = sabioDbContextFactory!.CreateDbContext(alias);

            // This header is tracked, unlike in the read paths, because Parame may be changed and
            // saved below.
            var cabecera = await db.Fae_Faenas.FirstOrDefaultAsync(f => f.Numero == request.Faena);

            if (cabecera == null)
            {
                return FallarNotFound(response, "No se encontró la faena.");
            }

            // Only state "A" is rejected here, so a closed faena can be snapshotted again, and
            // each call adds another Fae_Resumen row.
            if (cabecera.Estado == "A")
            {
                return FallarParametro(response, "La faena está anulada.");
            }

            var costeo = await CalcularAsync(db, request.Faena);

            // A null result (no media rows) and a result without products are both refused, so a
            // stored snapshot always holds at least one product.
            if (costeo == null || costeo.Productos.Count == 0)
            {
                return FallarParametro(response,
                    "La faena todavía no tiene desposte cargado: no hay costos que congelar.");
            }

            // The JSON is written with the same options that Deserializar later uses to read it,
            // and Genen uses local server time.
            var resumen = new Fae_ResumenModel
            {
                Numero = await pkSequenceService!.GetNextAsync<Fae_ResumenModel>(db),
                Faena = request.Faena,
                Genen = DateTime.Now,
                Genpor = GetUsuario(),
                Datos = JsonSerializer.Serialize(costeo, SnapshotOpciones)
            };

            // The new row is only staged here; it is saved together with any Parame change in the
            // single SaveChangesAsync below.
            db.Fae_Resumen.Add(resumen);

            // El resumen congela las cuentas: si la faena todavía no tenía versión de
            // parámetros, la fija ahora.
            if (cabecera.Parame.GetValueOrDefault() == 0)
            {
                // The version is chosen by the faena date, so a later ObtenerResumenAsync resolves
                // against this fixed number.
                var parametros = await parametrosService!.ResolverVigenteAsync(db, cabecera.Fecha);
                cabecera.Parame = parametros.Numero;
            }

            await db.SaveChangesAsync();

            // Closing runs only after the snapshot has been saved, so a failed close leaves the
            // snapshot in place and only adds a warning to a response that still reports success.
            if (request.CerrarFaena)
            {
                var cierre = await romaneoService!.CerrarFaenaAsync(request.Faena);
                if (!cierre.Success)
                {
                    response.Advertencias.Add(cierre.Error?.Detail ?? "No se pudo cerrar la faena.");
                }
            }

            response.Numero = resumen.Numero;
            response.Mensaje = "Resumen congelado.";
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasCosteoService.GenerarSnapshotAsync");
            return FallarPorExcepcion(response, ex, "No se pudo generar el snapshot del resumen.");
        }
    }

    /// <inheritdoc />
    public async Task<FaenaAnalisisResponseDTO> ObtenerAnalisisAsync(FaenaAnalisisFiltrosDTO filtros)
    {
        var response = new FaenaAnalisisResponseDTO();
        var alias = GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using var db = sabioDbContextFactory!.CreateDbContext(alias);

            // With no dates given, the range runs from 180 days before hasta up to today, and
            // .Date drops any time part from both ends.
            var hasta = (filtros.FechaHasta ?? DateTime.Today).Date;
            var desde = (filtros.FechaDesde ?? hasta.AddDays(-180)).Date;

            // Faenas en rango, cerradas o abiertas (una abierta muestra su costeo
            // como va).
            var faenas = await db.Fae_Faenas.AsNoTracking()
                .Where(f => f.Fecha >= desde && f.Fecha <= hasta && f.Estado != "4" && f.Estado != "A")
                .OrderBy(f => f.Fecha)
                .ToListAsync();

            // Returning early leaves every list empty and also prevents faenas[^1] from being read
            // on an empty list.
            if (faenas.Count == 0)
            {
                return response;
            }

            // ---------- Evolución: las últimas 12 faenas del rango ----------
            foreach (var faena in faenas.TakeLast(12))
            {
                var costeo = await CalcularAsync(db, faena.Numero);
                if (costeo == null || costeo.Productos.Count == 0)
                {
                    // Skipped faenas add no point, so Evolucion can hold fewer than twelve
                    // entries.
                    continue;
                }

                // Each cost per kilo is weighted by product kilos, e.g. 10 kg at 5 and 30 kg at 9
                // give (50 + 270) / 40 = 8.
                var totalKg = costeo.Productos.Sum(p => p.Kilos);
                if (totalKg <= 0)
                {
                    continue;
                }

                response.Evolucion.Add(new FaenaEvolucionCostoDTO
                {
                    Faena = faena.Numero,
                    Etiqueta = $"{faena.Nrofae ?? faena.Numero.ToString()} · {faena.Fecha:dd/MM}",
                    Fecha = faena.Fecha,
                    CampoKg = Math.Round(costeo.Productos.Sum(p => p.CampoKg * p.Kilos) / totalKg, 2),
                    GanchoKg = Math.Round(costeo.Productos.Sum(p => p.GanchoKg * p.Kilos) / totalKg, 2),
                    BaseKg = Math.Round(costeo.Productos.Sum(p => p.BaseKg * p.Kilos) / totalKg, 2)
                });
            }

            // ---------- Incidencia por proveedor en el rango ----------
            await ArmarIncidenciaProveedoresAsync(db, response, faenas);

            // ---------- Mermas: la faena seleccionada, o la más reciente ----------
            var faenaMerma = filtros.Faena > 0
                ? faenas.FirstOrDefault(f => f.Numero == filtros.Faena) ?? faenas[^1]
                : faenas[^1];

            response.FaenaMerma = faenaMerma.Numero;
            response.EtiquetaFaenaMerma = $"{faenaMerma.Nrofae ?? faenaMerma.Numero.ToString()} · {faenaMerma.Fecha:dd/MM/yyyy}";
            await ArmarMermasAsync(db, response, faenaMerma);

            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasCosteoService.ObtenerAnalisisAsync");
            return FallarPorExcepcion(response, ex, "No se pudo obtener el análisis de faenas.");
        }
    }

    /// <summary>
    /// Arma la entrada del calculador para una faena a partir de la cabecera, las
    /// tarifas de sucursal, las materias (media res, trozados) y el desposte.
    /// Devuelve <c>null</c> si la faena no existe o no tiene ninguna media res cargada.
    /// </summary>
    public async Task<CosteoFaenaResultadoDTO?> CalcularAsync(SabioDbContext.SabioDbContext db, int faena)
    {
        // The header is read again here because CalcularAsync is also called on its own, once per
        // faena, from ObtenerAnalisisAsync.
        var cabecera = await db.Fae_Faenas.AsNoTracking()
            .FirstOrDefaultAsync(f => f.Numero == faena);

        if (cabecera == null)
        {
            return null;
        }

        // The same parameter resolution used by ObtenerResumenAsync is applied here, so a
        // calculation made just after GenerarSnapshotAsync fixes Parame uses that fixed version.
        var parametros = await parametrosService!.ResolverAsync(db, cabecera);

        // Flete de entrega por zona desde las tarifas de sucursal activas.
        var (fleteCordoba, fleteMendoza) = await ResolverFletesEntregaAsync(db);

        // Materias de la faena y sus obtenidos.
        var medias = await db.Fae_Medias.AsNoTracking()
            .Where(m => m.Faena == faena)
            .Select(m => new { m.Numero, m.Kilos, Subtot = m.Subtot ?? 0, m.Destin })
            .ToListAsync();

        // A faena with no media rows returns null even if it has a desposte, since there is no
        // carcass cost to spread.
        if (medias.Count == 0)
        {
            return null;
        }

        var numerosMedia = medias.Select(m => m.Numero).ToList();

        // Trozado rows are found through the numbers of this faena's media rows, and null weights
        // count as 0.
        var trozados = await db.Fae_Trozado.AsNoTracking()
            .Where(t => numerosMedia.Contains(t.Media))
            .Select(t => new { Kgent = t.Kgent ?? 0, Kgobt = t.Kgobt ?? 0 })
            .ToListAsync();

        // Only medias with Destin "C" are counted as quartered; the carcass kilos and importe
        // include every media row.
        var entrada = new CosteoFaenaEntradaDTO
        {
            KgCanalTotal = medias.Sum(m => m.Kilos),
            ImporteCanalTotal = medias.Sum(m => m.Subtot),
            MediasCuarteadas = medias.Count(m => m.Destin == "C"),
            KgTrozadoEntrada = trozados.Sum(t => t.Kgent),
            KgTrozadoObtenido = trozados.Sum(t => t.Kgobt),
            FleteEntregaCordoba = fleteCordoba,
            FleteEntregaMendoza = fleteMendoza
        };

        // Desposte de la faena: ingresos por cuarto y egresos.
        var desposte = await db.Fae_Desposte.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Faena == faena);

        // Without a desposte row, the income and egress lists keep whatever default values the
        // input DTO has.
        if (desposte != null)
        {
            var detalle = await db.Fae_Desp_Det.AsNoTracking()
                .Where(d => d.Despos == desposte.Numero)
                .ToListAsync();

            // Descripción del artículo desde Articulos.
            var codigos = detalle.Where(d => !string.IsNullOrEmpty(d.Articu))
                .Select(d => d.Articu!).Distinct().ToList();

            // Descriptions are fetched in a single query for all distinct article codes in the
            // detail rows.
            var descripciones = await db.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codigo))
                .ToDictionaryAsync(a => a.Codigo, a => a.Descri);

            // Rows of type "I" are summed by quarter, and a null quarter is grouped under an empty
            // string.
            entrada.IngresosPorCuarto = detalle
                .Where(d => d.Tipo == "I")
                .GroupBy(d => d.Cuarto ?? string.Empty)
                .Select(g => new CosteoIngresoCuartoDTO
                {
                    Cuarto = g.Key,
                    Kilos = g.Sum(d => d.Kilos ?? 0)
                })
                .ToList();

            // Rows of type "E" become egresses; the description falls back to the code when it is
            // not in Articulos, and to the quarter when there is no code.
            entrada.Egresos = detalle
                .Where(d => d.Tipo == "E")
                .Select(d => new CosteoEgresoDTO
                {
                    Articulo = d.Articu ?? string.Empty,
                    Descripcion = !string.IsNullOrEmpty(d.Articu)
                        ? descripciones.GetValueOrDefault(d.Articu, d.Articu)
                        : d.Cuarto ?? string.Empty,
                    Cuarto = d.Cuarto ?? string.Empty,
                    Kilos = d.Kilos ?? 0,
                    EsSubproducto = d.Essubp == "S",
                    ManoObra = Math.Round((d.Mokg ?? 0) * (d.Kilos ?? 0), 4),
                    Bolsas = d.Bolars ?? 0,
                    Cajas = d.Cajars ?? 0
                })
                .ToList();
        }

        // All cost rules live in the static calculator; this method only assembles its input.
        return CosteoFaenaCalculator.Calcular(parametros, entrada);
    }

    /// <summary>
    /// Lists the weight left after each processing stage of one faena and the loss between
    /// consecutive stages, taking the live weight, or the carcass weight if the live weight is
    /// missing, as the 100% base.
    /// </summary>
    private static async Task ArmarMermasAsync(
        SabioDbContext.SabioDbContext db,
        FaenaAnalisisResponseDTO response,
        Fae_FaenasModel faena)
    {
        var kgVivo = faena.Kgvivo ?? 0;
        var kgCanal = faena.Kgcanal ?? 0;

        var numerosMedia = await db.Fae_Medias.AsNoTracking()
            .Where(m => m.Faena == faena.Numero)
            .Select(m => m.Numero)
            .ToListAsync();

        // The nullable sum is null when there are no trozado rows, and ?? 0 turns that into zero.
        decimal kgObtenido = await db.Fae_Trozado.AsNoTracking()
            .Where(t => numerosMedia.Contains(t.Media))
            .SumAsync(t => t.Kgobt) ?? 0;

        var desposte = await db.Fae_Desposte.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Faena == faena.Numero);

        // Without a desposte row both weights are 0, so the two desposte stages are left out of
        // the list.
        var kgEgreso = desposte?.Kgegr ?? 0;
        var kgNoble = desposte?.Kgnobl ?? 0;

        var etapas = new List<(string Etapa, decimal Kilos)>
        {
            ("Animal en pie", kgVivo),
            ("Canal (romaneo)", kgCanal),
            ("Cuarteo", kgObtenido),
            ("Egresos de desposte", kgEgreso),
            ("Producto noble", kgNoble)
        };

        // Referencia: el animal en pie; si el vivo no se pesó, la canal.
        decimal anterior = 0;
        decimal referencia = kgVivo > 0 ? kgVivo : kgCanal;

        // Stages with no weight are skipped, so each loss is measured against the previous stage
        // that has weight, and the first listed stage has no loss.
        foreach (var e in etapas.Where(e => e.Kilos > 0))
        {
            var (merma, porcentaje) = anterior > 0
                ? CosteoFaenaCalculator.Merma(anterior, e.Kilos)
                : (0m, 0m);

            response.Mermas.Add(new FaenaMermaEtapaDTO
            {
                Etapa = e.Etapa,
                Kilos = Math.Round(e.Kilos, 2),
                MermaKg = Math.Round(merma, 2),
                MermaPorcentaje = Math.Round(porcentaje, 2),
                PorcentajeSobreInicial = referencia > 0
                    ? Math.Round(e.Kilos / referencia * 100m, 2)
                    : 0m
            });

            // This is set only for listed stages, so a zero-weight stage never becomes the base
            // for the next loss.
            anterior = e.Kilos;
        }

        // Example: 120 kg of noble product against 400 kg live gives a yield of 30.
        response.RendimientoNoble = referencia > 0 && kgNoble > 0
            ? Math.Round(kgNoble / referencia * 100m, 2)
            : 0m;
    }

    /// <summary>
    /// Distribuye el costo de las faenas del rango entre los proveedores de ganado
    /// (<c>FAE_FAENAS.PROVEE</c> → razón social), sumando el importe y los kilos de
    /// media res de cada faena.
    /// </summary>
    private static async Task ArmarIncidenciaProveedoresAsync(
        SabioDbContext.SabioDbContext db,
        FaenaAnalisisResponseDTO response,
        List<Fae_FaenasModel> faenas)
    {
        // Importe and kilos are summed per faena inside the database, and a missing Subtot sum
        // becomes 0.
        var numeros = faenas.Select(f => f.Numero).ToList();

        // Importe y kilos de media res de cada faena.
        var porFaena = await db.Fae_Medias.AsNoTracking()
            .Where(m => numeros.Contains(m.Faena))
            .GroupBy(m => m.Faena)
            .Select(g => new
            {
                Faena = g.Key,
                Importe = g.Sum(m => m.Subtot) ?? 0,
                Kilos = g.Sum(m => (decimal?)m.Kilos) ?? 0
            })
            .ToDictionaryAsync(x => x.Faena, x => new { x.Importe, x.Kilos });

        // With no media rows at all, response.Proveedores is left as it was.
        if (porFaena.Count == 0)
        {
            return;
        }

        // Only positive supplier numbers are looked up, so the group with key 0 (no supplier)
        // always gets "Sin proveedor", and so does any supplier with no Cuentas row.
        var proveedores = faenas
            .Select(f => f.Provee ?? 0)
            .Where(p => p > 0)
            .Distinct()
            .ToList();

        var nombres = await db.Cuentas.AsNoTracking()
            .Where(c => proveedores.Contains(c.Numint))
            .ToDictionaryAsync(c => c.Numint, c => c.Nombre ?? string.Empty);

        // Suppliers whose total importe is zero are dropped before the total is taken, so the
        // percentages are shares of the listed rows only.
        var incidencia = faenas
            .GroupBy(f => f.Provee ?? 0)
            .Select(g => new FaenaIncidenciaProveedorDTO
            {
                Proveedor = nombres.GetValueOrDefault(g.Key, "Sin proveedor"),
                Importe = Math.Round(g.Sum(f => porFaena.TryGetValue(f.Numero, out var x) ? x.Importe : 0m), 2),
                Kilos = Math.Round(g.Sum(f => porFaena.TryGetValue(f.Numero, out var x) ? x.Kilos : 0m), 2)
            })
            .Where(p => p.Importe > 0)
            .OrderByDescending(p => p.Importe)
            .ToList();

        var total = incidencia.Sum(p => p.Importe);
        foreach (var p in incidencia)
        {
            // Example: importes of 300 and 100 give shares of 75 and 25.
            p.Porcentaje = total > 0 ? Math.Round(p.Importe / total * 100m, 2) : 0m;
        }

        response.Proveedores = incidencia;
    }

    /// <summary>
    /// Flete de entrega por zona desde las tarifas de sucursal activas
    /// (<c>FAE_SUC_PARAM</c>): toma la mayor tarifa por kilo de cada zona
    /// (Córdoba y Mendoza).
    /// </summary>
    private static async Task<(decimal Cordoba, decimal Mendoza)> ResolverFletesEntregaAsync(
        SabioDbContext.SabioDbContext db)
    {
        // Only active tariffs are read, and a null per-kilo price counts as 0.
        var tarifas = await db.Fae_Suc_Param.AsNoTracking()
            .Where(s => s.Activo == "S")
            .Select(s => new { s.Zona, Prekg = s.Prekg ?? 0 })
            .ToListAsync();

        // Zona is a local function declared after the return statement, which C# allows, and it
        // reads the tarifas list loaded above.
        return (Zona(ZonaCordoba), Zona(ZonaMendoza));

        // Zones are matched without regard to case; DefaultIfEmpty(0) makes a zone with no active
        // tariff yield 0 instead of making Max throw.
        decimal Zona(string zona) => tarifas
            .Where(t => string.Equals(t.Zona, zona, StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Prekg)
            .DefaultIfEmpty(0)
            .Max();
    }

    private const string ZonaCordoba = "CBA";
    private const string ZonaMendoza = "MZA";

    /// <summary>
    /// Returns null for blank or unreadable JSON so that the caller recalculates; only
    /// JsonException is caught, so any other error reaches the caller's own catch.
    /// </summary>
    private static CosteoFaenaResultadoDTO? Deserializar(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CosteoFaenaResultadoDTO>(json, SnapshotOpciones);
        }
        catch (JsonException ex)
        {
            // Snapshot ilegible: mejor recalcular que romper la consulta.
            MyLogger.logger.Warning(ex, "Snapshot de FAE_RESUMEN ilegible: se recalcula el resumen.");
            return null;
        }
    }
}
