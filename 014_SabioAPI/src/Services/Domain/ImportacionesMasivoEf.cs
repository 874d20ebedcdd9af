using Comunes;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using OfficeOpenXml;
using QuataTia.DTOs.Importaciones;
using SabioDbContext;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Xml;

namespace SabioAPI.Services.Domain;

/// <summary>Importador masivo: lee el archivo, lo limpia e inserta en TEMP con la base
/// del programa con el que esta conectada la API.</summary>
internal static class ImportacionesMasivoEf
{
    /// <summary>Lo que no es letra, número, espacio o puntuación humana. Se reemplaza por
    /// espacio en vez de borrar, para no unir dos palabras.</summary>
    private const string PatronLimpieza = @"[^a-zA-Z0-9<>\-_. ,; /&%$#+*() ]";

    /// <summary>Tope de filas por bloque de INSERT que se manda a Firebird en un
    /// EXECUTE BLOCK. Cada fila es un INSERT.</summary>
    private const int FilasPorBloque = 250;

    /// <summary>Tope de filas por lote en el protocolo batch de Firebird 4+ y por lote de
    /// COPY en Postgres.</summary>
    private const int FilasPorBatch = 2000;

    /// <summary>Tamaño del buffer del comando batch de Firebird.</summary>
    private const int BufferBatch = 64 * 1024 * 1024;

    /// <summary>Lo que entra en la cola del lector: cuánto se adelanta a leer mientras se
    /// escribe. Acotado para no meter el archivo entero en memoria.</summary>
    private const int FilasEnCola = 20000;

    /// <summary>Las primeras filas de TEMP que se devuelven para la grilla de vista previa.
    /// Cualquiera que sea el tamaño del archivo, el resultado es chico.</summary>
    private const int TopeGrillaTemp = 5000;

    /// <summary>Columnas de TEMP que se muestran en la grilla de la vista previa: FILA más
    /// las 15 primeras COL.</summary>
    private const int ColumnasGrillaTemp = 15;

    /// <summary>Cantidad de columnas COL de TEMP.</summary>
    private const int ColumnasTemp = 30;

