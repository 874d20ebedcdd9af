using SabioAPI.GlobalUsings;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.Playground;
using SabioAPI.Interfaces;
using Comunes;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Serilog;

namespace SabioAPI.Services.Playground;

/// <summary>
/// La <b>base de trabajo</b> de una demo — el diario SQL y los <b>puntos de
/// restauración</b>, sobre <b>la misma base del Playground</b>. Acá, en el borde,
/// donde el error es un texto para leer y no una excepción, se interpreta la
/// respuesta de la Consola SQL: qué sentencias anduvieron, cuántas filas movieron,
/// cuál se cayó; y los archivos con su política — cuáles se guardan (los puntos),
/// cómo se conservan (los <c>.fbk</c> en la carpeta de la demo, al lado de su
/// <c>.FDB</c>), qué se le entrega a quien evalúa (el script final, las mismas
/// sentencias en el mismo orden, cerrado con un <c>COMMIT</c>) y cuándo se borra
/// (lo que se deshizo volviendo a un punto no se entrega, y a cada demo se le
/// guardan hasta diez puntos).
/// Las entradas «volvió al punto» marcan las alternativas perdidas: no son
/// sentencias vigentes.
/// </summary>
public sealed class PlaygroundBaseDeTrabajo
{
/// <summary>
/// Tope de puntos de restauración que se guardan por cada demo.
/// </summary>
private const int MaxPuntos = 10;

    /// <summary>
    /// Palabra fija con la que arranca el nombre de toda base del Playground:
    /// sólo sobre esas bases se trabaja acá.
    /// </summary>
    private const string PrefijoBase = "PLAY_";

    static readonly ConcurrentDictionary<string, SemaphoreSlim> Candados = new(StringComparer.OrdinalIgnoreCase);

    private IPlaygroundService _playground;

    private ISqlConsoleService _consola;

    private ISqlCatalogService _catalogo;

    private Microsoft.Extensions.Configuration.IConfiguration _configuracion;

    private IConfiguracionEmpresasService _empresas;

    public PlaygroundBaseDeTrabajo(IPlaygroundService playground, ISqlConsoleService consola, ISqlCatalogService catalogo,
        Microsoft.Extensions.Configuration.IConfiguration configuracion, IConfiguracionEmpresasService empresas)
    {
        _playground = playground;
        _consola = consola;
        _catalogo = catalogo;
        _configuracion = configuracion;
        _empresas = empresas;
    }

