using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// La grabación: arma un comprobante con sus líneas (y su contracomprobante
/// de entrada cuando hay depósito destino), lo escribe en las tablas de
/// movimiento y limpia el stock guardado en caché de esos artículos.
///
/// Una sola transacción por pedido: todo o nada.
/// </summary>
public class BuhoGrabacionStock
{
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IPkSequenceService _secuencias;
    private readonly IStockService _stock;
    private readonly ICacheService _cache;
    private readonly IStockDisponibleSnapshotService _snapshot;
    private readonly IUseCaseEventLogService _logs;
    private readonly IBuhoEnVivo _enVivo;

    public BuhoGrabacionStock(
        ISistemaConfigService sistemaConfig,
        IPkSequenceService secuencias,
        IStockService stock,
        ICacheService cache,
        IStockDisponibleSnapshotService snapshot,
        IUseCaseEventLogService logs,
        IBuhoEnVivo enVivo)
    {
        _sistemaConfig = sistemaConfig;
        _secuencias = secuencias;
        _stock = stock;
        _cache = cache;
        _snapshot = snapshot;
        _logs = logs;
        _enVivo = enVivo;
    }

    /// Marca que identifica en el registro del caso de uso los comprobantes
    /// hechos por la app.
    public const string MarcaLog = "App BuhoPicking: ";

    public sealed record Linea(string Codart, decimal Cantidad, int? Ubicar);

    public sealed record Pedido(
        string Origen,
        string Codigo,
        string Letra,
        short PtoVta,
        short Deposito,
        short Respon,
        string Obsolmedorn,
        string CasoUso,
        List<Linea> Lineas,
        short DepositoUsuario,
        short DepositoDestino = 0,
        int UbicacionDestino = 0);

    #region Resolver líneas — todo lo que la app leyó, con el código real

    /// <summary>
    /// Toma lo que la app leyó con la cámara y resuelve el <c>Codart</c>
    /// real de cada línea. El escaneo no siempre trae el código del
    /// artículo: puede traer el código abreviado o el código de barras.
    ///
    /// Busca en Articulos por Codigo, por Codabr o por Codbar; si alguna
    /// línea no aparece, no graba nada y avisa con los códigos que faltan.
    /// </summary>
    public async Task<(List<Linea> lineas, ErrorModelDTO? errorBloqueante)> ResolverLineasAsync(
        SabioDbContext.SabioDbContext db,
        string alias,
        string? codigoComprobante,
        List<LineaMovimientoBuhoDTO> leidas,
        int? ubicar = null)
    {
        var parametros = await _sistemaConfig.GetParametrosAsync(alias);
        // A missing MAESTROAPI parameter, or one whose Boole1 is not true, turns off the
        // short-code-first lookup.
        var porAbreviado = parametros.TryGetValue("MAESTROAPI", out var maestro) && maestro?.Boole1 == true;

        // La cantidad se decide por línea: si el artículo está en la unidad
        // que el comprobante muestra en columna aparte y la app mandó kilos,
        // van los kilos. Si el comprobante no tiene esa configuración, va
        // todo por unidades.
        var configComprobante = await _sistemaConfig.GetConfigComprobanteStockAsync(alias, codigoComprobante);
        var unidadAlt = configComprobante?.MuestraColumnaEnUnidad ?? 0;

        // Del lote entero, consultando de a 400 códigos.
        var codigos = leidas
            .SelectMany(l => new[] { l.Codigo, l.Codabr })
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .Distinct()
            .ToList();

        // Cualquier código que la app pueda haber escaneado: el
        // Codigo, lo que viene en el Codabr o el código de barras.
        var articulos = new List<(string Codigo, string? Codabr, string? Codbar, short Unidad)>();
        // Codes are sent in blocks of 400 so each query's IN list stays bounded. An article
        // matching codes in two blocks can appear twice in the list, but the first-match lookup is
        // unaffected.
        foreach (var bloque in codigos.Chunk(400))
        {
            var b = bloque.ToList();
            var filas = await db.Articulos.AsNoTracking()
                .Where(a => b.Contains(a.Codigo)
                         || (a.Codabr != null && b.Contains(a.Codabr))
                         || (a.Codbar != null && b.Contains(a.Codbar)))
                .Select(a => new { a.Codigo, a.Codabr, a.Codbar, a.Unidad })
                .ToListAsync();
            articulos.AddRange(filas.Select(a => (a.Codigo.Trim(), a.Codabr?.Trim(), a.Codbar?.Trim(), a.Unidad)));
        }

        var queda = new List<Linea>();
        var inexistentes = new List<string>();
        foreach (var l in leidas)
        {
            var hallado = ResolverCodart(l, articulos, porAbreviado);
            if (hallado == null)
            {
                inexistentes.Add(string.IsNullOrWhiteSpace(l.Codigo) ? l.Codabr ?? "?" : l.Codigo.Trim());
                continue;
            }
            // Kilos replace units only when all three hold: the document has an alternate display
            // unit, the article uses that unit, and the app sent a non-zero weight. Otherwise the
            // scanned quantity is used.
            var cantidad = unidadAlt != 0 && hallado.Value.Unidad == unidadAlt && l.Kilos != 0 ? l.Kilos : l.Cantidad;
            queda.Add(new Linea(hallado.Value.Codigo, cantidad, ubicar));
        }

        // A single unknown code rejects the whole batch and returns no lines. The message lists at
        // most five distinct codes.
        if (inexistentes.Count > 0)
        {
            var falla = new ErrorModelDTO
            {
                ErrorTitle = "ARTICULO_INEXISTENTE",
                Detail = $"No existe{(inexistentes.Count == 1 ? "" : "n")} en el sistema: " +
                         $"{string.Join(", ", inexistentes.Distinct().Take(5))}. " +
                         "Sincronizá los datos y volvé a leerlo.",
                StatusCode = StatusCodes.Status422UnprocessableEntity
            };
            return (new List<Linea>(), falla);
        }

        return (queda, null);
    }

