/*
 * Applies schema diff scripts to a Firebird database. Each item's script runs as an isql batch on
 * one open connection. An event is streamed after every item, followed by a final summary event. A
 * script failure is captured and logged, not thrown, so later items still run.
 * AplicarConPasadasAsync reruns only the failed items, up to three passes, so that items which
 * depend on objects created later in the list can succeed on a retry. Motivo condenses Firebird
 * error text for display.
 */
namespace SabioAPI.Services.Consola.Estructura
{
    public sealed class SchemaScriptExecutor
    {
        /// <summary>
        /// Aplicados accumulates successes across all passes. Fallidos holds the reasons from the
        /// final pass only.
        /// </summary>
        public sealed record ResultadoPasadas(int Aplicados, System.Collections.Generic.IReadOnlyList<string> Fallidos);

        private IConfiguracionEmpresasService _configService;

        private IConnectionPoolConfiguration _poolConfig;

        public SchemaScriptExecutor(IConfiguracionEmpresasService configService, IConnectionPoolConfiguration poolConfig)
        {
            _configService = configService;
            _poolConfig = poolConfig;
        }

        /// <summary>
        /// AplicarAsync is not an iterator, so BuildConnectionString runs when this method is
        /// called. An unknown alias throws at once rather than on the first enumeration.
        /// </summary>
        public System.Collections.Generic.IAsyncEnumerable<QuataTia.DTOs.Consola.Estructura.EstructuraAplicarEventoDTO> AplicarAsync(string alias, System.Collections.Generic.IReadOnlyList<QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO> items, System.Threading.CancellationToken cancellationToken)
        {
            return AplicarCadenaAsync(BuildConnectionString(alias), alias, items, cancellationToken);
        }

        public static async System.Collections.Generic.IAsyncEnumerable<QuataTia.DTOs.Consola.Estructura.EstructuraAplicarEventoDTO> AplicarCadenaAsync(string cs, string alias, System.Collections.Generic.IReadOnlyList<QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO> items, [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken cancellationToken)
        {
            int total = items.Count;
            int exitosos = 0;
            int fallidos = 0;
            await using (FirebirdSql.Data.FirebirdClient.FbConnection conn = new FirebirdSql.Data.FirebirdClient.FbConnection(cs))
            {
                await conn.OpenAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                for (int indice = 0; indice < items.Count; indice++)
                {
                    // Cancellation is checked before each item. When it throws, the connection is
                    // disposed and no final summary event is produced.
                    cancellationToken.ThrowIfCancellationRequested();
                    QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO item = items[indice];
                    System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();
                    (bool ok, string? error) = await EjecutarScriptAsync(conn, item.Script).ConfigureAwait(continueOnCapturedContext: false);
                    reloj.Stop();
                    if (ok)
                    {
                        exitosos++;
                    }
                    else
                    {
                        fallidos++;
                        Comunes.MyLogger.logger.Error("Estructura aplicar: falló {Categoria} {Objeto} en {Alias}: {Error}", item.Categoria, item.Objeto, alias, error);
                    }
                    // Indice is one-based; the third item yields Indice 3. AplicarConPasadasAsync
                    // relies on this to map an event back to lote[Indice - 1].
                    yield return new QuataTia.DTOs.Consola.Estructura.EstructuraAplicarEventoDTO
                    {
                        Indice = indice + 1,
                        Total = total,
                        Hora = System.DateTime.Now.ToString("HH:mm:ss"),
                        Categoria = item.Categoria,
                        Objeto = item.Objeto,
                        Ok = ok,
                        Error = error,
                        DurationMs = reloj.ElapsedMilliseconds
                    };
                }
                // The summary event repeats total as Indice and sets Fin. It is Ok only when
                // nothing failed. For an empty item list it reports Indice 0, Total 0, Ok true and
                // zero counts.
                yield return new QuataTia.DTOs.Consola.Estructura.EstructuraAplicarEventoDTO
                {
                    Indice = total,
                    Total = total,
                    Hora = System.DateTime.Now.ToString("HH:mm:ss"),
                    Fin = true,
                    Ok = fallidos == 0,
                    Exitosos = exitosos,
                    Fallidos = fallidos
                };
            }
        }

        /// <summary>
        /// avance receives the item index, the pass size and the pass number. For example, (2, 5,
        /// 1) is the second of five items in pass one.
        /// </summary>
        public static async System.Threading.Tasks.Task<ResultadoPasadas> AplicarConPasadasAsync(string cs, string nombre, System.Collections.Generic.IReadOnlyList<QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO> items, System.Action<int, int, int>? avance, System.Threading.CancellationToken cancellationToken)
        {
            int aplicados = 0;
            System.Collections.Generic.List<string> fallidos = new System.Collections.Generic.List<string>();
            System.Collections.Generic.IReadOnlyList<QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO> pendientes = items;
            int pasada = 1;
            // Passes continue while items remain, capped at three.
            while (pendientes.Count > 0 && pasada <= 3)
            {
                System.Collections.Generic.List<(QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO Item, string Motivo)> fallidosPasada = new System.Collections.Generic.List<(QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO, string)>();
                // lote keeps the list this pass enumerates, since pendientes is reassigned at the
                // end of the pass.
                System.Collections.Generic.IReadOnlyList<QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO> lote = pendientes;
                System.Runtime.CompilerServices.ConfiguredCancelableAsyncEnumerable<QuataTia.DTOs.Consola.Estructura.EstructuraAplicarEventoDTO>.Enumerator enumerator = AplicarCadenaAsync(cs, nombre, lote, cancellationToken).ConfigureAwait(continueOnCapturedContext: false).GetAsyncEnumerator();
                try
                {
                    while (await enumerator.MoveNextAsync())
                    {
                        QuataTia.DTOs.Consola.Estructura.EstructuraAplicarEventoDTO ev = enumerator.Current;
                        // The Fin event carries only totals and is not counted as an item.
                        if (ev.Fin)
                        {
                            break;
                        }
                        if (ev.Ok)
                        {
                            aplicados++;
                        }
                        else
                        {
                            // A failure records the original item for the retry list together with
                            // a readable reason, such as "TABLE X: " followed by the condensed
                            // message.
                            fallidosPasada.Add((lote[ev.Indice - 1], $"{ev.Categoria} {ev.Objeto}: {Motivo(ev.Error)}"));
                        }
                        avance?.Invoke(ev.Indice, ev.Total, pasada);
                    }
                }
                finally
                {
                    // Disposal runs even on exceptions or cancellation, which closes the
                    // connection opened inside AplicarCadenaAsync.
                    await enumerator.DisposeAsync();
                }
                // Clearing the pools after each pass means the next pass opens a fresh physical
                // connection instead of reusing a pooled one.
                FirebirdSql.Data.FirebirdClient.FbConnection.ClearAllPools();
                // Each pass replaces the failure list, so only the last attempt's reasons are
                // returned.
                fallidos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(fallidosPasada, ((QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO Item, string Motivo) f) => f.Motivo));
                // When every pending item failed again, the pass made no progress and the loop
                // stops. For example, with 5 items, if 2 fail in pass one and the same 2 fail in
                // pass two, the result is Aplicados 3 with 2 reasons.
                if (fallidosPasada.Count == pendientes.Count)
                {
                    break;
                }
                pendientes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(fallidosPasada, ((QuataTia.DTOs.Consola.Estructura.EstructuraDiffItemDTO Item, string Motivo) f) => f.Item));
                pasada++;
            }
            return new ResultadoPasadas(aplicados, fallidos);
        }

