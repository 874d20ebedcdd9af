/*
 * Serves the weekly stock of an operating week, split into hanging categories chained in a cascade
 * and manually loaded articles. Reading and saving both resolve the week through the weeks
 * service. When the week is open ("A"), both run RecalcularAsync, which ensures one row per
 * cascade category, fills each row's Pedido from the week's orders and passes available quantities
 * down from parent to child category. The rows' Saldo is then read back, and negative values are
 * reported as oversale warnings. Each public entry point opens its own database context for the
 * company alias taken from the request.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

/// <summary>
/// Stock semanal. Los remanentes y pedidos de colgadas se recalculan en cascada y las filas con
/// saldo negativo se informan como sobreventa.
/// </summary>
public class FaenasStockService : FaenasServiceBase, IFaenasStockService
{
    // Categorías colgadas con la categoría de la que dependen, en orden de cascada: M medias,
    // Q cuartos (dependen de las medias) y C/H/P, que dependen de los cuartos.
    private static readonly (string Categoria, short Orden, string? Depende)[] Cascada =
    [
        ("M", 1, null),
        ("Q", 2, "M"),
        ("C", 3, "Q"),
        ("H", 3, "Q"),
        ("P", 3, "Q")
    ];

    /// <summary>
    /// Assigned once in the constructor and dereferenced with the null-forgiving operator
    /// everywhere, so the service assumes dependency injection always supplies them.
    /// </summary>
    private ISabioDbContextFactory? _dbContextFactory;
    private IFaenasSemanasService? _semanasService;
    private IPkSequenceService? _pkSequenceService;

    public FaenasStockService(
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IFaenasSemanasService semanasService,
        IPkSequenceService pkSequenceService)
        : base(httpContextAccessor)
    {
        _dbContextFactory = sabioDbContextFactory;
        _semanasService = semanasService;
        _pkSequenceService = pkSequenceService;
    }

    /// <summary>
    /// Returns the week's rows, split into hanging and article lists, plus warnings. An open week
    /// is recalculated and persisted first, so this read also writes.
    /// </summary>
    public async Task<StockSemanalResponseDTO> ObtenerAsync(int semana)
    {
        // Created before the alias check so that every failure helper fills and returns the same
        // response object.
        var response = new StockSemanalResponseDTO();
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");

        try
        {
            // The context is disposed when the method returns, so RecalcularAsync must finish
            // inside this scope.
            using var db = _dbContextFactory!.CreateDbContext(alias);
            var usuario = GetUsuario();
            // A null result means the week could not be resolved and ends the call with not-found.
            var semanaModel = await _semanasService!.ResolverAsync(db, semana, usuario);
            if (semanaModel == null)
                return FallarNotFound(response, "No se encontró la semana operativa.");

            // Una semana abierta se recalcula al consultar.
            if (semanaModel.Estado == "A")
                await RecalcularAsync(db, semanaModel, usuario);

            response.Semana = _semanasService.Mapear(semanaModel);
            response.Editable = semanaModel.Estado == "A";

            // Queried after the recalculation so the rows reflect the Pedido and Totdis values
            // just saved.
            var filas = await db.Fae_Stock_Sem.AsNoTracking()
                .Where(s => s.Semana == semanaModel.Numero)
                .ToListAsync();
            // Maps article code to description; codes with no catalog entry map to themselves.
            var descripciones = await ObtenerDescripcionesArticuloAsync(db);

            // Colgadas en cascada; manuales después, ordenados por artículo (código).
            response.Colgadas = filas
                .Where(f => f.Catcol != null)
                .OrderBy(f => f.Ordcas)
                .ThenBy(f => Array.FindIndex(Cascada, c => c.Categoria == f.Catcol))
                .Select(f => Mapear(f, FaenasEtiquetas.CategoriaColgada(f.Catcol!)))
                .ToList();
            // The hanging rows above are sorted by Ordcas, with ties broken by position in
            // Cascada, so the three order-3 rows come out C, H, P. Article rows are sorted by
            // code, and the code is used as the description if none was found.
            response.Articulos = filas
                .Where(f => f.Catcol == null)
                .OrderBy(f => f.Articu)
                .Select(f => Mapear(f, descripciones.GetValueOrDefault(f.Articu!, f.Articu!)))
                .ToList();

            // Built from the mapped DTOs; for example, a row with Saldo -5 yields "…: sobreventa
            // de 5 unidades."
            response.Advertencias = response.Colgadas.Concat(response.Articulos)
                .Where(f => f.Saldo < 0)
                .Select(f => $"{f.Descripcion}: sobreventa de {Math.Abs(f.Saldo)} unidades.")
                .ToList();

            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasStockService.ObtenerAsync");
            return FallarPorExcepcion(response, ex, "No se pudo obtener el stock semanal.");
        }
    }

    /// <summary>Solo la carga manual (remanente y programado) se acepta; lo colgado se recalcula.</summary>
    public async Task<FaenaAccionResponseDTO> GuardarAsync(StockSemanalGuardarRequestDTO request)
    {
        // Only medias (M) and article rows are written from the request. The other categories are
        // skipped silently and recomputed afterwards.
        var response = new FaenaAccionResponseDTO();
        var alias = GetAlias();
        if (string.IsNullOrEmpty(alias))
            return FallarUnauthorized(response, "Alias de empresa no disponible.");

        try
        {
            using var db = _dbContextFactory!.CreateDbContext(alias);
            var usuario = GetUsuario();
            var semanaModel = await _semanasService!.ResolverAsync(db, request.Semana, usuario);
            if (semanaModel == null)
                return FallarNotFound(response, "No se encontró la semana operativa.");
            // A closed week rejects the whole request before any row is touched.
            if (semanaModel.Estado != "A")
                return FallarParametro(response, "La semana está cerrada: no se puede modificar el stock.");

            // Loaded with tracking, so edits to these entities are picked up by SaveChangesAsync.
            var existentes = await db.Fae_Stock_Sem.Where(s => s.Semana == semanaModel.Numero).ToListAsync();

            foreach (var fila in request.Filas)
            {
                // A null or empty category marks an article row. The check for non-M categories
                // comes first, so a Q row with no article is skipped rather than rejected.
                var esColgada = !string.IsNullOrEmpty(fila.Categoria);
                // De lo colgado solo se cargan a mano las medias; el resto lo calcula el backend.
                if (esColgada && fila.Categoria != "M")
                    continue;
                if (!esColgada && string.IsNullOrWhiteSpace(fila.Articulo))
                    return FallarParametro(response, "La fila de stock tiene que indicar un artículo o una categoría colgada.");

                // A hanging row matches on category alone, and an article row matches only among
                // rows without a category.
                var registro = esColgada
                    ? existentes.FirstOrDefault(s => s.Catcol == fila.Categoria)
                    : existentes.FirstOrDefault(s => s.Catcol == null && s.Articu == fila.Articulo);

                if (registro == null)
                {
                    // A new M row starts with Ordcas 0 and Depcas null; RecalcularAsync later
                    // overwrites these with the values from Cascada.
                    registro = new Fae_Stock_SemModel
                    {
                        Numero = await _pkSequenceService!.GetNextAsync<Fae_Stock_SemModel>(db),
                        Semana = semanaModel.Numero,
                        Articu = esColgada ? null : fila.Articulo,
                        Catcol = esColgada ? fila.Categoria : null,
                        Ordcas = 0,
                        Depcas = null,
                        Feccar = DateTime.Now
                    };
                    db.Fae_Stock_Sem.Add(registro);
                    // Added to the local list so a repeated article or M entry in the same request
                    // updates this row instead of creating a second one; the last occurrence wins.
                    existentes.Add(registro);
                }

                registro.Stkrem = fila.Remanente;
                registro.Medpro = fila.Programado;
                registro.Usucar = usuario;
            }

            // Saved first because RecalcularAsync re-queries the table; an unsaved new M row would
            // not be returned and a duplicate M row would be created.
            await db.SaveChangesAsync();
            await RecalcularAsync(db, semanaModel, usuario);

            response.Mensaje = "Stock semanal actualizado.";
            // Warnings are read from the database after the recalculation has saved the updated
            // values.
            response.Advertencias = await ObtenerAdvertenciasAsync(db, semanaModel.Numero);
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en FaenasStockService.GuardarAsync");
            return FallarPorExcepcion(response, ex, "No se pudo guardar el stock semanal.");
        }
    }

    /// <summary>
    /// Recalcula pedidos y el total disponible de las colgadas en cascada.
    /// </summary>
    public async Task RecalcularAsync(SabioDbContext.SabioDbContext db, Fae_SemanasModel semana, short usuario)
    {
        // Tracked rows, so the Pedido, Ordcas, Depcas and Totdis changes below are saved at the
        // end.
        var filas = await db.Fae_Stock_Sem.Where(s => s.Semana == semana.Numero).ToListAsync();

        // Asegura una fila por cada categoría colgada de la cadena.
        foreach (var (categoria, orden, depende) in Cascada)
        {
            // Missing cascade rows are created with default quantities, so every week ends up with
            // all five hanging rows.
            var fila = filas.FirstOrDefault(f => f.Catcol == categoria);
            if (fila == null)
            {
                fila = new Fae_Stock_SemModel
                {
                    Numero = await _pkSequenceService!.GetNextAsync<Fae_Stock_SemModel>(db),
                    Semana = semana.Numero,
                    Articu = null,
                    Catcol = categoria,
                    Usucar = usuario,
                    Feccar = DateTime.Now
                };
                db.Fae_Stock_Sem.Add(fila);
                filas.Add(fila);
            }

            // Reapplied on every run, so a row created elsewhere with Ordcas 0 gets its cascade
            // order and parent.
            fila.Ordcas = orden;
            fila.Depcas = depende;
        }

        var pedidosColgadas = await ConsultarPedidosColgadasAsync(db, semana.Numero);
        var pedidosArticulos = await ConsultarPedidosArticulosAsync(db, semana.Numero);

        foreach (var fila in filas)
        {
            // Pedido is overwritten for every row. Categories or articles with no orders get 0,
            // and an article row with a null code is looked up as an empty string.
            fila.Pedido = fila.Catcol != null
                ? pedidosColgadas.GetValueOrDefault(fila.Catcol, 0)
                : pedidosArticulos.GetValueOrDefault(fila.Articu ?? string.Empty, 0);
        }

        // Must run after Pedido is set, because each child's total subtracts its parent's Pedido.
        ResolverCascada(filas);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Reads saved article balances without recalculating. A repeated article code in the week
    /// would make ToDictionaryAsync throw.
    /// </summary>
    public async Task<Dictionary<string, int>> ObtenerSaldosArticuloAsync(SabioDbContext.SabioDbContext db, int semana) =>
        await db.Fae_Stock_Sem.AsNoTracking()
            .Where(s => s.Semana == semana && s.Catcol == null)
            .ToDictionaryAsync(s => s.Articu!, s => s.Saldo);

    /// <summary>
    /// Resuelve el total disponible en orden de cascada: primero la colgada raíz (medias, cuyo disponible
    /// es sus propios remanente + programado) y luego cada hija, que recibe el disponible de su padre
    /// menos el pedido del padre.
    /// </summary>
    private static void ResolverCascada(List<Fae_Stock_SemModel> filas)
    {
        // The root (no parent) offers its own remanente plus programado. Any other category offers
        // the Totdis already computed for it.
        static int Disponible(Fae_Stock_SemModel fila) =>
            fila.Depcas == null ? fila.Stkrem + fila.Medpro : fila.Totdis;

        // Relies on Cascada's order so that Q's Totdis is set before C, H and P read it. Example:
        // M with Stkrem 10, Medpro 40 and Pedido 20 gives Q a Totdis of 30; if Q's Pedido is 8,
        // then C, H and P each get 22. Each child receives the full remainder, not a share of it.
        foreach (var (categoria, _, depende) in Cascada.Where(c => c.Depende != null))
        {
            var hija = filas.FirstOrDefault(f => f.Catcol == categoria);
            var padre = filas.FirstOrDefault(f => f.Catcol == depende);
            // The root's own Totdis is not assigned here.
            if (hija != null && padre != null)
                hija.Totdis = Disponible(padre) - padre.Pedido;
        }
    }

    /// <summary>Pedidos no virtuales de la semana por categoría colgada (a través de plan + pedidos).</summary>
    private static async Task<Dictionary<string, int>> ConsultarPedidosColgadasAsync(SabioDbContext.SabioDbContext db, int semana)
    {
        // Links each order to its plan by Planfa = plan Numero and keeps the plan's week,
        // excluding orders marked virtual with "S".
        var pedidos = await db.Fae_Pedidos.AsNoTracking()
            .Join(db.Fae_Plan_Faena.AsNoTracking(), p => p.Planfa, pf => pf.Numero, (p, pf) => new { p, pf })
            .Where(h => h.pf.Semana == semana && h.p.Esvirt != "S")
            .Select(h => new
            {
                h.p.Medent,
                h.p.Cuarte,
                h.p.Costil,
                h.p.Carech,
                h.p.Pulpas
            })
            .ToListAsync();

        // All five keys are always present; a week with no orders yields zeros.
        return new Dictionary<string, int>
        {
            ["M"] = pedidos.Sum(p => p.Medent),
            ["Q"] = pedidos.Sum(p => p.Cuarte),
            ["C"] = pedidos.Sum(p => p.Costil),
            ["H"] = pedidos.Sum(p => p.Carech),
            ["P"] = pedidos.Sum(p => p.Pulpas)
        };
    }

    /// <summary>Pedidos de stock de la semana por artículo, para calcular el saldo de artículo.</summary>
    private static async Task<Dictionary<string, int>> ConsultarPedidosArticulosAsync(SabioDbContext.SabioDbContext db, int semana) =>
        await db.Fae_Ped_Stock.AsNoTracking()
            .Where(p => p.Semana == semana)
            .GroupBy(p => p.Articu)
            .Select(g => new { Articulo = g.Key, Cantidad = g.Sum(x => x.Cantid) })
            .ToDictionaryAsync(x => x.Articulo, x => x.Cantidad);

    /// <summary>
    /// A left join keeps articles that have no catalog record, and their code becomes the
    /// description. A code repeated in Fae_Art_Param would make ToDictionaryAsync throw.
    /// </summary>
    private static async Task<Dictionary<string, string>> ObtenerDescripcionesArticuloAsync(SabioDbContext.SabioDbContext db) =>
        await db.Fae_Art_Param.AsNoTracking()
            .GroupJoin(db.Articulos.AsNoTracking(), ap => ap.Articu, a => a.Codigo, (ap, aj) => new { ap, aj })
            .SelectMany(x => x.aj.DefaultIfEmpty(), (x, a) => new { x.ap.Articu, Descripcion = a != null ? a.Descri : null })
            .ToDictionaryAsync(x => x.Articu, x => x.Descripcion ?? x.Articu);

    /// <summary>Líneas de advertencia de la semana: filas de stock con saldo negativo.</summary>
    private static async Task<List<string>> ObtenerAdvertenciasAsync(SabioDbContext.SabioDbContext db, int semana)
    {
        // Reads the saved Saldo rather than the in-memory values, which is why callers save before
        // calling it.
        var filas = await db.Fae_Stock_Sem.AsNoTracking()
            .Where(s => s.Semana == semana && s.Saldo < 0)
            .Select(s => new { s.Catcol, s.Articu, s.Saldo })
            .ToListAsync();

        // Negating the negative saldo gives a positive count: -3 becomes "sobreventa de 3
        // unidades".
        return filas
            .Select(s => $"{(s.Catcol != null ? FaenasEtiquetas.CategoriaColgada(s.Catcol) : s.Articu)}: sobreventa de {-s.Saldo} unidades.")
            .ToList();
    }

    /// <summary>
    /// CargaManual is true only for rows without a parent, meaning article rows and the medias row.
    /// </summary>
    private static StockSemanalFilaDTO Mapear(Fae_Stock_SemModel fila, string descripcion) => new()
    {
        Numero = fila.Numero,
        Articulo = fila.Articu,
        Categoria = fila.Catcol,
        Descripcion = descripcion,
        OrdenCascada = fila.Ordcas,
        DependeDe = fila.Depcas,
        CargaManual = fila.Depcas == null,
        Remanente = fila.Stkrem,
        Programado = fila.Medpro,
        TotalDisponible = fila.Totdis,
        Pedido = fila.Pedido,
        Saldo = fila.Saldo
    };
}