    /// <summary>
    /// Empareja una línea leída con el Codart real del catálogo. Con el
    /// parámetro de abreviados, primero el abreviado contra Codigo y Codabr;
    /// después, en orden: Codigo, abreviado contra Codabr, código contra
    /// Codabr y código contra Codbar.
    /// </summary>
    private static (string Codigo, string? Codabr, string? Codbar, short Unidad)? ResolverCodart(
        LineaMovimientoBuhoDTO l,
        List<(string Codigo, string? Codabr, string? Codbar, short Unidad)> articulos,
        bool porAbreviado)
    {
        var cod = l.Codigo?.Trim() ?? string.Empty;
        var abr = l.Codabr?.Trim();
        // With short codes enabled, the scanned short code is tried first against Codigo, then
        // against Codabr. Only if both fail does the general order below apply.
        if (porAbreviado && !string.IsNullOrEmpty(abr))
        {
            var aa = articulos.FirstOrDefault(a => string.Equals(a.Codigo, abr, StringComparison.OrdinalIgnoreCase));
            // The list holds value tuples, so FirstOrDefault returns a default tuple with a null
            // Codigo when nothing matches. That null Codigo is the "not found" test here and in
            // the loop below.
            if (aa.Codigo != null) return aa;
            var af = articulos.FirstOrDefault(a => string.Equals(a.Codabr, abr, StringComparison.OrdinalIgnoreCase));
            if (af.Codigo != null) return af;
        }
        // Order matters: an exact Codigo wins over a short code or barcode that happens to equal
        // another article's code.
        var criterios = new Func<(string Codigo, string? Codabr, string? Codbar, short Unidad), bool>[]
        {
            a => string.Equals(a.Codigo, cod, StringComparison.OrdinalIgnoreCase),
            a => abr != null && string.Equals(a.Codabr, abr, StringComparison.OrdinalIgnoreCase),
            a => string.Equals(a.Codabr, cod, StringComparison.OrdinalIgnoreCase),
            a => string.Equals(a.Codbar, cod, StringComparison.OrdinalIgnoreCase)
        };
        foreach (var criterio in criterios)
        {
            var hit = articulos.FirstOrDefault(criterio);
            if (hit.Codigo != null) return hit;
        }
        return null;
    }

    #endregion

    #region Grabar

