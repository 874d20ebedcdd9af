/*
 * Reads one database, chosen by Alias, to show what happened in the last Dias days: a paged
 * activity log, recent pedidos and the timeline of one pedido, and stock movements for one
 * artículo or one posición. Each public method checks the session first, opens a context from the
 * factory and turns any exception into a failed DTO through FallaInesperada. Display names for
 * cases, users, cuentas and estados are fetched in one query per lookup for the whole result, not
 * one per row. Activity is classified by a closure that ClasificadorAsync builds once per request
 * from configuration and the Comprobantes table. ActividadAsync is paged by a cursor of the form
 * yyyyMMdd-Numero, which each page hands back in Siguiente for the next call.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2;

/// <summary>Seguimiento de los pedidos: dónde anda uno y por dónde pasaron.</summary>
public partial class BuhoSeguimientoService(
    IHttpContextAccessor httpContextAccessor,
    ISabioDbContextFactory dbFactory,
    ISistemaConfigService sistemaConfig)
    : BuhoServiceBase(httpContextAccessor), IBuhoSeguimientoService
{
    private readonly ISabioDbContextFactory _dbFactory = dbFactory;
    private readonly ISistemaConfigService _sistemaConfig = sistemaConfig;
    /// <summary>
    /// With 30, Desde is today minus 29 days, so the window holds today and the 29 days before it:
    /// 30 calendar days counted inclusively.
    /// </summary>
    public const int Dias = 30;

    #region Auxiliares

    /// <summary>
    /// Page size for ActividadAsync and the row cap for PedidosAsync, which has no cursor, so only
    /// its first 80 matches can ever be reached.
    /// </summary>
    private const int PorPagina = 80;

    /// <summary>Hasta cuántos movimientos devolver.</summary>
    private const int MaxMovimientos = 300;

    /// <summary>Desde cuándo buscar: el inicio de la ventana de <see cref="Dias"/> días.</summary>
    private static DateTime Desde => DateTime.Today.AddDays(-(Dias - 1));

    #endregion

    #region HIStORIA DE UBICACIONES
    /// <inheritdoc />
    public async Task<ActividadBuhoDTO> ActividadAsync(string? antesDe, string? categoria, short? usuario)
    {
        // Without a session the call returns early with the error and never opens a database
        // context.
        if (SinSesion(out var error))
            return new ActividadBuhoDTO { Success = false, Error = error };

        try
        {
            // The context is tied to Alias and disposed when the try block ends, including when it
            // returns early.
            await using var db = _dbFactory.CreateDbContext(Alias);

            // A blank or unreadable cursor gives today and int.MaxValue, so the first page accepts
            // every Numero of today.
            var (fecha, numero) = LeerCursor(antesDe);
            var desde = Desde;

            // Built once before the loop because it reads configuration and comprobantes; the same
            // closure filters rows and later sets each item's Categoria.
            var clasificar = await ClasificadorAsync(db);
            // Lower-cased because the classifier returns lower-case names such as "pedidos", so
            // "Pedidos" or " PEDIDOS " still match.
            var buscarCategoria = string.IsNullOrWhiteSpace(categoria) ? null : categoria.Trim().ToLowerInvariant();

            // Se baja un día por consulta y se para en cuanto hay una página.
            var eventos = new List<(int, string, DateTime, string, short, int?, string, string?)>();
            string? siguiente = null;

            // Walks back one day per query from the cursor's day down to Desde; the loop ends at
            // the window's start or as soon as a page is full and siguiente is set.
            for (var d = fecha; d >= desde && siguiente is null; d = d.AddDays(-1))
            {
                var hoy = d;
                // Only the cursor's own day is cut below numero; earlier days accept every Numero.
                // Because the filter is strictly below, the event that closed the previous page is
                // not repeated.
                var debajoDe = d == fecha ? numero : int.MaxValue;

                var consulta = db.Logs.AsNoTracking()
                    .Where(l => l.Fecha == hoy && l.Numero < debajoDe);
                // Null, zero or negative usuario means events of every user.
                if (usuario is > 0)
                    consulta = consulta.Where(l => l.Usuari == usuario);

                // The whole day is loaded and then sorted in memory, so a busy day costs one full
                // read even if the page fills early.
                var del = await consulta
                    .Select(l => new { l.Numero, l.Casous, l.Fecha, l.Hora, l.Usuari, l.Pknume, l.Pktext, l.Observ })
                    .ToListAsync();
                if (del.Count == 0)
                    continue;

                // Newest Numero first, matching the strictly-below cursor rule so the next page
                // resumes right after the last event kept.
                foreach (var l in del.OrderByDescending(l => l.Numero))
                {
                    // Lo anota la base, no un proceso.
                    if (string.Equals(l.Casous.Trim(), "TRIGGER", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The category filter runs on loaded rows, so a day can be read in full and
                    // add nothing to the page.
                    if (buscarCategoria is not null && clasificar(l.Casous, l.Observ) != buscarCategoria)
                        continue;

                    eventos.Add((l.Numero, l.Casous, l.Fecha, l.Hora, l.Usuari, l.Pknume, l.Pktext, l.Observ));
                    // When the 80th event is added, the cursor records this day and this Numero.
                    // If exactly 80 events were left, a Siguiente is still returned and the next
                    // page comes back empty.
                    if (eventos.Count == PorPagina)
                    {
                        siguiente = $"{d:yyyyMMdd}-{l.Numero}";
                        // Leaves the day's rows; the outer loop stops too because its condition
                        // requires siguiente to be null.
                        break;
                    }
                }
            }

            // Case and user names for the whole page are fetched in one query each.
            var nombresCasos = await NombresCasosAsync(db, eventos.Select(e => e.Item2));
            var nombresUsuarios = await NombresAsync(db, eventos.Select(e => e.Item5));

            var items = new List<ActividadItemBuhoDTO>();
            foreach (var (numero1, casous, fecha1, hora, quine, pedido, referencia, observ) in eventos)
            {
                // Momento falls back to midnight with SinHora set when Hora cannot be parsed.
                var (momento, sinHora) = Momento(fecha1, hora);
                // Recomputed per item; when a category filter was given it always equals that
                // filter.
                var cat = clasificar(casous, observ);

                // Text uploaded by the app overrides both title and detail; otherwise the title
                // comes from the case and the detail is the cleaned Observ. Pedido is set only for
                // the "pedidos" category with a positive Pknume, and an unknown user shows as
                // "Usuario N".
                var item = new ActividadItemBuhoDTO
                {
                    Numero = numero1,
                    Momento = momento,
                    SinHora = sinHora,
                    Categoria = cat,
                    Tipo = casous.Trim(),
                    Titulo = GrabacionDeLaApp(observ)?.Titulo ?? TituloEvento(casous, nombresCasos),
                    Detalle = GrabacionDeLaApp(observ) is { } grabacion ? grabacion.Detalle : Limpiar(observ),
                    Usuario = nombresUsuarios.GetValueOrDefault(quine) ?? $"Usuario {quine}",
                    Pedido = cat == "pedidos" && pedido is > 0 ? pedido : null,
                    Referencia = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim(),
                };
                items.Add(item);
            }

            // Siguiente stays null when the window ran out before a page filled, which tells the
            // caller there is nothing older.
            return new ActividadBuhoDTO { Eventos = items, Siguiente = siguiente };
        }
        catch (Exception ex)
        {
            return FallaInesperada<ActividadBuhoDTO>(ex, "Historial del depósito", "leer el historial");
        }
    }

    #endregion
    #region Pedidos

    /// <inheritdoc />
    public async Task<PedidosSeguimientoBuhoDTO> PedidosAsync(string? buscar)
    {
        if (SinSesion(out var error))
            return new PedidosSeguimientoBuhoDTO { Success = false, Error = error };

        try
        {
            await using var db = _dbFactory.CreateDbContext(Alias);
            // Pedido comprobante codes come from PEDPICKING, or just "PED" when none are set.
            var codigos = await ComprobantesPedidoAsync();
            var desde = Desde;
            // Upper-cased here and compared against ToUpper of the columns inside the query, so
            // the search is a case-insensitive substring match.
            var texto = string.IsNullOrWhiteSpace(buscar) ? null : buscar.Trim().ToUpperInvariant();

            // Los pedidos de la ventana de Dias días, no anulados, del más nuevo al más viejo.
            var consulta = db.Movnocontables.AsNoTracking()
                .Where(v => codigos.Contains((v.Compro ?? string.Empty).Trim()) && v.Fecanu == null && v.Fecha >= desde);
            // Matches either the comprobante number or the name of the cuenta in Ctacte, through a
            // subquery on Cuentas.
            if (texto is not null)
                consulta = consulta.Where(v => (v.Nrocom ?? string.Empty).ToUpper().Contains(texto)
                    || db.Cuentas.Any(c => c.Numint == v.Ctacte && (c.Nombre ?? string.Empty).ToUpper().Contains(texto)));

            // Newest Fecha first, with Numint breaking ties so the order is stable between calls.
            var pedidos = await consulta
                .OrderByDescending(v => v.Fecha).ThenByDescending(v => v.Numint)
                .Take(PorPagina)
                .Select(v => new { v.Numint, v.Compro, v.Nrocom, v.Fecha, v.Ctacte, v.Estado })
                .ToListAsync();

            // A missing cuenta leaves Cliente null; a missing estado falls back to its number as
            // text.
            var cuentas = await NombresCuentasAsync(db, pedidos.Select(p => p.Ctacte));
            var estados = await NombresEstadosAsync(db, pedidos.Select(p => p.Estado));

            return new PedidosSeguimientoBuhoDTO
            {
                Pedidos = pedidos.Select(p => new PedidoSeguimientoItemBuhoDTO
                {
                    Numint = p.Numint,
                    Compro = (p.Compro ?? string.Empty).Trim(),
                    Nrocom = BuhoPedidosService.NumeroParaMostrar(p.Nrocom),
                    Fecha = p.Fecha ?? DateTime.MinValue,
                    Cliente = cuentas.GetValueOrDefault(p.Ctacte),
                    Estado = estados.GetValueOrDefault(p.Estado) ?? p.Estado.ToString(),
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            return FallaInesperada<PedidosSeguimientoBuhoDTO>(ex, "Seguimiento de pedidos", "leer los pedidos");
        }
    }

    /// <inheritdoc />
    public async Task<SeguimientoPedidoBuhoDTO?> PedidoAsync(int pedido)
    {
        // Unlike the other methods this one can return null, used when the pedido does not exist.
        if (SinSesion(out var error))
            return new SeguimientoPedidoBuhoDTO { Success = false, Error = error };

        try
        {
            await using var db = _dbFactory.CreateDbContext(Alias);
            // The header is looked up by Numint alone, with no comprobante or date-window filter.
            var cab = await db.Movnocontables.AsNoTracking()
                .Where(v => v.Numint == pedido)
                .Select(v => new { v.Numint, v.Compro, v.Nrocom, v.Fecha, v.Ctacte, v.Estado })
                .FirstOrDefaultAsync();
            // Un pedido que no existe no tiene seguimiento.
            if (cab is null)
                return null;

            // Los eventos de LOGS que apuntan al pedido, en orden.
            var logs = (await db.Logs.AsNoTracking()
                    .Where(l => l.Pknume == pedido)
                    .Select(l => new { l.Numero, l.Casous, l.Fecha, l.Hora, l.Usuari, l.Pktext, l.Observ })
                    .ToListAsync())
                .Where(l => EsDePedido(l.Casous))
                .OrderBy(l => l.Fecha).ThenBy(l => l.Numero)
                .ToList();

            // Logs are filtered by Pknume in SQL and by EsDePedido in memory, then ordered oldest
            // first by Fecha and Numero, not by Hora.
            var nombresCasos = await NombresCasosAsync(db, logs.Select(l => l.Casous));
            var nombresUsuarios = await NombresAsync(db, logs.Select(l => l.Usuari));
            // Single-element collections, so each lookup issues one query for this pedido's cuenta
            // and estado.
            var cuentas = await NombresCuentasAsync(db, [cab.Ctacte]);
            var estados = await NombresEstadosAsync(db, [cab.Estado]);

            return new SeguimientoPedidoBuhoDTO
            {
                Numint = cab.Numint,
                Compro = (cab.Compro ?? string.Empty).Trim(),
                Nrocom = BuhoPedidosService.NumeroParaMostrar(cab.Nrocom),
                Fecha = cab.Fecha ?? DateTime.MinValue,
                Cliente = cuentas.GetValueOrDefault(cab.Ctacte),
                Estado = estados.GetValueOrDefault(cab.Estado) ?? cab.Estado.ToString(),
                Eventos = logs.Select(l =>
                {
                    // Hora only sets the displayed moment; it plays no part in the order.
                    var (momento, sinHora) = Momento(l.Fecha, l.Hora);
                    var grabacion = GrabacionDeLaApp(l.Observ);
                    // Categoria is fixed to "pedidos" and Tipo comes from TipoEvento, unlike
                    // ActividadAsync, which shows the trimmed case code.
                    return new ActividadItemBuhoDTO
                    {
                        Numero = l.Numero,
                        Momento = momento,
                        SinHora = sinHora,
                        Categoria = "pedidos",
                        Tipo = TipoEvento(l.Casous),
                        Titulo = grabacion?.Titulo ?? TituloEvento(l.Casous, nombresCasos),
                        Detalle = grabacion is { } g ? g.Detalle : Limpiar(l.Observ),
                        Usuario = nombresUsuarios.GetValueOrDefault(l.Usuari) ?? $"Usuario {l.Usuari}",
                        Pedido = pedido,
                        Referencia = string.IsNullOrWhiteSpace(l.Pktext) ? null : l.Pktext.Trim(),
                    };
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            return FallaInesperada<SeguimientoPedidoBuhoDTO>(ex, "Seguimiento del pedido", "leer el pedido");
        }
    }

    /// <summary>
    /// Duplicates are removed first; an empty input returns an empty dictionary without touching
    /// the database.
    /// </summary>
    private static async Task<Dictionary<int, string>> NombresCuentasAsync(SabioDbContext.SabioDbContext db, IEnumerable<int> cuentas)
    {
        var numeros = cuentas.Distinct().ToList();
        return numeros.Count == 0
            ? new Dictionary<int, string>()
            : await db.Cuentas.AsNoTracking()
                .Where(c => numeros.Contains(c.Numint))
                .Select(c => new { c.Numint, Nombre = (c.Nombre ?? string.Empty).Trim() })
                .ToDictionaryAsync(c => c.Numint, c => c.Nombre);
    }

    /// <summary>
    /// Same pattern as NombresCuentasAsync, keyed by estado number.
    /// </summary>
    private static async Task<Dictionary<short, string>> NombresEstadosAsync(SabioDbContext.SabioDbContext db, IEnumerable<short> estados)
    {
        var numeros = estados.Distinct().ToList();
        return numeros.Count == 0
            ? new Dictionary<short, string>()
            : await db.Estadosnocon.AsNoTracking()
                .Where(e => numeros.Contains(e.Numero))
                .Select(e => new { e.Numero, Nombre = (e.Nombre ?? string.Empty).Trim() })
                .ToDictionaryAsync(e => e.Numero, e => e.Nombre);
    }

    #endregion
    #region Movimientos por artículo / por ubicación

    /// <inheritdoc />
    public async Task<MovimientosBuhoDTO> MovimientosArticuloAsync(string codigo)
    {
        if (SinSesion(out var error))
            return new MovimientosBuhoDTO { Success = false, Error = error };

        try
        {
            await using var db = _dbFactory.CreateDbContext(Alias);

            // A null codigo becomes an empty string, which then fails the lookup and yields the
            // 404 result.
            var c = (codigo ?? string.Empty).Trim();
            // Por código interno, código de barras, código alfabético o paquete.
            var art = await db.Articulos.AsNoTracking()
                .Where(a => a.Codigo == c
                         || a.Codbar == c
                         || a.Codabr == c
                         || a.Nropack1 == c
                         || a.Nropack2 == c
                         || a.Nropack3 == c)
                .Select(a => new { a.Codigo, a.Descri })
                .FirstOrDefaultAsync();
            // Returned as a normal failure DTO with status 404, not thrown.
            if (art is null)
                return Falla<MovimientosBuhoDTO>("ARTICULO_INEXISTENTE", $"No hay ningún artículo con el código {c}.", 404);

            var desde = Desde;

            // Only movements inside the window are listed; null Cantid and Tipo_Mov become 0 and
            // an empty string.
            var filas = await db.V_Mov_Art.AsNoTracking()
                .Where(m => m.Codart == art.Codigo && m.Fecha >= desde)
                .Select(m => new Fila(m.Deposi, m.Ubicar, m.Fecha, m.Codart,
                    m.Cantid ?? 0m, m.Tipo_Mov ?? "", m.Id))
                .ToListAsync();

            // Everything before Desde is summed into the opening balance so the running Saldo
            // starts from the true stock.
            var saldoAntes = await db.V_Mov_Art.AsNoTracking()
                .Where(m => m.Codart == art.Codigo && m.Fecha < desde)
                .SumAsync(m => m.Cantid ?? 0m);

            // porPosicion false means each movement is labelled with its posición.
            var lista = await ArmarMovimientosAsync(db, filas, porPosicion: false);

            // Ties on Momento keep the order in which rows were read.
            var ordenados = lista.Select((m, i) => (m, i))
                .OrderBy(x => x.m.Momento)
                .ThenBy(x => x.i)
                .Select(x => x.m)
                .ToList();

            // The running balance goes oldest to newest: with saldoAntes 10 and movements of 5 and
            // -3, Saldo becomes 15 then 12.
            var saldo = saldoAntes;
            foreach (var m in ordenados)
            {
                saldo += m.Cantidad;
                m.Saldo = saldo;
            }
            // Reversed so the newest comes first while each Saldo stays the balance after that
            // movement.
            ordenados.Reverse();

            // The cut to 300 comes after balances are computed, so the rows shown still carry
            // Saldo derived from every movement in the window.
            var recortado = ordenados.Count > MaxMovimientos;

            return new MovimientosBuhoDTO
            {
                Codigo = art.Codigo.Trim(),
                Nombre = (art.Descri ?? string.Empty).Trim(),
                Desde = desde,
                SaldoInicial = saldoAntes,
                Movimientos = ordenados.Take(MaxMovimientos).ToList(),
                Recortado = recortado
            };
        }
        catch (Exception ex)
        {
            return FallaInesperada<MovimientosBuhoDTO>(ex, "Movimientos del artículo " + codigo, "leer los movimientos del artículo");
        }
    }

    /// <inheritdoc />
    public async Task<MovimientosBuhoDTO> MovimientosUbicacionAsync(string codigo)
    {
        if (SinSesion(out var error))
            return new MovimientosBuhoDTO { Success = false, Error = error };

        try
        {
            await using var db = _dbFactory.CreateDbContext(Alias);

            var c = (codigo ?? string.Empty).Trim();
            // Posiciones are found only by exact Codigo, unlike artículos, which accept several
            // codes.
            var pos = await db.Ubicaciones_Art.AsNoTracking()
                .Where(u => u.Codigo == c)
                .Select(u => new { u.Numero, u.Codigo, u.Nombre })
                .FirstOrDefaultAsync();
            if (pos is null)
                return Falla<MovimientosBuhoDTO>("UBICACION_INEXISTENTE", $"No hay ninguna posición con el código {c}.", 404);

            var desde = Desde;

            var filas = await db.V_Mov_Art.AsNoTracking()
                .Where(m => m.Ubicar == pos.Numero && m.Fecha >= desde)
                .Select(m => new Fila(m.Deposi, m.Ubicar, m.Fecha, m.Codart,
                    m.Cantid ?? 0m, m.Tipo_Mov ?? "", m.Id))
                .ToListAsync();

            // There is no running balance here, so rows are cut before names are looked up,
            // keeping the 300 newest by Fecha and then Id.
            var recortado = filas.Count > MaxMovimientos;
            filas = filas.OrderByDescending(f => f.Fecha).ThenByDescending(f => f.Id).Take(MaxMovimientos).ToList();

            // porPosicion true means each movement is labelled with its artículo.
            var lista = await ArmarMovimientosAsync(db, filas, porPosicion: true);

            return new MovimientosBuhoDTO
            {
                Codigo = (pos.Codigo ?? c).Trim(),
                Nombre = (pos.Nombre ?? string.Empty).Trim(),
                Desde = desde,
                Movimientos = lista.OrderByDescending(m => m.Momento).ToList(),
                Recortado = recortado,
            };
        }
        catch (Exception ex)
        {
            return FallaInesperada<MovimientosBuhoDTO>(ex, "Movimientos de la posición " + codigo, "leer los movimientos de la posición");
        }
    }

    /// <summary>
    /// El número de comprobante de stock: si son 12 dígitos pegados, los cuatro primeros
    /// van separados por un guion.
    /// </summary>
    private static string? NumeroStock(string? nrocom)
    {
        // A 12-digit number such as 000100002345 becomes 0001-00002345; anything else goes to
        // NumeroParaMostrar.
        var n = (nrocom ?? string.Empty).Trim();
        if (n.Length == 12 && n.All(char.IsDigit))
            return $"{n[..4]}-{n[4..]}";
        return BuhoPedidosService.NumeroParaMostrar(n);
    }

    /// <summary>El nombre del comprobante sin el número de orden que lo encabeza; el código
    /// si queda en blanco.</summary>
    private static string NombreComprobante(string? descri, string compro)
    {
        var nombre = (descri ?? string.Empty).Trim();
        var punto = nombre.IndexOf('.');
        // Drops a leading order number only when the first character is a digit and the dot sits
        // at index 1 or 2: "3. Remito" and "12.Factura" become "Remito" and "Factura".
        if (punto > 0 && punto < 3 && char.IsDigit(nombre[0]))
            nombre = nombre[(punto + 1)..].Trim();

        // A blank description falls back to the trimmed code.
        return nombre.Length > 0 ? nombre : compro.Trim();
    }

    #endregion
    #region Helpers de armado

    /// <summary>El clasificador por código de caso, con los comprobantes de pedido y de stock
    /// cargados de una vez.</summary>
    private async Task<Func<string, string?, string>> ClasificadorAsync(SabioDbContext.SabioDbContext db)
    {
        var pedidos = await ComprobantesPedidoAsync();
        var pedidos1 =  pedidos.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Stock comprobantes are those with Afestk set whose Tabla is MOV_ARTICULOS in any case.
        var comprobantesStock = await (
            from c in db.Comprobantes
            where c.Afestk
            where c.Tabla != null && c.Tabla.ToUpper() == "MOV_ARTICULOS"
            select c.Codigo).AsNoTracking().ToListAsync();

        var stock = comprobantesStock.Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return (casous, observ) =>
        {
            // The checks run in order and the first match wins, so a case in CasosPedidos is
            // "pedidos" even if its Observ carries the app marker.
            var c = casous.Trim().ToUpperInvariant();
            if (CasosPedidos.Contains(c))
                return "pedidos";

            // Los que mueven stock desde la App se reconocen por el texto que manda.
            if (c == "BUHOCONTEO" || observ is not null && observ.Contains("App BuhoPicking: ", StringComparison.Ordinal))
                return "stock";

            // For codes such as "COMPRO-PED", the seven-character prefix is dropped and "PED" is
            // checked first against the pedido codes, then the stock codes; otherwise it is
            // "comprobantes".
            if (c.StartsWith("COMPRO-", StringComparison.Ordinal) || c.StartsWith("CNOCON-", StringComparison.Ordinal))
            {
                var comprobante = c[7..];
                return pedidos1.Contains(comprobante) ? "pedidos" : stock.Contains(comprobante) ? "stock" : "comprobantes";
            }

            // Remaining codes are matched by substring, so any code containing ARTIC, IMAGEN,
            // PRECI or ACTPRE is "articulos".
            return c.Contains("ARTIC") || c.Contains("IMAGEN") || c.Contains("PRECI") || c.Contains("ACTPRE") || c == "ACTUARAPID" ? "articulos" : "otros";
        };
    }

    /// <summary>Los comprobantes de pedido, configurables con PEDPICKING; si no hay ninguno, PED.</summary>
    private async Task<List<string>> ComprobantesPedidoAsync()
    {
        var parametros = await _sistemaConfig.GetParametrosAsync(Alias);
        // A missing PEDPICKING leaves pedPicking null and Lista receives null.
        parametros.TryGetValue("PEDPICKING", out var pedPicking);
        var comprobantePedido = Lista(pedPicking?.Texto1);

        // Falls back to ["PED"] whenever Lista yields no codes.
        return comprobantePedido.Count > 0
            ? comprobantePedido
            :
            [
                "PED"
            ];
    }

    /// <summary>
    /// El cursor de la página: la fecha del último evento y, dentro de ese día, su número.
    /// En blanco empieza por hoy.
    /// </summary>
    private static (DateTime fecha, int numero) LeerCursor(string? cursor)
    {
        // Needs exactly two parts around one dash, so a negative number, with its extra dash, is
        // rejected and the cursor falls back to today.
        var partes = (cursor ?? string.Empty).Split('-');
        if (partes.Length == 2
            && DateTime.TryParseExact(partes[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
            && int.TryParse(partes[1], out var numero))
            return (fecha, numero);

        return (DateTime.Today, int.MaxValue);
    }

    /// <summary>La fecha con la hora del evento; sin hora si no se puede leer.</summary>
    private static (DateTime, bool) Momento(DateTime fecha, string? hora)
    {
        // Parsed with the invariant culture: "14:30" adds 14 h 30 min to the date; blank or
        // unreadable text gives midnight and true.
        if (!TimeSpan.TryParse(hora?.Trim(), CultureInfo.InvariantCulture, out var t))
            return (fecha.Date, true);

        return (fecha.Date + t, false);
    }

    /// <summary>
    /// Lo que sube la App del Pistoleado: el título sale del tipo que figura después de
    /// «App BuhoPicking: », y el detalle de los renglones COMPRO y OBSERV anteriores.
    /// </summary>
    private static (string Titulo, string? Detalle)? GrabacionDeLaApp(string? observ)
    {
        var i = observ?.IndexOf("App BuhoPicking: ", StringComparison.Ordinal) ?? -1;
        if (i < 0)
            return null;

        // Only the lines before the marker are searched for COMPRO: and OBSERV:.
        var renglones = observ![..i].Split('\n').Select(r => r.Trim()).ToList();

        // With text ending "App BuhoPicking: Conteo", the title is "Conteo subido"; an unknown
        // type gives the generic stock title.
        var titulo = observ[(i + "App BuhoPicking: ".Length)..].Trim().ToLowerInvariant() switch
        {
            "pickeo" => "Pickeo subido",
            "reaprovisionamiento" => "Reaprovisionamiento subido",
            "conteo" => "Conteo subido",
            _ => "Movimiento de stock subido",
        };
        // With lines "COMPRO: R1" and "OBSERV: caja" the detail is "R1 · caja"; if neither line
        // has a value, Detalle is null.
        var detalle = string.Join(" · ", new[] { Campo("COMPRO"), Campo("OBSERV") }.Where(x => x is not null));

        return (titulo, detalle.Length == 0 ? null : detalle);

        string? Campo(string nombre)
        {
            // The prefix match is case-sensitive and takes the first matching line.
            var renglon = renglones.FirstOrDefault(r => r.StartsWith(nombre + ":", StringComparison.Ordinal));
            var valor = renglon?[(nombre.Length + 1)..].Trim();
            return string.IsNullOrEmpty(valor) ? null : valor;
        }
    }

    /// <summary>La observación sin lo que viene desde «Version:»; null si queda en blanco.</summary>
    private static string? Limpiar(string? observ)
    {
        if (string.IsNullOrWhiteSpace(observ))
            return null;

        // Everything from the first "Version:" onward is dropped, and text that ends up blank
        // becomes null.
        var i = observ.IndexOf("Version:", StringComparison.Ordinal);
        var texto = (i >= 0 ? observ[..i] : observ).Trim();
        return texto.Length == 0 ? null : texto;
    }

    /// <summary>
    /// Broader than CasosPedidos: it also accepts any CNOCON- code and a fixed set of comprobante
    /// actions, but not COMPRO- codes.
    /// </summary>
    private static bool EsDePedido(string casous)
    {
        var c = casous.Trim().ToUpperInvariant();
        return CasosPedidos.Contains(c) || c.StartsWith("CNOCON-", StringComparison.Ordinal) ||
               (c is "CAMBIDATOS" or "ANULARCOMP" or "RECUPECOMP" or "ELIMCOMPRO" or "DESAPLICAR" or "REGENERCOM");
    }

    /// <summary>
    /// Clasifica un evento por lo que hizo.
    /// </summary>
    private static string TipoEvento(string casous) => casous.Trim().ToUpperInvariant() switch
    {
        "CAMBIA-EST" or "CAMBESTADO" => "estado",
        "PEDAPREPAR" => "preparacion",
        "BUHOPEDIDO" or "BUHOTOMADO" or "BUHODEVUEL" or "BUHOFALTAN" or "BUHOSINSTK" => "app",
        "ENVIARROWA" or "RESULTROWA" or "ENVIARNEO" or "RESULTNEO" => "robot",
        _ => "otro",
    };

    /// <summary>
    /// Expects casos keyed by upper-case code, as NombresCasosAsync builds them.
    /// </summary>
    private static string TituloEvento(string casous, Dictionary<string, string> casos)
    {
        var c = casous.Trim().ToUpperInvariant();

        // Los casos propios tienen título fijo; el resto usa el nombre cargado, salvo que
        // empiece con «Agregado por Sistema», y si no, el código del caso.
        return c switch
        {
            "BUHOTOMADO" => "Lo tomó en Búho",
            "BUHODEVUEL" => "Lo devolvió en Búho",
            "BUHOPEDIDO" => "Terminó de prepararlo en Búho",
            "BUHOFALTAN" => "Faltante en Búho",
            "BUHOSINSTK" => "Sin stock en Búho",
            "BUHOCONTEO" => "Conteo en Búho",
            "PEDAPREPAR" => "Enviado a preparar",
            "CAMBIA-EST" or "CAMBESTADO" => "Cambio de estado",
            _ => casos.TryGetValue(c, out var nombre) && !string.IsNullOrWhiteSpace(nombre)
                 && !nombre.StartsWith("Agregado por Sistema", StringComparison.OrdinalIgnoreCase)
                ? nombre
                : c,
        };
    }

    /// <summary>Los nombres de los casos de uso, por código en mayúsculas.</summary>
    private static async Task<Dictionary<string, string>> NombresCasosAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<string> casos)
    {
        // Codes are trimmed before the query, so matching depends on how Codigo is stored.
        var codigos = casos.Select(c => c.Trim()).Distinct().ToList();
        var filas = await db.Usecase.AsNoTracking()
            .Where(u => codigos.Contains(u.Codigo))
            .Select(u => new { u.Codigo, u.Descri })
            .ToListAsync();

        // Grouping by the upper-cased code keeps the first name and avoids duplicate keys that
        // differ only in case or spacing.
        return filas.GroupBy(u => u.Codigo.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => (g.First().Descri ?? string.Empty).Trim());
    }

    private static async Task<Dictionary<short, string>> NombresAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<short> usuarios)
    {
        var numeros = usuarios.Distinct().ToList();
        var filas = await db.Usuarios.AsNoTracking()
            .Where(u => numeros.Contains(u.Numero))
            .Select(u => new { u.Numero, u.Nombre })
            .ToListAsync();

        // Users not found get no entry; callers then show "Usuario N".
        return filas.ToDictionary(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim());
    }

    /// <summary>
    /// Returns the trimmed name of one user, or null when there is no row.
    /// </summary>
    private static async Task<string?> NombreAsync(SabioDbContext.SabioDbContext db, short usuario) =>
        (await db.Usuarios.AsNoTracking().Where(u => u.Numero == usuario)
            .Select(u => u.Nombre).FirstOrDefaultAsync())?.Trim();

    /// <summary>
    /// One row of V_Mov_Art, with null Cantid and Tipo_Mov already replaced by the caller's
    /// projection.
    /// </summary>
    private sealed record Fila(short Deposi, int Ubicar, DateTime Fecha, string Codart,
        decimal Cantid, string TipoMov, int Id);

    /// <summary>
    /// Los movimientos a mostrar, en el orden de las filas: por artículo cada uno dice su
    /// posición; por posición, su artículo.
    /// </summary>
    private static async Task<List<MovimientoBuhoDTO>> ArmarMovimientosAsync(SabioDbContext.SabioDbContext db, List<Fila> filas, bool porPosicion)
    {
        // Case-insensitive, keyed by trimmed artículo code or by posición number as text,
        // depending on porPosicion.
        var nombres = new Dictionary<string, (string Codigo, string? Nombre)>(StringComparer.OrdinalIgnoreCase);
        if (porPosicion)
        {
            // Null codes are left out of the query.
            var codigos = filas.Select(f => f.Codart).Where(c => c != null).Distinct().ToList();
            foreach (var a in await db.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo))
                         .Select(a => new { a.Codigo, a.Descri }).ToListAsync())
                nombres[a.Codigo.Trim()] = (a.Codigo.Trim(), a.Descri?.Trim());
        }
        else
        {
            var ubicaciones = filas.Select(f => f.Ubicar).Distinct().ToList();
            foreach (var u in await db.Ubicaciones_Art.AsNoTracking().Where(u => ubicaciones.Contains(u.Numero))
                         .Select(u => new { u.Numero, u.Codigo, u.Nombre }).ToListAsync())
                nombres[u.Numero.ToString()] = ((u.Codigo ?? u.Numero.ToString()).Trim(), u.Nombre?.Trim());
        }

        return filas.Select(f =>
        {
            var clave = porPosicion ? (f.Codart ?? string.Empty).Trim() : f.Ubicar.ToString();
            // A key with no match keeps the key itself as Codigo and no Nombre, so every row is
            // still returned.
            var (codigo, nombre) = nombres.TryGetValue(clave, out var n) ? n : (clave, null);
            return new MovimientoBuhoDTO
            {
                Id = f.Id,
                Momento = f.Fecha,
                Tipo = f.TipoMov.Trim(),
                Cantidad = f.Cantid,
                Deposito = f.Deposi,
                Ubicacion = f.Ubicar,
                Codigo = codigo,
                Nombre = nombre,
            };
        }).ToList();
    }
    #endregion

    #region Casos

    /// <summary>Los casos de uso que corresponden a pedidos.</summary>
    private static readonly HashSet<string> CasosPedidos = new(StringComparer.OrdinalIgnoreCase)
    {
        // Cambio de estado, con guion y sin guion.
        "CAMBIA-EST", "CAMBESTADO",

        "PEDAPREPAR", "LIMPIPENDI",

        // robot y pasarela
        "ENVIARNEO", "RESULTNEO", "ENVIARROWA", "RESULTROWA", "CARRITO-B2",

        // App del Pistoleado y pedidos Búho
        "BUHOPEDIDO", "BUHOTOMADO", "BUHODEVUEL", "BUHOFALTAN", "BUHOSINSTK",
    };
    #endregion
}