    /// <summary>
    /// Crea TEMP si no existe, en Firebird o en Postgres. COL1 admite 4096 caracteres;
    /// COL2..30 siguen en VARCHAR(256).
    /// </summary>
    public static async Task AsegurarTempAsync(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
    {
        // Postgres gets its whole definition in one statement, so it returns before the Firebird
        // steps that create TEMP and then add missing columns.
        if (db.Database.GetDbConnection() is NpgsqlConnection)
        {
            await db.Database.ExecuteSqlRawAsync(SqlTempPostgres, cancellationToken);
            return;
        }

        // This must run before SqlTempCompletar, because that block assumes TEMP already exists.
        await db.Database.ExecuteSqlRawAsync(SqlTempCreate, cancellationToken);

        // Si TEMP ya existía con menos columnas, se completan las que falten hasta COL30.
        try
        {
            await db.Database.ExecuteSqlRawAsync(SqlTempCompletar, cancellationToken);
        }
        catch (FbException ex)
        {
            // A failure to add columns is only logged. The import goes on with whatever columns
            // TEMP has, and LargosTempAsync later reports that narrower width.
            MyLogger.logger.Warning(ex, "Importaciones: no se pudieron completar las columnas de TEMP hasta COL30.");
        }
    }

    /// <summary>Lee el archivo y deja las filas en TEMP, todo dentro de una transacción.</summary>
    public static async Task<CargaTemp> CargarTempAsync(
        SabioDbContext.SabioDbContext db, DbConnection conn, short tiprep, string path, string separa,
        Func<int, int, Task>? progreso = null, int tope = 0, CancellationToken cancellationToken = default)
    {

        // Los largos de TEMP se leen y se validan en este proceso: la base valida de
        // todos modos, pero asi el importador le cuenta al usuario que eso paso.
        var largos = await LargosTempAsync(conn, cancellationToken);

        // TEMP es la tabla del último import: se vacía con DELETE antes de cargar.
        await db.Temp.ExecuteDeleteAsync(cancellationToken);

        var tx = await conn.BeginTransactionAsync(cancellationToken);
        try
        {
            // El lector corre aparte y adelanta la lectura y la limpieza mientras este hilo
            // escribe: cola acotada, para que el archivo no quede entero en memoria.
            using var corte = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // With FullMode Wait, the reader blocks when 20000 rows are queued. That keeps memory
            // bounded, but the reader can only be released by reading more rows or by cancelling
            // the token.
            var canal = Channel.CreateBounded<string[]>(new BoundedChannelOptions(FilasEnCola)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });

            // The reader gets the linked token, so corte.Cancel() stops it even when the caller's
            // token is never cancelled.
            var lector = Task.Run(() => LeerArchivoAsync(tiprep, path, separa, canal.Writer, corte.Token), corte.Token);

            try
            {
                // The writer type follows the connection type, and the transaction is cast to
                // match. Both must come from the same provider.
                var escritor = conn is FbConnection fb
                    ? (IEscritorTemp)new EscritorTemp(fb, (FbTransaction)tx, largos, VersionMayor(fb.ServerVersion), progreso)
                    : new EscritorTempPostgres((NpgsqlConnection)conn, (NpgsqlTransaction)tx, largos, progreso);
                try
                {
                    // El tope acota la carga a una muestra de filas: al cumplirse se deja
                    // de leer y se suelta el lector.
                    var leidas = 0;
                    await foreach (var valores in canal.Reader.ReadAllAsync(cancellationToken))
                    {
                        // Rows rejected for width or length still pass through here and count
                        // toward the tope.
                        await escritor.AgregarAsync(valores, cancellationToken);
                        if (tope > 0 && ++leidas >= tope)
                            break;
                    }

                    int filas;
                    if (tope > 0 && leidas >= tope)
                    {
                        // Cancelling is what frees a reader that is blocked writing to the full
                        // channel. Without it, WhenAny would wait forever.
                        corte.Cancel();
                        // El escritor no sigue leyendo: si el lector estaba en la cola
                        // llena, hay que desanclarlo antes de seguir.
                        await Task.WhenAny(lector);
                        // Reading Exception marks the fault as observed, so the cancelled reader
                        // does not surface later as an unobserved task exception.
                        _ = lector.Exception;
                        filas = leidas;
                    }
                    else
                    {
                        // Awaiting the reader returns its row count and rethrows any parsing
                        // error, which then reaches the catch below and rolls back.
                        filas = await lector;
                    }

                    // This flushes the last partial lot. It must come before CommitAsync, or the
                    // rows still buffered in the writer are lost.
                    await escritor.TerminarAsync(cancellationToken);
                    await tx.CommitAsync(cancellationToken);

                    // filas counts every row read, rejected ones included. FilasConError says how
                    // many of those did not reach TEMP.
                    return new CargaTemp(filas, escritor.FilasConError, escritor.PrimerError);
                }
                finally
                {
                    await escritor.DisposeAsync();
                }
            }
            catch
            {
                // The reader is stopped before rolling back, so it is not left blocked on the
                // channel after the transaction is gone.
                corte.Cancel();
                await Task.WhenAny(lector);
                _ = lector.Exception;
                // El rollback no tiene adónde ir si la carga se cortó a la mitad (base
                // cerrada, cancelación del cliente...): la conexión queda rota y la
                // transacción muere con ella. Se registra y se deja que la conexión se
                // cierre y revierta por su cuenta.
                try
                {
                    // None is passed on purpose: the caller's token may already be cancelled, and
                    // that would skip the rollback.
                    await tx.RollbackAsync(CancellationToken.None);
                }
                catch (Exception ex) when (ex is DbException or InvalidOperationException)
                {
                    MyLogger.logger.Warning(ex, "Importaciones: no se pudo deshacer la carga de TEMP; se deshace al cerrar la conexión.");
                }
                // The original exception is rethrown. A rollback failure is only logged and never
                // replaces it.
                throw;
            }
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>Lee TEMP (la tabla del último import) para la grilla de la vista previa.
    /// Se limita a las primeras filas con su posición (FILA) y se pide justo lo que se
    /// va a mostrar: no se baja la tabla completa para desechar el resto.</summary>
    public static async Task<(List<string> Columnas, List<ImportacionPreviewFilaDTO> Filas)> LeerTempAsync(
        SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
    {
        var columnas = new List<string> { "FILA" };
        for (int i = 1; i <= ColumnasGrillaTemp; i++)
            columnas.Add("COL" + i);

        // Sorting by FILA before Take makes the preview show the first rows of the file, not an
        // arbitrary 5000.
        var filas = await db.Temp.AsNoTracking()
            .OrderBy(t => t.Fila)
            .Take(TopeGrillaTemp)
            .ToListAsync(cancellationToken);

        var lista = filas.Select(t => new ImportacionPreviewFilaDTO
        {
            Indice = t.Fila,
            Valores = new Dictionary<string, string>
            {
                ["FILA"] = t.Fila.ToString(CultureInfo.InvariantCulture),
                ["COL1"] = t.Col1,
                ["COL2"] = t.Col2,
                ["COL3"] = t.Col3,
                ["COL4"] = t.Col4,
                ["COL5"] = t.Col5,
                ["COL6"] = t.Col6,
                ["COL7"] = t.Col7,
                ["COL8"] = t.Col8,
                ["COL9"] = t.Col9,
                ["COL10"] = t.Col10,
                ["COL11"] = t.Col11,
                ["COL12"] = t.Col12,
                ["COL13"] = t.Col13,
                ["COL14"] = t.Col14,
                ["COL15"] = t.Col15
            }
        }).ToList();

        return (columnas, lista);
    }

    /// <summary>El script está escrito para Firebird y se corre por la misma conexión
    /// por donde se cargó TEMP. Si esa conexión no es Firebird, el script se traduce
    /// con <c>LecturaComoFirebird</c> y se manda en un solo comando.</summary>
    public static async Task<string> EjecutarScriptFinalAsync(DbConnection conn, string script)
    {
        try
        {
            // Every provider other than Firebird goes through a single command with the translated
            // text. Only Firebird splits the script into statements.
            if (conn is not FbConnection fb)
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = LecturaComoFirebird.Sql(script, conn);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                var fbScript = new FbScript(script);
                fbScript.Parse();

                var batch = new FbBatchExecution(fb);
                batch.AppendSqlStatements(fbScript);
                // false is passed as the autoCommit flag, so the script's statements are not
                // committed one by one by the batch runner.
                await batch.ExecuteAsync(false);
            }
            return "OK";
        }
        catch (Exception ex)
        {
            // Errors come back as message text instead of being thrown. Callers must compare the
            // result with "OK".
            return ex.Message;
        }
    }

    /// <summary>Igual que <see cref="EjecutarScriptFinalAsync"/> pero sobre el DbContext, para que
    /// quede en la transacción en curso del contexto, si la hay.</summary>
    public static async Task<string> EjecutarScriptAsync(
        SabioDbContext.SabioDbContext db, string script, CancellationToken cancellationToken = default)
    {
        // An empty or blank script counts as success and never reaches the database.
        if (string.IsNullOrWhiteSpace(script)) return "OK";
        try
        {
            var conn = db.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open)
                await conn.OpenAsync(cancellationToken);
            // This is null when the context has no open transaction. The command then runs outside
            // any transaction.
            DbTransaction? tx = db.Database.CurrentTransaction?.GetDbTransaction();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = LecturaComoFirebird.Sql(script, conn);
            cmd.Transaction = tx;
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            return "OK";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public static async Task<string> EjecutarEscalarAsync(
        SabioDbContext.SabioDbContext db, string sql, CancellationToken cancellationToken = default)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync(cancellationToken);
        DbTransaction? tx = db.Database.CurrentTransaction?.GetDbTransaction();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = LecturaComoFirebird.Sql(sql, conn);
        cmd.Transaction = tx;
        var v = await cmd.ExecuteScalarAsync(cancellationToken);
        // The es-AR culture decides how numbers and dates come back as text, for example a comma
        // as the decimal mark. NULL and DBNull both become an empty string.
        return v is null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.GetCultureInfo("es-AR")) ?? "";
    }

    /// <summary>Parsea las primeras filas del archivo sin cargarlo a TEMP. El archivo se lee
    /// como flujo y la lectura se corta al llegar a la cantidad pedida.</summary>
    public static async Task<List<string[]>> LeerPrimerasAsync(short tiprep, string path, string separa, int cantidad)
    {
        var filas = new List<string[]>();
        using var corte = new CancellationTokenSource();

        // Mismo esquema que la carga: el lector corre aparte y se cierra solo cuando se
        // cumple el tope, que descarta el resto del archivo.
        var canal = Channel.CreateBounded<string[]>(new BoundedChannelOptions(Math.Max(1, cantidad))
        {
            SingleReader = true,
            SingleWriter = true
        });
        var lector = Task.Run(() => LeerArchivoAsync(tiprep, path, separa, canal.Writer, corte.Token));

        try
        {
            // The loop breaks once the count is reached. The rest of the file is never read,
            // because the finally block cancels the reader.
            await foreach (var valores in canal.Reader.ReadAllAsync())
            {
                filas.Add(valores);
                if (filas.Count >= cantidad)
                    break;
            }
        }
        finally
        {
            corte.Cancel();
            // WhenAny waits for the reader without throwing, so the cancellation this method
            // caused is not mistaken for a failure.
            await Task.WhenAny(lector);
        }

        // El que se cortó a propósito no es una falla: cualquier otra sí, y tiene
        // que ser la del parseo, no la OperationCanceledException del cierre.
        if (lector.IsFaulted && lector.Exception?.InnerException is not OperationCanceledException)
            throw lector.Exception!.InnerException!;

        return filas;
    }

    /// <summary>Lee el archivo y manda las filas ya limpias al canal de la carga, que las
    /// drena hacia TEMP en paralelo. Devuelve la cantidad de filas que leyó.</summary>
    private static async Task<int> LeerArchivoAsync(short tiprep, string path, string separa, ChannelWriter<string[]> canal, CancellationToken ct)
    {
        try
        {
            var leidas = tiprep switch
            {
                0 => await LeerTxtAsync(path, canal, ct),
                // CSV puro: si no llega separador se usa ';'.
                1 => await LeerCsvAsync(path, separa ?? ";", canal, ct),
                2 => await LeerExcelAsync(path, canal, ct),
                3 => await LeerXmlAsync(path, separa, canal, ct),
                _ => 0
            };
            // Completing the channel ends the consumer's ReadAllAsync loop. Completing it with the
            // exception below makes the consumer rethrow that error.
            canal.TryComplete();
            return leidas;
        }
        catch (Exception ex)
        {
            canal.TryComplete(ex);
            throw;
        }
    }

    /// <summary>TXT: valor plano en COL1, una línea por fila, sin depurar.</summary>
    private static async Task<int> LeerTxtAsync(string path, ChannelWriter<string[]> canal, CancellationToken ct)
    {
        var filas = 0;
        using var reader = new StreamReader(path);
        while (await reader.ReadLineAsync(ct) is { } renglon)
        {
            // Each line is trimmed, so a line made only of spaces also turns into a NULL row.
            var linea = FuncionesComunes.Trim(renglon);
            // Una línea vacía se carga como fila con COL1 NULL en vez de omitirla.
            await canal.WriteAsync([linea.Length == 0 ? null : linea], ct);
            filas++;
        }
        return filas;
    }

    /// <summary>CSV puro: lo parsea CsvHelper.</summary>
    private static async Task<int> LeerCsvAsync(
        string path, string delimiter, ChannelWriter<string[]> canal, CancellationToken ct)
    {
        var filas = 0;
        var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = delimiter,
            HasHeaderRecord = false,
            TrimOptions = CsvHelper.Configuration.TrimOptions.Trim
        };
        using var reader = new StreamReader(path);
        using var csv = new CsvHelper.CsvReader(reader, config);
        while (await csv.ReadAsync())
        {
            // A null Record gives an empty array. Such a row still gets a FILA with every COL
            // NULL.
            await canal.WriteAsync(csv.Parser.Record?.ToArray() ?? Array.Empty<string>(), ct);
            filas++;
        }
        return filas;
    }