    public async Task<ComprobanteBuhoDTO> GrabarAsync(SabioDbContext.SabioDbContext db, string alias, Pedido pedido)
    {
        // Lines with zero quantity are dropped before anything is written. If none remain, nothing
        // is numbered and no transaction is opened.
        var lineas = pedido.Lineas.Where(l => l.Cantidad != 0).ToList();
        if (lineas.Count == 0)
            return Falla("SIN_LINEAS", "No hay cantidades para grabar.", 400);

        // El tipnum y el contra salen de Comprobantes.
        var comprobantes = await db.Comprobantes.AsNoTracking()
            .Where(c => c.Codigo == pedido.Codigo)
            .Select(c => new { c.Codigo, c.Tipnum, c.Sigstk, c.Contra, c.Afestk })
            .FirstOrDefaultAsync();
        if (comprobantes == null)
            return Falla("SIN_CONFIG", $"No existe el comprobante {pedido.Codigo}. Revisá la configuración de la app en el sistema.", 422);
        // Only documents with Tipnum 2 are numbered here from the number book; any other value is
        // rejected before the transaction starts.
        if (comprobantes.Tipnum != 2)
            return Falla("SIN_CONFIG", $"El comprobante {pedido.Codigo} no numera solo: la app no puede pedir el número.", 422);

        var hayContra = pedido.DepositoDestino != 0;
        var contra = (comprobantes.Contra ?? string.Empty).Trim();
        if (hayContra && contra.Length == 0)
            return Falla("SIN_CONFIG", $"El comprobante {pedido.Codigo} no tiene contracomprobante de entrada.", 422);

        var resultado = await BuhoServiceBase.EnTransaccionAsync(db, async tx =>
        {
            var (nrocom, error) = await NumeroAsync(db, pedido.Codigo, pedido.Letra, pedido.PtoVta);
            if (error != null) return Falla("SIN_TALONARIO", error, 422);
            // The counterpart entry reuses the same visible document number as the outgoing one,
            // and no second number is drawn from the number book.
            var nrocomContra = hayContra ? nrocom : null;

            // With a destination depot, two consecutive internal numbers are reserved in one
            // block. The first is for the outgoing document and the second (nroint + 1) is for the
            // counterpart. Taking them separately could let another writer take a number in
            // between.
            var nroint = hayContra
                ? await _secuencias.ReservarBloqueAsync(db, "GEN_NUM_MOV_ARTICULOS", 2)
                : await _secuencias.GetNextAsync<Mov_ArticulosModel>(db);
            // Without a destination depot this stays 0 and is only used in the log text. The
            // header then points Nrocon at its own nroint.
            var nrocon = hayContra ? nroint + 1 : 0;
            var ahora = DateTime.Now;

            db.Mov_Articulos.Add(new Mov_ArticulosModel
            {
                Nroint = nroint,
                Fecha = ahora.Date,
                Compro = pedido.Codigo,
                Nrocom = nrocom,
                Deposi = pedido.Deposito,
                Observ = pedido.Obsolmedorn,
                Respon = pedido.Respon,
                Nrocon = hayContra ? nrocon : nroint,
                Intdep = nroint,
                Nrodep = pedido.DepositoUsuario,
                Fecmod = ahora.Date,
                Hormod = ahora.TimeOfDay
            });
            // The header is saved before the stock read and the detail lines. As a result, the
            // physical stock below is computed with this header already in the database.
            await db.SaveChangesAsync();

            // Stock físico del depósito según los movimientos ya grabados,
            // que queda en cada línea.
            var stockFisico = await StockFisicoAsync(db, pedido.Deposito, lineas);

            // Ubicación de cada artículo en el catálogo, para las líneas
            // que no traen una.
            var codigosLineas = lineas.Select(l => l.Codart).Distinct().ToList();
            var ubicaciones = await db.Articulos.AsNoTracking()
                .Where(a => codigosLineas.Contains(a.Codigo))
                .Select(a => new { a.Codigo, a.Ubicac })
                .ToDictionaryAsync(a => a.Codigo.Trim(), a => a.Ubicac, StringComparer.OrdinalIgnoreCase);

            var lineasGrabadas = new List<(Linea Linea, int Numero)>();
            foreach (var l in lineas)
            {
                // Each detail line takes its own sequence number, which is also used as its
                // Ctrcom.
                var numero = await _secuencias.GetNextAsync<Det_Mov_ArticulosModel>(db);
                // An explicit location on the line wins. If there is none, the catalogue location
                // is used when it is positive, and otherwise location 1.
                var ubicacion = l.Ubicar ?? (ubicaciones.TryGetValue(l.Codart, out var ubi) && ubi > 0 ? ubi : 1);
                db.Det_Mov_Articulos.Add(new Det_Mov_ArticulosModel
                {
                    Numero = numero,
                    Nroint = nroint,
                    Articu = l.Codart,
                    Cantid = l.Cantidad,
                    Ctrcom = numero,
                    Ubicar = ubicacion,
                    Stkfis = stockFisico.GetValueOrDefault(l.Codart),
                    Tranid = 0,
                    Prepar = 0
                });
                lineasGrabadas.Add((l, numero));
            }
            await db.SaveChangesAsync();

            if (hayContra)
            {
                // Con "-" en el signo de stock del comprobante, los despachos
                // de cada artículo pasan del depósito de origen al de destino.
                if (string.Equals(comprobantes.Sigstk, "-", StringComparison.Ordinal))
                    foreach (var (linea, _) in lineasGrabadas)
                        await MoverDespachoAsync(db, linea.Codart, (int)linea.Cantidad,
                            pedido.Deposito, pedido.DepositoDestino);

                db.Mov_Articulos.Add(new Mov_ArticulosModel
                {
                    Nroint = nrocon,
                    Fecha = ahora.Date,
                    Compro = contra,
                    Nrocom = nrocomContra,
                    Deposi = pedido.DepositoDestino,
                    Observ = pedido.Obsolmedorn,
                    Respon = pedido.Respon,
                    Nrocon = nrocon,
                    Intdep = nrocon,
                    Nrodep = pedido.DepositoUsuario,
                    Fecmod = ahora.Date,
                    Hormod = ahora.TimeOfDay
                });
                await db.SaveChangesAsync();

                // Destination stock is read after the counterpart header is saved, with the same
                // rules as the source depot.
                var stockFisicoDestino = await StockFisicoAsync(db, pedido.DepositoDestino, lineas);
                foreach (var (linea, _) in lineasGrabadas)
                {
                    var numeroContra = await _secuencias.GetNextAsync<Det_Mov_ArticulosModel>(db);
                    db.Det_Mov_Articulos.Add(new Det_Mov_ArticulosModel
                    {
                        Numero = numeroContra,
                        Nroint = nrocon,
                        Articu = linea.Codart,
                        Cantid = linea.Cantidad,
                        Ctrcom = numeroContra,
                        Ubicar = pedido.UbicacionDestino,
                        Stkfis = stockFisicoDestino.GetValueOrDefault(linea.Codart),
                        Tranid = 0,
                        Prepar = 0
                    });
                }
                await db.SaveChangesAsync();
            }

            // The log's NROCOM field carries the internal number nroint, not the visible document
            // number. CTRCOM is empty when there is no counterpart.
            var obs = $"COMPRO: {pedido.Codigo}\r\nNROCOM: {nroint}\r\nDEPOSI: {pedido.Deposito}" +
                      $"\r\nOBSERV: {pedido.Obsolmedorn}\r\nCTRCOM: {(hayContra ? nrocon.ToString() : "")}" +
                      $"\r\n{MarcaLog}{pedido.Origen}";
            await _logs.AppendLogWithUseCaseCodeAsync(db, pedido.Respon, pedido.CasoUso, obs, nroint);

            // The commit is the last step inside the transaction. Any error return before it
            // leaves nothing written.
            await tx.CommitAsync();

            return new ComprobanteBuhoDTO
            {
                Compro = pedido.Codigo,
                Nrocom = NumeroParaMostrar(nrocom),
                Nroint = nroint,
                ComproContra = hayContra ? contra : null,
                NrocomContra = hayContra ? NumeroParaMostrar(nrocomContra) : null,
                Lineas = lineas.Count,
                Unidades = lineas.Sum(l => l.Cantidad)
            };
        });
        // Cache clearing, snapshot marking and the live notice run only after a successful commit.
        if (!resultado.Success) return resultado;

        var snapshotKey = CachePorBase.Prefijo(db);
        foreach (var codart in lineas.Select(l => l.Codart).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Cached physical stock is cleared for the source depot and, when there is one, for
            // the destination depot. The committed-stock entry is cleared under depot 0.
            await _cache.RemoveAsync(StockService.ClaveFisico(snapshotKey, codart, pedido.Deposito.ToString()));
            if (hayContra)
                await _cache.RemoveAsync(StockService.ClaveFisico(snapshotKey, codart, pedido.DepositoDestino.ToString()));
            await _cache.RemoveAsync(StockReglasService.ClaveComprometido(snapshotKey, codart, 0));
            _snapshot.MarcarArticuloDesactualizado(alias, codart);
        }

        // Un escaneo cambió algo: el sistema repone donde hace falta,
        // sin que nadie tenga que aplastar el botón.
        BuhoProactivoService.OlvidarReposiciones(alias);
        _enVivo.Publicar(alias, new EventoPedidoBuhoDTO { Tipo = "actividad", Usuario = pedido.Respon });

        var respuesta = resultado;
        return respuesta;
    }

