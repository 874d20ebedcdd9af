using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        private static bool HayTexto(string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        // ========================================================================
        // Exportación — pruebas de SQL
        // ========================================================================

        /// <summary>
        /// Devuelve el campo <c>Fastre</c> del acceso, o <c>null</c> si no existe.
        /// </summary>
        /// <param name="numero">Acceso de exportación.</param>
        public async Task<string> ObtenerFastreAsync(int numero)
        {
            using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(GetAlias());
            string? fastre = await db.Exportaciones
                .AsNoTracking()
                .Where(e => e.Numero == numero)
                .Select(e => e.Fastre)
                .FirstOrDefaultAsync();

            return fastre;
        }

        /// <summary>
        /// Prueba un SQL candidato de un archivo del acceso (identificado por su id) contra la base de la empresa,
        /// con las salidas de ese archivo.
        /// </summary>
        /// <param name="numero">Número del acceso.</param>
        /// <param name="idArchivo">Archivo del proceso de exportación.</param>
        /// <param name="request">SQL y filtros con que se ejecuta.</param>
        /// <returns>El resultado de la prueba.</returns>
        public async Task<SqlReportePreviewResponseDTO> ProbarSqlCandidatoAsync(int numero, int idArchivo, SqlReportePreviewRequestDTO request)
        {
            SqlReportePreviewResponseDTO resp = new SqlReportePreviewResponseDTO();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(GetAlias());
                DetexportacionesModel archivo = await db.Detexportaciones.AsNoTracking()
                    .FirstOrDefaultAsync(d => d.Numero == idArchivo && d.Numexp == numero);
                if (archivo == null)
                {
                    // The file has to belong to this access number, so an id from another export
                    // is rejected even when it exists.
                    return FailSql(resp, $"El archivo {idArchivo} no pertenece al esquema {numero}.", sw);
                }

                resp.Salidas = await db.Salidaexportaciones.AsNoTracking()
                    .Where(s => s.Numdet == idArchivo)
                    .OrderBy(s => s.Orden)
                    .Select(s => new SalidaExportacionDTO
                    {
                        Numero = s.Numero,
                        Numdet = s.Numdet,
                        Campo = s.Campo,
                        Orden = s.Orden,
                        Nombre = s.Nombre,
                        Tipo = s.Tipo,
                        Desde = s.Desde,
                        Hasta = s.Hasta,
                        Format = s.Format
                    }).ToListAsync();

                string sql = request.Sql ?? string.Empty;
                // Filters here are normalised against the stored access, unlike the free variants
                // that use the inputs sent with the request.
                Dictionary<string, object> filtros = await ObtenerParametrosEntradaAsync(numero, request.Filtros, db);

                return await EjecutarPruebaSqlAsync(db, sql, filtros, request, resp, sw);
            }
            catch (Exception ex)
            {
                return FailSql(resp, ex.Message, sw);
            }
        }

        /// <summary>
        /// Varias pruebas de una vez sobre una sola base y una sola transacción de solo lectura; si el alias falta no se ejecuta nada.
        /// Cada consulta tiene su propio timeout. Se calculan de una en una, en orden.
        /// Comparte <see cref="EjecutarPruebaSqlAsync"/> con <see cref="ProbarSqlCandidatoAsync"/>: misma política de solo lectura, timeout,
        /// paginación y diagnóstico de tablas.
        /// </summary>
        /// <param name="alias">Empresa; debe venir informado.</param>
        /// <param name="requests">Las consultas candidatas, en el orden en que se responden.</param>
        /// <returns>Las respuestas, en el mismo orden que las consultas.</returns>
        public async Task<IReadOnlyList<SqlReportePreviewResponseDTO>> ProbarSqlCandidatosLibreAsync(
            string alias, IReadOnlyList<SqlReportePreviewRequestDTO> requests, CancellationToken ct = default)
        {
            List<SqlReportePreviewResponseDTO> salida = new List<SqlReportePreviewResponseDTO>(requests.Count);
            // An empty list returns early, before any connection is opened.
            if (requests.Count == 0)
            {
                return salida;
            }

            SabioDbContext.SabioDbContext db = null;
            DbTransaction transaccion = null;
            try
            {
                // Without an alias no context or transaction is created; each request then gets
                // its own "missing alias" failure below instead of an exception for the whole
                // batch.
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    db = _dbFactory.CreateDbContext(alias);
                    DbConnection connection = db.Database.GetDbConnection();
                    if (connection.State != ConnectionState.Open)
                    {
                        await connection.OpenAsync(ct);
                    }
                    transaccion = SqlConsultaHelper.AbrirLecturaSola(connection);
                }

                foreach (SqlReportePreviewRequestDTO request in requests)
                {
                    // Cancellation is checked once per query; a query already running is not
                    // interrupted by this check.
                    ct.ThrowIfCancellationRequested();
                    SqlReportePreviewResponseDTO resp = new SqlReportePreviewResponseDTO();
                    Stopwatch sw = Stopwatch.StartNew();

                    if (db == null)
                    {
                        salida.Add(FailSql(resp, "Falta el alias de la empresa.", sw));
                        continue;
                    }

                    // Una consulta que falla no tumba el lote:
                    // su respuesta lleva `Error` y se sigue con la siguiente.
                    try
                    {
                        Dictionary<string, object> filtros = NormalizarFiltrosInline(request.Entradas, request.Filtros);
                        // All queries share one connection and one read-only transaction, so they
                        // run one after another and see the same snapshot.
                        salida.Add(await EjecutarPruebaSqlAsync(db, request.Sql ?? string.Empty, filtros, request, resp, sw, transaccion));
                    }
                    catch (Exception ex)
                    {
                        salida.Add(FailSql(resp, ex.Message, sw));
                    }
                }
            }
            finally
            {
                // Disposed with no commit, so it rolls back; it runs before the context so the
                // connection is still open at that point.
                transaccion?.Dispose();   // revierte
                db?.Dispose();
            }

            return salida;
        }

        /// <summary>
        /// Prueba una consulta suelta (sin archivo guardado) contra una empresa: como
        /// <see cref="ProbarSqlCandidatosLibreAsync"/> llevada a uno.
        /// </summary>
        /// <param name="alias">Empresa; debe venir informado.</param>
        /// <param name="request">La consulta y sus filtros.</param>
        /// <returns>El resultado de la prueba.</returns>
        public async Task<SqlReportePreviewResponseDTO> ProbarSqlCandidatoLibreAsync(
            string alias, SqlReportePreviewRequestDTO request)
        {
            SqlReportePreviewResponseDTO resp = new SqlReportePreviewResponseDTO();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (string.IsNullOrWhiteSpace(alias))
                {
                    return FailSql(resp, "Falta el alias de la empresa.", sw);
                }
                using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                string sql = request.Sql ?? string.Empty;
                Dictionary<string, object> filtros = NormalizarFiltrosInline(request.Entradas, request.Filtros);
                return await EjecutarPruebaSqlAsync(db, sql, filtros, request, resp, sw);
            }
            catch (Exception ex)
            {
                return FailSql(resp, ex.Message, sw);
            }
        }

        private async Task<SqlReportePreviewResponseDTO> EjecutarPruebaSqlAsync(
            SabioDbContext.SabioDbContext db,
            string sql,
            Dictionary<string, object> filtros,
            SqlReportePreviewRequestDTO request,
            SqlReportePreviewResponseDTO resp,
            Stopwatch sw,
            DbTransaction? transaccionCompartida = null)
        {
            if (SqlConsultaHelper.ValidarSqlSoloSelect(sql) is string violacion)
            {
                return FailSql(resp, violacion, sw);
            }

            List<string> tablas = SqlConsultaHelper.ExtraerTablasSql(sql);
            if (!request.SoloDatos)
            {
                resp.Indices = await SqlConsultaHelper.ObtenerIndicesAsync(db, tablas);
            }

            DbConnection connection = db.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // Solo lectura y revierte; con una transacción compartida se usa esa.
            DbTransaction transaccion = transaccionCompartida == null
                ? SqlConsultaHelper.AbrirLecturaSola(connection)
                : null;
            try
            {
                DbTransaction? transaccionUsada = transaccionCompartida ?? transaccion;

                (string Sql, Dictionary<string, object> Filtros) recortado = FiltrosVarios.Aplicar(sql, filtros);
                sql = recortado.Sql;
                filtros = recortado.Filtros;

                using DbCommand cmd = connection.CreateCommand();
                cmd.CommandText = LecturaComoFirebird.Sql(sql, connection);
                // An unset or non-positive TimeoutSeg means 20 s; any other value is held to
                // 1..120, so 500 becomes 120 and 0 becomes 20.
                cmd.CommandTimeout = request.TimeoutSeg > 0 ? Math.Clamp(request.TimeoutSeg, 1, 120) : 20;
                if (transaccionUsada != null)
                {
                    cmd.Transaction = transaccionUsada;
                }
                foreach (KeyValuePair<string, object> kv in filtros)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = kv.Key;
                    object? v = kv.Value;
                    // An empty string is sent as NULL, so an empty filter never reaches the query
                    // as ''; whitespace-only strings are passed as they are.
                    if (v is string s && s.Length == 0)
                    {
                        v = null;
                    }
                    p.Value = v ?? (object)DBNull.Value;
                    LecturaComoFirebird.TipoComoFirebird(p);
                    cmd.Parameters.Add(p);
                }

                CommandBehavior behavior = request.SchemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default;

                // Se intenta primero el plan de Postgres; si no lo hay, el de Firebird.
                bool postgres = LecturaComoFirebird.EsPostgres(connection);
                // The plan is read from the command before the reader is opened, since the reader
                // holds the connection afterwards; with SoloDatos neither plan is fetched.
                string? planPostgres = request.SoloDatos ? null : await SqlConsultaHelper.ObtenerPlanPostgresAsync(cmd);

                using (DbDataReader reader = await cmd.ExecuteReaderAsync(behavior))
                {
                    if (!request.SoloDatos)
                    {
                        // Only when no Postgres plan came back is the Firebird plan asked for,
                        // with the reader already open.
                        resp.Plan = planPostgres ?? SqlConsultaHelper.ObtenerPlanFirebird(cmd);
                    }
                    CargarColumnas(reader, resp.Columnas, postgres, sql);

                    if (!request.SchemaOnly)
                    {
                        // Row cap: zero or negative Top means 100, otherwise held to 1..1000, so
                        // 5000 becomes 1000.
                        int top = Math.Clamp(request.Top <= 0 ? 100 : request.Top, 1, 1000);
                        while (await reader.ReadAsync())
                        {
                            // The check comes before the row is added, so reaching the cap only
                            // sets Truncado once a further row actually exists; exactly `top` rows
                            // leave Truncado false.
                            if (resp.Filas.Count == top)
                            {
                                resp.Truncado = true;
                                break;
                            }

                            var fila = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                fila[LecturaComoFirebird.Columna(reader.GetName(i), postgres, sql)] = await reader.IsDBNullAsync(i) ? null : LecturaComoFirebird.Valor(reader.GetValue(i), postgres);
                            }
                            resp.Filas.Add(fila);
                        }
                        // Counts only the rows kept, so it never exceeds the cap even when
                        // Truncado is set.
                        resp.TotalFilasLeidas = resp.Filas.Count;
                    }
                }

                if (!request.SoloDatos)
                {
                    resp.Warnings.AddRange(CalcularWarningsColumnas(resp.Columnas, resp.Salidas));
                    resp.Tablas = CalcularDiagnosticoTablas(tablas, resp.Indices, resp.Plan);
                    resp.PerformanceWarnings.AddRange(SqlConsultaHelper.CalcularPerformanceWarnings(sql, resp.Plan, tablas, resp.Indices));
                }
                sw.Stop();
                resp.ElapsedMs = (int)sw.ElapsedMilliseconds;
                resp.Ok = true;
                return resp;
            }
            finally
            {
                // Disposing without commit rolls back, so nothing the query did is kept.
                transaccion?.Dispose();
            }
        }

        // ========================================================================
        // Exportación — filtros (nombre → valor)
        // ========================================================================

        /// <summary>
        /// Valor vacío: nulo, cadena en blanco o lista sin valores.
        /// </summary>
        /// <param name="valor">Valor a revisar.</param>
        /// <returns>Verdadero si es nulo, cadena en blanco o lista sin valores.</returns>
        private static bool EsValorVacio(object valor)
        {
            return valor == null
                || (valor is string sv && string.IsNullOrWhiteSpace(sv))
                || (valor is List<object> lista && lista.Count == 0);
        }

        /// <summary>
        /// Da a un valor de entrada el tipo que manda su <c>Tipo</c> (los de una lista, uno a uno).
        /// </summary>
        /// <param name="valor">Valor tal como vino (normalmente una cadena).</param>
        /// <param name="tipoEntrada">Código <c>Tipo</c> de la entrada (60 booleano como 1/0, 20/80/90/150/180 numérico, 240 decimal, 40 fecha).</param>
        private static object TiparValorEntrada(object valor, string tipoEntrada)
        {
            if (valor is List<object> lista)
            {
                // Each list item is typed on its own with the same code, so a list of "1","0"
                // under type 60 becomes 1,0.
                return lista.Select(v => TiparValorEntrada(v, tipoEntrada)).ToList();
            }

            // A type code that is not a number parses as 0 and falls through to plain string
            // handling.
            int.TryParse(tipoEntrada, out int tipoInt);
            if (tipoInt == 60)
            {
                return valor is bool b
                    ? (b ? 1 : 0)
                    : valor is string s
                        ? ConvertirValorEntrada(s, tipoEntrada)   // 'true'/'1' → 1
                        : valor is IConvertible c ? (Convert.ToDecimal(c, System.Globalization.CultureInfo.InvariantCulture) != 0 ? 1 : 0) : valor;   // distinto de cero → 1
            }

            return valor is string s2 ? ConvertirValorEntrada(s2, tipoEntrada) : valor;
        }

        /// <summary>
        /// Construye el diccionario de parámetros del SQL a partir de los filtros con que se prueba la consulta,
        /// y da a los filtros que faltan o vienen vacíos el valor convertido a su tipo CLR a partir del campo <c>Tipo</c> de la entrada
        /// (60 booleano, 20/80/90/180/150 numérico, 240 decimal, 40 fecha).
        /// </summary>
        /// <param name="entradas">Entradas del archivo (su <c>Tipo</c> dicta cómo convertir los filtros que faltan).</param>
        /// <param name="filtrosInput">Filtros con que se invoca la consulta, por nombre de parámetro SQL.</param>
        private static Dictionary<string, object> NormalizarFiltrosInline(
            IReadOnlyList<EntradaExportacionDTO>? entradas,
            Dictionary<string, object>? filtrosInput)
        {
            var filtros = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (filtrosInput != null)
            {
                foreach (KeyValuePair<string, object> kv in filtrosInput)
                {
                    // Existing keys are matched regardless of case, so "Fecha" and "fecha" name
                    // the same parameter and the later one wins.
                    filtros[kv.Key] = FiltrosVarios.Desempaquetar(kv.Value);
                }
            }

            if (entradas == null)
            {
                return filtros;
            }

            foreach (EntradaExportacionDTO entrada in entradas)
            {
                string? key = entrada.Key;
                // Inputs without a key cannot map to a parameter and are skipped.
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                if (!filtros.ContainsKey(key))
                {
                    // La entrada existe pero el cliente no mandó su valor: tipar su Valdef.
                    filtros[key] = ConvertirValorEntrada(entrada.Valdef, entrada.Tipo);
                    continue;
                }

                // Con la cadena vacía se toma el valor vacío tipado según la entrada.
                if (filtros[key] is string cadenaVacia && cadenaVacia.Length == 0)
                {
                    filtros[key] = ConvertirValorEntrada(null, entrada.Tipo);
                }
            }

            return filtros;
        }

        private static object ConvertirValorEntrada(string valdef, string tipoEntrada)
        {
            valdef = valdef?.Trim();
            int.TryParse(tipoEntrada, out int tipoInt);
            switch (tipoInt)
            {
                case 60: // boolean
                    // Only "true" in any case or "1" gives 1; anything else, null included, gives
                    // 0, so a boolean is never null.
                    return valdef?.ToLower() == "true" || valdef == "1" ? 1 : 0;
                case 20: // numérico
                case 80:
                case 90:
                case 150:
                case 180:
                    if (string.IsNullOrEmpty(valdef)) return null;
                    // An integer is tried first so "12" stays a long; "12.5" falls to double, and
                    // unparsable text gives null instead of failing.
                    if (long.TryParse(valdef, out long lv)) return lv;
                    if (double.TryParse(valdef, NumberStyles.Any, CultureInfo.InvariantCulture, out double dv)) return dv;
                    return null;
                case 240: // decimal
                    if (string.IsNullOrEmpty(valdef)) return null;
                    if (!decimal.TryParse(valdef, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal dec)) return null;
                    return dec;
                case 40: // date
                    if (string.IsNullOrEmpty(valdef)) return null;
                    if (DateTime.TryParseExact(valdef, FormatosFechaIso, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dt)) return dt;
                    // The non-ISO fallback uses the server's current culture, so "03/04/2024" may
                    // be read as either day-first or month-first.
                    if (DateTime.TryParse(valdef, out DateTime dt2)) return dt2;
                    return null;
                default: // string
                    // Empty text becomes null, so an empty default is sent as NULL.
                    return string.IsNullOrEmpty(valdef) ? (object)null : valdef;
            }
        }
        /// <summary>
        /// Genera un archivo de una exportación y devuelve su contenido y su nombre, sin escribir nada a disco.
        /// Con <c>Combinar</c> arma un único fichero con todos los archivos del acceso.
        /// Si algo falla, la respuesta viene con el error.
        /// </summary>
        /// <param name="numero">Número del acceso (<c>Exportaciones.Numero</c> / <c>Detexportaciones.Numexp</c>).</param>
        /// <param name="request">Qué se exporta y con qué filtros.</param>
        public async Task<ExportacionCombinadaResponse> ExportarArchivoAsync(int numero, ExportarArchivoRequestDTO request)
        {
            try
            {
                using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(GetAlias());
                List<DetexportacionesModel> archivos = await db.Detexportaciones.AsNoTracking()
                    .Where(d => d.Numexp == numero)
                    .OrderBy(d => d.Numero)
                    .ToListAsync();
                if (archivos.Count == 0)
                {
                    return FallaExportacion($"La exportación {numero} no tiene archivos configurados.");
                }

                // La codificación del archivo es decisión del usuario; si no vino, la que lleva el acceso.
                string pedida = CodificacionesDeTexto.Normalizar(request.Codificacion);
                // A code that was sent but not recognised is an error; sending nothing at all
                // falls back to the access's code.
                if (pedida == null && !string.IsNullOrWhiteSpace(request.Codificacion))
                {
                    return FallaExportacion($"No se conoce la codificación {request.Codificacion}.");
                }

                string codificacion = pedida
                    ?? CodificacionesDeTexto.Normalizar(await db.Exportaciones.AsNoTracking()
                        .Where(e => e.Numero == numero)
                        .Select(e => e.Codifi)
                        .FirstOrDefaultAsync());
                Dictionary<string, object> filtros = await ObtenerParametrosEntradaAsync(numero, request.Filtros, db);

                DbConnection connection = db.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }

                if (request.Combinar)
                {
                    ExportacionCombinadaResponse respCombinada = await ExportarCombinadoAsync(db, connection, numero, archivos, filtros, codificacion);
                    await RecordarCodificacionAsync(db, numero, respCombinada, request.RecordarCodificacion, pedida);
                    return respCombinada;
                }

                // NroArchivo 0 selects the first file by Numero; archivos cannot be empty here
                // because of the earlier check.
                DetexportacionesModel archivo = request.NroArchivo != 0
                    ? archivos.FirstOrDefault(a => a.Numero == request.NroArchivo)
                    : archivos.First();
                if (archivo == null)
                {
                    return FallaExportacion($"El archivo {request.NroArchivo} no pertenece al esquema {numero}.");
                }

                // A positive TipoArchivo overrides the file's own type for this export only.
                int tipo = request.TipoArchivo > 0 ? request.TipoArchivo : archivo.Tipo;
                // Without a code from the request or the access, the default for the file type is
                // used.
                string usada = codificacion ?? CodificacionesDeTexto.PorDefecto(tipo);
                ArchivoGenerado generado = await GenerarArchivoAsync(db, connection, archivo, filtros, tipo, usada, request.FiltrosAplicados);
                if (generado.Error != null)
                {
                    return FallaExportacion(generado.Error);
                }

                // The spreadsheet is returned as raw bytes and carries no Codificacion; text and
                // CSV are encoded with the chosen code.
                ExportacionCombinadaResponse respuesta = tipo == 3   // Informe (xlsx)
                    ? new ExportacionCombinadaResponse
                    {
                        Success = true,
                        Content = generado.Binario,
                        FileName = generado.Nombre,
                        ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    }
                    : new ExportacionCombinadaResponse
                    {
                        Success = true,
                        Content = ExportacionCodificacion.Bytes(generado.Texto, usada),
                        FileName = generado.Nombre,
                        ContentType = tipo == 2 ? "text/csv" : "text/plain",   // 2 = Csv
                        Codificacion = usada,
                    };
                // Saved only after the file is built, so a failed export never changes the stored
                // code.
                await RecordarCodificacionAsync(db, numero, respuesta, request.RecordarCodificacion, pedida);
                return respuesta;
            }
            catch (Exception ex)
            {
                // The whole exception is logged here, while the caller gets only its message.
                MyLogger.logger.Error(ex, $"Error en {nameof(ExportarArchivoAsync)}(num={numero})");
                return FallaExportacion(ex.Message);
            }
        }

        /// <summary>Guarda en el acceso la codificación pedida, si se pidió recordarla y la exportación salió bien.</summary>
        private static async Task RecordarCodificacionAsync(SabioDbContext.SabioDbContext db, int numero, ExportacionCombinadaResponse respuesta, bool recordar, string pedida)
        {
            // Only a code requested explicitly and valid is saved; the fallback from the access is
            // never written back.
            if (!recordar || pedida == null || !respuesta.Success)
            {
                return;
            }
            // Loaded with tracking, unlike the other reads, so that SaveChanges can see the
            // change.
            ExportacionesModel acceso = await db.Exportaciones.FirstOrDefaultAsync(e => e.Numero == numero);
            // Skips the write when the value is unchanged, so SaveChanges is not called for
            // nothing.
            if (acceso == null || acceso.Codifi == pedida)
            {
                return;   // no existe o ya tiene el mismo valor
            }
            acceso.Codifi = pedida;
            await db.SaveChangesAsync();
        }
    }
}