    private static async Task<int> LeerExcelAsync(string path, ChannelWriter<string[]> canal, CancellationToken ct)
    {
        // The license context must be set before the ExcelPackage is created.
        ExcelPackage.LicenseContext = LicenseContext.Commercial;
        var limpieza = new Regex(PatronLimpieza, RegexOptions.Compiled);

        // Las filas se mandan al canal mientras se leen, sin guardarlas todas en una lista.
        using var package = new ExcelPackage(new FileInfo(path));
        var ws = package.Workbook.Worksheets[0];
        // Dimension is null on an empty sheet, which yields zero rows and zero columns.
        var filas = ws.Dimension?.End.Row ?? 0;
        var columnas = ws.Dimension?.End.Column ?? 0;

        for (int fila = 1; fila <= filas; fila++)
        {
            // Every row has the width of the used range, so short rows are padded with empty
            // strings rather than NULLs.
            var valores = new string[columnas];
            for (int columna = 1; columna <= columnas; columna++)
            {
                var texto = FuncionesComunes.NNString(ws.Cells[fila, columna].Text);

                // Se corta antes de la sustitución, para que el campo entre en VARCHAR(256).
                if (texto.Length > 256)
                    texto = texto[..255];

                // Lo que no admite el patrón de limpieza se reemplaza por un espacio.
                valores[columna - 1] = limpieza.Replace(texto, " ");
            }
            await canal.WriteAsync(valores, ct);
        }
        return filas;
    }

