/*
 * Runs a cube's SQL as a trial inside a read-only transaction that is rolled back in a finally
 * block, and reports a capped sample of rows, the column names and types, the query plan, timings
 * and review notes. ProbarCuboAsync first checks the admin context and the static SQL review, then
 * settles the date range and the row cap, and reads columns and rows under a 120-second cutoff.
 * After reading, TipoLindo and Uso map each column to a display type and a usage, and column
 * checks and full-scan notes drawn from the plan are added before the reviews are sorted. A
 * database error becomes a message that names the engine; any other exception is logged and
 * reported in general terms.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos
{
    public sealed partial class CubosService : ServiceErrorBase, ICubosService
    {
        /// <summary>Prueba el SQL de un cubo en una transacción de solo lectura: devuelve una muestra de filas, las columnas, el plan, los tiempos y las revisiones.</summary>
        public async Task<CuboProbarDTO> ProbarCuboAsync(CuboProbarRequestDTO request, CancellationToken ct)
        {
            var respuesta = new CuboProbarDTO();
            var sql = (request?.Sql ?? string.Empty).Trim();

            try
            {
                var (contexto, error) = await ContextoAdminAsync();

                if (contexto == null)
                {
                    return Fallar(respuesta, error);
                }

                respuesta.Revisiones = CuboSql.Revisar(sql);
                // Only Error-level reviews block the trial, and the "param-viejo" code is let
                // through even at Error level, so such SQL still runs.
                var bloqueante = respuesta.Revisiones.FirstOrDefault(r => r.Nivel == CuboRevisionNivel.Error && r.Codigo != "param-viejo");

                if (bloqueante != null)
                {
                    return Fallar(respuesta, CreateParameterError(bloqueante.Mensaje));
                }

                var hoy = DateTime.Today;
                // Desde defaults to the first day of the current month and Hasta to today, with
                // time parts dropped; on the 17th of a month, for example, the trial covers days 1
                // to 17.
                var desde = request.Desde?.Date ?? new DateTime(hoy.Year, hoy.Month, 1);
                var hasta = request.Hasta?.Date ?? hoy;

                if (desde > hasta)
                {
                    return Fallar(respuesta, CreateParameterError("La fecha Desde es posterior a Hasta."));
                }

                // A Top of zero or less becomes 100 before being clamped to 1..MaxFilasPrueba, so
                // a request for 5 stays 5 and anything above the maximum is cut down to it.
                var top = Math.Clamp(request.Top <= 0 ? 100 : request.Top, 1, MaxFilasPrueba);

                using var db = contextFactory.CreateDbContext(contexto.Alias);
                var conexion = db.Database.GetDbConnection();

                // The context's connection may already be open, and opening it a second time would
                // fail.
                if (conexion.State != ConnectionState.Open)
                {
                    await conexion.OpenAsync(ct);
                }

                await using var transaccion = SqlConsultaHelper.AbrirLecturaSola(conexion);
                await using var comando = CuboDatos.Comando(conexion, transaccion, CuboSql.Normalizar(sql), desde, hasta);
                // The linked source lets both the caller's token and the 120-second cutoff stop
                // the read; the timeout handler below tells them apart by checking ct.
                using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);

                corte.CancelAfter(TimeSpan.FromSeconds(120));
                var reloj = Stopwatch.StartNew();
                var columnas = new List<(string Nombre, string Tipo, string TipoSql)>();
                var originales = new List<string>();

                try
                {
                    try
                    {
                        // The Postgres plan is requested before execution; when that returns null,
                        // the Firebird plan is read from the command after it has run.
                        var planPostgres = await SqlConsultaHelper.ObtenerPlanPostgresAsync(comando);
                        await using var lector = await comando.ExecuteReaderAsync(corte.Token);

                        respuesta.Plan = planPostgres ?? SqlConsultaHelper.ObtenerPlanFirebird(comando);

                        // A repeated name gets its 1-based position appended, so two TOTAL columns
                        // at positions 0 and 3 become TOTAL and TOTAL_4; originales keeps the
                        // unsuffixed names for the column review.
                        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (var i = 0; i < lector.FieldCount; i++)
                        {
                            var nombre = LecturaComoFirebird.Columna(lector.GetName(i).Trim(), LecturaComoFirebird.EsPostgres(conexion), comando.CommandText);
                            originales.Add(nombre);
                            if (!vistos.Add(nombre))
                            {
                                nombre = $"{nombre}_{i + 1}";
                            }
                            columnas.Add((nombre, TipoLindo(lector.GetFieldType(i)), lector.GetDataTypeName(i) ?? string.Empty));
                        }

                        // The loop reads one row past the cap, so Truncado is true only when at
                        // least top+1 rows exist. The first-row time counts from before the plan
                        // lookup and the execution.
                        while (await lector.ReadAsync(corte.Token))
                        {
                            if (respuesta.Filas.Count == 0)
                            {
                                respuesta.MsPrimeraFila = reloj.ElapsedMilliseconds;
                            }

                            if (respuesta.Filas.Count == top)
                            {
                                respuesta.Truncado = true;
                                break;
                            }

                            var fila = new List<string>(lector.FieldCount);
                            for (var i = 0; i < lector.FieldCount; i++)
                            {
                                fila.Add(lector.IsDBNull(i) ? null : Texto(LecturaComoFirebird.Valor(lector.GetValue(i), LecturaComoFirebird.EsPostgres(conexion))));
                            }
                            respuesta.Filas.Add(fila);
                        }

                        // With an empty result, the first-row time is the time taken to find that
                        // there were no rows.
                        if (respuesta.Filas.Count == 0)
                        {
                            respuesta.MsPrimeraFila = reloj.ElapsedMilliseconds;
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Only the internal cutoff is handled here; a cancellation by the caller
                        // is not caught and reaches the general handler below.
                        return Fallar(respuesta, CreateParameterError("El SQL tardó más de 2 minutos y se cortó la prueba. Probá con un período más corto o revisá filtros e índices: así como está, el cubo va a tardar mucho en cargar."));
                    }
                }
                finally
                {
                    // Rolling back with CancellationToken.None keeps the cleanup from being
                    // skipped when a token has already fired, so nothing the trial ran is
                    // committed.
                    if (transaccion != null)
                    {
                        await transaccion.RollbackAsync(CancellationToken.None);
                    }
                }

                // The total time is read after the rollback, so it includes that step.
                respuesta.MsTotal = reloj.ElapsedMilliseconds;

                var pedidas = request.Columnas ?? new List<CuboColumnaConfigDTO>();
                // Requested settings are keyed by trimmed column name without regard to case;
                // blank names are skipped, and when a name repeats the last entry wins.
                var configPorColumna = pedidas
                .Where(x => !string.IsNullOrWhiteSpace(x.Columna))
                .GroupBy(x => x.Columna.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

                for (var i = 0; i < columnas.Count; i++)
                {
                    var (nombre, tipo, tipoSql) = columnas[i];
                    // When there is no match, config stays null and Uso treats the column as
                    // having no role.
                    configPorColumna.TryGetValue(nombre, out var config);
                    // The example is the first non-blank value of this column in the sample, or
                    // null if every sampled value is blank.
                    respuesta.Columnas.Add(new CuboColumnaPruebaDTO
                    {
                        Columna = nombre,
                        TipoSql = tipoSql,
                        Tipo = tipo,
                        Uso = Uso(tipo, config),
                        Ejemplo = respuesta.Filas.Select(f => f[i]).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                    });
                }

                // Column checks get the final names, the names before suffixing, the requested
                // settings and whether the SQL uses the date parameters.
                respuesta.Revisiones.AddRange(CuboSql.RevisarColumnas(columnas, originales, pedidas, CuboSql.UsaFechas(sql)));

                var esPostgres = LecturaComoFirebird.EsPostgres(conexion);
                // Full scans are found in the plan text: for Postgres "Seq Scan on ventas v"
                // yields the alias v, or the table name when there is no alias; for Firebird
                // "VENTAS NATURAL" yields VENTAS.
                var tablas = esPostgres
                ? Regex.Matches(respuesta.Plan ?? string.Empty, @"\bSeq Scan on (\w+)(?: (\w+))?", RegexOptions.IgnoreCase).Select(m => (m.Groups[2].Success ? m.Groups[2] : m.Groups[1]).Value)
                : Regex.Matches(respuesta.Plan ?? string.Empty, @"\b([A-Z0-9_$]+)\s+NATURAL\b", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value);

                // Names are upper-cased and duplicates removed, and at most four notes are added.
                foreach (var tabla in tablas.Select(t => t.ToUpperInvariant()).Distinct().Take(4))
                {
                    respuesta.Revisiones.Add(new CuboRevisionDTO
                    {
                        Codigo = "lectura-natural",
                        Nivel = CuboRevisionNivel.Info,
                        Mensaje = esPostgres
                        ? $"Postgres lee la tabla {tabla} entera (Seq Scan en el plan). Si es grande y el cubo tarda, revisá que el filtro por fecha y los joins usen índices."
                        : $"Firebird lee la tabla {tabla} entera (NATURAL en el plan). Si es grande y el cubo tarda, revisá que el filtro por fecha y los joins usen índices."
                    });
                }

                // Sorting by Nivel in descending order puts reviews with higher level values
                // first.
                respuesta.Revisiones = respuesta.Revisiones.OrderByDescending(r => r.Nivel).ToList();

                return respuesta;
            }
            catch (DbException ex)
            {
                respuesta.ErrorSql = ex.Message;
                // Only FbException is reported as Firebird; any other DbException is labelled
                // Postgres. ErrorSql keeps the raw driver message.
                var motor = ex is FbException ? "Firebird" : "Postgres";
                return Fallar(respuesta, CreateParameterError($"{motor} rechazó el SQL: {ObtenerMensajeUsuario(ex)}"));
            }
            catch (Exception ex)
            {
                // The logged SQL is cut to 2000 characters by Recortar.
                Registrar(ex, "configurar cubos", $"probar un SQL ({Recortar(sql, 2000)})");
                return Fallar(respuesta, CreateGenericError("No se pudo probar el SQL. Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
            }
        }

        /// <summary>El tipo de la columna como lo muestra la prueba (y como lo revisa CuboSql.RevisarColumnas).</summary>
        private static string TipoLindo(Type tipo)
        {
            // Uso compares against the labels "Número" and "Fecha", so these strings must match
            // it; any type not listed, such as string or byte[], falls through to "Texto".
            if (tipo == typeof(decimal) || tipo == typeof(double) || tipo == typeof(float)) return "Número";
            if (tipo == typeof(DateTime) || tipo == typeof(DateOnly) || tipo == typeof(DateTimeOffset)) return "Fecha";
            if (tipo == typeof(short) || tipo == typeof(int) || tipo == typeof(long) || tipo == typeof(byte)) return "Entero";
            if (tipo == typeof(bool)) return "Sí/No";
            return "Texto";
        }

        /// <summary>Un valor de la muestra, como texto.</summary>
        private static string Texto(object valor) => valor switch
        {
            DateTime f => f.TimeOfDay == TimeSpan.Zero ? f.ToString("dd/MM/yyyy") : f.ToString("dd/MM/yyyy HH:mm:ss"),
            byte[] b => $"({b.Length} bytes)",
            IFormattable v => v.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => valor?.ToString() ?? string.Empty,
        };

        /// <summary>Cómo toma el cubo la columna, según su tipo y su configuración (como CuboEsquema.Desde).</summary>
        private static string Uso(string tipo, CuboColumnaConfigDTO? config)
        {
            // Order matters: Oculta overrides everything, a number is a measure unless its role is
            // Clave (then it becomes a dimension), and a date ignores every role except Oculta.
            if (config?.Rol == CuboRolColumna.Oculta) return "Oculta: no va al cubo";
            if (tipo == "Número" && config?.Rol != CuboRolColumna.Clave) return "Medida: se suma, promedia, etc.";
            if (tipo == "Fecha") return "Fecha: año, trimestre, mes, semana y día";
            return "Dimensión: para agrupar y filtrar";
        }
    }
}
