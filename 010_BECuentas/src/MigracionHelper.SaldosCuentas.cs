/*
 * Carries closing balances from a source environment into the production and history environments
 * as opening entries of a new period, one pass for customer/supplier current accounts and one for
 * bank ledgers. Each public pass reads parameter record "COM,99" in production, opens the period,
 * reads balances at the cutoff from the source, writes one document or bank movement per balance,
 * then calls a carry-over check and logs its lines. Progress goes only through the
 * EstructuraOutput delegate. The private static helpers supply bank codes, cost center, account
 * checks and the duplicate test used by the bank pass.
 */
using System;
using System.Data;
using System.Linq;
using BE_Comprobantes;
using BE_Cuentas;
using BE_Queries;
using BE_Tesoreria;
using Comunes;
using Serilog;
using static Comunes.FuncionesComunes;

namespace BE_Cuentas
{
    public partial class MigracionHelper
    {

        /// <summary>
        /// Returns an empty string on success, or the first blocking error as text; warnings such
        /// as total or sign mismatches are only logged and do not stop the run.
        /// </summary>
        public string PasarSaldosCtasCtes(
            SylaVel.Entorno ENOri,
            SylaVel.Entorno ENDesProd,
            SylaVel.Entorno ENDesHisto,
            DateTime FechaCorte)
        {
            // Any exception, including a DBNull in SALDO or NROCTA, ends the whole run at that
            // point and skips the remaining rows and groups.
            try
            {
                // The delegate is copied to a local before the null test so the test and the call
                // use the same reference; the same pattern repeats for every message.
                var handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + Space(80).Replace(" ", "=") + Environment.NewLine, 0, 0);
                }

