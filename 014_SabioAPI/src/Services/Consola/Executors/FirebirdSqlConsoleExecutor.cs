using System.Diagnostics;
using System.Numerics;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using SabioAPI.Configuration;

namespace SabioAPI.Services.Consola.Executors
{
    /// <summary>
    /// Ejecutor de la Consola SQL sobre Firebird. Recibe la conexión y la transacción del
    /// llamador y jamás abre una conexión propia.
    /// Salvaguardas: timeout por comando (<c>CommandTimeoutSec</c>), tope de filas y de bytes, materialización
    /// de BLOB en archivos temporales
    /// (descargables por token) sin cargarlos en RAM, y aislamiento de culturas: todo el trabajo
    /// con Firebird corre con <c>CultureInfo.InvariantCulture</c> como cultura actual del hilo.
    /// </summary>
    public sealed class FirebirdSqlConsoleExecutor
    {
        private SqlBlobTempStore _blobTempStore;
        private readonly ConsolaSqlOptions _opts;
        public FirebirdSqlConsoleExecutor(IOptions<ConsolaSqlOptions> options, SqlBlobTempStore blobTempStore)
        {
            _blobTempStore = blobTempStore;
            _opts = options.Value;
        }
        private static readonly Regex NombreParametro =
            new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        // Lectura completa de tabla sin acceso por índice: la consulta recorre toda la tabla.
        private static readonly Regex FullScanExplicado = new(
            @"Table\s+""([^""]+)""(?:\s+as\s+""[^""]+"")?\s+Full Scan",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Plan en lenguaje natural (PLAN viejo): <tabla> NATURAL.
        private static readonly Regex NaturalLegado = new(
            @"\b([A-Za-z0-9_$]+)\s+NATURAL\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Punto único de ejecución. Aísla la cultura del hilo en InvariantCulture
        /// durante todo el trabajo con Firebird para que el serializado de parámetros numéricos no
        /// dependa de la cultura de la petición.
        /// </summary>
        public async Task<SqlExecResult> ExecuteAsync(FbConnection conn, FbTransaction tx, SqlExecRequest req,
            CancellationToken cancellationToken)
        {
            // Saves the caller's culture so the finally block can restore it even if execution
            // throws. The change flows through the awaited call.
            var culturaPrevia = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                return await EjecutarInternoAsync(conn, tx, req, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culturaPrevia;
            }
        }

        // La conexión y la transacción las abre y cierra el llamador; este ejecutor solo usa la que recibe.
        private async Task<SqlExecResult> EjecutarInternoAsync(FbConnection conn, FbTransaction tx, SqlExecRequest req,
            CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            await using var cmd = new FbCommand(req.Sql, conn, tx);
            cmd.CommandTimeout = req.CommandTimeoutSec;

            AgregarParametros(cmd, req.Parameters);

            if (req.ExplainOnly)
            {
                // Prepare only compiles the statement, without executing it, so the plan can be
                // read with no side effects.
                await cmd.PrepareAsync(cancellationToken).ConfigureAwait(false);
                var plan = await LeerPlanAsync(cmd, cancellationToken).ConfigureAwait(false);
                return new SqlExecResult
                {
                    Kind = req.Kind,
                    Plan = plan,
                    PlanWarnings = AdvertenciasPlan(plan),
                    DurationMs = sw.ElapsedMilliseconds,
                    RowsAffected = -1
                };
            }

            // Las sentencias sin conjunto de filas y EXEC los ejecuta ExecuteNonQuery.
            // Excepción: DML con RETURNING también devuelve un conjunto de filas → camino de lectura
            // para recoger las filas insertadas/actualizadas.
            bool noRetorna = req.Kind is SqlSentenciaTipo.Dml or SqlSentenciaTipo.Exec;
            // DML with RETURNING produces rows, so it goes through the reader path instead of
            // ExecuteNonQuery.
            bool returning = req.Kind == SqlSentenciaTipo.Dml && SqlSentencia.TieneReturning(req.Sql);
            if (noRetorna && !returning)
            {
                try
                {
                    var filas = await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    return new SqlExecResult
                    {
                        Kind = req.Kind,
                        RowsAffected = filas,
                        DurationMs = sw.ElapsedMilliseconds
                    };
                }
                catch (Exception ex) when (EsInterrupcion(ex, cancellationToken))
                {
                    // On interruption, no affected count is known, so 0 is reported.
                    return new SqlExecResult
                    {
                        Kind = req.Kind, Interrupted = true, RowsAffected = 0, DurationMs = sw.ElapsedMilliseconds
                    };
                }
            }

            FbDataReader reader;
            try
            {
                // SequentialAccess requires columns to be read in ascending order. The column loop
                // below goes from 0 upward and opens each BLOB stream once, which keeps to that
                // rule.
                reader = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (EsInterrupcion(ex, cancellationToken))
            {
                return new SqlExecResult
                {
                    Kind = req.Kind, Interrupted = true, DurationMs = sw.ElapsedMilliseconds
                };
            }

            SqlExecResult result = await LeerFilasAsync(reader, req, cancellationToken).ConfigureAwait(false);
            try
            {
                // RecordsAffected is read only after the reader is closed. It is used only for
                // DML; every other kind reports 0.
                if (!result.Interrupted)
                {
                    await reader.CloseAsync().ConfigureAwait(false);
                    result.RowsAffected = req.Kind == SqlSentenciaTipo.Dml
                        ? reader.RecordsAffected
                        : 0;
                }
            }
            finally
            {
                // Si el stream se cortó por cancelación puede no terminar de drenarse; no debe enmascarar el resultado ya leído.
                try
                {
                    // Dispose errors are swallowed only when the read was interrupted. Otherwise
                    // they propagate.
                    await reader.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception) when (result.Interrupted)
                {
                }
            }

            result.DurationMs = sw.ElapsedMilliseconds;
            return result;
        }

        private async Task<SqlExecResult> LeerFilasAsync(FbDataReader reader, SqlExecRequest req,
            CancellationToken ct)
        {
            var cols = ArmarColumnas(reader);
            var result = new SqlExecResult { Kind = req.Kind, Columns = cols };

            // A statement with no columns returns without rows, and the reader loop never runs.
            if (cols.Count == 0)
            {
                return result;
            }

            // Preallocates capacity for at most 1024 rows, so a large MaxRows does not reserve a
            // huge list up front.
            var rows = new List<object?[]>(Math.Min(req.MaxRows, 1024));
            long bytes = 0;
            // The per-cell text limit is never below 64 characters, whatever the configuration
            // says.
            int maxChars = Math.Max(64, _opts.MaxCharsPerCell);
            // The limit for text BLOBs is never smaller than the normal cell limit.
            int maxTextBlob = Math.Max(maxChars, _opts.MaxCharsPerTextBlob);

            try
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    // The cap is checked after ReadAsync has already fetched a row. HitRowCap is
                    // set only when at least MaxRows + 1 rows exist. A result with exactly MaxRows
                    // rows ends normally and is not flagged.
                    if (rows.Count >= req.MaxRows)
                    {
                        result.HitRowCap = true;
                        break;
                    }

                    var row = new object?[cols.Count];
                    var pendientes = new List<(string token, int col, long bytes)>();
                    for (int i = 0; i < cols.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        // A NULL leaves row[i] as null and skips EstimarBytes, so NULL cells add
                        // nothing to the byte total.
                        if (await reader.IsDBNullAsync(i, ct).ConfigureAwait(false))
                        {
                            continue;
                        }

                        var c = cols[i];
                        if (c.IsBlob)
                        {
                            // For BLOB columns, only the marker text goes into the row. The file
                            // content is never loaded into memory.
                            var (visual, token, bytesBlob) =
                                await MaterializarBlobAsync(reader, i, req.Blobs, ct).ConfigureAwait(false);
                            row[i] = visual;
                            if (token != null)
                            {
                                pendientes.Add((token, i, bytesBlob));
                            }
                        }
                        else
                        {
                            row[i] = ValorSerializable(reader.GetValue(i),
                                c.IsTextBlob ? maxTextBlob : maxChars, result);
                        }

                        // The estimate is rough: two bytes per character for strings, including
                        // BLOB markers, and 16 for any other value. It is a budget figure, not the
                        // real JSON size.
                        bytes += EstimarBytes(row[i]);
                    }

                    // The byte total accumulates across every row read so far, and it is checked
                    // only after the whole row is built. A row that crosses the cap is dropped
                    // entirely. For example, with a cap of 1000, 990 bytes already used and a row
                    // estimated at 20, the total reaches 1010, so that row is discarded and
                    // reading stops.
                    if (bytes >= _opts.MaxBytesResponse)
                    {
                        // La fila excede el presupuesto de bytes: no se suma y se descartan los
                        // BLOB materializados por esta misma fila (archivos temporales huérfanos).
                        foreach (var p in pendientes)
                        {
                            _blobTempStore.TryRemove(p.token);
                            // Gives back the BLOB budget this row reserved, so that
                            // PresupuestoBlobs.Usados counts only files that stay registered.
                            req.Blobs.Usados -= p.bytes;
                        }

                        result.HitByteCap = true;
                        break;
                    }

                    rows.Add(row);
                    foreach (var p in pendientes)
                    {
                        // Records the row's index after Add. The first kept row is 0, so each
                        // token points at the row that is actually returned.
                        result.BlobTokens.Add((p.token, rows.Count - 1, p.col, p.bytes));
                    }
                }
            }
            catch (Exception ex) when (EsInterrupcion(ex, ct))
            {
                result.Interrupted = true;
            }

            // On interruption, the rows read so far are still returned, with Interrupted set.
            result.Rows = rows;
            return result;
        }

        private static List<SqlColumnMetaInternal> ArmarColumnas(FbDataReader reader)
        {
            var cols = new List<SqlColumnMetaInternal>(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                var clrType = reader.GetFieldType(i);
                var dataTypeName = reader.GetDataTypeName(i);
                // BLOBs are detected by the provider type name. A BLOB that the provider maps to
                // string is treated as text and goes through the text limit instead of being
                // materialized.
                bool isBlob = dataTypeName.Contains("BLOB", StringComparison.OrdinalIgnoreCase);
                cols.Add(new SqlColumnMetaInternal
                {
                    Name = string.IsNullOrEmpty(name) ? $"COL{i}" : name,
                    ProviderTypeName = dataTypeName,
                    ClrTypeName = clrType.FullName,
                    IsBlob = isBlob && clrType != typeof(string),
                    IsTextBlob = isBlob && clrType == typeof(string),
                    IsNullable = true
                });
            }

            // GetSchemaTable da la nulabilidad real y la tabla/columna base subyacente.
            // Se omite si hay demasiadas columnas (resultado muy ancho) para evitar el costo.
            if (cols.Count > 0 && cols.Count <= 150)
            {
                try
                {
                    var dt = reader.GetSchemaTable();
                    // Bounded by both counts, in case the schema table has fewer rows than the
                    // result has columns.
                    for (int i = 0; i < cols.Count && i < dt.Rows.Count; i++)
                    {
                        var row = dt.Rows[i];
                        if (row.Table.Columns.Contains("AllowDBNull"))
                        {
                            var v = row["AllowDBNull"];
                            if (v is bool b)
                            {
                                cols[i].IsNullable = b;
                            }
                        }

                        var baseTabla = row["BaseTableName"]?.ToString()?.Trim();
                        var baseCol = row["BaseColumnName"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(baseTabla) && !string.IsNullOrEmpty(baseCol))
                        {
                            cols[i].BaseTable = baseTabla;
                            cols[i].BaseColumn = baseCol;
                        }
                    }
                }
                catch (Exception)
                {
                    // Perfilado best-effort: si el provider no puede describir el resultado, el IsNullable original vale.
                }
            }

            return cols;
        }

        /// <summary>
        /// Serializa un valor CLR a algo seguro para JSON y determinístico entre culturas.
        /// Doubles/floats no finitos (NaN/±Infinity) no son JSON válido → se devuelve su representación
        /// de texto. BigInteger se devuelve como texto. Los tipos no reconocidos se pasan a texto
        /// con InvariantCulture y, si ese texto es un número, se devuelven como decimal.
        /// </summary>
        private static object? ValorSerializable(object? v, int maxChars, SqlExecResult result)
        {
            if (v is null or DBNull)
            {
                return null;
            }

            switch (v)
            {
                case string s:
                    // A cell exactly at the limit is kept whole. A longer one is cut to maxChars
                    // characters and the "…[trunc]" suffix is appended.
                    if (s.Length <= maxChars)
                    {
                        return s;
                    }

                    result.Warning ??= "Una o más celdas de texto fueron truncadas por el límite configurado.";
                    return s[..maxChars] + "…[trunc]";
                // The finite-number cases come before the non-finite ones. A non-finite float
                // skips these guards and falls through to its text case below.
                case double d when double.IsFinite(d):
                case float f when float.IsFinite(f):
                case decimal:
                case int:
                case long:
                case short:
                case byte:
                case bool:
                case DateTime:
                case TimeSpan:
                case Guid:
                    return v;
                case double d when !double.IsFinite(d):
                    return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case byte[] bytes:
                    // Arrays longer than 64 bytes show only their length. Shorter ones are shown
                    // in hex, so 3 bytes become "0x" followed by six hex digits.
                    if (bytes.Length > 64)
                    {
                        return $"[{bytes.Length} bytes]";
                    }

                    return "0x" + Convert.ToHexString(bytes);
                case BigInteger big:
                    return big.ToString(System.Globalization.CultureInfo.InvariantCulture);
                default:
                    // Unknown types that print as a number come back as decimal. Anything else
                    // stays as invariant-culture text.
                    string repr = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!;
                    return decimal.TryParse(repr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var dec)
                        ? dec
                        : repr;
            }
        }

        private static long EstimarBytes(object? v) =>
            v switch { null => 4, string s => s.Length * 2L, _ => 16 };

        /// <summary>
        /// Materializa un BLOB sin cargarlo en RAM: lo copia en streaming a un archivo temporal
        /// tokenizado y devuelve el marcador visual y el token de descarga. Si el BLOB supera los
        /// topes (por valor o por consulta), solo devuelve un marcador informativo.
        /// El <see cref="PresupuestoBlobs"/> lo comparten las columnas de una fila y las filas de la consulta.
        /// </summary>
        private async Task<(string visual, string? token, long bytes)> MaterializarBlobAsync(
            FbDataReader reader, int ordinal, PresupuestoBlobs presupuesto, CancellationToken ct)
        {
            long len;
            Stream stream;
            try
            {
                stream = reader.GetStream(ordinal);
                // If opening the stream or reading its Length fails, the cell degrades to a plain
                // "[BLOB]" marker with no token, and the row is still kept.
                len = stream.Length;
            }
            catch (Exception)
            {
                return ("[BLOB]", null, 0);
            }

            await using (stream.ConfigureAwait(false))
            {
                if (len <= 0)
                {
                    return ("[BLOB vacío]", null, 0);
                }

                // Example: with MaxBlobBytesPerQuery of 10 MB, 8 MB already used and a 3 MB BLOB,
                // the sum is 11 MB. That is over the cap, so no file is written.
                if (len > _opts.MaxBlobDownloadBytes ||
                    presupuesto.Usados + len > _opts.MaxBlobBytesPerQuery)
                {
                    // The length is returned, but the token is null, so the caller does not track
                    // it and the budget is not charged.
                    return ($"[BLOB {len} bytes — supera el tope de descarga]", null, len);
                }

                // Copia en streaming a un archivo temporal con nombre impredecible para la descarga
                // posterior.
                string tempPath = Path.Combine(Path.GetTempPath(),
                    "sabio-consola-blob-" + Guid.NewGuid().ToString("N") + ".bin");
                try
                {
                    // CreateNew fails if the file already exists, so a GUID-named file is never
                    // overwritten. FileShare.Read allows readers while it is being written.
                    await using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write,
                                     FileShare.Read, 81920, true))
                    {
                        await stream.CopyToAsync(fs, 81920, ct).ConfigureAwait(false);
                    }
                }
                catch
                {
                    try
                    {
                        // Removes the partial file before rethrowing, so failed or cancelled
                        // copies leave nothing behind.
                        File.Delete(tempPath);
                    }
                    catch (Exception)
                    {
                        /* nada */
                    }

                    throw;
                }

                // The budget is charged only after the copy has succeeded.
                presupuesto.Usados += len;
                string token = _blobTempStore.RegisterFile(tempPath);
                return ($"[BLOB {len} bytes]", token, len);
            }
        }