    private static async Task<int> LeerXmlAsync(
        string path, string separa, ChannelWriter<string[]> canal, CancellationToken ct)
    {
        // separa holds "rowNode,breakNode", upper-cased. For example, "fila,item" selects //FILA
        // and breaks on ITEM.
        var valores = (separa ?? "").Trim().ToUpper();

        var rowSeparator = FuncionesComunes.ExtractValor(ref valores, ",");
        var breakNode = FuncionesComunes.ExtractValor(ref valores, ",");

        // Cada nodo separador de filas se recorre y sus campos se agrupan en resultList;
        // las filas se mandan al canal al terminar de recorrer el archivo.
        var resultList = new List<string[]>();
        var camposNodo = new List<string>();

        var xDoc = new XmlDocument();
        xDoc.Load(path);
        var xNode = xDoc.SelectNodes("//" + rowSeparator);
        if (xNode == null)
            return 0;

        // camposNodo is cleared for each row node. Fields never carry over from one row node to
        // the next.
        foreach (XmlNode rowNode in xNode)
        {
            camposNodo.Clear();
            ProcesarNodoXml(rowNode, breakNode, resultList, camposNodo);
            // Sin nodo de corte, todos los campos del nodo forman una sola fila.
            if (breakNode == "")
                resultList.Add(camposNodo.ToArray());
        }

        // XML rows are only sent after the whole document has been parsed. Unlike the other
        // formats, the file is fully held in memory.
        foreach (var fila in resultList)
            await canal.WriteAsync(fila, ct);

        return resultList.Count;
    }

    /// <summary>Agrupa el XML por el nodo separador: cada <paramref name="breakNode"/> cierra una
    /// fila y la vuelca en <paramref name="resultList"/>. Es RECURSIVO: así el archivo puede
    /// tener varios niveles sin que ningún campo de adentro se pierda.</summary>
    private static void ProcesarNodoXml(XmlNode rowNode, string breakNode, List<string[]> resultList, List<string> camposNodo)
    {
        foreach (XmlNode node in rowNode.ChildNodes)
        {
            // The fields gathered before the break node are copied here, before the recursion adds
            // to the list. That copy lets the next row start with the same leading fields.
            string[]? anterior = null;
            if (node.Name == breakNode)
                anterior = [.. camposNodo];

            // A node whose first child has content is recursed into. A leaf, or a node with an
            // empty first child, is added as a single field with its InnerText.
            if (node.HasChildNodes && node.FirstChild?.InnerXml != "")
            {
                // Anida más: se recorre recursivamente en lugar de agregar el InnerXml
                // completo (que incluiría los tags internos) como un campo más.
                ProcesarNodoXml(node, breakNode, resultList, camposNodo);
            }
            else
            {
                camposNodo.Add(node.InnerText);
            }

            // Se chequea también después de la rama recursiva, para cerrar la fila
            // correcta en XML multinivel.
            if (node.Name == breakNode)
            {
                // The row is copied because camposNodo is cleared and reused right after.
                resultList.Add([.. camposNodo]);
                camposNodo.Clear();
                // Si no es el último hijo, la próxima fila arranca con los campos que
                // había antes del nodo de corte.
                if (rowNode.LastChild != node && anterior != null)
                    camposNodo.AddRange(anterior);
            }
        }
    }