        /// <summary>
        /// Keeps the text after the "The returned message was:" marker, or the whole text when the
        /// marker is absent. It splits that text into trimmed non-empty lines, drops lines starting
        /// with "unsuccessful metadata update" and joins at most four lines with spaces. A result
        /// longer than 220 characters is cut to 220 and gets an ellipsis. Null yields an empty
        /// string.
        /// </summary>
        public static string Motivo(string? error)
        {
            string mensaje = error ?? "";
            int posicion = mensaje.IndexOf("The returned message was:", System.StringComparison.OrdinalIgnoreCase);
            string cuerpo = ((posicion >= 0) ? mensaje.Substring(posicion + "The returned message was:".Length) : mensaje);
            string resumen = string.Join(" ", System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(cuerpo.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries), (string l) => !l.StartsWith("unsuccessful metadata update", System.StringComparison.OrdinalIgnoreCase)), 4));
            if (resumen.Length <= 220)
            {
                return resumen;
            }
            return resumen.Substring(0, 220) + "…";
        }

        private static async System.Threading.Tasks.Task<(bool Ok, string? Error)> EjecutarScriptAsync(FirebirdSql.Data.FirebirdClient.FbConnection conn, string script)
        {
            try
            {
                // The script is parsed into separate statements, so one diff item may hold several
                // statements executed as one batch.
                FirebirdSql.Data.Isql.FbScript fbScript = new FirebirdSql.Data.Isql.FbScript(script);
                fbScript.Parse();
                FirebirdSql.Data.Isql.FbBatchExecution batch = new FirebirdSql.Data.Isql.FbBatchExecution(conn);
                batch.AppendSqlStatements(fbScript);
                await batch.ExecuteAsync(true).ConfigureAwait(continueOnCapturedContext: false);
                return (true, (string?)null);
            }
            catch (System.Exception ex) when (EsIndiceQueYaEsta(script, ex))
            {
                return (true, (string?)null);
            }
            catch (System.Exception ex2)
            {
                return (false, ex2.Message);
            }
        }

        private static bool EsIndiceQueYaEsta(string script, System.Exception ex)
        {
            // The pattern must match at the start of the script. It allows an optional UNIQUE and
            // an optional sort direction before INDEX. ex.ToString() includes inner exceptions, so
            // the text is found even when it is nested.
            if (System.Text.RegularExpressions.Regex.IsMatch(script, "^\\s*CREATE\\s+(UNIQUE\\s+)?((ASC|ASCENDING|DESC|DESCENDING)\\s+)?INDEX\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return ex.ToString().Contains("already exists", System.StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        private string BuildConnectionString(string alias)
        {
            // An alias with no configuration throws InvalidOperationException instead of building
            // a connection string.
            global::SabioAPI.GlobalUsings.EmpresaConfig empresaConfig = _configService.ObtenerConfigPorAlias(alias) ?? throw new System.InvalidOperationException("No hay configuración para el alias '" + alias + "'.");
            return _poolConfig.GenerarConnectionStringConPooling(empresaConfig.User, empresaConfig.Pass, empresaConfig.Database, empresaConfig.Server, empresaConfig.Port);
        }
    }
}
