/*
 * Calculates a payment's withholdings by running a stored sequence of formula steps through an
 * expression evaluator, once for each withholding voucher type flagged for it. CalcularAsync loads
 * those vouchers and their steps and builds one shared variable context from the request. When a
 * voucher names a tax, it swaps in a copy of the context whose payment totals leave out the
 * applied vouchers delivered outside that tax's province. Evaluar walks the steps in order and
 * fills in each Paso's value and state. Input steps read variables, formula steps may splice in
 * the single-row result of an embedded SQLQUERY, and ITERAR steps can skip forward. The mutated
 * steps then become the per-step detail of each result.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    public partial class RetencionesCalculoService : ServiceErrorBase
    {
        /// <summary>
        /// Step type for input steps: Evaluar reads the variable named by the step's Codigo instead
        /// of evaluating its formula.
        /// </summary>
        private const short TipoEntrada = 1;
        /// <summary>
        /// A step with this Codigo is a conditional forward jump handled by Iterar, not a value.
        /// Its stored text is "true"/"false" (see ValorParaGrabar).
        /// </summary>
        private const string CodigoIterar = "ITERAR";

        /// <summary>
        /// Voucher type that CalcularAsync queries for withholding vouchers; only those with Retenc
        /// == 1 are used.
        /// </summary>
        private const short TipoComprobanteRetencionPagos = 7;

        /// <summary>
        /// Every evaluated step value is rounded to this many decimals before it is stored or
        /// reused by later steps.
        /// </summary>
        private const int DecimalesPaso = 6;

        public async Task<List<RetencionCalculadaDTO>> CalcularAsync(
            SabioDbContext.SabioDbContext db,
            RetencionCalculoRequestDTO request,
            ComprobanteConfigDTO config,
            CancellationToken ct = default)
        {
            List<RetencionCalculadaDTO> resultado = new List<RetencionCalculadaDTO>();
            // Returns an empty list rather than null, so callers can iterate the result without a
            // check.
            if (!config.CalculaRetencionesAutomaticamente)
            {
                return resultado;
            }
            // Ordering by Codigo keeps the output list in a stable voucher order between calls.
            var comprobantes = await db.Comprobantes
                .AsNoTracking()
                .Where(c => c.Tipo == TipoComprobanteRetencionPagos && c.Retenc == 1)
                .OrderBy(c => c.Codigo)
                .Select(c => new { c.Codigo, c.Descri, c.Compor })
                .ToListAsync(ct);
            if (comprobantes.Count == 0)
            {
                return resultado;
            }
            List<string> codigos = comprobantes
                .Select(c => c.Codigo)
                .ToList();

            // The inner join drops any step whose Codigo has no entry in Codigos_Retenciones.
            // Ordering by Orden and then Tipo fixes the execution order Evaluar relies on.
            var filas = await (from d in db.Detretdinamicas.AsNoTracking()
                               join c in db.Codigos_Retenciones.AsNoTracking() on d.Codigo equals c.Codigo
                               where codigos.Contains(d.Compro)
                               orderby d.Compro, d.Orden, d.Tipo
                               select new
                               {
                                   d.Compro,
                                   d.Codigo,
                                   d.Orden,
                                   d.Tipo,
                                   Formul = d.Formul,
                                   Descri = c.Descri
                               }).ToListAsync(ct);

            // Built once and shared by all vouchers; jurisdiction adjustments work on a copy so
            // one voucher's bases never leak into another's.
            Dictionary<string, object> contexto = await CargarContextoAsync(db, request, ct);

            foreach (var compro in comprobantes)
            {
                // Matching here ignores case, whereas the database filter above follows the
                // database's own comparison rules.
                var filasDelCodigo = filas.Where(f => string.Equals(f.Compro, compro.Codigo, StringComparison.OrdinalIgnoreCase));
                List<Paso> pasos = filasDelCodigo.Select(f => new Paso
                {
                    Orden = f.Orden,
                    Codigo = (f.Codigo ?? string.Empty).Trim(),
                    Tipo = f.Tipo,
                    Formula = f.Formul,
                    Descripcion = (f.Descri ?? string.Empty).Trim()
                }).ToList();
                if (pasos.Count == 0)
                {
                    continue;
                }
                // A positive value is taken as a tax number whose province limits the bases; zero
                // or less keeps the shared context.
                int provincia = SistemaConfigService.GetComporInt(compro.Compor, "RETIMPUESTO");
                Dictionary<string, object> contextoDelCodigo = provincia > 0
                    ? await ContextoDeLaJurisdiccionAsync(db, request, config, contexto, provincia, ct)
                    : contexto;
                // Evaluar writes Valor, ValorCrudo and Estado into the Paso objects, so it must
                // run before Detalle is built from them. The total is the value of the last input
                // or formula step that succeeded.
                decimal total = Evaluar(db, pasos, contextoDelCodigo);
                resultado.Add(new RetencionCalculadaDTO
                {
                    Comprobante = compro.Codigo,
                    Descripcion = (compro.Descri ?? string.Empty).Trim(),
                    Total = total,
                    Detalle = pasos.Select(p => new RetencionFormulaPasoDTO
                    {
                        Orden = p.Orden,
                        Codigo = p.Codigo,
                        Descripcion = p.Descripcion,
                        Formula = p.Formula,
                        Valor = p.Valor ?? 0,
                        ValorTexto = DescribirValor(p),
                        ValorGrabado = ValorParaGrabar(p),
                        Estado = p.Estado
                    }).ToList()
                });
            }
            return resultado;
        }

        private static async Task<Dictionary<string, object>> ContextoDeLaJurisdiccionAsync(
            SabioDbContext.SabioDbContext db,
            RetencionCalculoRequestDTO request,
            ComprobanteConfigDTO config,
            Dictionary<string, object> contexto,
            int impuesto,
            CancellationToken ct)
        {
            // Without application lines there is nothing to split by province, so the shared
            // context is returned unchanged.
            if (request.Aplicaciones == null)
            {
                return contexto;
            }
            // FirstOrDefaultAsync yields 0 when the tax does not exist, which the next check
            // treats as "no province".
            short provincia = (await db.Impuestos
                .AsNoTracking()
                .Where(i => i.Numero == impuesto)
                .Select(i => i.Provin)
                .FirstOrDefaultAsync(ct));
            if (provincia <= 0)
            {
                return contexto;
            }
            var (neto, noGravado, iva, total) = await BasesFueraDeLaProvinciaAsync(db, request, config, provincia, ct);
            // All bases are zero when no applied voucher lies outside the province; reusing the
            // shared context then avoids a needless copy.
            if (neto == 0 && noGravado == 0 && iva == 0 && total == 0)
            {
                return contexto;
            }
            // Copy with the same case-insensitive comparer, so variable lookups behave exactly as
            // on the shared context.
            Dictionary<string, object> nuevo = new Dictionary<string, object>(contexto, StringComparer.OrdinalIgnoreCase);
            // Each total becomes the applied amount minus the part outside the province. For
            // example, NetoAplicado 1000 with 300 outside gives TOTPAGNET 700. Math.Abs keeps
            // credit-side payments positive.
            nuevo["TOTPAGNET"] = Math.Round(Math.Abs(request.NetoAplicado - neto), 2);
            nuevo["TOTNOGRAB"] = Math.Round(Math.Abs(request.NoGravadoAplicado - noGravado), 2);
            nuevo["TOTPAGIVA"] = Math.Round(Math.Abs(request.IvaAplicado - iva), 2);
            nuevo["TOTPAGO"] = Math.Round(Math.Abs(request.TotalAplicado - total), 2);
            return nuevo;
        }

        /// <summary>
        /// Sums the bases of the applied vouchers whose delivery locality (LOCENT) lies outside the
        /// tax's province, each in the share the application pays of the voucher total. A voucher
        /// without a delivery locality counts as inside the province, so it is taxed as usual. Neto
        /// includes the non-taxed part, as in the pending vouchers the payment screen applies.
        /// </summary>
        private static async Task<(decimal Neto, decimal NoGravado, decimal Iva, decimal Total)> BasesFueraDeLaProvinciaAsync(
            SabioDbContext.SabioDbContext db,
            RetencionCalculoRequestDTO request,
            ComprobanteConfigDTO config,
            short provincia,
            CancellationToken ct)
        {
            // Lines that apply nothing add nothing to any base, so they are dropped before the
            // voucher query.
            List<AplicacionLineaDTO> aplicadas = request.Aplicaciones.Where(a => a.Aplica != 0).ToList();
            List<int> asientos = aplicadas.Select(a => a.Asient).Distinct().ToList();
            // The inner join on Locent leaves out movements without a delivery locality, which is
            // how those vouchers end up counted as inside the province.
            var fuera = await (from m in db.Movcontables.AsNoTracking()
                               join l in db.Localidades.AsNoTracking() on m.Locent equals (int?)l.Numero
                               where asientos.Contains(m.Asient) && l.Provin != provincia
                               select new { m.Asient, m.Neto1, m.Neto2, m.Nograb, m.Iva1, m.Iva2, m.Total })
                              .ToListAsync(ct);
            decimal neto = 0, noGravado = 0, iva = 0, total = 0;
            foreach (AplicacionLineaDTO a in aplicadas)
            {
                // Only the first movement found for a voucher is used, and each application line
                // adds its own share even when several lines point to the same voucher.
                var m = fuera.FirstOrDefault(f => f.Asient == a.Asient);
                // A zero voucher total would make the share below a division by zero, so such
                // vouchers are skipped.
                if (m == null || m.Total == 0)
                {
                    continue;
                }
                // Example: applying 500 of a voucher totalling 1000 gives a share of 0.5. Neto1
                // 600 plus Nograb 100 then adds 350 to neto and 50 to noGravado.
                decimal parte = a.Aplica / m.Total;
                neto += ((m.Neto1 ?? 0) + (m.Neto2 ?? 0) + (m.Nograb ?? 0)) * parte;
                noGravado += (m.Nograb ?? 0) * parte;
                iva += ((m.Iva1 ?? 0) + (m.Iva2 ?? 0)) * parte;
                // The full applied amount counts toward the total, not a share, because the
                // application itself is the paid part of the voucher.
                total += a.Aplica;
            }
            return (neto, noGravado, iva, total);
        }

        private decimal Evaluar(SabioDbContext.SabioDbContext db, List<Paso> pasos, Dictionary<string, object> contexto)
        {
            Evaluator evaluador = new Evaluator();
            decimal ultimo = 0;
            // Every variable the evaluator meets in a formula is resolved the same way as input
            // steps: context first, then step results.
            evaluador.GetVariable += delegate (string nombre, ref object valor)
            {
                valor = ResolverVariable(nombre, contexto, pasos);
            };
            for (int i = 0; i < pasos.Count; i++)
            {
                Paso paso = pasos[i];
                try
                {
                    if (paso.Tipo == TipoEntrada)
                    {
                        object dato = ResolverVariable(paso.Codigo, contexto, pasos);
                        paso.ValorCrudo = dato;
                        paso.Valor = ADecimal(dato);
                        paso.Estado = "ENTRADA";
                        // An input step also becomes the running result, so a sequence made only
                        // of inputs still returns a value.
                        ultimo = Math.Round(paso.Valor ?? 0, DecimalesPaso);
                        continue;
                    }
                    // Rewrites any casing or spacing of "si (" to "SI(", so formulas stored as "Si
                    // (a>b,1,0)" reach the evaluator as "SI(a>b,1,0)".
                    string formula = FuncionSi.Replace(paso.Formula ?? string.Empty, "SI(");
                    if (formula.Contains("SQLQUERY", StringComparison.OrdinalIgnoreCase))
                    {
                        formula = ResolverSqlQuery(db, formula, contexto, pasos, paso);
                    }
                    if (!string.Equals(paso.Codigo, CodigoIterar, StringComparison.OrdinalIgnoreCase))
                    {
                        // A double result that is NaN, infinite or out of decimal range makes
                        // ADecimal's cast throw. The catch below turns that into the step's
                        // Estado.
                        paso.Valor = Math.Round(ADecimal(evaluador.Eval(formula)), DecimalesPaso);
                        paso.Estado = "OK";
                        ultimo = paso.Valor ?? 0;
                        continue;
                    }
                    // Iterar returns the index just before the jump target, so the loop's
                    // increment lands on the target step. ITERAR steps never change the running
                    // result.
                    i = Iterar(evaluador, formula, pasos, i, paso);
                    continue;
                }
                catch (Exception ex)
                {
                    // A failing step keeps whatever Valor it had and leaves the running result
                    // untouched; evaluation continues with the next step.
                    paso.Estado = ex.Message;
                }
            }
            return ultimo;
        }

        /// <summary>
        /// Expects the formula text "condition,targetOrden[,...]". Everything before the first
        /// comma is the condition, so the condition itself cannot contain a comma.
        /// </summary>
        private static int Iterar(Evaluator evaluador, string formula, List<Paso> pasos, int i, Paso paso)
        {
            // A comma in the first position counts as a missing condition, the same as no comma at
            // all.
            int fin = formula.IndexOf(',');
            if (fin <= 0)
            {
                paso.Estado = "ITERAR mal configurado: falta la condición.";
                return i;
            }
            string condicion = formula.Substring(0, fin);
            string resto = formula.Substring(fin + 1);
            int separador = resto.IndexOf(',');
            string orden = separador > 0 ? resto.Substring(0, separador) : resto;
            if (!short.TryParse(orden.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out short saltarA))
            {
                paso.Estado = "ITERAR mal configurado: el orden de destino no es un número.";
                return i;
            }
            // Wrapping in SI(...,1,0) makes the evaluator return 1 or 0 whatever type the
            // condition yields.
            bool cumple = ADecimal(evaluador.Eval("SI(" + condicion + ",1,0)")) != 0;
            paso.Valor = cumple ? 1 : 0;
            if (!cumple)
            {
                paso.Estado = "SIGUE";
                return i;
            }
            // Only later steps are searched, so ITERAR can only skip forward. For example,
            // "TOTPAGO>1000,50" at index 2 with Orden 50 at index 5 returns 4, and steps 3 and 4
            // stay unevaluated.
            for (int j = i + 1; j < pasos.Count; j++)
            {
                if (pasos[j].Orden == saltarA)
                {
                    paso.Estado = "IR " + saltarA.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return j - 1;
                }
            }
            // No later step has the target Orden, so execution simply continues with the next
            // step.
            paso.Estado = "SIGUE";
            return i;
        }

        /// <summary>
        /// The query text must begin, after optional spaces, with SELECT or WITH in any case; any
        /// other text is rejected before it runs.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SoloLectura = new System.Text.RegularExpressions.Regex(
            @"^\s*(select|with)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Replaces the first SQLQUERY(sql;names;types) in the formula with its scalar result. For
        /// example, "SQLQUERY(select x from t where a=?CUENTA;CUENTA;NUMERICO)*0.02" with a result
        /// of 150 becomes "150*0.02".
        /// </summary>
        private string ResolverSqlQuery(
            SabioDbContext.SabioDbContext db,
            string formula,
            Dictionary<string, object> contexto,
            List<Paso> pasos,
            Paso paso)
        {
            int inicio = formula.IndexOf("SQLQUERY(", StringComparison.OrdinalIgnoreCase);
            if (inicio < 0)
            {
                return formula;
            }
            string previo = formula.Substring(0, inicio);
            string dentro = formula.Substring(inicio + "SQLQUERY(".Length);
            // The query text ends at the first ';', so it cannot contain one. It may contain
            // parentheses, because the closing ')' is searched only after both separators.
            int fin1 = dentro.IndexOf(';');
            if (fin1 < 0)
            {
                paso.Estado = "sqlQuery mal configurado: falta el ';' que separa la consulta.";
                return formula;
            }
            string sql = dentro.Substring(0, fin1);
            string resto = dentro.Substring(fin1 + 1);
            int fin2 = resto.IndexOf(';');
            if (fin2 < 0)
            {
                paso.Estado = "sqlQuery mal configurado: falta el ';' que separa los parámetros.";
                return formula;
            }
            string nombres = resto.Substring(0, fin2);
            string resto2 = resto.Substring(fin2 + 1);
            int fin3 = resto2.IndexOf(')');
            if (fin3 < 0)
            {
                paso.Estado = "sqlQuery mal configurado: falta el paréntesis de cierre.";
                return formula;
            }
            string tipos = resto2.Substring(0, fin3);
            string posterior = resto2.Substring(fin3 + 1);

            // On any parsing or validation failure, Estado gets a message and the formula is
            // returned untouched.
            if (!SoloLectura.IsMatch(sql))
            {
                paso.Estado = "sqlQuery sólo admite consultas de lectura.";
                return formula;
            }

            // Names and types are matched by position after Separar has trimmed them and removed
            // empty entries.
            List<string> nombresLista = Separar(nombres);
            List<string> tiposLista = Separar(tipos);
            string resultado = EjecutarEscalar(db, sql, nombresLista, tiposLista, contexto, pasos, paso);
            if (resultado == null)
            {
                return formula;
            }
            return (previo + resultado + posterior).Trim();
        }

        private string EjecutarEscalar(
            SabioDbContext.SabioDbContext db,
            string sql,
            List<string> nombres,
            List<string> tipos,
            Dictionary<string, object> contexto,
            List<Paso> pasos,
            Paso paso)
        {
            System.Data.Common.DbConnection conexion = db.Database.GetDbConnection();
            // The context's connection is opened only if it was closed, and the finally block
            // closes only a connection opened here, so a connection EF already holds open stays
            // open.
            bool abrio = conexion.State != System.Data.ConnectionState.Open;
            try
            {
                if (abrio)
                {
                    conexion.Open();
                }
                using (System.Data.Common.DbCommand comando = conexion.CreateCommand())
                {
                    // Parameters are written as ?NAME in stored queries and become @NAME here,
                    // matching the parameter names added below.
                    comando.CommandText = sql.Replace("?", "@");
                    // Joining the context's open transaction lets the query run inside it, so it
                    // can read changes not yet committed.
                    System.Data.Common.DbTransaction transaccion = db.Database.CurrentTransaction?.GetDbTransaction();
                    if (transaccion != null)
                    {
                        comando.Transaction = transaccion;
                    }
                    for (int i = 0; i < nombres.Count; i++)
                    {
                        string nombre = nombres[i];
                        if (string.IsNullOrWhiteSpace(nombre))
                        {
                            continue;
                        }
                        // A name without a matching type entry is sent as a numeric parameter.
                        string tipo = i < tipos.Count ? tipos[i].ToUpperInvariant() : "NUMERICO";
                        object dato = ResolverVariable(nombre, contexto, pasos);
                        var parametro = comando.CreateParameter();
                        parametro.ParameterName = "@" + nombre;
                        // FECHA values go as "yyyy-MM-dd" text, and a null date becomes today via
                        // AFecha; other values go as resolved, with null sent as DBNull.
                        parametro.Value = tipo == "FECHA"
                            ? (object)AFecha(dato).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                            : dato ?? DBNull.Value;
                        LecturaComoFirebird.TipoComoFirebird(parametro);
                        comando.Parameters.Add(parametro);
                    }
                    using (System.Data.Common.DbDataReader lector = comando.ExecuteReader())
                    {
                        // Exactly one row is required; both zero rows and extra rows return null,
                        // which leaves the formula unchanged.
                        if (!lector.Read())
                        {
                            paso.Estado = "La consulta de la fórmula no devolvió ninguna fila.";
                            return null;
                        }
                        object valor = lector.IsDBNull(0) ? null : lector.GetValue(0);
                        if (lector.Read())
                        {
                            paso.Estado = "La consulta de la fórmula devolvió más de una fila.";
                            return null;
                        }
                        // A database null becomes "0". Numbers are written with the invariant
                        // culture, so the spliced text always uses '.' as the decimal separator.
                        return valor switch
                        {
                            null => "0",
                            string texto => texto,
                            _ => ADecimal(valor).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        };
                    }
                }
            }
            finally
            {
                if (abrio && conexion.State == System.Data.ConnectionState.Open)
                {
                    conexion.Close();
                }
            }
        }

        private static object ResolverVariable(string nombre, Dictionary<string, object> contexto, List<Paso> pasos)
        {
            // Context entries win over step results of the same name, ignoring case.
            if (contexto.TryGetValue(nombre, out object valorBase))
            {
                return valorBase;
            }
            object acumulado = 0m;
            // The last step in list order that has a value wins, and a name that matches nothing
            // resolves to 0 instead of failing.
            foreach (Paso paso in pasos)
            {
                if (paso.Valor != null && string.Equals(paso.Codigo, nombre, StringComparison.OrdinalIgnoreCase))
                {
                    acumulado = paso.Valor.Value;
                }
            }
            return acumulado;
        }

        private static async Task<Dictionary<string, object>> CargarContextoAsync(
            SabioDbContext.SabioDbContext db,
            RetencionCalculoRequestDTO request,
            CancellationToken ct)
        {
            // For a payment on the 15th of a 30-day month, FECINI is the 1st and FECFIN the 30th.
            // FECPAGINI is the same day one year earlier.
            DateTime fecha = request.Fecha.Date;
            int diasMes = DateTime.DaysInMonth(fecha.Year, fecha.Month);
            // The first company row supplies the issuer's VAT regime; a missing row or value
            // yields 0.
            short regivaEmpresa = (await db.Empresas.AsNoTracking().Select(e => e.Regiva).FirstOrDefaultAsync(ct)).GetValueOrDefault();
            // The payee's VAT regime is looked up by the request's account number and falls back
            // to 0 when the account is absent.
            short regivaClie = (await db.Cuentas.AsNoTracking().Where(c => c.Numint == request.Cuenta).Select(c => c.Regiva).FirstOrDefaultAsync(ct));

            // Numeric entries are stored as decimal so ADecimal can return them as they are. The
            // comparer lets formulas name variables in any case.
            Dictionary<string, object> contexto = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["FECPAG"] = fecha,
                ["FECINI"] = new DateTime(fecha.Year, fecha.Month, 1),
                ["FECFIN"] = new DateTime(fecha.Year, fecha.Month, diasMes),
                ["FECPAGINI"] = fecha.AddYears(-1),
                ["CONIVAEMI"] = (decimal)regivaEmpresa,
                ["CONIVAREC"] = (decimal)regivaClie,
                ["CUENTA"] = (decimal)request.Cuenta,
                ["TOTPAGNET"] = Math.Round(request.NetoAplicado, 2),
                ["TOTNOGRAB"] = Math.Round(request.NoGravadoAplicado, 2),
                ["TOTDESCUENTO"] = Math.Round(request.DescuentoNeto, 2),
                ["TOTPAGIVA"] = Math.Round(request.IvaAplicado, 2),
                ["TOTPAGO"] = Math.Round(request.TotalAplicado, 2)
            };
            return contexto;
        }

        /// <summary>
        /// Display text for the detail. Dates appear as day/month/year, non-numeric text appears as
        /// is, and numbers use Argentine format, so 1234.5 shows as "1.234,5000".
        /// </summary>
        private static string DescribirValor(Paso paso)
        {
            return paso.ValorCrudo switch
            {
                DateTime fecha => fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                string texto when !decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _) => texto,
                _ => (paso.Valor ?? 0).ToString("N4", new System.Globalization.CultureInfo("es-AR"))
            };
        }

        /// <summary>
        /// Text for storing a step. It is null for a step that never got a value, and dates keep
        /// their time.
        /// </summary>
        private static string ValorParaGrabar(Paso paso)
        {
            if (paso.Valor == null)
            {
                return null;
            }
            if (string.Equals(paso.Codigo, CodigoIterar, StringComparison.OrdinalIgnoreCase))
            {
                return paso.Valor.Value != 0 ? "True" : "False";
            }
            return paso.ValorCrudo switch
            {
                DateTime fecha => fecha.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                string texto when !decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _) => texto,
                _ => paso.Valor.Value.ToString("0.##########", new System.Globalization.CultureInfo("es-AR"))
            };
        }

        private static List<string> Separar(string csv)
        {
            // Splitting " A , ,B" gives ["A","B"]: entries are trimmed and empty ones are
            // discarded.
            return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        private static decimal ADecimal(object valor)
        {
            // Non-numeric text becomes 0 instead of throwing, and booleans from conditions become
            // 1 or 0.
            return valor switch
            {
                null => 0m,
                decimal d => d,
                double d => (decimal)d,
                bool b => b ? 1m : 0m,
                string texto when decimal.TryParse(texto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal d) => d,
                string => 0m,
                _ => Comunes.FuncionesComunes.NNDecimal(valor)
            };
        }

        private static DateTime AFecha(object valor)
        {
            // A missing date resolves to today's date.
            return valor switch
            {
                DateTime fecha => fecha,
                null => DateTime.Today,
                _ => Comunes.FuncionesComunes.NNDate(valor)
            };
        }

        /// <summary>
        /// One formula step; CalcularAsync creates a fresh set for each voucher, so results never
        /// carry over between vouchers.
        /// </summary>
        private sealed class Paso
        {
            public short Orden { get; init; }
            public string Codigo { get; init; } = string.Empty;
            public short Tipo { get; init; }
            public string Formula { get; init; }
            public string Descripcion { get; init; } = string.Empty;
            /// <summary>
            /// Stays null until the step is evaluated successfully; ResolverVariable skips steps
            /// whose value is still null.
            /// </summary>
            public decimal? Valor { get; set; }
            /// <summary>
            /// Set only by input steps, and keeps the original date or text for display and
            /// storage.
            /// </summary>
            public object ValorCrudo { get; set; }
            /// <summary>
            /// "ENTRADA", "OK", "SIGUE", "IR n" or an error message, depending on how the step
            /// ended.
            /// </summary>
            public string Estado { get; set; } = string.Empty;
        }

        /// <summary>
        /// The word boundary keeps names ending in "si" followed by "(" from being rewritten.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FuncionSi = new System.Text.RegularExpressions.Regex(
            @"\bsi\s*\(", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