    /// <summary>Lee la definición de TEMP del diccionario de la base: cuánto admite cada
    /// columna. La base valida igual, pero este importador le cuenta al usuario que filas
    /// se rechazaron y por qué, antes de que el proceso siga con los datos.</summary>
    private static async Task<int[]> LargosTempAsync(DbConnection conn, CancellationToken ct)
    {
        // Names are compared ignoring case, because Postgres returns col1 and Firebird returns
        // COL1.
        var porNombre = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        await using (var cmd = conn.CreateCommand())
        {
            // En Firebird el largo de un VARCHAR se lee de RDB$FIELDS; PostgreSQL guarda
            // el largo VARIABLE en atttypmod (largo + 4, -1 si no tiene tope).
            cmd.CommandText = conn is FbConnection
                ? """
                  SELECT TRIM(RF.RDB$FIELD_NAME), COALESCE(F.RDB$CHARACTER_LENGTH, F.RDB$FIELD_LENGTH)
                  FROM RDB$RELATION_FIELDS RF
                  JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE
                  WHERE RF.RDB$RELATION_NAME = 'TEMP'
                  """
                // TEMP en Postgres es una tabla temporal de la sesión: se la alcanza
                // por el esquema pg_temp.
                : """
                  SELECT a.attname, CASE WHEN a.atttypmod > 4 THEN a.atttypmod - 4 ELSE 0 END
                  FROM pg_attribute a
                  WHERE a.attrelid = 'pg_temp."temp"'::regclass AND a.attnum > 0 AND NOT a.attisdropped
                  """;

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                porNombre[reader.GetString(0)] = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
        }

        var largos = new List<int>();
        // Collection stops at the first COLn that does not exist. largos.Length is the number of
        // consecutive columns from COL1, and it caps how many values a row may have.
        for (int i = 1; i <= ColumnasTemp && porNombre.TryGetValue("COL" + i, out var largo); i++)
            largos.Add(largo);
        return [.. largos];
    }