                // The new-period date is used below as both FECHA_ and FECVEN_ of every generated
                // document and as the date of the opened period.
                DateTime fecha = FechaInicioPeriodoNuevo(FechaCorte);

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Saldos al: " + FechaCorte.ToShortDateString() +
                        "   Nuevo periodo a grabar: " + fecha.ToShortDateString() + ".", 0, 0);
                }

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + Space(80).Replace(" ", "=") + Environment.NewLine, 0, 0);
                }
                // Writes in production run as the SUPERVISOR login, so the user is looked up,
                // loaded and set before any record is touched.
                ENDesProd.Usuario.NUMERO_ = ENDesProd.GetUsusarioXLogin("SUPERVISOR");
                ENDesProd.Usuario.Validar();
                ENDesProd.SetUser(ENDesProd.Usuario.LOGIN_, "", true);

                // Record "COM,99" must exist: MEMO2_ holds the article code used on every line,
                // TEXTO1_ and TEXTO2_ hold the document codes.
                if (!ENDesProd.PH.Setear("COM,99"))
                {
                    return "No se encontró COM localmente.";
                }

                // A null MEMO2_ becomes an empty string, so null and blank both reach the same
                // early return.
                string compPrueba = (ENDesProd.PH.MEMO2_ ?? "").Trim();
                if (string.IsNullOrEmpty(compPrueba))
                {
                    return "El código de comprobante guardado en MEMO2 está vacío.";
                }
                // Each field must split into exactly four codes, e.g. "A,B,C,D"; three or five
                // entries, or a null field, stop the run before anything is written.
                string[] numeros = ENDesProd.PH.TEXTO1_?.Split(',');
                string[] letras = ENDesProd.PH.TEXTO2_?.Split(',');
                if (numeros == null || numeros.Length != 4 || letras == null || letras.Length != 4)
                {
                    return "TEXTO1_ y TEXTO2_ no tienen cargados los 4 códigos de comprobantes de cuentas corrientes.";
                }

                ARTICULOS aRTICULOS = new ARTICULOS(ENDesProd) { CODIGO_ = compPrueba };
                if (!aRTICULOS.Validar())
                {
                    return "El artículo: " + compPrueba + " no existe.";
                }

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Usando artículo: " + aRTICULOS.CODIGO_ + "  Descripcioón: " + aRTICULOS.DESCRI_ + ".", 0, 0);
                }

                // All eight codes, the four from TEXTO1_ followed by the four from TEXTO2_, go
                // through QuitarComporIlogicoCorte before any document is created.
                foreach (string cod in numeros.Concat(letras))
                {
                    QuitarComporIlogicoCorte(ENDesProd, cod);
                }

                // The turn comes from the first TEXTO1_ code; it is applied to documents only when
                // greater than zero.
                int turnoCaja = AsegurarTurnoCajaCorte(ENDesProd, (numeros[0] ?? "").Trim());
                AbrirPeriodoProduccionCorte(ENDesProd, fecha);

                // In the history environment both HISTORICO1 and HISTORICO2 get the cutoff in
                // FECHA1_ and FECHA2_, each only if that record exists; a missing one is skipped
                // silently.
                PARAMETROS pH = new PARAMETROS(ENDesHisto);
                pH.EMPRES_ = 1;
                pH.CODIGO_ = "HISTORICO1";
                if (pH.Validar()) { pH.FECHA1_ = FechaCorte; pH.FECHA2_ = FechaCorte; pH.Modificar(); }
                pH.CODIGO_ = "HISTORICO2";
                if (pH.Validar()) { pH.FECHA1_ = FechaCorte; pH.FECHA2_ = FechaCorte; pH.Modificar(); }

                // Four passes in fixed order: the first short picks manual (1) or supplier (0)
                // accounts, the second picks positive (0) or negative (1) balances, and the last
                // item is the code set those rows draw from.
                foreach (var grupo in new[]
                {
                    ((short)1, (short)0, "manuales - cuentas corrientes MANUALES, SALDOS POSITIVOS", numeros),
                    ((short)1, (short)1, "manuales - cuentas corrientes MANUALES, SALDOS NEGATIVOS", numeros),
                    ((short)0, (short)0, "proveedores - cuentas corrientes PROVEEDORES, SALDOS POSITIVOS", letras),
                    ((short)0, (short)1, "proveedores - cuentas corrientes PROVEEDORES, SALDOS NEGATIVOS", letras),
                })
                {
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + "   Procesando saldos de cuentas corrientes: " + grupo.Item3 + ".", 1, 0);
                    }
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + "   Procesando saldos de cuentas corrientes: " + grupo.Item3 + ".", 0, 0);
                    }

                    // The first two tuple items are passed straight to the query as its filter
                    // pair; an empty or null result only logs and moves to the next group.
                    DataTable origen = ObtenerSaldosCtasCtesAFecha(ENOri, FechaCorte, grupo.Item1, grupo.Item2);
                    if (origen == null || origen.Rows.Count <= 0)
                    {
                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            handler(Now().ToShortTimeString() + "   No hay saldos de cuentas corrientes " + grupo.Item3 + " al corte.", 0, 0);
                        }
                        continue;
                    }

                    int cantidad = 0;
                    int total = origen.Rows.Count;
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        // The row total is passed beside the text, as is the running count further
                        // down, alongside the message.
                        handler(Now().ToShortTimeString() + string.Format("   {0}: se generarán {1} comprobantes de saldo inicial.", (object)grupo.Item3, total), total, 0);
                    }

                    foreach (DataRow row in origen.Rows)
                    {
                        cantidad++;
                        decimal saldo = Convert.ToDecimal(row["SALDO"]);
                        // Index choice: in a negative group (second short 1) a balance of 0 or
                        // more takes code [1] and a negative one takes [3]; in a positive group it
                        // is [0] or [2]. E.g. group (1,1) with saldo -150.25 uses numeros[3].
                        string numero = ((grupo.Item2 != 0)
                            ? ((!(saldo < 0m)) ? grupo.Item4[1] : grupo.Item4[3])
                            : ((!(saldo < 0m)) ? grupo.Item4[0] : grupo.Item4[2]))?.Trim();

                        BEComproCon bEComproCon = new BEComproCon(ENDesProd);
                        bEComproCon.Codigo = numero;
                        bEComproCon.UseCase = "POS[BEComproCon_Codigo=" + numero;
                        bEComproCon.NroCtaCte = Convert.ToInt32(row["NROCTA"]);
                        bEComproCon.Letra = "X";
                        bEComproCon.PtoVta = 1;

                        BEComproCon bEComproCon2 = bEComproCon;
                        bEComproCon2.Codigo = numero;
                        // An empty code after assignment is treated as an unknown document and
                        // ends the run.
                        if (bEComproCon2.Codigo == "")
                        {
                            return " + El comprobante '" + numero + "' no existe.";
                        }
                        bEComproCon2.Cab.FECHA_ = fecha;
                        bEComproCon2.Cab.FECVEN_ = fecha;
                        // The cutoff shown in the text is the row's FECCORTE, not the FechaCorte
                        // argument.
                        bEComproCon2.Cab.OBSERV_ = string.Format("Saldo inicial {0} traído de Visual Dr. Web al {1:dd/MM/yyyy}", grupo.Item3, row["FECCORTE"]);
                        bEComproCon2.Cab.MONEDA_ = 1;
                        bEComproCon2.Cab.TASA_ = 1m;
                        bEComproCon2.Cab.FORPAG_ = 2;
                        if (turnoCaja > 0)
                        {
                            bEComproCon2.TurnoCaja = turnoCaja;
                        }
                        // The article is validated again on the document's own stock helper,
                        // because the earlier check ran on a separate ARTICULOS instance.
                        bEComproCon2.StockHelper.Article.CODIGO_ = compPrueba;
                        if (!bEComproCon2.StockHelper.Article.Validar())
                        {
                            return "El artículo: " + compPrueba + " no existe.";
                        }
                        // The line amount is the absolute balance rounded away from zero, e.g.
                        // -1234.565 becomes 1234.57; the document's sign comes from the chosen
                        // code, not from this value.
                        decimal monto = Math.Round(Math.Abs(saldo), 2, MidpointRounding.AwayFromZero);
                        bEComproCon2.AddArt(compPrueba, 1m, monto, 0m, 0m,
                            string.Format("Saldo inicial cta cte al {0:dd/MM/yyyy}", row["FECCORTE"]),
                            0m, 0, 0m, 0m, "", 0m, "", 0, 0m, 0m, 0, 0, false, 0, 0, 1, "");
                        // CalcTot must run before TOTAL_ is read; a total that differs from the
                        // rounded amount is logged and the document is still saved.
                        bEComproCon2.CalcTot();
                        if (Math.Round(Math.Abs(bEComproCon2.Cab.TOTAL_), 2, MidpointRounding.AwayFromZero) != monto)
                        {
                            handler = this.EstructuraOutput;
                            if (handler != null)
                            {
                                handler(Now().ToShortTimeString() + string.Format(" + El total del comprobante {0:#,0.##} ('{1:#,0.##}' al {2}) no coincide con el saldo origen.", bEComproCon2.Cab.TOTAL_, saldo, row["FECCORTE"]), 0, 0);
                            }
                        }

                        // Expected sign: a balance of 0 or more needs DEBE, a negative one HABER;
                        // a null Com gives an empty sign and so always logs the mismatch, without
                        // stopping.
                        string text = (bEComproCon2.Com?.SIGNO_ ?? "").Trim();
                        string text2 = ((!(saldo >= 0m)) ? "HABER" : "DEBE");
                        if (text != text2)
                        {
                            handler = this.EstructuraOutput;
                            if (handler != null)
                            {
                                handler(Now().ToShortTimeString() + string.Format("    + El papel '{0}' es de tipo '{1}' pero arrastra letra '{2}' de la cta cte de la casilla '{3}'. El signo del comprobante debería ser igual al del signo del saldo ('{4}').", numero, text, row["FECCORTE"], saldo, text2), 0, 0);
                            }
                        }

                        string mensaje = "";
                        // A result of zero or less from Grabar ends the whole run with its
                        // message; earlier saved documents are not undone here.
                        if (bEComproCon2.Grabar(ref mensaje) <= 0)
                        {
                            return string.Format(" + El comprobante saldo inicial '{0}'({1}), no pudo ser grabado.\r\n Motivo: '{2}'.", numero, row["NROCTA"], mensaje);
                        }

                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            handler(Now().ToShortTimeString() + string.Format("     + Comprobante guardado: '{0}'  '{1}'  '{2}' ({3} de {4}).", grupo.Item3, numero, row["FECCORTE"], cantidad, total), total, cantidad);
                        }
                        // The short log line is throttled to the first, every 25th and the last
                        // row, e.g. with 60 rows it appears at 1, 25, 50 and 60.
                        if (cantidad == 1 || cantidad == total || cantidad % 25 == 0)
                        {
                            handler = this.EstructuraOutput;
                            if (handler != null)
                            {
                                handler(Now().ToShortTimeString() + string.Format("     + Comprobante guardado: '{0}'  '{1}'  '{2}' ({3} de {4}).", numero, row["FECCORTE"], saldo, cantidad, total), 0, 0);
                            }
                        }
                    }
                }

                // The carry-over check gets both environments and both code sets; any text it
                // returns is treated as findings, an empty string as success.
                string text3 = ControlarArrastreSaldosCtasCtes(ENOri, ENDesProd, ENDesHisto, FechaCorte, numeros, letras);
                if (!string.IsNullOrEmpty(text3))
                {
                    // Splitting on both Environment.NewLine and "\n" handles either line ending;
                    // empty pieces are dropped so blank lines are not logged.
                    string[] array = text3.Split(new string[2] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string text4 in array)
                    {
                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            handler(Now().ToShortTimeString() + " " + text4, 0, 0);
                        }
                    }
                }
                else
                {
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + "   Arrastre de saldos al corte verificado. Todos los tipos mantienen el saldo inicial de periodo.", 0, 0);
                    }
                }

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Fin del proceso.", 0, 0);
                }
                return "";
            }
            catch (Exception ex)
            {
                // The message is logged and also returned, so the caller sees the same text.
                var handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + " * Parada Inesperada: '" + ex.Message, 0, 0);
                }
                return " * Parada Inesperada: '" + ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early returns, leaving the source's cancel
                // flag cleared.
                ENOri.DB.CancelarHilo = false;
            }
        }

        /// <summary>
        /// Reads the positive and negative bank movement codes from NUMER1_ and NUMER2_; a zero
        /// becomes 2 or 3, e.g. NUMER1_ 0 and NUMER2_ 7 give (2, 7).
        /// </summary>
        private static (short, short) CodigosMovBancoCorte(SylaVel.ParametrosHelper ph)
        {
            short codigoDebe = NNInt16((object)ph.NUMER1_);
            short codigoHaber = NNInt16((object)ph.NUMER2_);
            if (codigoDebe == 0)
            {
                codigoDebe = 2;
            }
            if (codigoHaber == 0)
            {
                codigoHaber = 3;
            }
            return (codigoDebe, codigoHaber);
        }

        /// <summary>
        /// Every path returns an empty string, even on failure; problems are reported only through
        /// EstructuraOutput. Each bank row is either written or counted as omitted and the loop
        /// continues.
        /// </summary>
        public string PasarSaldosBancos(
            SylaVel.Entorno ENOri,
            SylaVel.Entorno ENDesProd,
            SylaVel.Entorno ENDesHisto,
            DateTime FechaCorte)
        {
            try
            {
                var handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + Space(80).Replace(" ", "=") + Environment.NewLine, 0, 0);
                }

                DateTime fecha = FechaInicioPeriodoNuevo(FechaCorte);

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Saldos de bancos al: " + FechaCorte.ToShortDateString() +
                        "   Nuevo periodo a grabar: " + fecha.ToShortDateString() + ".", 0, 0);
                }

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + Space(80).Replace(" ", "=") + Environment.NewLine, 0, 0);
                }
                ENDesProd.Usuario.NUMERO_ = ENDesProd.GetUsusarioXLogin("SUPERVISOR");
                ENDesProd.Usuario.Validar();
                ENDesProd.SetUser(ENDesProd.Usuario.LOGIN_, "", true);

                // Without "COM,99" the pass logs an unexpected stop and returns before opening the
                // period.
                if (!ENDesProd.PH.Setear("COM,99"))
                {
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + " * Parada Inesperada: 'No se encontró COM localmente.'", 0, 0);
                    }
                    return "";
                }

                (short codigoDebe, short codigoHaber) = CodigosMovBancoCorte(ENDesProd.PH);
                // Codes are validated once up front; a missing code does not stop the pass, it
                // only causes rows with that sign to be skipped.
                CODBANCOS codBancosDebe = new CODBANCOS(ENDesProd) { NUMERO_ = codigoDebe };
                CODBANCOS codBancosHaber = new CODBANCOS(ENDesProd) { NUMERO_ = codigoHaber };
                bool debeExiste = codBancosDebe.Validar();
                bool haberExiste = codBancosHaber.Validar();
                if (!debeExiste)
                {
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + string.Format(" + Codigo de movimiento bancario debe '{0}' no existe: no se pasan saldos positivos.", codigoDebe), 0, 0);
                    }
                }
                if (!haberExiste)
                {
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + string.Format(" + Codigo de movimiento bancario haber '{0}' no existe: no se pasan saldos negativos.", codigoHaber), 0, 0);
                    }
                }
                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + string.Format("   Usando codigo bancario para saldos positivos: '{0}' - {1}; para saldos negativos: '{2}' - {3}.", codigoDebe, codBancosDebe.NOMBRE_, codigoHaber, codBancosHaber.NOMBRE_), 0, 0);
                }

                // The period is opened in production before the source is queried, so it happens
                // even when no bank has a balance.
                AbrirPeriodoProduccionCorte(ENDesProd, fecha);

                ENOri.Conectar();

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Procesando saldos de libro banco...", 1, 0);
                }
                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Procesando saldos de libro banco...", 0, 0);
                }

                DataTable origen = ObtenerSaldosLibroBancoAFecha(ENOri, FechaCorte);
                // A null table counts as zero banks and takes the same early exit as an empty one.
                int total = origen?.Rows.Count ?? 0;
                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Bancos con saldo al corte: " + total, 0, 0);
                }

                if (origen == null || total == 0)
                {
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + "   No hay saldos de bancos al corte.", 0, 0);
                    }
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + "   Fin del proceso.", 0, 0);
                    }
                    return "";
                }

                BETesoreria bETesoreria = new BETesoreria(ENDesProd);
                // One cost center is computed once and used for every entry of this pass.
                short centroCosto = CentroCostoCorte(ENDesProd);
                int cantidad = 0;
                int omitidos = 0;
                int procesados = 0;
                foreach (DataRow row in origen.Rows)
                {
                    procesados++;
                    short nroCue = NNInt16(row["NRO_CUE"]);
                    string cuenta = NNString(row["CUENTA"]);
                    // Balances are rounded to cents before the zero test, so 0.004 becomes 0.00
                    // and the row is skipped as omitted.
                    decimal saldo = Math.Round(NNDecimal(row["SALDO"]), 2, MidpointRounding.AwayFromZero);
                    if (saldo == 0m)
                    {
                        omitidos++;
                        continue;
                    }
                    // A positive balance uses the debe code, a negative one the haber code; if
                    // that code was not found the row is skipped.
                    CODBANCOS cod = (saldo > 0m) ? codBancosDebe : codBancosHaber;
                    if ((saldo > 0m) ? (!debeExiste) : (!haberExiste))
                    {
                        omitidos++;
                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            handler(Now().ToShortTimeString() + string.Format(" + Banco '{0}' con saldo {1:#,0.##}: no se pasa (codigo de movimiento bancario {2} inexistente).", cuenta, saldo, (saldo > 0m) ? codigoDebe : codigoHaber), 0, 0);
                        }
                        continue;
                    }

                    decimal monto = Math.Abs(saldo);
                    // The observation is cut to 50 characters and shared by the movement and its
                    // entry detail.
                    string obs = Left("Saldo inicial " + cuenta, 50);

                    // Checked before any write, so a rerun skips banks that already have their
                    // opening movement for this date and code.
                    if (YaExisteSaldoInicialBanco(ENDesProd, nroCue, fecha, cod.NUMERO_))
                    {
                        omitidos++;
                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            handler(Now().ToShortTimeString() + "   + Banco '" + cuenta + "': ya existe su movimiento de saldo inicial. Omitido (no se duplica).", 0, 0);
                        }
                        continue;
                    }

                    // Unlike the outer try, an exception here only marks this bank omitted and the
                    // loop goes on to the next row.
                    try
                    {
                        CUEBANCOS cUEBANCOS = new CUEBANCOS(ENDesProd) { NUMERO_ = nroCue };
                        if (!cUEBANCOS.Validar())
                        {
                            omitidos++;
                            handler = this.EstructuraOutput;
                            if (handler != null)
                            {
                                handler(Now().ToShortTimeString() + string.Format("   + Banco {0} ('{1}'): no existe CUEBANCOS. Omitido.", nroCue, cuenta), 0, 0);
                            }
                            continue;
                        }
                        // A bank whose ledger account is not a 12-character detail account is
                        // skipped so no movement is saved without a matching entry.
                        if (!CuentaImputableCorte(cUEBANCOS.CUENTA_))
                        {
                            omitidos++;
                            handler = this.EstructuraOutput;
                            if (handler != null)
                            {
                                handler(Now().ToShortTimeString() + "   + Banco '" + cuenta + "': cuenta contable '" + cUEBANCOS.CUENTA_ + "' no imputable. Omitido (no se graba movimiento huerfano).", 0, 0);
                            }
                            continue;
                        }
                        // The movement's amount is always positive; direction comes from TIPMOV_
                        // through the chosen code.
                        MOVBANCOS mOVBANCOS = new MOVBANCOS(ENDesProd)
                        {
                            NUMERO_ = nroCue,
                            FECHA_ = fecha,
                            FECVEN_ = fecha,
                            TIPMOV_ = cod.NUMERO_,
                            MONTO_ = monto,
                            OBSERV_ = obs,
                            NROCOM_ = "",
                            ALICUO_ = 0m,
                        };

                        // A second movement with number zero is passed by reference together with
                        // the first to the write call.
                        MOVBANCOS value = new MOVBANCOS(ENDesProd) { NUMERO_ = 0 };
                        // The entry detail takes the bank's ledger account, the code's SIGNO_, the
                        // amount, the text and the cost center.
                        DataTable asiento = ArmarDetAsientoNuloBanco(cUEBANCOS.CUENTA_, cod.SIGNO_, monto, obs, centroCosto, mOVBANCOS);

                        int nRoCom = 0;
                        // A result of zero or less counts the bank as omitted; only a positive
                        // result increments the written count.
                        long num = bETesoreria.GrabarMovBancos(asiento, ref mOVBANCOS, ref value, ref nRoCom);
                        if (num <= 0)
                        {
                            omitidos++;
                            handler = this.EstructuraOutput;
                            if (handler != null)
                            {
                                handler(Now().ToShortTimeString() + "   + Banco '" + cuenta + "': no se grabó el movimiento de saldo inicial. Omitido (ver 'AddRetorno').", 0, 0);
                            }
                            continue;
                        }
                        cantidad++;

                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            // Progress here uses the processed count, which also grows on skipped
                            // rows, so it tracks rows read rather than rows written.
                            handler(Now().ToShortTimeString() + string.Format("   + Banco '{0}' con saldo {1:#,0.##}: movimiento de importación grabado en {2} ({3} de {4}).", cuenta, saldo, cod.NOMBRE_, procesados, total), total, procesados);
                        }
                    }
                    catch (Exception ex)
                    {
                        omitidos++;
                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            handler(Now().ToShortTimeString() + "   + Banco '" + cuenta + "': falló el grabado del saldo inicial ('" + ex.Message + "'). Omitido.", 0, 0);
                        }
                        continue;
                    }
                }
            // Run after the loop even if nothing was written; its findings are split into lines
            // the same way as in the account pass.
            string arrastre = ControlarArrastreSaldosBancos(ENOri, ENDesProd, FechaCorte, fecha);
                if (!string.IsNullOrEmpty(arrastre))
                {
                    string[] array = arrastre.Split(new string[2] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string text in array)
                    {
                        handler = this.EstructuraOutput;
                        if (handler != null)
                        {
                            handler(Now().ToShortTimeString() + " " + text, 0, 0);
                        }
                    }
                }
                else
                {
                    handler = this.EstructuraOutput;
                    if (handler != null)
                    {
                        handler(Now().ToShortTimeString() + "   Arrastre de saldos de bancos al corte verificado. Todos los movimientos conservan el saldo inicial de periodo.", 0, 0);
                    }
                }

                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + string.Format("   Movimientos de importación bancarios grabados: {0}; omitidos: {1}; analizados: {2}.", cantidad, omitidos, total), 0, 0);
                }
                handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + "   Fin del proceso.", 0, 0);
                }
                return "";
            }
            catch (Exception ex)
            {
                // The message goes only to the log; the caller still receives an empty string.
                var handler = this.EstructuraOutput;
                if (handler != null)
                {
                    handler(Now().ToShortTimeString() + " * Parada Inesperada: '" + ex.Message + "'", 0, 0);
                }
                return "";
            }
            finally
            {
                ENOri.DB.CancelarHilo = false;
            }
        }

        /// <summary>
        /// A code counts as postable only when it is exactly 12 characters after trimming and does
        /// not end in "0000", e.g. "110101010001" passes, "110101010000" and "1101" fail; null is
        /// treated as empty and fails.
        /// </summary>
        private static bool CuentaImputableCorte(string cuenta)
        {
            string codigo = (cuenta ?? "").Trim();
            return codigo.Length == 12 && Right(codigo, 4) != "0000";
        }

        private DataTable ObtenerSaldosLibroBancoAFecha(SylaVel.Entorno EntOri, DateTime fechaCorte)
        {
            // Per bank of type 2 or 3, the balance is debe minus haber for type 2 and haber minus
            // debe otherwise, up to the cutoff. Rows with a zero debe-minus-haber sum are
            // excluded, which drops the same rows for either sign. FECCORTE is the last movement
            // date or a fixed early date when there is none. Results are ordered by bank number.
            string sql =
@"select b.nrocueban as nro_cue,
       coalesce(nullif(trim(b.cuenta), ''), trim(a.cuenta)) as cuenta,
       case when b.codigo = 2 then upper(coalesce(a.nombre, b.refer)) else upper(b.refer) end as nombre,
       case when b.codigo = 2
            then (select coalesce(sum(c.debe - c.haber), 0) from bmovtmpl c where c.fecha <= @FechaCorte and c.nrobcoori = b.nrocueban)
            else (select coalesce(sum(c.haber - c.debe), 0) from bmovtmpl c where c.fecha <= @FechaCorte and c.nrobcoori = b.nrocueban) end as saldo,
       coalesce((select max(c.fecha) from bmovtmpl c where c.fecha <= @FechaCorte and c.nrobcoori = b.nrocueban), '01.01.1899'::date) as feccorte
from bcos b
left join cuebanc a on a.codigo = b.nrocueban
where b.codigo in (2, 3)
  and (select coalesce(sum(c.debe - c.haber), 0) from bmovtmpl c where c.fecha <= @FechaCorte and c.nrobcoori = b.nrocueban) <> 0
order by 1";
            // The parameter is added after connecting and just before the query that consumes it.
            EntOri.Conectar();
            EntOri.AddParameter("@FechaCorte", fechaCorte);
            return EntOri.Query(sql);
        }

        /// <summary>
        /// Picks the highest nonzero cost center code, e.g. codes 0, 3 and 7 give 7; an empty table
        /// makes COALESCE return 0, so the method returns 1.
        /// </summary>
        private static short CentroCostoCorte(SylaVel.Entorno dest)
        {
            DataTable dataTable = dest.Query("SELECT COALESCE(MAX(CODIGO_), 0) FROM CCOSTO_ WHERE CODIGO_ <> 0");
            // A null table, no rows or a null cell also fall back to 1.
            if (dataTable == null || dataTable.Rows.Count == 0 || dataTable.Rows[0].IsNull(0))
            {
                return 1;
            }
            short num = NNInt16(dataTable.Rows[0][0]);
            if (num != 0)
            {
                return num;
            }
            return 1;
        }

        // True si el banco ya tiene su movimiento de saldo inicial del corte en la fecha inicio,
        // para que una re-corrida no lo duplique.
        private static bool YaExisteSaldoInicialBanco(SylaVel.Entorno dest, short nroCue, DateTime fechaInicio, short tipMov)
        {
            // The four parameters are bound to this environment right before the query that uses
            // them, matching the names in its WHERE clause.
            dest.AddParameter("@NUMERO", nroCue);
            dest.AddParameter("@FECHA", fechaInicio);
            dest.AddParameter("@TIPMOV", tipMov);
            dest.AddParameter("@NROCOM", SALDO_INICIAL_BANCO);
            // The start date must match both FECHA_ and FECVEN_, as the bank pass writes both with
            // the same value.
            DataTable dataTable = dest.Query("SELECT FIRST 1 NUMERO_ FROM LIBROBANCO WHERE NUMERO_ = @NUMERO AND FECHA_ = @FECHA AND FECVEN_ = @FECHA AND TIPMOV_ = @TIPMOV AND NROCOM_ = @NROCOM");
            // Only a returned row with a non-null number counts as existing; a null table or no
            // rows mean the movement can be written.
            return dataTable != null && dataTable.Rows.Count > 0 && !dataTable.Rows[0].IsNull(0);
        }

    }
}