        private static void AgregarParametros(FbCommand cmd,
            IReadOnlyDictionary<string, string?>? parametros)
        {
            if (parametros == null)
            {
                return;
            }

            // Los valores llegan como texto y se entregan tal cual al provider; un valor nulo va como DBNull.
            foreach (var (name, value) in parametros)
            {
                // Strips leading @ or : prefixes and whitespace, so "@x", ":x" and "x" all become
                // "@x". Duplicate names after trimming are handed to AddWithValue as they are.
                var n = name.TrimStart('@', ':').Trim();
                if (!NombreParametro.IsMatch(n))
                {
                    // An invalid name aborts the whole request before anything is executed.
                    throw new ArgumentException("Nombre de parámetro inválido: " + name);
                }

                cmd.Parameters.AddWithValue("@" + n, (object?)value ?? DBNull.Value);
            }
        }

        /// <summary>
        /// Lee el plan DESPUÉS de PrepareAsync. Se prefiere el plan explicado
        /// (<c>GetCommandExplainedPlanAsync</c>); si no hay, se cae al plan de texto
        /// (<c>GetCommandPlanAsync</c>). Si nada sirve se degrada a "sin plan" sin tumbar el explain.
        /// </summary>
        private static async Task<string?> LeerPlanAsync(FbCommand cmd, CancellationToken ct)
        {
            try
            {
                var conducto = await cmd.GetCommandExplainedPlanAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(conducto))
                {
                    return conducto.Trim();
                }
            }
            catch (Exception)
            {
                /* cae a la variante de texto */
            }