    private static int VersionMayor(string serverVersion)
    {
        // "LI-V6.0.0.1068 Firebird 6.0" o "WI-V3.0.10..." según el host.
        var match = Regex.Match(serverVersion ?? "", @"V(\d+)\.");
        // "WI-V3.0.10" gives 3. Text with no match gives 0, which takes the path of the oldest
        // version: no batch and 61440-byte blocks.
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    private static string? MotivoRechazo(string[] valores, int[] largos)
    {
        // Rows with more values than TEMP has columns are rejected as a whole. Nothing is
        // truncated.
        if (valores.Length > largos.Length)
            return $"tiene {valores.Length} columnas y TEMP admite {largos.Length}.";

        // A NULL value never exceeds the length. Only non-null text is measured against its
        // column.
        for (int i = 0; i < valores.Length; i++)
            if (valores[i] != null && valores[i].Length > largos[i])
                return $"COL{i + 1} tiene {valores[i].Length} caracteres y admite {largos[i]}.";

        return null;
    }

    /// <summary>
    /// Crea TEMP como tabla temporal global si no existe. La PK es FILA
    /// (CONSTRAINT PK_TEMP PRIMARY KEY); las COL1..30 quedan libres.
    /// </summary>
    private static readonly string SqlTempCreate = """
        EXECUTE BLOCK AS
        BEGIN
          IF (NOT EXISTS(SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = 'TEMP')) THEN
          BEGIN
            EXECUTE STATEMENT 'CREATE GLOBAL TEMPORARY TABLE TEMP (
              FILA INTEGER NOT NULL,
              COL1 VARCHAR(4096),
              COL2 VARCHAR(256), COL3 VARCHAR(256), COL4 VARCHAR(256), COL5 VARCHAR(256),
              COL6 VARCHAR(256), COL7 VARCHAR(256), COL8 VARCHAR(256), COL9 VARCHAR(256),
              COL10 VARCHAR(256), COL11 VARCHAR(256), COL12 VARCHAR(256), COL13 VARCHAR(256),
              COL14 VARCHAR(256), COL15 VARCHAR(256), COL16 VARCHAR(256), COL17 VARCHAR(256),
              COL18 VARCHAR(256), COL19 VARCHAR(256), COL20 VARCHAR(256), COL21 VARCHAR(256),
              COL22 VARCHAR(256), COL23 VARCHAR(256), COL24 VARCHAR(256), COL25 VARCHAR(256),
              COL26 VARCHAR(256), COL27 VARCHAR(256), COL28 VARCHAR(256), COL29 VARCHAR(256),
              COL30 VARCHAR(256)
            ) ON COMMIT PRESERVE ROWS';
            EXECUTE STATEMENT 'ALTER TABLE TEMP ADD CONSTRAINT PK_TEMP PRIMARY KEY (FILA)';
          END
        END
        """;

    /// <summary>Si TEMP ya existía con menos columnas, suma las que faltan hasta COL30.
    /// COL2..COL30 siguen en VARCHAR(256).</summary>
    private static readonly string SqlTempCompletar = """
        EXECUTE BLOCK AS
        DECLARE I INTEGER = 2;
        BEGIN
          WHILE (I <= 30) DO
          BEGIN
            IF (NOT EXISTS(SELECT 1 FROM RDB$RELATION_FIELDS
                           WHERE RDB$RELATION_NAME = 'TEMP' AND TRIM(RDB$FIELD_NAME) = 'COL' || :I)) THEN
              EXECUTE STATEMENT 'ALTER TABLE TEMP ADD COL' || :I || ' VARCHAR(256)';
            I = I + 1;
          END
        END
        """;

    /// <summary>La tabla TEMP en Postgres: una tabla temporal de la sesión, como en
    /// Firebird, con FILA como PK y las mismas 30 columnas. Con ON COMMIT PRESERVE ROWS
    /// el COMMIT de la carga no la vacía.</summary>
    private static readonly string SqlTempPostgres =
        "CREATE TEMP TABLE IF NOT EXISTS \"temp\" (fila integer NOT NULL PRIMARY KEY, col1 varchar(4096), "
        + string.Join(", ", Enumerable.Range(2, ColumnasTemp - 1).Select(i => $"col{i} varchar(256)"))
        + ") ON COMMIT PRESERVE ROWS";

    /// <summary>Forma de escribir TEMP: una por motor
    /// (<see cref="EscritorTempPostgres"/> y <see cref="EscritorTemp"/>).</summary>
    private interface IEscritorTemp : IAsyncDisposable
    {
        int FilasConError { get; }
        string? PrimerError { get; }
        Task AgregarAsync(string[] valores, CancellationToken ct);
        Task TerminarAsync(CancellationToken ct);
    }

    /// <summary>Resultado de la carga: filas leídas, cantidad de filas con error y el
    /// motivo del primero.</summary>
    public sealed record CargaTemp(int Filas, int FilasConError, string? PrimerError);

    /// <summary>
    /// Escribe TEMP en Firebird.
    ///
    /// Con el protocolo de <strong>batch de Firebird 4 o superior</strong> la base chequea
    /// cada fila aparte: con <c>MultiError</c> las que la base no admite vuelven enumeradas
    /// en vez de tirar el lote entero.
    ///
    /// En versiones anteriores, o si el batch falla, las filas van en un
    /// <c>EXECUTE BLOCK</c> con un INSERT por fila.
    /// </summary>
    private sealed class EscritorTemp : IEscritorTemp
    {
        private FbConnection conn;
        private FbTransaction tx;
        private int[] largos;
        private Func<int, int, Task>? progreso;

        private readonly List<(int Fila, string[] Valores)> _lote = [];
        /// <summary>
        /// A prepared command is kept for each column count, because rows of different widths need
        /// INSERTs with different column lists.
        /// </summary>
        private readonly Dictionary<int, FbBatchCommand> _comandos = [];
        private bool _usarBatch;
        private int _fila;
        private long _bytesLote;
        private int _columnasLote;
        /// <summary>Filas por lote del protocolo batch, acotadas para que cada lote entre
        /// con holgura en el buffer <see cref="BufferBatch"/>.</summary>
        private int _filasPorLoteBatch = FilasPorBatch;

        /// <summary>Tope de bytes por EXECUTE BLOCK: Firebird 2.x acepta a lo sumo 64KB
        /// por sentencia; desde la 3.0 se usan 8MB.</summary>
        private readonly int _bytesPorBloque;

        public EscritorTemp(FbConnection conn, FbTransaction tx, int[] largos, int versionMayor, Func<int, int, Task>? progreso)
        {
            this.conn = conn;
            this.tx = tx;
            this.largos = largos;
            this.progreso = progreso;
            // The batch protocol is only tried from version 4 on. Earlier versions always use
            // EXECUTE BLOCK.
            _usarBatch = versionMayor >= 4;
            // 61440 is 60 KB, which leaves room under the 64 KB statement limit of older versions
            // for the block wrapper and the last INSERT that crosses the limit.
            _bytesPorBloque = versionMayor >= 3 ? 8 * 1048576 : 61440;
        }

        public int FilasConError { get; private set; }
        public string? PrimerError { get; private set; }

        public async Task AgregarAsync(string[] valores, CancellationToken ct)
        {
            // The counter also advances for rejected rows, so FILA keeps each row's position in
            // the file and leaves gaps where rows were rejected.
            _fila++;

            var error = MotivoRechazo(valores, largos);
            if (error != null)
            {
                Rechazar(_fila, error);
                return;
            }

            _lote.Add((_fila, valores));
            foreach (var valor in valores)
                _bytesLote += (valor?.Length ?? 4) + 8;

            if (valores.Length > _columnasLote)
            {
                _columnasLote = valores.Length;
                // The lot size is recomputed only when a wider row shows up. A lot never shrinks
                // below what its widest row allows.
                _filasPorLoteBatch = FilasPorLoteBatch(_columnasLote);
            }

            // Batch lots are cut by row count alone. EXECUTE BLOCK lots are cut by 250 rows or by
            // the byte limit, whichever comes first.
            if (_usarBatch ? _lote.Count >= _filasPorLoteBatch : _lote.Count >= FilasPorBloque || _bytesLote >= _bytesPorBloque)
                await MandarAsync(ct);
        }

        public Task TerminarAsync(CancellationToken ct) => MandarAsync(ct);

        public async ValueTask DisposeAsync()
        {
            foreach (var comando in _comandos.Values)
                await comando.DisposeAsync();
        }

        private int FilasPorLoteBatch(int columnas)
        {
            // Cantidad de parámetros de una fila: el FILA y las columnas reales. Un parámetro
            // pesa al menos 8 bytes (nulo de numérico) aunque el texto sea más corto.
            var anchoFila = 16 + Enumerable.Take(largos, Math.Max(1, columnas)).Sum(l => l + 8);
            // With the default widths and 30 columns, anchoFila is 16 + 4104 + 29*264 = 11776, and
            // 33554432 / 11776 = 2849, which the clamp lowers to 2000.
            return Math.Clamp(BufferBatch / 2 / anchoFila, 1, FilasPorBatch);
        }

        private async Task MandarAsync(CancellationToken ct)
        {
            if (_lote.Count == 0)
                return;

            if (_usarBatch)
            {
                try
                {
                    await MandarBatchAsync(ct);
                }
                catch (FbException ex) when (_lote.Count > 0)
                {
                    // Si el batch falla, el lote no se pierde: se manda por EXECUTE BLOCK
                    // y desde ahí se sigue así.
                    MyLogger.logger.Warning(ex, "Importaciones: el batch de Firebird falló; sigue con EXECUTE BLOCK.");
                    // After one batch failure, every later lot of this load goes by EXECUTE BLOCK.
                    _usarBatch = false;
                    await MandarBloqueAsync(_lote, ct);
                }
            }
            else
            {
                await MandarBloqueAsync(_lote, ct);
            }

            _lote.Clear();
            _bytesLote = 0;
            _columnasLote = 0;
            // These counters are reset so the next lot computes its own width and size from its
            // own rows.
            _filasPorLoteBatch = FilasPorBatch;

            if (progreso != null)
                await progreso(_fila, FilasConError);
        }

        private async Task MandarBatchAsync(CancellationToken ct)
        {
            // The lot's widest row sets the column count. Narrower rows get DBNull in their
            // missing columns.
            var columnas = _columnasLote;
            var cmd = await ComandoAsync(columnas, ct);

            // Parameters from an earlier lot that used the same cached command are cleared first.
            cmd.BatchParameters.Clear();
            foreach (var (fila, valores) in _lote)
            {
                var parametros = cmd.AddBatchParameters();
                parametros.Add("@F", fila);
                for (int i = 0; i < columnas; i++)
                    parametros.Add("@C" + (i + 1), i < valores.Length && valores[i] != null ? (object)valores[i] : DBNull.Value);
            }

            var resultado = await cmd.ExecuteNonQueryAsync(ct);
            if (!resultado.AllSuccess)
            {
                // Result positions follow the order of _lote, so index i maps back to its FILA.
                for (int i = 0; i < resultado.Count; i++)
                    if (!resultado[i].IsSuccess)
                        Rechazar(_lote[i].Fila, resultado[i].Exception?.Message ?? "la base no la aceptó.");
            }
            cmd.BatchParameters.Clear();
        }

        private async Task<FbBatchCommand> ComandoAsync(int columnas, CancellationToken ct)
        {
            if (_comandos.TryGetValue(columnas, out var cmd))
                return cmd;

            var sql = new StringBuilder("INSERT INTO TEMP (FILA");
            for (int i = 1; i <= columnas; i++) sql.Append(", COL").Append(i);
            sql.Append(") VALUES (@F");
            for (int i = 1; i <= columnas; i++) sql.Append(", @C").Append(i);
            sql.Append(')');

            // MultiError makes the server report each failing row instead of stopping at the first
            // one.
            cmd = new FbBatchCommand(sql.ToString(), conn, tx) { MultiError = true, BatchBufferSize = BufferBatch };
            await cmd.PrepareAsync(ct);
            _comandos[columnas] = cmd;
            return cmd;
        }

        /// <summary>Un bloque con todos los INSERT del lote. Si el bloque falla, se
        /// reintenta fila por fila.</summary>
        private async Task MandarBloqueAsync(List<(int Fila, string[] Valores)> lote, CancellationToken ct)
        {
            var bloque = new StringBuilder(" execute block as begin ");
            foreach (var (fila, valores) in lote)
                bloque.Append(Insert(fila, valores));
            bloque.Append(" end ");

            try
            {
                await using var bloqueCmd = new FbCommand(bloque.ToString(), conn, tx);
                await bloqueCmd.ExecuteNonQueryAsync(ct);
            }
            catch (FbException)
            {
                // El fallo puede ser de una sola fila: el bloque entero se reintenta una a
                // una y la que vuelva a fallar queda anotada en vez de tirar todo.
                foreach (var (fila, valores) in lote)
                {
                    try
                    {
                        // A standalone statement cannot end in ';' followed by a newline the way
                        // it does inside the block, so that ending is stripped.
                        var insert = Insert(fila, valores).TrimEnd(';', '\n');
                        await using var individual = new FbCommand(insert, conn, tx);
                        await individual.ExecuteNonQueryAsync(ct);
                    }
                    catch (FbException ex)
                    {
                        // Only a row that fails on its own is counted. The other rows of the
                        // failed block are inserted one by one.
                        Rechazar(fila, ex.Message);
                    }
                }
            }
        }

        private static string Insert(int fila, string[] valores)
        {
            var sql = new StringBuilder("INSERT INTO TEMP (FILA");
            for (int i = 0; i < valores.Length; i++)
                sql.Append(", COL").Append(i + 1);
            sql.Append(") VALUES (").Append(fila);
            foreach (var valor in valores)
            {
                if (valor == null)
                    sql.Append(", NULL");
                else
                    sql.Append(", '").Append(valor.Replace("'", "''", StringComparison.Ordinal)).Append('\'');
            }
            return sql.Append(");\n").ToString();
        }

        private void Rechazar(int fila, string motivo)
        {
            FilasConError++;
            // Se guarda sólo el primer error, con la primera línea del motivo.
            PrimerError ??= $"Fila {fila}: {motivo.Split('\n')[0].Trim()}";
        }
    }

    /// <summary>
    /// Escribe TEMP en Postgres.
    ///
    /// Las filas van por el camino binario de <strong>COPY</strong>, no por INSERTs. Si COPY
    /// rechaza una fila, el lote se deshace y se reintenta fila por fila dentro de un
    /// <c>SAVEPOINT</c> para anotar cuál era y seguir con el resto.
    /// </summary>
    private sealed class EscritorTempPostgres : IEscritorTemp
    {
        private NpgsqlConnection conn;
        private NpgsqlTransaction tx;
        private int[] largos;
        private Func<int, int, Task>? progreso;

        private readonly List<(int Fila, string[] Valores)> _lote = [];
        private readonly string _copia;
        private int _fila;

        public EscritorTempPostgres(NpgsqlConnection conn, NpgsqlTransaction tx, int[] largos, Func<int, int, Task>? progreso)
        {
            this.conn = conn;
            this.tx = tx;
            this.largos = largos;
            this.progreso = progreso;
            // COPY always lists every TEMP column. Short rows are filled with NULL in CopiarAsync.
            _copia = "COPY \"temp\" (fila, "
                + string.Join(", ", Enumerable.Range(1, this.largos.Length).Select(i => "col" + i))
                + ") FROM STDIN (FORMAT BINARY)";
        }

        public int FilasConError { get; private set; }
        public string? PrimerError { get; private set; }

        public async Task AgregarAsync(string[] valores, CancellationToken ct)
        {
            _fila++;

            var error = MotivoRechazo(valores, largos);
            if (error != null)
            {
                Rechazar(_fila, error);
                return;
            }

            _lote.Add((_fila, valores));
            if (_lote.Count >= FilasPorBatch)
                await MandarAsync(ct);
        }

        public Task TerminarAsync(CancellationToken ct) => MandarAsync(ct);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        private async Task MandarAsync(CancellationToken ct)
        {
            if (_lote.Count == 0)
                return;

            // El SAVEPOINT permite deshacer sólo el lote: si COPY se aborta, la
            // transacción sigue usable para reintentar fila por fila.
            await tx.SaveAsync("lote_temp", ct);
            try
            {
                await CopiarAsync(_lote, ct);
                await tx.ReleaseAsync("lote_temp", ct);
            }
            catch (PostgresException)
            {
                await tx.RollbackAsync("lote_temp", ct);

                foreach (var (fila, valores) in _lote)
                {
                    // Each row gets its own savepoint, so one bad row rolls back only itself and
                    // the rest continue.
                    await tx.SaveAsync("fila_temp", ct);
                    try
                    {
                        await CopiarAsync([(fila, valores)], ct);
                        await tx.ReleaseAsync("fila_temp", ct);
                    }
                    catch (PostgresException ex)
                    {
                        await tx.RollbackAsync("fila_temp", ct);
                        Rechazar(fila, ex.MessageText);
                    }
                }
            }

            // The lot is cleared whether it went in whole or row by row. Rejected rows are never
            // retried again.
            _lote.Clear();

            if (progreso != null)
                await progreso(_fila, FilasConError);
        }

        private async Task CopiarAsync(IReadOnlyList<(int Fila, string[] Valores)> filas, CancellationToken ct)
        {
            await using var copia = await conn.BeginBinaryImportAsync(_copia, ct);
            foreach (var (fila, valores) in filas)
            {
                await copia.StartRowAsync(ct);
                await copia.WriteAsync(fila, NpgsqlTypes.NpgsqlDbType.Integer, ct);
                for (int i = 0; i < largos.Length; i++)
                {
                    if (i < valores.Length && valores[i] != null)
                    {
                        // Postgres no admite el carácter NUL en un valor de texto, y las
                        // planillas pueden traerlo.
                        await copia.WriteAsync(valores[i].Replace("\0", ""), NpgsqlTypes.NpgsqlDbType.Varchar, ct);
                    }
                    else
                    {
                        // Missing or null values are written as NULL, so every row has exactly as
                        // many fields as the COPY column list.
                        await copia.WriteNullAsync(ct);
                    }
                }
            }
            await copia.CompleteAsync(ct);
        }

        private void Rechazar(int fila, string motivo)
        {
            FilasConError++;
            PrimerError ??= $"Fila {fila}: {motivo.Split('\n')[0].Trim()}";
        }
    }
}