    /// Próximo número del comprobante por su talonario: <c>boca (4 dígitos)
    /// + número (8 dígitos) + letra del talonario</c>.
    private async Task<(string nrocom, string? error)> NumeroAsync(
        SabioDbContext.SabioDbContext db, string codigo, string letra, short ptoVta)
    {
        var talonarios = await db.Comproxtal.AsNoTracking()
            .Where(cxt => cxt.Compro == codigo)
            .Join(db.Talonarios.AsNoTracking(), cxt => cxt.Talona, t => t.Numero,
                  (cxt, t) => new { cxt.Talona, cxt.Letra, t.Boca })
            .ToListAsync();
        if (talonarios.Count == 0)
            return (string.Empty, $"El comprobante {codigo} no tiene talonario. Revisá la configuración en el sistema.");

        var l = (letra ?? string.Empty).Trim();
        // Number book choice in order: same letter and same sales point, then same letter, then
        // same sales point, and finally the first by letter. With at least one number book, a book
        // is always chosen.
        var elegido = talonarios.FirstOrDefault(t => (t.Letra ?? "").Trim() == l && t.Boca == ptoVta)
                   ?? talonarios.FirstOrDefault(t => (t.Letra ?? "").Trim() == l)
                   ?? talonarios.FirstOrDefault(t => t.Boca == ptoVta)
                   ?? talonarios.OrderBy(o => o.Letra).First();

        var siguiente = await _secuencias.GetNextByNameAsync(db, $"GEN_TAL{elegido.Talona}");
        // Example: sales point 4, next number 25706 and letter A give 000400025706A.
        return ($"{elegido.Boca:D4}{siguiente:D8}{(elegido.Letra ?? string.Empty).Trim()}", null);
    }