    /// <summary>
    /// Ejecuta un bloque de sentencias contra la base de una demo. Siempre corre
    /// primero en seco; con <paramref name="aplicar"/> falso, o si alguna falla,
    /// devuelve sólo eso. Con verdadero, primero saca un <b>punto de
    /// restauración</b>, recién después ejecuta de verdad y anota cada sentencia
    /// que anduvo en el diario.
    /// </summary>
    public async Task<ResultadoSqlDeTrabajo> EjecutarAsync(string alias, IReadOnlyList<string> sentencias,
        bool aplicar, string motivo, string usuario, CancellationToken ct)
    {
        var (demo, fdb, error) = BaseDeTrabajo(alias);
        if (error != null)
            return ResultadoSqlDeTrabajo.Fallo(error);
        // Trailing semicolons and blanks are removed so the same text goes to the console and the
        // journal; blank entries are dropped, and an empty result is rejected below.
        var limpias = sentencias.Select(s => s.Trim().TrimEnd(';').Trim()).Where(s => s.Length > 0).ToList();
        if (limpias.Count == 0)
            return ResultadoSqlDeTrabajo.Fallo("No vino ninguna sentencia.");

        // One semaphore per alias, case-insensitive, serializes every change to the same demo:
        // run, mark, restore and hand-over. Entries are never removed from the dictionary.
        var candado = Candados.GetOrAdd(demo.Alias, _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync(ct);
        try
        {
            // The dry run goes first without StopOnError, so every failing statement is reported,
            // not just the first one.
            var prueba = await _consola.EjecutarAsync(Pedido(demo.Alias, limpias, dryRun: true), ct);
            var resultados = Resultados(prueba, limpias);
            // Un dry-run no se confirma: sólo reporta.
            if (!aplicar || resultados.Any(r => !r.Ok))
                return new ResultadoSqlDeTrabajo(resultados.All(r => r.Ok), false, resultados);

            // The point is taken only after the dry run passed and before the real run, so a
            // failing block leaves no new point. If this backup throws, nothing is applied and the
            // journal is untouched.
            var punto = await MarcarSinCandadoAsync(demo.Alias, fdb, "antes de: " + (motivo ?? limpias[0]), usuario, ct);
            var aplicada = await _consola.EjecutarAsync(Pedido(demo.Alias, limpias, dryRun: false), ct);
            resultados = Resultados(aplicada, limpias);
            // Anotar keeps only the statements that succeeded, and all of them carry this point's
            // id.
            Anotar(demo.Alias, resultados, motivo, usuario, punto.Id);
            return new ResultadoSqlDeTrabajo(resultados.All(r => r.Ok), true, resultados, punto);
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>
    /// Saca un <b>punto de restauración</b> con el nombre de <paramref name="etiqueta"/>.
    /// </summary>
    public async Task<(PuntoDeRestauracion? Punto, string? Error)> MarcarAsync(string alias, string etiqueta,
        string usuario, CancellationToken ct)
    {
        var (demo, fdb, error) = BaseDeTrabajo(alias);
        if (error != null)
            return (null, error);
        var candado = Candados.GetOrAdd(demo.Alias, _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync(ct);
        try
        {
            return (await MarcarSinCandadoAsync(demo.Alias, fdb, etiqueta, usuario, ct), null);
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>Los puntos de restauración de una demo, del más reciente al más viejo.</summary>
    public IReadOnlyList<PuntoDeRestauracion> Puntos(string alias)
    {
        var (demo, fdb, error) = BaseDeTrabajo(alias);
        return error == null
            ? LeerPuntos(CarpetaPuntos(fdb, demo.Alias)).OrderByDescending(p => p.Fecha).ToList()
            : new List<PuntoDeRestauracion>();
    }

    /// <summary>
    /// Vuelve la base a un punto de restauración: restaura el <c>.fbk</c> en un
    /// archivo nuevo, le cambia la base a la demo y le avisa al catálogo SQL que
    /// la invalide. <paramref name="id"/> vacío significa «el último» (el más
    /// reciente).
    /// </summary>
    public async Task<(PuntoDeRestauracion? Punto, string? Error)> VolverAsync(string alias, string id,
        string usuario, CancellationToken ct)
    {
        var (demo, fdb, error) = BaseDeTrabajo(alias);
        if (error != null)
            return (null, error);
        var carpeta = CarpetaPuntos(fdb, demo.Alias);
        var puntos = LeerPuntos(carpeta);
        var punto = string.IsNullOrWhiteSpace(id)
            ? puntos.MaxBy(p => p.Fecha)
            : puntos.FirstOrDefault(p => string.Equals(p.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
        if (punto == null)
            return (null, puntos.Count == 0
                ? "La demo no tiene puntos de restauración."
                : $"No hay un punto «{id}».");
        var servidor = PlaygroundRutas.Servidor(_configuracion, _empresas, out var errorServidor);
        if (servidor == null)
            return (null, errorServidor);

        // El .FDB en uso nunca se reutiliza para una restauración: la base se
        // restaura en un archivo NUEVO y se cambia la configuración de la demo.
        // Restaurar sobre el mismo archivo exigiría apagar la base y cortaría a
        // quien esté conectado.
        var candado = Candados.GetOrAdd(demo.Alias, _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync(ct);
        // The name carries the time to the second, so each restore writes a new file next to the
        // current .FDB. Options = Create is used for this new file.
        var nueva = Path.Combine(Path.GetDirectoryName(fdb)!,
            $"{PrefijoBase}{demo.Alias.ToUpperInvariant()}_{DateTime.Now:yyyyMMddHHmmss}.FDB");
        try
        {
            var restore = new FbRestore(Cadena(servidor, nueva)) { Verbose = true, Options = FbRestoreFlags.Create };
            restore.BackupFiles.Add(new FbBackupFile(Path.Combine(carpeta, punto.Id + ".fbk"), null));
            restore.ServiceOutput += (_, _) => { };
            await restore.ExecuteAsync(ct);

            // The demo is switched only after the restore finished; if the switch fails, the new
            // file is left behind and the demo keeps its previous base.
            var cambio = await _playground.CambiarBaseAsync(demo.Alias, nueva, ct);
            if (cambio != null)
                return (null, cambio);
            // The catalog is invalidated only after a successful switch, so it never sees the new
            // base before the demo points to it.
            _catalogo.Invalidar(demo.Alias);
            // This marker line is what Vigentes reads to discard the undone statements; its text
            // and its Punto value must stay in step with that method.
            Anotar(demo.Alias, [new SentenciaDeTrabajo($"-- volvió al punto {punto.Id} ({punto.Etiqueta})", true, 0)],
                "volver a un punto de restauración", usuario, punto.Id);
            return (punto, null);
        }
        catch (FbException e)
        {
            // Only the first line of the Firebird message is kept, so the error reads as one
            // sentence.
            return (null, "No se pudo restaurar el punto: " + e.Message.Split('\n')[0] + ".");
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>
    /// Le arma a quien evalúa un <b>backup</b> de la base de trabajo como está
    /// ahora mismo, para que pruebe con sus propias manos. El archivo queda en
    /// la carpeta de los puntos con el prefijo <c>entrega-</c>; el nombre lleva
    /// el alias y la fecha.
    /// </summary>
    public async Task<(string? Archivo, string? Nombre, long Bytes, string? Error)> ArmarEntregaAsync(string alias,
        CancellationToken ct)
    {
        var (demo, fdb, error) = BaseDeTrabajo(alias);
        if (error != null)
            return (null, null, 0, error);
        var servidor = PlaygroundRutas.Servidor(_configuracion, _empresas, out var errorServidor);
        if (servidor == null)
            return (null, null, 0, errorServidor);

        var candado = Candados.GetOrAdd(demo.Alias, _ => new SemaphoreSlim(1, 1));
        await candado.WaitAsync(ct);
        try
        {
            var carpeta = CarpetaPuntos(fdb, demo.Alias);
            Directory.CreateDirectory(carpeta);
            var nombre = $"{demo.Alias.ToUpperInvariant()}_{DateTime.Now:yyyyMMdd-HHmm}.fbk";
            var archivo = Path.Combine(carpeta, "entrega-" + nombre);
            var backup = new FbBackup(Cadena(servidor, fdb)) { Verbose = true, Options = FbBackupFlags.IgnoreLimbo };
            backup.BackupFiles.Add(new FbBackupFile(archivo, null));
            backup.ServiceOutput += (_, _) => { };
            await backup.ExecuteAsync(ct);
            return (archivo, nombre, File.Exists(archivo) ? new FileInfo(archivo).Length : 0L, null);
        }
        catch (FbException e)
        {
            return (null, null, 0, "No se pudo armar el backup: " + e.Message.Split('\n')[0] + ".");
        }
        finally
        {
            candado.Release();
        }
    }

    /// <summary>
    /// El bloque SQL listo para mandarle a quien evalúa a probar. Las sentencias
    /// entran como las escribiste, en el orden en que anduvieron; sólo lo que
    /// sigue vigente (lo que se deshizo volviendo a un punto no se entrega).
    /// </summary>
    public (string Archivo, string Contenido, int Sentencias)? ScriptFinal(string alias)
    {
        var (demo, _, error) = BaseDeTrabajo(alias);
        if (error != null)
            return null;
        // int.MaxValue reads the whole journal, since a restore marker can discard entries from
        // any earlier point.
        var diario = Vigentes(Diario(demo.Alias, int.MaxValue));
        if (diario.Count == 0)
            return null;

        var sb = new StringBuilder();
        sb.AppendLine($"-- Script generado desde la base de trabajo «{demo.Alias}» ({demo.Nombre}), {DateTime.Now:dd/MM/yyyy HH:mm}.");
        sb.AppendLine($"-- {Cantidad(diario.Count, "sentencia", "sentencias")}, en el orden en que se aplicaron allá (lo que se deshizo con un punto de");
        sb.AppendLine("-- restauración no está). Antes de correrlo en producción: un backup, y correrlo en una transacción (la Consola");
        sb.AppendLine("-- SQL en modo transacción manual, o isql sin autocommit) comparando las filas de cada sentencia con las de acá.");
        sb.AppendLine("-- Si alguna toca otra cantidad de filas, deshacé (ROLLBACK) y revisá antes de confirmar.");
        for (var i = 0; i < diario.Count; i++)
        {
            var s = diario[i];
            sb.AppendLine();
            sb.AppendLine($"-- {i + 1}) {s.Fecha:dd/MM HH:mm} · {s.Usuario} · {Cantidad(s.Filas, "fila", "filas")} en la base de trabajo{(string.IsNullOrWhiteSpace(s.Motivo) ? "" : " · " + s.Motivo.ReplaceLineEndings(" "))}");
            // Each statement ends with exactly one semicolon whatever the journal holds, and the
            // block is closed with a single COMMIT.
            sb.Append(s.Sentencia.TrimEnd().TrimEnd(';')).AppendLine(";");
        }
        sb.AppendLine();
        sb.AppendLine("COMMIT;");
        return ($"{demo.Alias.ToLowerInvariant()}-{DateTime.Now:yyyyMMdd-HHmm}.sql", sb.ToString(), diario.Count);
    }

    static string Cantidad(int n, string singular, string plural) =>
        $"{n} {(n == 1 ? singular : plural)}";

    /// <summary>Lo que sigue vigente del diario: las entradas «volvió al punto N» descartan lo anotado desde ese punto.</summary>
    static List<EntradaDiarioDeTrabajo> Vigentes(IReadOnlyList<EntradaDiarioDeTrabajo> diario)
    {
        var vigentes = new List<EntradaDiarioDeTrabajo>();
        var todas = new List<EntradaDiarioDeTrabajo>();
        foreach (var entrada in diario)
        {
            // Only the marker written by VolverAsync starts with this exact text; any other entry
            // is a statement that still counts, kept in journal order.
            if (!entrada.Sentencia.StartsWith("-- volvió al punto ", StringComparison.Ordinal))
            {
                vigentes.Add(entrada);
                todas.Add(entrada);
                continue;
            }
            // The point id is its creation time to the second, so parsing it back gives the
            // instant the point was taken; the restore brings back exactly what was in effect at
            // that instant, worked out from the journal logged before it. An id that does not
            // parse leaves the list untouched.
            if (DateTime.TryParseExact(entrada.Punto, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var marcado))
                vigentes = Vigentes(todas.Where(v => v.Fecha < marcado).ToList());
            todas.Add(entrada);
        }
        return vigentes;
    }

    /// <summary>Las últimas <paramref name="max"/> entradas del diario de sentencias de la demo.</summary>
    public IReadOnlyList<EntradaDiarioDeTrabajo> Diario(string alias, int max)
    {
        var (demo, _, error) = BaseDeTrabajo(alias);
        if (error != null)
            return Array.Empty<EntradaDiarioDeTrabajo>();
        var archivo = ArchivoDiario(demo.Alias);
        if (!File.Exists(archivo))
            return Array.Empty<EntradaDiarioDeTrabajo>();
        return File.ReadLines(archivo)
            .Select(l => {
                // An unreadable line is skipped instead of failing the whole read.
                try { return JsonSerializer.Deserialize<EntradaDiarioDeTrabajo>(l); } catch (JsonException) { return null; }
            })
            .OfType<EntradaDiarioDeTrabajo>()
            .TakeLast(Math.Max(1, max))
            .ToList();
    }

    /// <summary>
    /// La base <b>del Playground</b> de una demo: el <c>Database</c> de la
    /// configuración de la empresa de la demo, con el nombre arrancando con
    /// <c>PLAY_</c>. Eso es lo que separa a la base de trabajo del ERP vivo y de
    /// cualquier otra: esto sólo anda sobre lo que clonó el Playground.
    /// </summary>
    (PlaygroundDemoDTO? Demo, string? Fdb, string? Error) BaseDeTrabajo(string alias)
    {
        var (demo, error) = PlaygroundResolverDemo.Resolver(_playground, alias);
        if (demo == null)
            return (null, null, error);
        // A demo still being created has no base to work on yet.
        if (!demo.Lista)
            return (null, null, "La demo todavía no está conectada (se está creando): esperala con playground_esperar.");
        var puntero = _empresas.ObtenerConfigPorAlias(demo.Alias)?.Database?.Trim();
        // Only a file name starting with PLAY_ is accepted; a missing Database or any other name
        // is rejected before any backup, restore or SQL runs.
        if (string.IsNullOrWhiteSpace(puntero) || !Path.GetFileName(puntero).StartsWith(PrefijoBase, StringComparison.OrdinalIgnoreCase))
            return (null, null,
                $"La base de «{demo.Alias}» no es una base del Playground: acá sólo se trabaja sobre demos y copias.");
        return (demo, puntero, null);
    }

    /// <summary>
    /// Copia de la base viva + registro del punto. Asume el candado ya tomado.
    /// Se guardan los <see cref="MaxPuntos"/> más recientes; los <c>.fbk</c> de
    /// los que sobran se borran.
    /// </summary>
    async Task<PuntoDeRestauracion> MarcarSinCandadoAsync(string alias, string fdb, string etiqueta, string usuario, CancellationToken ct)
    {
        var servidor = PlaygroundRutas.Servidor(_configuracion, _empresas, out var error)
            ?? throw new InvalidOperationException(error ?? "Sin servidor de demos.");
        var carpeta = CarpetaPuntos(fdb, alias);
        Directory.CreateDirectory(carpeta);
        // The id has one-second resolution, so two points in the same second share a name; the
        // later backup overwrites the .fbk and the Where below drops the older record.
        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var fbk = Path.Combine(carpeta, id + ".fbk");

        var backup = new FbBackup(Cadena(servidor, fdb)) { Verbose = true, Options = FbBackupFlags.IgnoreLimbo };
        backup.BackupFiles.Add(new FbBackupFile(fbk, null));
        backup.ServiceOutput += (_, _) => { };
        await backup.ExecuteAsync(ct);

        // Labels longer than 160 characters are cut and end with an ellipsis, so a long motive or
        // first statement never bloats the record.
        var etiquetaCorta = etiqueta.Length > 160 ? etiqueta[..160] + "…" : etiqueta;
        var punto = new PuntoDeRestauracion(id, etiquetaCorta, DateTime.Now, File.Exists(fbk) ? new FileInfo(fbk).Length : 0L, usuario);
        // Newest first, so Skip(MaxPuntos) picks the oldest; with eleven points, only the
        // eleventh's .fbk is deleted and the record keeps ten.
        var todos = LeerPuntos(carpeta).Where(p => p.Id != id).Append(punto).OrderByDescending(p => p.Fecha).ToList();
        foreach (var viejo in todos.Skip(MaxPuntos))
            try { File.Delete(Path.Combine(carpeta, viejo.Id + ".fbk")); } catch (Exception e) { MyLogger.logger.Warning(e, "Playground: no se pudo borrar el punto viejo {Punto}", viejo.Id); }
        File.WriteAllText(Path.Combine(carpeta, "puntos.json"), JsonSerializer.Serialize(todos.Take(MaxPuntos).ToList()));
        return punto;
    }

    /// <summary>El pedido de la Consola SQL para el bloque: una entrada por sentencia; al aplicar, para en la primera que falle.</summary>
    static SqlExecRequestDTO Pedido(string alias, IReadOnlyList<string> sentencias, bool dryRun) => new()
    {
        Alias = alias,
        Statements = sentencias.Select(s => new SqlStatementDTO { Sql = s }).ToList(),
        DryRun = dryRun,
        StopOnError = !dryRun,
        MaxRows = 20
    };

    /// <summary>
    /// Qué sentencia movió cada cosa. Con una respuesta sin resultados por
    /// sentencia, se le atribuye a la primera.
    /// </summary>
    static List<SentenciaDeTrabajo> Resultados(SqlExecResponseDTO respuesta, IReadOnlyList<string> sentencias)
    {
        // A response with no per-statement results is treated as one result, so a single-result
        // answer is still attributed to the first statement.
        var resultados = respuesta.Results.Count > 0 ? respuesta.Results : new List<SqlExecResponseDTO> { respuesta };
        return resultados.Select((r, i) =>
        {
            // A result whose StatementIndex is out of range falls back to its position, clamped to
            // the last statement; with three statements and a fifth result, i = 4 maps to index 2.
            var indice = (r.StatementIndex >= 0 && r.StatementIndex < sentencias.Count) ? r.StatementIndex : Math.Min(i, sentencias.Count - 1);
            return new SentenciaDeTrabajo(sentencias[indice], r.Success, r.RowsAffected, r.Success ? null : r.Error?.Detail ?? r.Error?.ErrorTitle ?? "falló");
        }).ToList();
    }

    /// <summary>El registro se cuenta en el diario; que no pueda echar abajo la operación.</summary>
    static void Anotar(string alias, IEnumerable<SentenciaDeTrabajo> sentencias, string motivo, string usuario, string punto)
    {
        try
        {
            var archivo = ArchivoDiario(alias);
            Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
            var lineas = sentencias.Where(s => s.Ok)
                .Select(s => JsonSerializer.Serialize(new EntradaDiarioDeTrabajo(DateTime.Now, usuario, s.Sentencia, s.Filas, motivo, punto)));
            File.AppendAllLines(archivo, lineas);
        }
        catch (Exception e)
        {
            MyLogger.logger.Warning(e, "Playground: no se pudo anotar el diario de {Alias}", alias);
        }
    }

    static List<PuntoDeRestauracion> LeerPuntos(string carpeta)
    {
        var libro = Path.Combine(carpeta, "puntos.json");
        if (!File.Exists(libro))
            return new List<PuntoDeRestauracion>();
        try
        {
            return (JsonSerializer.Deserialize<List<PuntoDeRestauracion>>(File.ReadAllText(libro)) ?? new())
                .Where(p => File.Exists(Path.Combine(carpeta, p.Id + ".fbk"))).ToList();
        }
        catch (JsonException)
        {
            return new List<PuntoDeRestauracion>();
        }
    }

    /// <summary>Los .fbk viven al lado de la base de la demo, en <c>puntos\{alias}</c>.</summary>
    static string CarpetaPuntos(string fdb, string alias) =>
        Path.Combine(Path.GetDirectoryName(fdb)!, "puntos", alias.Trim().ToLowerInvariant());

    /// <summary>Diario de SQL de la demo: <c>{alias}\diario-sql.jsonl</c> (el alias, ya normalizado).</summary>
    static string ArchivoDiario(string alias) => Path.Combine(PlaygroundRutas.Archivos, alias.Trim().ToLowerInvariant(), "diario-sql.jsonl");

    /// <summary>
    /// Pooling is off, so each backup or restore uses its own connection and none is kept open
    /// afterwards.
    /// </summary>
    static string Cadena(EmpresaConfig servidor, string archivo) => new FbConnectionStringBuilder
    {
        DataSource = servidor.Server,
        Port = servidor.Port,
        UserID = servidor.User,
        Password = servidor.Pass,
        Database = archivo,
        Charset = "ISO8859_1",  // que backup y restore conserven tildes y ñ de los datos
        Pooling = false
    }.ToString();
}
