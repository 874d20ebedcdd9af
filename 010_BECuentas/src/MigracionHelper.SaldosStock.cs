/*
 * Builds the opening stock in a production environment from a source environment's balances at a
 * cut-off date, and checks that figures match across the source, production and historic
 * environments. PasarSaldosStock reads per-deposit balances from the source, then writes one stock
 * voucher per deposit, dated the day after the cut-off. It then compares the average-cost totals
 * of the three environments. The current-account helpers compare each account's balance at the
 * cut-off in the source and historic environments with the carry-over entries found in production,
 * and return a summary of any differences. TypeDDLFB4 maps a source column type to a DDL type
 * string, with per-table and per-column overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BE_Cuentas.MigracionHelperDB;
using SylaVel;
using Comunes;
using UtilData;
using System.Data;
using BE_Comprobantes;
using BE_Queries;
using static Comunes.FuncionesComunes;

namespace BE_Cuentas
{

    public partial class MigracionHelper
    {

        /// <summary>
        /// Picks the DDL type by data type first, then by table and column overrides. A BLOB in
        /// CTACTE.OBSERVA gives "BLOB(128,1)", and a BLOB elsewhere uses the caller's preci and
        /// escal. A DECIMAL in EMPRES.NUMSER gives "DOUBLE", and a DOUBLE in RECIBOS.ESTADO gives
        /// "DECIMAL".
        /// </summary>
        private string TypeDDLFB4(string tname_Ori, string colum_ori, string dtype, string taman, string preci, string escal)
        {
            switch (dtype)
            {
                case "BLOB":
                    switch (tname_Ori)
                    {
                        case "CTACTE":
                            switch (colum_ori)
                            {
                                case "OBSOLMEDORNI":
                                case "OBSOLMEDORN":
                                    preci = "512";
                                    escal = "0";
                                    break;
                                case "OBSERVA":
                                    preci = "128";
                                    escal = "1";
                                    break;
                                case "OBSERV":
                                    preci = "80";
                                    escal = "1";
                                    break;
                            }
                            break;
                    }
                    // Every BLOB result carries precision and scale, taken either from the
                    // override above or from the values passed in.
                    return dtype + "(" + preci + "," + escal + ")";
                case "CHAR":
                case "VARCHAR":
                    {
                        // The size is parsed after trimming, but the untrimmed taman is placed in
                        // the result: "3" gives CHAR(3) and "4" gives VARCHAR(4).
                        if (FuncionesComunes.NNInt32(taman.Trim()) <= 3)
                        {
                            return "CHAR(" + taman + ")";
                        }
                        else
                        {
                            return "VARCHAR(" + taman + ")";
                        }
                    }
                case "DECIMAL":
                    switch (tname_Ori)
                    {
                        case "EMPRES":
                            switch (colum_ori)
                            {
                                case "NUMSER":
                                    return "DOUBLE";
                            }
                            break;
                        case "ARTCOM_AUX":
                            switch (colum_ori)
                            {
                                case "CODPROD":
                                    return "DOUBLE";
                            }
                            break;
                    }
                    // DECIMAL columns without a listed override keep their type unchanged.
                    return dtype;
                case "DOUBLE":
                    switch (tname_Ori)
                    {
                        case "DETALLE":
                            switch (colum_ori)
                            {
                                case "DEPOSI":
                                case "FORMAPAGO":
                                    return "DECIMAL";
                            }
                            break;
                        case "RECIBOS":
                            switch (colum_ori)
                            {
                                case "TIPO":
                                case "ESTADO": return "DECIMAL";
                            }
                            break;
                        case "CODIGOS":
                            switch (colum_ori)
                            {
                                case "NUMSER":
                                    return "DECIMAL";
                            }
                            break;
                    }
                    // DOUBLE columns outside the listed table and column pairs keep their type
                    // unchanged.
                    return dtype;
            }

            // Types with no case, such as INTEGER, are returned exactly as received.
            return dtype;
        }

        private static DateTime FechaInicioPeriodoNuevo(DateTime fechaCorte)
        {
            // Drops the time and moves to the next day, so a cut-off at 18:30 on the 31st gives
            // midnight on the 1st.
            return fechaCorte.Date.AddDays(1);
        }

        private static void AbrirPeriodoProduccionCorte(Entorno dest, DateTime fechaInicio)
        {
            // One PARAMETROS object for company 1 is reused: each pass only changes CODIGO_ before
            // Validar looks the record up.
            var P = new PARAMETROS(dest) { EMPRES_ = 1 };
            foreach (var codigo in new[] { "FECHA_INGRESO_BASE", "FECHA_LIMITE_CARGA" })
            {
                P.CODIGO_ = codigo;
                // A code with no record is skipped without any message. A found record gets the
                // opening date in FECHA1_ and a limit 36 months from now in FECHA2_.
                if (P.Validar())
                {
                    P.FECHA1_ = fechaInicio;
                    P.FECHA2_ = DateTime.Now.AddMonths(36);
                    P.Modificar();
                }
            }
        }

        /// <summary>
        /// Returns "" on success, or text starting with "Error" when the voucher code is empty,
        /// when saving a voucher fails, or when an exception occurs. Progress goes through
        /// EstructuraOutput as (message, total, current).
        /// </summary>
        public string PasarSaldosStock(Entorno ENOri, Entorno ENDesProd, Entorno ENDesHisto, DateTime FechaCorte)
        {
            try
            {
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(" ", "_") + "|", 0, 0);

                var fechaIngreso = FechaInicioPeriodoNuevo(FechaCorte);
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | Corte " + FechaCorte.ToShortDateString()
                    + " | Apertura stock " + fechaIngreso.ToShortDateString() + ")", 0, 0);
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(" ", "_") + "|", 0, 0);

                // The built-in voucher code is the default; the CODMATSTK parameter memo replaces
                // it when that parameter exists.
                var codigoComprobante = SisHlp.cat_ARTCOMPRAS;

                // Production writes run under the ADMIN login, which is resolved and validated
                // before SetUser.
                ENDesProd.Usuario.NUMERO_ = ENDesProd.GetUsusarioXLogin("ADMIN");
                ENDesProd.Usuario.Validar();
                ENDesProd.SetUser(ENDesProd.Usuario.LOGIN_, "", true);

                // Entorno producción: resolver código de comprobante de stock desde configuración
                if (ENDesProd.PH.Setear("CODMATSTK"))
                {
                    codigoComprobante = ENDesProd.PH.MEMO1_.Trim();
                }

                var objComproStock = new BEComproStock(ENDesProd) { Codigo = codigoComprobante };
                // An empty code stops the run before the period is opened and before any voucher
                // is written.
                if (objComproStock.Codigo == "")
                {
                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | Sin código de comprobante configurado. ("
                        + codigoComprobante + ")| ", 0, 0);
                    return "Error: Comprobante: " + codigoComprobante;
                }

                // Registrar siempre con fecha TS/INGRESO = fechaCorte + 1 en el entorno destino.
                ENDesProd.UseCase = "SISTEMA DE GESTION - STOCK - INGRESO DE MERCADERIA. ++++++ " + codigoComprobante;
                // The period parameters are updated before any Grabar call, so they already hold
                // fechaIngreso when the vouchers are saved.
                AbrirPeriodoProduccionCorte(ENDesProd, fechaIngreso);

                // The voucher's stock sign decides how EXISTENCIA is stored: "+" keeps it and "-"
                // negates it. Any other value leaves the incoming-quantity column at the new row's
                // default.
                var signoStock = objComproStock.Com.SIGSTK_;

                ENOri.Conectar();
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | Consulta de saldos ...| ", 1, 0);
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | Consulta de saldos ...| ", 0, 0);

                // The logged count is the number of balance rows returned, not the number of
                // groups built below.
                var dtSaldos = ObtenerSaldosStockAFecha(ENOri, FechaCorte);
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | Depositos: " + dtSaldos.Rows.Count.ToString() , 0, 0);

                // Field<short> requires the deposit column to be Int16. Any other type throws, and
                // the catch below turns that into an error result.
                var depositos = dtSaldos.AsEnumerable()
                    .GroupBy(r => r.Field<short>(SisHlp.fdefDEPOSI))
                    .ToList();

                // A 1-based counter paired with depositos.Count, so progress reports read "current
                // of total".
                var depNro = 0;
                foreach (var grupo in depositos)
                {
                    depNro++;
                    EstructuraOutput?.Invoke(Now().ToShortTimeString()
                        + string.Format(" | MovimientoStock: Deposito {0} ({1}/{2}) ejecutando... ", grupo.Key, depNro, depositos.Count), depositos.Count, depNro);

                    foreach (var saldoRow in grupo)
                    {
                        // Each balance row becomes one detail line: the article code goes into
                        // NROINT, the quantity columns are copied, and both costs are zeroed.
                        var filaIngreso = objComproStock.DtDetalles().NewRow();
                        filaIngreso[SisHlp.flInt_NROINT] = saldoRow[SisHlp.fdefCODIGO];
                        filaIngreso[SisHlp.flDetCant] = saldoRow[SisHlp.flDetCant];

                        // For example, EXISTENCIA 12.5 under sign "-" is stored as -12.5.
                        var cant = FuncionesComunes.NNDecimal(saldoRow["EXISTENCIA"]);
                        if (signoStock == "+")
                        {
                            filaIngreso[SisHlp.flDetCantIng] = cant;
                        }
                        if (signoStock == "-")
                        {
                            filaIngreso[SisHlp.flDetCantIng] = cant * -1;
                        }
                        filaIngreso["DETALLE"] = FuncionesComunes.NNString(saldoRow["DETALLE"]);
                        filaIngreso[SisHlp.flDetCostFin] = 0;
                        filaIngreso[SisHlp.flDetCostRep] = 0;

                        objComproStock.DtDetalles().Rows.Add(filaIngreso);
                    }

                    // The next number must be fetched before nroCom is built from it. PtoVta 3
                    // with Numero 152 gives "000300000152".
                    objComproStock.GetProximoNro();

                    var nroCom = objComproStock.PtoVta.ToString("0000") + objComproStock.Numero.ToString("00000000") + "";
                    objComproStock.MovArticulos.NROCOM_ = nroCom;
                    objComproStock.MovArticulos.DEPOSI_ = grupo.Key;
                    objComproStock.MovArticulos.FECHA_ = fechaIngreso;
                    objComproStock.MovArticulos.OBSERV_ = "Stock inicial Deposito " + grupo.Key.ToString();

                    EstructuraOutput?.Invoke(Now().ToShortTimeString()
                        + string.Format(" | MovimientoStock: Deposito {0} ({1}/{2}) grabando cabecera ... ", grupo.Key, depNro, depositos.Count), depositos.Count, depNro);

                    var nroComError = "";
                    // A zero result from Grabar ends the run at once. This method does not undo
                    // vouchers already saved for earlier deposits.
                    if (objComproStock.Grabar(ref nroComError) == 0)
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | No se pudo generar el comprobante de stock. Error: " + nroComError, 0, 0);
                        return "Error en Deposito " + nroComError;
                    }

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | MovimientoStock: Deposito: "
                        + codigoComprobante + "-" + nroCom
                        + " Depósito: " + grupo.Key, 0, 0);

                    // The detail table and the internal numbers are cleared so the next deposit's
                    // voucher starts empty. Without this, detail rows would build up from one
                    // deposit to the next.
                    objComproStock.DtDetalles().Rows.Clear();
                    objComproStock.MovArticulos.NROINT_ = 0;
                    objComproStock.MovArticulos.NROCON_ = 0;
                }

                // ---------------------------- Controlar Saldos Costo Promedio
                var sumCosto = ObtenerAVGSaldosStockAFecha(ENOri, FechaCorte);
                var sumCostoProd = ObtenerAVGSaldosStockAFecha(ENDesProd, FechaCorte);
                var sumCostoHisto = ObtenerAVGSaldosStockAFecha(ENDesHisto, FechaCorte);
                if (sumCosto != sumCostoProd || sumCosto != sumCostoHisto)
                {
                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + string.Format(
                        " | Control de suma costo promedio NO COINCIDE. Origin: {0} Produccion: {1} Histórico: {2} ",
                        sumCosto.ToString("0.00"), sumCostoProd.ToString("0.00"), sumCostoHisto.ToString("0.00")), 0, 0);
                }
                else
                {
                    EstructuraOutput?.Invoke(Now().ToShortTimeString()
                        + " | Control de suma costo promedio OK " + sumCosto.ToString("0.00"), 0, 0);
                }

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " | FIN CARGA STOCK. | ", 0, 0);
                return "";
            }
            catch (Exception e)
            {
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Error >> " + e.Message, 0, 0);
                return "Error: " + e.Message;

            }
            finally
            {
                // Runs on every exit path (success, early return or exception) to reset the cancel
                // flag on the source database.
                ENOri.DB.CancelarHilo = false;
            }
        }

        /// <summary>
        /// Sumatoria de EXISTENCIA por depósito = corte de stock al día <paramref name="fechaCorte"/>.
        /// </summary>
        private DataTable ObtenerSaldosStockAFecha(Entorno EntOri, DateTime fechaCorte)
        {
            // The query text comes from a shared constant; the connection is opened before the
            // @FECHA parameter is added, and the query runs after that.
            var sql = MigracionHelperComandos.STOCKSUMASIENTOS_A_FECHA;
            EntOri.Conectar();
            EntOri.AddParameter("@FECHA", fechaCorte);
            return EntOri.Query(sql);
        }

        private decimal ObtenerAVGSaldosStockAFecha(Entorno EntOri, DateTime fechaCorte)
        {
            // Same connect-then-parameter order as above, but the query is read back as a single
            // decimal.
            var sql = MigracionHelperComandos.STOCKSUM_AVG_COSTO_A_FECHA;
            EntOri.Conectar();
            EntOri.AddParameter("@FECHA", fechaCorte);
            return EntOri.GetDecimal(sql);
        }

        /// <summary>
        /// Saldo de cta cte en el corte (= Σ opuesto en asientos hasta <paramref name="fechaCorte"/>).
        /// </summary>
        private System.Data.DataTable ObtenerSaldosCtasCtesAFecha(Entorno EntOri, DateTime fechaCorte, short EsDeudor, short EsPresupuesto)
        {
            // The debtor and budget flags are passed as parameters along with the date, so one
            // query text serves all four combinations used by the control.
            var sql = MigracionHelperComandos.ASIENTOS_SALDOS_A_FECHA;
            EntOri.Conectar();
            EntOri.AddParameter("@FECHA", fechaCorte);
            EntOri.AddParameter("@ESDEUDOR", EsDeudor);
            EntOri.AddParameter("@ESPRESUPUESTO", EsPresupuesto);
            return EntOri.Query(sql);
        }

        /// <summary>
        /// Asientos iniciales de arrastre en el entorno de producción (fecha corte + 1).
        /// </summary>
        private System.Data.DataTable ObtenerSaldosInicialesCtasCtes(Entorno ent, short esDeudor, short esPresupuesto,
            IEnumerable<string> codigosComprobante)
        {
            // Production is not filtered by date but by the carry-over voucher numbers. Each
            // account's balance is debits minus credits, so a debit of 100 and a credit of 30 give
            // 70.
            var inClause = SqlInComprobantes(codigosComprobante);
            var sql = "SELECT TS.CODCTA, sum(CASE WHEN TS.ESDEBITO=0 THEN TS.IMPORTE*-1 ELSE TS.IMPORTE END) AS Saldo "
                + " FROM ASIENTOS TS"
                + " WHERE TS.ESPRESU = @ESPRESUPUESTO AND TS.ESDEUDOR = @ESDEUDOR "
                + " AND TS.NROCOM IN (" + inClause + ")"
                + " GROUP BY TS.CODCTA ";
            // Only the two flags are bound as parameters; the voucher list is inserted into the
            // SQL text as built by SqlInComprobantes.
            ent.Conectar();
            ent.AddParameter("@ESDEUDOR", esDeudor);
            ent.AddParameter("@ESPRESUPUESTO", esPresupuesto);
            return ent.Query(sql);
        }

        private static string SqlInComprobantes(IEnumerable<string> codigos)
        {
            // Trims values, removes single quotes, drops blanks and nulls, and removes duplicates
            // ignoring case. [" A1", "A1", null, "B'2"] gives "'A1','B2'".
            var lista = (codigos ?? Array.Empty<string>())
                .Select(c => (c ?? "").Trim().Replace("'", ""))
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (lista.Count == 0)
            {
                // An empty list still returns a quoted empty literal, so the IN clause stays valid
                // SQL.
                return "''";
            }
            return string.Join(",", lista.Select(c => "'" + c + "'"));
        }

        private static decimal RedondearSaldoCtaCte(decimal valor)
        {
            // Two decimals with midpoints rounded away from zero: 10.005 becomes 10.01 and -10.005
            // becomes -10.01.
            return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        }

        private static Dictionary<int, (string Nombre, decimal Saldo)> MapaSaldosCtaCte(DataTable dt)
        {
            // A null table gives an empty map rather than an exception.
            var mapa = new Dictionary<int, (string Nombre, decimal Saldo)>();
            if (dt == null)
            {
                return mapa;
            }
            foreach (DataRow row in dt.Rows)
            {
                var codigo = Convert.ToInt32(row[SisHlp.flEMP_CODCTA]);
                // NOMBRE is optional. SALDO is matched through the DataTable's case-insensitive
                // column lookup, so the "Saldo" alias from the production query also works.
                var nombre = dt.Columns.Contains("NOMBRE") ? (Convert.ToString(row["NOMBRE"]) ?? "") : "";
                var saldo = RedondearSaldoCtaCte(Convert.ToDecimal(row["SALDO"]));
                // Accounts whose balance rounds to zero are left out. An account at zero in one
                // environment and missing in another therefore counts as a match.
                if (saldo == 0M)
                {
                    continue;
                }
                // Repeated account codes add their balances together, and the last row's name is
                // kept.
                if (mapa.ContainsKey(codigo))
                {
                    mapa[codigo] = (nombre, mapa[codigo].Saldo + saldo);
                }
                else
                {
                    mapa[codigo] = (nombre, saldo);
                }
            }
            return mapa;
        }

        /// <summary>
        /// Compara saldos de cta cte al corte (origen) vs arrastre en producción (fecha corte + 1).
        /// </summary>
        private string ControlarArrastreSaldosCtasCtes(Entorno enOri, Entorno enProd, Entorno enHisto,
            DateTime fechaCorte, string[] codigosDeudores, string[] codigosProveedores)
        {
            // The four debtor and budget flag combinations. The two client combinations use the
            // debtor voucher codes, and the two supplier combinations use the supplier codes.
            var relaciones = new[]
            {
                (EsDeudor: (short)1, EsPresupuesto: (short)0,
                    Tipo: "Saldo clientes", Codigos: codigosDeudores),
                (EsDeudor: (short)1, EsPresupuesto: (short)1,
                    Tipo: "Saldo clientes presupuestos", Codigos: codigosDeudores),
                (EsDeudor: (short)0, EsPresupuesto: (short)0,
                    Tipo: "Saldo proveedores", Codigos: codigosProveedores),
                (EsDeudor: (short)0, EsPresupuesto: (short)1,
                    Tipo: "Saldo proveedores presupuestos", Codigos: codigosProveedores)
            };

            var diferencias = new List<string>();
            // The account counts and amount totals add up across all four combinations and are
            // reported once at the end.
            var sumOri = 0;
            var sumProd = 0;
            var sumHisto = 0;
            decimal importeOri = 0;
            decimal importeProd = 0;
            decimal importeHisto = 0;

            foreach (var rel in relaciones)
            {
                var mapaOri = MapaSaldosCtaCte(ObtenerSaldosCtasCtesAFecha(enOri, fechaCorte, rel.EsDeudor, rel.EsPresupuesto));
                var mapaHisto = MapaSaldosCtaCte(ObtenerSaldosCtasCtesAFecha(enHisto, fechaCorte, rel.EsDeudor, rel.EsPresupuesto));
                var mapaProd = MapaSaldosCtaCte(ObtenerSaldosInicialesCtasCtes(enProd, rel.EsDeudor, rel.EsPresupuesto, rel.Codigos));

                sumOri += mapaOri.Count;
                sumHisto += mapaHisto.Count;
                sumProd += mapaProd.Count;
                importeOri += mapaOri.Values.Sum(v => v.Saldo);
                importeHisto += mapaHisto.Values.Sum(v => v.Saldo);
                importeProd += mapaProd.Values.Sum(v => v.Saldo);

                // Every code found in any environment is compared. A code missing from a map
                // yields the default tuple (null name, 0), so it compares as zero.
                foreach (var codigo in mapaOri.Keys.Union(mapaHisto.Keys).Union(mapaProd.Keys))
                {
                    mapaOri.TryGetValue(codigo, out var respOri);
                    mapaHisto.TryGetValue(codigo, out var respHisto);
                    mapaProd.TryGetValue(codigo, out var respProd);
                    if (respOri.Saldo == respHisto.Saldo && respOri.Saldo == respProd.Saldo)
                    {
                        continue;
                    }
                    // The name comes from the source first, then the historic, then the production
                    // entry, and "Cta <code>" is the last resort.
                    var nombre = respOri.Nombre;
                    if (string.IsNullOrEmpty(nombre))
                    {
                        nombre = string.IsNullOrEmpty(respHisto.Nombre) ? respProd.Nombre : respHisto.Nombre;
                    }
                    if (string.IsNullOrEmpty(nombre))
                    {
                        nombre = "Cta " + codigo.ToString();
                    }
                    diferencias.Add(string.Format(
                        "{0} | {1} | Origen {2} | Histórico {3} | Producción {4}",
                        rel.Tipo, nombre, respOri.Saldo, respHisto.Saldo, respProd.Saldo));
                }
            }

            // The three totals are logged on every run, even when no account differs.
            EstructuraOutput?.Invoke(Now().ToShortTimeString() + string.Format(
                " | Arrastre CtasCtes Origen Cuentas={0} Importe={1}", sumOri, importeOri), 0, 0);
            EstructuraOutput?.Invoke(Now().ToShortTimeString() + string.Format(
                " | Arrastre CtasCtes_Histo Cuentas={0} Importe={1}", sumHisto, importeHisto), 0, 0);
            EstructuraOutput?.Invoke(Now().ToShortTimeString() + string.Format(
                " | Arrastre CtasCtes Producción Cuentas={0} Importe={1}", sumProd, importeProd), 0, 0);

            // An empty string means every account matched in all four combinations.
            if (diferencias.Count == 0)
            {
                return "";
            }

            var salida = new System.Text.StringBuilder();
            salida.AppendLine("CORTE ORIGEN / HISTÓRICO / PRODUCCIÓN");
            salida.AppendLine(string.Format("Arrastre CtasCtes Origen Cuentas={0} Importe={1}", sumOri, importeOri));
            salida.AppendLine(string.Format("Arrastre CtasCtes_Histo Cuentas={0} Importe={1}", sumHisto, importeHisto));
            salida.AppendLine(string.Format("Arrastre CtasCtes Producción Cuentas={0} Importe={1}", sumProd, importeProd));
            salida.AppendLine(string.Format("Diferencias por cuenta: {0}", diferencias.Count));
            // At most 20 difference lines are listed. With 23 differences the report shows 20
            // lines and then "... y 3 cuentas más".
            foreach (var linea in diferencias.Take(20))
            {
                salida.AppendLine("- " + linea);
            }
            if (diferencias.Count > 20)
            {
                salida.AppendLine(string.Format("... y {0} cuentas más", diferencias.Count - 20));
            }
            return salida.ToString().TrimEnd();
        }
    }
}