    /// Stock físico por artículo en un depósito: la suma de los movimientos
    /// ya grabados.
    private async Task<Dictionary<string, decimal>> StockFisicoAsync(
        SabioDbContext.SabioDbContext db, short deposito, List<Linea> lineas)
    {
        var codigos = lineas.Select(l => l.Codart).Distinct().ToList();
        var filas = await _stock.QueryMovimientosArticulos(db, new List<short> { deposito }, null, codigos)
            .GroupBy(v => v.Codart)
            .Select(g => new { Codart = g.Key, Cantidad = g.Sum(v => v.Cantid ?? 0m) })
            .ToListAsync();
        // Rows with a null article code are dropped. Keys are trimmed and case-insensitive, so
        // lookups by Codart match regardless of padding or case.
        return filas.Where(f => f.Codart != null)
            .ToDictionary(f => f.Codart!.Trim(), f => f.Cantidad, StringComparer.OrdinalIgnoreCase);
    }
    /// Pasa los despachos del artículo del depósito de origen al de destino,
    /// de los más viejos a los más nuevos, con una fila nueva en destino por
    /// cada despacho que se mueve.
    private static async Task MoverDespachoAsync(
        SabioDbContext.SabioDbContext db, string codart, int cantidad, short origen, short destino)
    {
        // Nothing moves for a zero or negative quantity, or when source and destination are the
        // same depot. The caller truncates the line quantity to int, so fractional quantities move
        // only their whole part.
        if (cantidad <= 0 || origen == destino) return;
        var filas = await db.Nrosdespachos
            .Where(n => n.Codart == codart && n.Deposi == origen && (n.Cantid ?? 0) > 0)
            .OrderBy(n => n.Numint)
            .ToListAsync();
        var saldo = cantidad;
        // New dispatch rows are numbered from the highest Numint in the whole table, not only this
        // article's rows. The number is incremented before each insert, so rows added in this loop
        // never repeat a number.
        var nextInt = await db.Nrosdespachos.MaxAsync(n => (int?)n.Numint) ?? 0;
        foreach (var f in filas)
        {
            // Each older dispatch gives up at most what it holds. With a quantity of 7 and rows of
            // 5 and 4, the first row drops to 0 and moves 5, and the second drops to 2 and moves
            // 2. Any quantity left over after the last row is simply not moved.
            var pasa = Math.Min(f.Cantid ?? 0, saldo);
            f.Cantid = (f.Cantid ?? 0) - pasa;
            saldo -= pasa;
            db.Nrosdespachos.Add(new NrosdespachosModel
            {
                Numint = ++nextInt,
                Codart = f.Codart,
                Nrodes = f.Nrodes,
                Cantid = pasa,
                Deposi = destino
            });
            if (saldo == 0) break;
        }
        await db.SaveChangesAsync();
    }
    /// 040700025706A → 0407-00025706: el número como lo muestra el sistema.
    private static string NumeroParaMostrar(string? nrocom)
    {
        var n = (nrocom ?? string.Empty).Trim();
        // Values shorter than 12 characters are returned unchanged. For longer ones, only the
        // first 12 characters are shown, and any letter after them is left out.
        return n.Length >= 12 ? $"{n[..4]}-{n.Substring(4, 8)}" : n;
    }

    private static ComprobanteBuhoDTO Falla(string codigo, string mensaje, int status) => new()
    {
        Success = false,
        Error = new ErrorModelDTO { ErrorTitle = codigo, Detail = mensaje, StatusCode = status }
    };

    #endregion
}