            try
            {
                var plan = await cmd.GetCommandPlanAsync(ct).ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(plan) ? null : plan.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Detecta lecturas completas de tabla en el plan y devuelve avisos claros y procesables para el usuario.
        /// </summary>
        public static List<string> AdvertenciasPlan(string? plan)
        {
            var advertencias = new List<string>();
            if (string.IsNullOrWhiteSpace(plan))
            {
                return advertencias;
            }

            // Lectura completa de tabla (Full Scan), sea del plan explicado o del plan viejo natural.
            var escaneadasExplicado = FullScanExplicado.Matches(plan).Select(m => m.Groups[1].Value).ToList();
            // Legacy NATURAL matches are used only when the explained plan produced no Full Scan
            // match, so the same table is not counted twice.
            var escaneadasText = escaneadasExplicado.Count > 0
                ? escaneadasExplicado
                : NaturalLegado.Matches(plan).Select(m => m.Groups[1].Value).ToList();
            // Each table is warned about once. Names that differ only in letter case count as the
            // same table.
            foreach (var t in escaneadasText.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                advertencias.Add(
                    $"{t} se lee entera (sin índice). Si es grande, filtrá o uní por una columna indexada.");
            }
            return advertencias;
        }

        /// <summary>
        /// Interrupción tolerada: cancelación, o error del servidor mientras la petición está cancelada.
        /// </summary>
        public static bool EsInterrupcion(Exception ex, CancellationToken ct) =>
            ex is OperationCanceledException || (ex is FbException && ct.IsCancellationRequested);
    }
}
