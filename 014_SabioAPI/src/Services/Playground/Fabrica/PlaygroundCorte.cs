/*
 * Splits one company database at a cut-off date into two copies, a historical one that keeps
 * everything up to the cut-off and a production one that keeps only what comes after it, running
 * as a resumable long job of named steps. EjecutarPasoAsync dispatches each step and rebuilds the
 * same Datos from the job parameters every time. Each step records markers through ctx.Anotar
 * (fbk, restaurada:*, p_movida, alias_p), so a repeated step skips the work it already finished.
 * The foto step measures balances on the production file while it still holds the full data and
 * saves them as foto.json in the step folder, where LeerFoto reads them for later steps.
 * DescartarAsync undoes the job: it removes the registered bases, the copy files and the step
 * folder.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Corta una base en una fecha y deja dos copias independientes: la histórica, con los saldos al
/// corte, y la producción, limpia para cargarle los saldos iniciales y seguir con el sistema.
/// El orden de los pasos está hecho a propósito: primero se miden los saldos de la base intacta,
/// recién después se borra.
/// </summary>
public sealed partial class PlaygroundCorte : IProcesoLargo
{
    /// <summary>
    /// Keys that Contexto reads from the job's Parametros dictionary.
    /// </summary>
    public const string ParamOrigen = "origen";
    public const string ParamFecha = "fecha";
    public const string ParamReglas = "reglas";
    public const string ParamSeguirSinCuadre = "seguir_sin_cuadre";

    private const short FormaPagoCtaCte = 2;

    private const string ObservSaldoBanco = "Saldo inicial corte";

    public PlaygroundCorte(
        IConfiguration configuracion,
        IConfiguracionEmpresasService empresas,
        IPlaygroundService playground,
        ISabioDbContextFactory dbFactory,
        PlaygroundOperador operador)
    {
        _configuracion = configuracion;
        _empresas = empresas;
        _playground = playground;
        _dbFactory = dbFactory;
        _operador = operador;
    }

    private readonly IConfiguration _configuracion;
    private readonly IConfiguracionEmpresasService _empresas;
    private readonly IPlaygroundService _playground;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly PlaygroundOperador _operador;

    public string Tipo => "corte";

    /// <summary>
    /// Step ids that EjecutarPasoAsync switches on. The order matters because foto must read the
    /// production file before produccion deletes rows from it.
    /// </summary>
    public IReadOnlyList<(string Id, string Nombre)> Pasos { get; } =
    [
        ("diagnostico", "Diagnóstico previo"),
        ("copias", "Foto del origen y dos copias"),
        ("foto", "Saldos y conteos al corte"),
        ("produccion", "Producción: borrar lo anterior"),
        ("saldos", "Saldos iniciales"),
        ("historica", "Histórica: borrar lo posterior"),
        ("cuadre", "Cuadre"),
        ("compactar", "Compactar, registrar y probar"),
    ];

    /// <summary>
    /// Each call rebuilds Datos from scratch, so a step can be retried on its own. An unknown id
    /// throws instead of being skipped.
    /// </summary>
    public async Task EjecutarPasoAsync(string paso, ContextoPaso ctx, CancellationToken ct)
    {
        var datos = Contexto(ctx);
        // The origin's display name is saved on the first step, so later steps keep it after the
        // origin alias is released in UsarOrigenComoProduccionAsync.
        if (ctx.Dato("nombre_origen") == null)
        {
            ctx.Anotar("nombre_origen", datos.Nombre);
        }

        switch (paso)
        {
            case "diagnostico":
                var diag = await DiagnosticarAsync(datos.Origen, datos.Corte, ct, ctx.Trabajo.Id);
                if (!diag.Puede)
                {
                    // A failed diagnosis stops the job with all problem texts joined by spaces.
                    throw new InvalidOperationException(string.Join(" ", diag.Problemas));
                }

                // If no ASIENTOS count comes back, the interpolation prints nothing before the
                // text.
                ctx.Avance(
                    $"{diag.Conteos.FirstOrDefault(x => x.Tabla == "ASIENTOS")?.HastaCorte:N0} asientos van a la histórica",
                    100);
                break;

            case "copias":
                await CopiasAsync(datos, ctx, ct);
                break;

            case "foto":
                await FotoAsync(datos, ctx, ct);
                break;

            case "produccion":
                await ProduccionAsync(datos, ctx, ct);
                break;

            case "saldos":
                await SaldosAsync(datos, ctx, ct);
                break;

            case "historica":
                await HistoricaAsync(datos, ctx, ct);
                break;

            case "cuadre":
                await CuadreAsync(datos, ctx, ct);
                break;

            case "compactar":
                await EjecutarAsync(ctx, datos, ct);
                break;

            default:
                throw new InvalidOperationException($"Paso desconocido: {paso}.");
        }
    }

    /// <summary>
    /// Only bases whose Demo.Trabajo equals this job's id are removed, so an alias now held by
    /// another job is left alone. A failed removal is logged and the loop goes on.
    /// </summary>
    public async Task DescartarAsync(
        PlaygroundTrabajoLargoDTO trabajo,
        IReadOnlyDictionary<string, string> datos,
        CancellationToken ct)
    {
        foreach (var clave in new[] { "alias_p", "alias_h" })
        {
            if (!datos.TryGetValue(clave, out var alias) ||
                _playground.Obtener(alias).Demo is not { } demo ||
                demo.Trabajo != trabajo.Id)
            {
                continue;
            }

            var borrada = await _playground.BorrarAsync(alias, ct);
            if (!borrada.Success)
            {
                Comunes.MyLogger.logger.Warning(
                    "Playground: el corte {Trabajo} no pudo sacar la base {Alias}: {Error}", trabajo.Id, alias,
                    borrada.Error?.Detail);
            }
        }

        var servidor = PlaygroundRutas.Servidor(_configuracion, _empresas, out _);
        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out _);
        // Without a configured server or folder, the file cleanup is skipped silently.
        if (servidor == null || carpeta == null)
        {
            return;
        }

        var oculta = PlaygroundRutas.Trabajo(carpeta);
        foreach (var archivo in new[]
                 {
                     ArchivoCopia(oculta, trabajo.Id, "H"),
                     ArchivoCopia(oculta, trabajo.Id, "P"),
                 })
        {
            if (File.Exists(archivo))
            {
                await PlaygroundFabricaService.BorrarBaseAsync(servidor, archivo);
            }
        }

        var pasos = Path.Combine(oculta, $"corte_{trabajo.Id}");
        if (Directory.Exists(pasos))
        {
            Directory.Delete(pasos, recursive: true);
        }
    }

    /// <summary>
    /// Splits a comma list, trims entries and drops empty ones. For example, " A, B,,C " gives A, B
    /// and C. Null gives an empty array.
    /// </summary>
    private static string[] Codigos(string texto) =>
        (texto ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Turns the job parameters into the step context. A missing origin throws. The date must be
    /// exactly yyyy-MM-dd, and a missing date makes ParseExact fail on the empty string. Inicio is
    /// the day after the cut-off, so a 2023-12-31 cut-off gives 2024-01-01. Missing or empty rules
    /// become an empty dictionary.
    /// </summary>
    private Datos Contexto(ContextoPaso ctx)
    {
        var trabajo = ctx.Trabajo;
        var origen = trabajo.Parametros.GetValueOrDefault(ParamOrigen)
                     ?? throw new InvalidOperationException("Falta la base de origen.");
        var fecha = DateTime.ParseExact(
            trabajo.Parametros.GetValueOrDefault(ParamFecha) ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var reglas = trabajo.Parametros.GetValueOrDefault(ParamReglas) is { Length: > 0 } json
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? []
            : [];

        var servidor = PlaygroundRutas.Servidor(_configuracion, _empresas, out var problema)
                       ?? throw new InvalidOperationException(problema ?? "No hay servidor del Playground.");

        var carpeta = PlaygroundRutas.Carpeta(_configuracion, _empresas, out problema)
                      ?? throw new InvalidOperationException(problema ?? "No hay carpeta de bases.");

        var oculta = PlaygroundRutas.Trabajo(carpeta);
        var salida = Path.Combine(oculta, $"corte_{trabajo.Id}");
        // The per-job step folder is created on every call. CreateDirectory does nothing when the
        // folder already exists.
        Directory.CreateDirectory(salida);

        return new Datos(
            origen,
            ctx.Dato("nombre_origen") ?? NombreOrigen(origen),
            fecha,
            fecha.AddDays(1),
            reglas,
            servidor,
            carpeta,
            oculta,
            salida,
            Path.Combine(salida, "origen.fbk"),
            ArchivoCopia(oculta, trabajo.Id, "H"),
            ArchivoCopia(oculta, trabajo.Id, "P"),
            trabajo.Id);
    }

    /// <summary>
    /// For job id 42 and side H this gives CLI_CORTE_42_H.FDB in the hidden work folder.
    /// </summary>
    private static string ArchivoCopia(string oculta, string id, string lado) =>
        Path.Combine(oculta, $"CLI_CORTE_{id}_{lado}.FDB");

    private async Task CopiasAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        // Whether the origin is an uploaded base marked ParaCortar is decided once. Retries then
        // follow the first decision.
        if (ctx.Dato("p_es_origen") == null)
        {
            ctx.Anotar("p_es_origen", _playground.Obtener(c.Origen).Demo?.ParaCortar ?? false ? "1" : "0");
        }

        var origen = _empresas.ObtenerConfigPorAlias(c.Origen)?.Database;
        // The backup is taken only once per job. A leftover .fbk is deleted first, so a
        // half-written file from an earlier failure is not reused.
        if (ctx.Dato("fbk") == null)
        {
            if (origen == null)
            {
                throw new InvalidOperationException($"La base «{c.Origen}» no está conectada.");
            }

            // Size in whole MB by integer division, so a 1.5 GB file records 1536.
            ctx.Anotar("tamano_origen_mb",
                (new FileInfo(origen).Length / (1024 * 1024)).ToString(CultureInfo.InvariantCulture));
            ctx.Avance("backup del origen (sólo lee la base)", 5);
            if (File.Exists(c.Fbk))
            {
                File.Delete(c.Fbk);
            }

            await PlaygroundFabricaService.RespaldarAsync(c.Servidor, origen, c.Fbk, ct);
            ctx.Anotar("fbk", "1");
            ctx.Bitacora($"Backup del origen: {new FileInfo(c.Fbk).Length / (1024 * 1024):N0} MB.");
        }

        // The historical copy is restored first, with progress at 40, then production at 70. A
        // restaurada marker makes a retry skip a side that is already done.
        foreach (var (lado, archivo, desde) in new[]
                 {
                     ("histórica", c.ArchivoH, 40),
                     ("producción", c.ArchivoP, 70),
                 })
        {
            var clave = $"restaurada:{lado}";
            if (ctx.Dato(clave) != null)
            {
                continue;
            }

            // An eligible uploaded origin is moved to become production instead of being restored.
            // If the move fails, the method returns false and the loop falls through to a normal
            // restore.
            if (lado == "producción" && ctx.Dato("p_es_origen") == "1" &&
                await UsarOrigenComoProduccionAsync(c, ctx, origen, ct))
            {
                continue;
            }

            ctx.Avance($"restore de la {lado}", desde);
            await PlaygroundFabricaService.RestaurarAsync(c.Servidor, c.Fbk, archivo, File.Exists(archivo), false);
            ctx.Anotar(clave, "1");
        }

        ctx.Avance("las dos copias listas", 100);
    }

    /// <summary>
    /// Moves the origin file into the production path. yaMovida detects an earlier attempt that
    /// moved the file but stopped before writing p_movida: the origin is gone and the production
    /// file exists. A failed move resets p_es_origen to "0", so retries restore instead.
    /// </summary>
    private async Task<bool> UsarOrigenComoProduccionAsync(
        Datos c, ContextoPaso ctx, string? origen, CancellationToken ct)
    {
        if (ctx.Dato("p_movida") == null)
        {
            var yaMovida = (origen == null || !File.Exists(origen)) && File.Exists(c.ArchivoP);
            if (!yaMovida)
            {
                if (origen == null)
                {
                    throw new InvalidOperationException($"La base «{c.Origen}» no está conectada.");
                }

                ctx.Avance("la base subida pasa a ser la producción", 70);
                if (File.Exists(c.ArchivoP))
                {
                    // Any production file left from an earlier restore is dropped first, so the
                    // move has a free target path.
                    await PlaygroundFabricaService.BorrarBaseAsync(c.Servidor, c.ArchivoP);
                }

                if (!PlaygroundFabricaService.MoverBase(origen, c.ArchivoP))
                {
                    ctx.Anotar("p_es_origen", "0");
                    return false;
                }

                PlaygroundEstructura.TrasladarSello(origen, c.ArchivoP);
            }

            ctx.Anotar("p_movida", "1");
        }

        // The move is complete here: production is registered under its own alias, then the origin
        // alias is released.
        await RegistrarProduccionAsync(c, ctx, ct);
        await _playground.SoltarBaseAsync(c.Origen, ct);
        (ctx.Trabajo.Resultado ??= new PlaygroundCorteResultadoDTO()).OrigenEsProduccion = true;
        ctx.Bitacora("La base subida pasó a ser la producción (una copia menos).");
        return true;
    }

    /// <summary>
    /// Reads the production file, which is still complete at this point, whether it came from a
    /// restore or from the moved origin. Stock, current accounts and bank balances are taken both
    /// at the cut-off and in total.
    /// </summary>
    private async Task FotoAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        var db = new FirebirdCrudo(c.Servidor, c.ArchivoP);
        var f = PlaygroundCorteBorrado.Fecha(c.Corte);
        var foto = new FotoCorte();

        ctx.Avance("stock al corte", 10);
        foto.StockHastaCorte = await StockAsync(db, f, ct);
        foto.StockTotal = await StockAsync(db, null, ct);

        ctx.Avance("cuentas corrientes al corte", 35);
        // The cut-off date is inclusive (<=) everywhere in this method. Rows dated after it count
        // as Despues.
        foto.CuentasHastaCorte = await CuentasAsync(db, $"WHERE v.FECASI <= '{f}'", ct);
        foto.CuentasTotal = await CuentasAsync(db, "", ct);

        ctx.Avance("libro banco al corte", 60);
        foto.BancosHastaCorte = await BancosAsync(db, $"WHERE a.FECHA <= '{f}'", ct);
        foto.BancosTotal = await BancosAsync(db, "", ct);

        ctx.Avance("conteos", 75);
        foreach (var tabla in PlaygroundCorteBorrado.Cabeceras)
        {
            foto.HastaCorte[tabla] = await db.NumeroAsync($"SELECT COUNT(*) FROM {tabla} WHERE FECHA <= '{f}'", ct);
            foto.Despues[tabla] = await db.NumeroAsync($"SELECT COUNT(*) FROM {tabla} WHERE FECHA > '{f}'", ct);
        }

        foto.HastaCorte["MOVCONTABLES"] = await db.NumeroAsync(
            $"SELECT COUNT(*) FROM MOVCONTABLES x JOIN ASIENTOS a ON a.NUMERO = x.ASIENT WHERE a.FECHA <= '{f}'", ct);
        foto.Despues["MOVCONTABLES"] = await db.NumeroAsync(
            $"SELECT COUNT(*) FROM MOVCONTABLES x JOIN ASIENTOS a ON a.NUMERO = x.ASIENT WHERE a.FECHA > '{f}'", ct);

        // Case-insensitive union of the built-in table rules and the job's own rules. These tables
        // are already handled by the deletion.
        var conRegla = PlaygroundCorteBorrado.Reglas
            .Select(r => r.Item1)
            .Concat(c.Reglas.Keys)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Lists user tables, not views, that have a FECHA column and do not start with PG_. Those
        // without a rule and with rows up to the cut-off are reported in TablasSinRegla with both
        // counts.
        foreach (var tabla in await db.ColumnaAsync(
                     "SELECT TRIM(rf.RDB$RELATION_NAME) FROM RDB$RELATION_FIELDS rf " +
                     "JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME = rf.RDB$RELATION_NAME " +
                     "WHERE TRIM(rf.RDB$FIELD_NAME) = 'FECHA' AND COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0 " +
                     "AND r.RDB$VIEW_BLR IS NULL AND r.RDB$RELATION_NAME NOT STARTING WITH 'PG_'", ct))
        {
            if (conRegla.Contains(tabla))
            {
                continue;
            }

            var antes = await db.NumeroAsync(
                $"SELECT COUNT(*) FROM {FirebirdCrudo.Id(tabla)} WHERE FECHA <= '{f}'", ct);
            if (antes == 0)
            {
                continue;
            }

            var despues = await db.NumeroAsync(
                $"SELECT COUNT(*) FROM {FirebirdCrudo.Id(tabla)} WHERE FECHA > '{f}'", ct);
            foto.TablasSinRegla.Add(
                $"{tabla} (columna FECHA): {antes:N0} filas hasta el corte y {despues:N0} después");
        }

        ctx.Avance("stock para el ajuste inicial", 90);
        // IntentarAsync lets the CREATE pass when the table exists on a retry. The DELETE then
        // empties it, so the INSERT never doubles rows.
        await db.IntentarAsync(
            "CREATE TABLE PG_CORTE_STOCK (DEPOSI SMALLINT, UBICAR INTEGER, CODART VARCHAR(40), CANT NUMERIC(18,4))", ct);
        await db.EjecutarAsync("DELETE FROM PG_CORTE_STOCK", ct);
        // Saves per-deposit, per-location stock at the cut-off for stocked articles, skipping zero
        // sums, for the stock adjustment made during produccion.
        await db.EjecutarAsync(
            "INSERT INTO PG_CORTE_STOCK SELECT v.DEPOSI, v.UBICAR, v.CODART, SUM(v.CANTID) FROM V_MOV_ART v " +
            $"WHERE v.FECHA <= '{f}' AND {ConStock("v.CODART")} GROUP BY v.DEPOSI, v.UBICAR, v.CODART HAVING SUM(v.CANTID) <> 0",
            ct);

        File.WriteAllText(Path.Combine(ctx.Carpeta, "foto.json"), JsonSerializer.Serialize(foto, Json));
        ctx.Avance(
            $"al corte: stock de {foto.StockHastaCorte.Count:N0} artículos, {foto.CuentasHastaCorte.Count:N0} cuentas corrientes " +
            $"y {foto.BancosHastaCorte.Count:N0} cuentas de banco",
            100);
    }

    /// <summary>
    /// Fails with a message that tells the user to repeat the foto step when the saved photo
    /// deserializes to null.
    /// </summary>
    private static FotoCorte LeerFoto(ContextoPaso ctx) =>
        JsonSerializer.Deserialize<FotoCorte>(File.ReadAllText(Path.Combine(ctx.Carpeta, "foto.json")), Json)
        ?? throw new InvalidOperationException(
            "No está la foto del origen: repetí el paso «Saldos y conteos al corte».");

    /// <summary>
    /// With hasta null every movement is summed. Otherwise only movements up to that date count.
    /// Only articles with MUESTK = 1 are included, and zero totals are dropped.
    /// </summary>
    private static async Task<List<FilaStock>> StockAsync(FirebirdCrudo db, string? hasta, CancellationToken ct)
    {
        var filas = await db.FilasAsync(
            "SELECT v.DEPOSI, v.UBICAR, v.CODART, SUM(v.CANTID) FROM V_MOV_ART v WHERE " + ConStock("v.CODART") +
            (hasta == null ? "" : $" AND v.FECHA <= '{hasta}'") +
            " GROUP BY 1, 2, 3 HAVING SUM(v.CANTID) <> 0", ct);

        return filas.Select(r => new FilaStock(r[0], r[1], r[2], Decimal(r[3]))).ToList();
    }

    /// <summary>
    /// Correlated subquery that keeps only rows whose article code exists in ARTICULOS with MUESTK
    /// = 1.
    /// </summary>
    private static string ConStock(string columna) =>
        $"{columna} IN (SELECT ar.CODIGO FROM ARTICULOS ar WHERE ar.CODIGO = {columna} AND ar.MUESTK = 1)";

    /// <summary>
    /// Balances are grouped by account and by the entry's PRESUP value. An account with both kinds
    /// of entries can therefore appear twice. The third column is 1 when any of its account types
    /// has ESDEUD = 1.
    /// </summary>
    private static async Task<List<FilaCuenta>> CuentasAsync(FirebirdCrudo db, string donde, CancellationToken ct)
    {
        var filas = await db.FilasAsync(
            "SELECT v.CTACTE, MAX(v.NOMBRE), COALESCE(MAX(IIF(tc.ESDEUD = 1, 1, 0)), 0), COALESCE(a.PRESUP, 0), SUM(v.TOTAL) " +
            "FROM V_MOVCONTABLES_1 v JOIN CUENTAS cu ON v.CTACTE = cu.NUMINT " +
            "JOIN TIPOCUENTA tc ON cu.TIPO = tc.NUMERO JOIN ASIENTOS a ON v.ASIENT = a.NUMERO " + donde +
            " GROUP BY v.CTACTE, COALESCE(a.PRESUP, 0) HAVING SUM(v.TOTAL) <> 0", ct);

        return filas.Select(r => new FilaCuenta(
                int.Parse(r[0], CultureInfo.InvariantCulture),
                r[1],
                r[2] == "1",
                r[3] == "1" || r[3].Equals("true", StringComparison.OrdinalIgnoreCase),
                Decimal(r[4])))
            .ToList();
    }

    /// <summary>
    /// Movements whose code sign is '+' add and all others subtract. For example, 100 with '+' and
    /// 30 with '-' give 70. Banks with a zero balance are dropped.
    /// </summary>
    private static async Task<List<FilaBanco>> BancosAsync(FirebirdCrudo db, string donde, CancellationToken ct)
    {
        var filas = await db.FilasAsync(
            "SELECT m.NUMERO, SUM(m.MONTO * IIF(TRIM(co.SIGNO) = '+', 1, -1)) FROM MOVBANCOS m " +
            "JOIN ASIENTOS a ON a.NUMERO = m.ASIENT JOIN CODBANCOS co ON co.NUMERO = m.TIPMOV " + donde +
            " GROUP BY m.NUMERO HAVING SUM(m.MONTO * IIF(TRIM(co.SIGNO) = '+', 1, -1)) <> 0", ct);

        return filas.Select(r => new FilaBanco(short.Parse(r[0], CultureInfo.InvariantCulture), Decimal(r[1])))
            .ToList();
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture. Text that neither can parse
    /// becomes 0.
    /// </summary>
    private static decimal Decimal(string texto)
    {
        if (decimal.TryParse(texto, NumberStyles.Any, CultureInfo.CurrentCulture, out var valor))
        {
            return valor;
        }

        return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out valor) ? valor : 0m;
    }

    /// <summary>
    /// Deletes everything up to the cut-off, passing the stock adjustment as a callback for the
    /// deletion to run. It then opens accounting and VAT dates from Inicio to 36 months past today.
    /// </summary>
    private async Task ProduccionAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        var db = new FirebirdCrudo(c.Servidor, c.ArchivoP);
        var avisos = await PlaygroundCorteBorrado.BorrarAsync(
            db, false, c.Corte, c.Reglas, ctx, () => AjusteDeStockAsync(db, c, ctx, ct), ct);
        Avisar(ctx, avisos);

        await db.EjecutarAsync(
            $"UPDATE PARAMETROS SET FECHA1 = '{PlaygroundCorteBorrado.Fecha(c.Inicio)}', " +
            $"FECHA2 = '{PlaygroundCorteBorrado.Fecha(DateTime.Today.AddMonths(36))}' " +
            "WHERE CODIGO IN ('FECASIENTO', 'FECIVA')", ct);

        // Strips the BLOQUEARFPAS, BLOQUEARFFUT and PTOVTA flags from each balance voucher code.
        // The inner REPLACE covers the form with a trailing semicolon, and the outer one covers a
        // final flag without it.
        foreach (var codigo in await CodigosDeSaldoAsync(db, ct))
        {
            foreach (var marca in new[] { "BLOQUEARFPAS", "BLOQUEARFFUT", "PTOVTA" })
            {
                await db.IntentarAsync(
                    $"UPDATE COMPROBANTES SET COMPOR = REPLACE(REPLACE(COMPOR, '{marca}=SI;', ''), '{marca}=SI', '') " +
                    $"WHERE TRIM(CODIGO) = {FirebirdCrudo.Literal(codigo)}", ct);
            }
        }

        // The stock table from foto is no longer needed once the adjustment has run.
        await db.IntentarAsync("DROP TABLE PG_CORTE_STOCK", ct);
        await RegistrarProduccionAsync(c, ctx, ct);

        var asientos = await db.NumeroAsync("SELECT COUNT(*) FROM ASIENTOS", ct);
        ctx.Avance(
            $"quedaron {asientos:N0} asientos posteriores al corte; lista para los saldos ({ctx.Dato("alias_p")})",
            100);
    }

    /// <summary>
    /// Runs at most once per job, because a stored alias_p ends it early. This also keeps the
    /// moved-origin path and the produccion step from both registering the base. For Inicio
    /// 2024-01-01 the name ends in "producción desde 01/01/2024".
    /// </summary>
    private async Task RegistrarProduccionAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        if (ctx.Dato("alias_p") != null)
        {
            return;
        }

        var nombre = $"{c.Nombre} producción desde {c.Inicio:dd/MM/yyyy}";
        var (alias, _, error) = await _playground.ReservarBaseAsync(nombre, ct);
        if (alias == null)
        {
            throw new InvalidOperationException(error ?? "No se pudo reservar el alias de la producción.");
        }

        var demo = await _playground.RegistrarBaseAsync(
                       alias, nombre, c.ArchivoP, "corte", c.Nombre, c.Id, "produccion", ctx.Trabajo.Creador, ct)
                   ?? throw new InvalidOperationException("No se pudo registrar la producción.");
        ctx.Anotar("alias_p", demo.Alias);
    }

    /// <summary>
    /// Deletes everything after the cut-off and passes no stock callback. It then sets both
    /// accounting and VAT dates to the cut-off, so the historical base only accepts that date.
    /// </summary>
    private async Task HistoricaAsync(Datos c, ContextoPaso ctx, CancellationToken ct)
    {
        var db = new FirebirdCrudo(c.Servidor, c.ArchivoH);
        var avisos = await PlaygroundCorteBorrado.BorrarAsync(db, true, c.Corte, c.Reglas, ctx, null, ct);
        Avisar(ctx, avisos);

        var f = PlaygroundCorteBorrado.Fecha(c.Corte);
        await db.EjecutarAsync(
            $"UPDATE PARAMETROS SET FECHA1 = '{f}', FECHA2 = '{f}' WHERE CODIGO IN ('FECASIENTO', 'FECIVA')", ct);

        var asientos = await db.NumeroAsync("SELECT COUNT(*) FROM ASIENTOS", ct);
        ctx.Avance(
            $"quedaron {asientos:N0} asientos hasta el corte; contabilidad e IVA cerrados al {c.Corte:dd/MM/yyyy}",
            100);
    }
}
