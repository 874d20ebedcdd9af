/*
 * Records a cheque exchange inside one database transaction. It first hands staged movement rows
 * for the exchanged cheques to GrabarTraspaso. It then writes one journal entry: an ASIENTOS
 * header plus DETASIENTOS lines built from the cheques in dtCheques3, an optional exchange
 * difference, cash rows, transfer rows, and a reversal of each exchanged cheque's movement
 * returned by UltimoMov. Side records are also written: CHEQUES3 and MOVCHEQUES3 rows for new
 * cheques, MOVBANCOS rows for transfers, and an ASIXCAJA link to a cash movement. A single detail
 * object and one running line number are shared by every block, so the block order fixes the line
 * numbering, and debit and credit totals must match to the cent before commit.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Comunes;
using SylaVel;

namespace BE_Tesoreria
{
    public partial class BETesoreria
    {
        /// <summary>
        /// Returns true only after committing; every failure is rethrown wrapped after rollback,
        /// including a failed Agregar, a missing account or unequal totals. dtCheques3, dtEfectivo
        /// and dtTransferencias are dereferenced without null checks once the journal block runs,
        /// so callers pass empty tables rather than null. nroTurnoDest of 0 means no destination
        /// turn: the origin cheque number roAnt, or the cheque's own NUMINT_, is used instead.
        /// </summary>
        public bool GrabarCanjeCheques(DataTable dtChequesCanje, DataTable dtEfectivo, DataTable dtCheques3, DataTable dtTransferencias, 
            int UniNeg, int Respon, string Concep, string CueDif, decimal MonDif, DateTime Fecha, bool presup = false, long nroTurnoDest = 0, int nroUsuario = 0)
        {
            // Receives the error text from each Agregar call through ref and is reused across
            // calls; it is only read when building an exception message.
            string Msg = "";

            // DataTables
            DataTable tablaParms = new DataTable();
            // Reassigned from UltimoMov each time a cost center or a reversal line is needed; only
            // its first row is ever read.
            DataTable dtHistoria = new DataTable(); // Tabla aux para hist. y traspasos de los cheques canjeados.

            // Entidades
            ASIXCAJA aCaja = new ASIXCAJA(Environment);
            ASIENTOS aAsien = new ASIENTOS(Environment);
            // aAsien, dAsien, aCaja and movCheque3 are each created once and refilled before every
            // Agregar. This method never resets their fields between calls, so a field it leaves
            // unassigned keeps the value from the previous line, such as TASA_ after a cash
            // exchange-rate line.
            DETASIENTOS dAsien = new DETASIENTOS(Environment);
            AUTOASIENTO aTipoMov = new AUTOASIENTO(Environment);
            MOVCHEQUES3 movCheque3 = new MOVCHEQUES3(Environment);
            CAJAS unaCaja = new CAJAS(Environment);

            // Variables
            Int16 centroCosto = 1;
            // Holds the debit or credit side read from AUTOASIENTO and is overwritten by each
            // later lookup; when a lookup returns no rows, the side from the previous block is
            // kept.
            string tipoCuentaAux = "";
            string cuentaRenglonAux = "";
            // Every line written adds its MONTO_ to one of these totals according to dAsien.TIPO_;
            // they are compared after all blocks have run.
            decimal totalDebe = 0, totalHaber = 0;

            // Zero selects the current session user's number.
            if (nroUsuario == 0)
                nroUsuario = Environment.Usuario.NUMERO_;

            bool result;
            try
            {
                // Everything up to FinTransaccion runs in one transaction; the catch rolls it back
                // on any exception, including the validation throws raised below.
                Environment.DB.InicioTransaccion();

                // Holds one row per exchanged cheque, collected in the first loop and replayed
                // after it. Columns added by name only are typed string, so every value stored
                // here is converted to text.
                DataTable dtLog = new DataTable();
                dtLog.Columns.Add("NUMINT_");
                dtLog.Columns.Add("OBSOLMEDORN");
                dtLog.Columns.Add("IMPORTE");
                dtLog.Columns.Add("BANCO");
                dtLog.Columns.Add("NUMERO");
                dtLog.Columns.Add("PROPIO");

                // Staging rows in the column layout GrabarTraspaso reads. Rows are cleared after
                // each transfer, so each call receives only the rows added since the previous one.
                DataTable dtTemporal = new DataTable();
                dtTemporal.Columns.Add("NUMINT_");
                dtTemporal.Columns.Add("OBSOLMEDORN");
                dtTemporal.Columns.Add("DEBE");
                dtTemporal.Columns.Add("HABER");
                dtTemporal.Columns.Add("TIPOMOV");
                dtTemporal.Columns.Add("CENCOS");
                dtTemporal.Columns.Add("PROPIO");
                dtTemporal.Columns.Add("BANCO");
                dtTemporal.Columns.Add("NUMERO");
                dtTemporal.Columns.Add("NROMOV");
                dtTemporal.Columns.Add("TMANT");

                // Assigned once and never reassigned in the loop below. It is the origin passed to
                // GrabarTraspaso and the fallback cash number for MOVCHEQUES3 and ASIXCAJA.
                Int32 roAnt = 0;
                DataRow registro = null;
                // This null test guards only the staging block; the journal block further down
                // checks Rows.Count again without it.
                if (dtChequesCanje != null && dtChequesCanje.Rows.Count > 0)
                {
                    // Acá agrego los renglones de HISTORIA de los cheques canjeados
                    dtChequesCanje.DefaultView.Sort = "NUMINT_";
                    // Rows[0] ignores the sort set just above, so roAnt is the first row as the
                    // caller supplied it, not necessarily the first NUMINT_ in sorted order.
                    roAnt = FuncionesComunes.NNInt32(dtChequesCanje.Rows[0]["NUMINT_"]);
                    // ToTable copies the sorted view, so the loop walks rows in the view's NUMINT_
                    // order.
                    foreach (DataRow drper in dtChequesCanje.DefaultView.ToTable().Rows)
                    {
                        // Because roAnt stays fixed, every row whose NUMINT_ differs from it
                        // stages a pair, and rows equal to it stage none. For example, rows 7, 7,
                        // 9 with roAnt 7 stage one pair, for 9.
                        if (roAnt != FuncionesComunes.NNInt64(drper["NUMINT_"]))
                        {
                            // Each pair holds the cheque MONTO once as DEBE in state
                            // Caja_Depositado and once as HABER in state CANJEADO, with cost
                            // center 1.
                            registro = dtTemporal.NewRow();
                            registro["NUMINT_"] = FuncionesComunes.NNString(drper["NUMINT_"]); // Tipo Cheque
                            // OBSOLMEDORN is TITULA, NUMERO and BANCO joined by dashes and cut to
                            // 250 characters by Left.
                            registro["OBSOLMEDORN"] = FuncionesComunes.Left(FuncionesComunes.NNString(drper["TITULA"]) + "-" +
                                FuncionesComunes.NNString(drper["NUMERO"]) + "-" + FuncionesComunes.NNString(drper["BANCO"]), 250); // Recibido - Nro Cheque
                            registro["DEBE"] = FuncionesComunes.NNDecimal(drper["MONTO"]);
                            registro["HABER"] = 0;
                            registro["TIPOMOV"] = FuncionesComunes.EEstadosCheques.Caja_Depositado;
                            registro["CENCOS"] = 1;
                            registro["PROPIO"] = FuncionesComunes.NNInt32(drper["PROPIO"]);
                            registro["BANCO"] = FuncionesComunes.NNInt32(drper["BANCO"]);
                            // NUMERO, NROMOV and TMANT are staged as 0 for these rows; only the
                            // log-based rows below carry the real cheque number.
                            registro["NUMERO"] = 0;
                            registro["NROMOV"] = 0;
                            registro["TMANT"] = 0;
                            dtTemporal.Rows.Add(registro);

                            registro = dtTemporal.NewRow();
                            registro["NUMINT_"] = FuncionesComunes.NNString(drper["NUMINT_"]); // Cheque 3ros. 
                            registro["OBSOLMEDORN"] = FuncionesComunes.Left(FuncionesComunes.NNString(drper["TITULA"]) + "-" +
                                FuncionesComunes.NNString(drper["NUMERO"]) + "-" + FuncionesComunes.NNString(drper["BANCO"]), 250); // Recibido - Nro Cheque
                            registro["DEBE"] = 0;
                            registro["HABER"] = FuncionesComunes.NNDecimal(drper["MONTO"]);
                            registro["TIPOMOV"] = Environment.CTZ._TIPMOV_.CANJEADO;
                            registro["CENCOS"] = 1;
                            registro["PROPIO"] = FuncionesComunes.NNInt32(drper["PROPIO"]);
                            registro["BANCO"] = FuncionesComunes.NNInt32(drper["BANCO"]);
                            registro["NUMERO"] = 0;
                            registro["NROMOV"] = 0;
                            registro["TMANT"] = 0;
                            dtTemporal.Rows.Add(registro);

                            // When the origin equals the destination turn, no transfer is written
                            // and the rows are not cleared. They stay in dtTemporal, but the later
                            // call has the same condition, so they are never sent.
                            if (roAnt != nroTurnoDest) // Solo si no es el mismo puesto de caja
                            {
                                // A return of 0 counts as failure and aborts the whole operation
                                // through the catch.
                                if (GrabarTraspaso(dtTemporal, roAnt, 0, presup, "", (int)nroTurnoDest) == 0)
                                    throw new Exception("Error al grabar el traspaso."); // Acá tengo el origen de los cheques para hacer un traspaso entre cajas.
                                dtTemporal.Rows.Clear();
                            }
                        }

                        // Every row is logged here, whichever branch it took above, including rows
                        // equal to roAnt.
                        DataRow drNuevo = dtLog.NewRow();
                        drNuevo["NUMINT_"] = FuncionesComunes.NNString(drper["NUMINT_"]); // Cheque
                        drNuevo["OBSOLMEDORN"] = FuncionesComunes.Left(FuncionesComunes.NNString(drper["TITULA"]) + "-" +
                            FuncionesComunes.NNString(drper["NUMERO"]) + "-" + FuncionesComunes.NNString(drper["BANCO"]), 250); // Recibido - Nro Cheque
                        drNuevo["IMPORTE"] = FuncionesComunes.NNDecimal(drper["MONTO"]);
                        drNuevo["BANCO"] = FuncionesComunes.NNInt32(drper["BANCO"]);
                        drNuevo["NUMERO"] = FuncionesComunes.NNInt32(drper["NUMERO"]);
                        drNuevo["PROPIO"] = FuncionesComunes.NNInt32(drper["PROPIO"]);
                        dtLog.Rows.Add(drNuevo);
                    }
                    // Grabo en tabla MOVCHEQUES a cierre de caja origen.
                    if (dtLog.Rows.Count > 0)
                    {
                        // Replays each logged cheque as another pair: Cuentas_Corrientes as DEBE
                        // and MOVIMIENTO_NEGATIVO_CHEQUE_TERCEROS as HABER, this time carrying the
                        // cheque NUMERO.
                        foreach (DataRow dro in dtLog.Rows)
                        {
                            registro = dtTemporal.NewRow();
                            registro["NUMINT_"] = FuncionesComunes.NNString(dro["NUMINT_"]); // Tipo Cheque
                            registro["OBSOLMEDORN"] = FuncionesComunes.NNString(dro["OBSOLMEDORN"]);
                            registro["DEBE"] = FuncionesComunes.NNDecimal(dro["IMPORTE"]);
                            registro["HABER"] = 0;
                            registro["TIPOMOV"] = FuncionesComunes.EEstadosCheques.Cuentas_Corrientes;
                            registro["CENCOS"] = 1;
                            registro["PROPIO"] = FuncionesComunes.NNInt32(dro["PROPIO"]);
                            registro["BANCO"] = FuncionesComunes.NNInt32(dro["BANCO"]);
                            registro["NUMERO"] = FuncionesComunes.NNInt32(dro["NUMERO"]);
                            registro["NROMOV"] = 0;
                            registro["TMANT"] = 0;
                            dtTemporal.Rows.Add(registro);

                            registro = dtTemporal.NewRow();
                            // Values are copied straight from dtLog without the NN conversions,
                            // because the log already holds them as text.
                            registro["NUMINT_"] = dro["NUMINT_"]; // Cheque
                            registro["OBSOLMEDORN"] = dro["OBSOLMEDORN"];
                            registro["DEBE"] = 0;
                            registro["HABER"] = dro["IMPORTE"];
                            registro["TIPOMOV"] = Environment.CTZ._TIPMOV_.MOVIMIENTO_NEGATIVO_CHEQUE_TERCEROS;
                            registro["CENCOS"] = 1;
                            registro["PROPIO"] = dro["PROPIO"];
                            registro["BANCO"] = dro["BANCO"];
                            registro["NUMERO"] = dro["NUMERO"];
                            registro["NROMOV"] = 0;
                            registro["TMANT"] = 0;
                            dtTemporal.Rows.Add(registro);
                        }
                        // Sends all the log-based rows in one call; dtTemporal is not cleared
                        // afterwards and is not read again.
                        if (roAnt != nroTurnoDest) // Solo si no es el mismo puesto de caja
                        {
                            if (GrabarTraspaso(dtTemporal, roAnt, 0, presup, "", (int)nroTurnoDest) == 0)
                                throw new Exception("Error al grabar el traspaso."); // Acá tengo el origen de los cheques para hacer un traspaso entre cajas.
                        }
                    }
                }

                // Primero genero los cheques de los clientes para luego pasarlos todos juntos en el canje
                //  Aquí entramos con el listado de cheques  y la moneda de pago.
                if (dtChequesCanje.Rows.Count > 0)
                {
                    // Armado de Cabecera de Asiento
                    aAsien.ASIDEP_ = Environment.Usuario.DEPOSI_;
                    // The entry number comes from the ASIENTOS1 generator. It is reused as
                    // ASINUM_, as the key of every detail line, and as the link in ASIXCAJA,
                    // MOVCHEQUES3 and MOVBANCOS.
                    aAsien.NUMERO_ = Environment.DB.Gen_ID("ASIENTOS1", 1);
                    aAsien.ASINUM_ = aAsien.NUMERO_;
                    aAsien.DEPOSI_ = Environment.Usuario.DEPOSI_;
                    aAsien.FECHA_ = Fecha;
                    aAsien.OCULTA_ = false;
                    aAsien.UNINEG_ = (short)UniNeg;
                    aAsien.RESPON_ = (short)Respon;
                    aAsien.TIPO_ = (short)FuncionesComunes.EListados.asiento;
                    aAsien.CONCEP_ = Concep;
                    aAsien.PRESUP_ = presup;

                    string vMensa = "";
                    // The header is written first, so its number is settled before any detail line
                    // uses it.
                    if (!aAsien.Agregar(false, ref vMensa))
                        throw new Exception("Error al Grabar Cabecera de Asiento " + vMensa);

                    // Carga de renglones de asientos
                    Int16 Reglon = 1;
                    // Line numbers start at 1 and each block advances them in turn: new cheques,
                    // exchange difference, cash, transfers, and then the reversal of the exchanged
                    // cheques.
                    if (dtCheques3.Rows.Count > 0)
                    {
                        // Obtengo el centro de costo de la caja según el último movimiento del cheque. Solo el primero sino habria error.
                        dtHistoria = UltimoMov(FuncionesComunes.NNInt32(dtChequesCanje.Rows[0]["NUMINT_"]), FuncionesComunes.EEstadosCheques.Caja_Ingresado);
                        if (dtHistoria != null && dtHistoria.Rows.Count > 0)
                            centroCosto = FuncionesComunes.NNInt16(dtHistoria.Rows[0]["CENCOS"]);
                        tablaParms = new DataTable();
                        // Reads the side (TIPO) and account (CUENTA) set up for the CANJEADO
                        // movement of this business unit; only the first row is used.
                        aTipoMov.Consultar(tablaParms, "SELECT *.AUTOASIENTO FROM AUTOASIENTO WHERE UNINEG = " +
                            FuncionesComunes.NNString(UniNeg) + " AND AUTONUM = " + Environment.CTZ._TIPMOV_.CANJEADO.ToString()); // CTZ.TIPMOV = 10 Canjeado.
                        if (tablaParms != null && tablaParms.Rows.Count > 0)
                        {
                            tipoCuentaAux = FuncionesComunes.NNString(tablaParms.Rows[0]["TIPO"]); // Tipo de cuenta para debe y haber
                            cuentaRenglonAux = FuncionesComunes.NNString(tablaParms.Rows[0]["CUENTA"]); // Cuenta para renglon de debe y haber.
                        }
                        // Without this account no cheque line can be written, so the operation
                        // stops before any CHEQUES3 record is added.
                        if (string.IsNullOrEmpty(cuentaRenglonAux))
                            throw new Exception("No se pudo obtener cuenta para generar la operación.");

                        // Carga de renglones de cheques
                        foreach (DataRow drCheque in dtCheques3.Rows)
                        {
                            // A PROPIO of 0 becomes 1; for example, PROPIO 0 gives 1 and PROPIO 2
                            // stays 2. The result is the new cheque's currency and the key for
                            // ObtenerTasa, which is called with new DateTime(), that is
                            // DateTime.MinValue.
                            int propNO = FuncionesComunes.NNInt32(FuncionesComunes.IIf(FuncionesComunes.NNInt32(drCheque[CHEQUES3._PROPIO]) == 0, 1, FuncionesComunes.NNInt32(drCheque[CHEQUES3._PROPIO])));
                            // obtengo la tasa
                            decimal vTasa = ObtenerTasa(propNO, 1, new DateTime());

                            // Rows with DOCBLOQ true, and rows failing the checks below, are
                            // skipped silently: no cheque, no line and nothing added to the
                            // totals.
                            if (FuncionesComunes.NNBoolean(drCheque[CHEQUES3._DOCBLOQ]) == false)
                            {
                                // Requires a bank, a due date, a positive amount and a positive
                                // number. propNO > 0 only rejects a negative PROPIO, since 0 was
                                // already mapped to 1.
                                if (FuncionesComunes.NNInt32(drCheque[CHEQUES3._BANCO]) > 0 && propNO > 0 &&
                                    drCheque[CHEQUES3._FECVEN] != DBNull.Value && FuncionesComunes.NNDecimal(drCheque[CHEQUES3._MONTO]) > 0 &&
                                    FuncionesComunes.NNInt32(drCheque[CHEQUES3._NUMERO]) > 0)
                                {
                                    // Each accepted row becomes a new CHEQUES3 record with a fresh
                                    // NUMINT_ from the generator; the caller's row supplies only
                                    // the data.
                                    CHEQUES3 ChequeE = new CHEQUES3(Environment)
                                    {
                                        NUMINT_ = Environment.DB.Gen_ID("CHEQUES3"),
                                        BANCO_ = FuncionesComunes.NNInt16(drCheque[CHEQUES3._BANCO]),
                                        FECHA_ = FuncionesComunes.NNDate(drCheque[CHEQUES3._FECHA]),
                                        FECVEN_ = FuncionesComunes.NNDate(drCheque[CHEQUES3._FECVEN]),
                                        MONEDA_ = FuncionesComunes.NNInt16(propNO),
                                        MONTO_ = FuncionesComunes.NNDecimal(drCheque[CHEQUES3._MONTO]),
                                        NUMERO_ = FuncionesComunes.NNInt32(drCheque[CHEQUES3._NUMERO]),
                                        TASA_ = vTasa,
                                        TITULA_ = FuncionesComunes.NNString(drCheque[CHEQUES3._TITULA]),
                                        NOALAO_ = FuncionesComunes.NNBoolean(drCheque[CHEQUES3._NOALAO]),
                                        TERCER_ = FuncionesComunes.NNBoolean(drCheque[CHEQUES3._TERCER]),
                                        DOCUME_ = FuncionesComunes.NNBoolean(drCheque[CHEQUES3._DOCUME]),
                                    };
                                    if (!ChequeE.Agregar(false, ref Msg))
                                        throw new Exception("Error al Grabar Cheque " + Msg);

                                    // Con este objeto genero los reglones de asientos
                                    dAsien.TIPO_ = tipoCuentaAux;
                                    dAsien.CENCOS_ = centroCosto;
                                    dAsien.CUENTA_ = cuentaRenglonAux;
                                    dAsien.NUMERO_ = aAsien.NUMERO_;
                                    dAsien.REGLON_ = FuncionesComunes.NNInt16(Reglon);
                                    dAsien.MONTO_ = FuncionesComunes.NNDecimal(drCheque[CHEQUES3._MONTO]);
                                    if (!dAsien.Agregar(false, ref Msg))
                                        throw new Exception("Error al Grabar detalle de asiento " + Msg);

                                    // Any TIPO_ other than T_DEBE is counted as credit, whatever
                                    // its value.
                                    if (dAsien.TIPO_ == Environment.CTZ.T_DEBE)
                                        totalDebe += dAsien.MONTO_;
                                    else
                                        totalHaber += dAsien.MONTO_;

                                    Reglon = (short)((int)Reglon + 1); // Incremento el siguiente renglon.

                                    // Y agregando un movimiento a cada cheque en este caso al pasarlo al movimiento de canje.
                                    movCheque3.NUMINT_ = ChequeE.NUMINT_;
                                    movCheque3.ASIENT_ = dAsien.NUMERO_;
                                    movCheque3.REGLON_ = dAsien.REGLON_;
                                    movCheque3.ESTADO_ = (short)Environment.CTZ._ESTADO_.CANJEADO;
                                    movCheque3.FECHA_ = aAsien.FECHA_;
                                    movCheque3.CAJA_ = nroTurnoDest != 0 ? (int)nroTurnoDest : roAnt;
                                    if (!movCheque3.Agregar(false, ref Msg))
                                        throw new Exception("Error al Grabar historial de Cheque " + Msg);
                                }
                            }
                        }
                    }

                    // Generar cabecera del asiento
                    aCaja.ASIENT_ = aAsien.NUMERO_;
                    // Links the entry to a cash movement, nroTurnoDest when given and otherwise
                    // roAnt; it is written even if no cheque line passed validation.
                    if (nroTurnoDest != 0)
                        aCaja.NROMOV_ = (int)nroTurnoDest;
                    else
                        aCaja.NROMOV_ = roAnt;
                    if (!aCaja.Agregar(false, ref Msg))
                        throw new Exception("Error al Grabar asiento de caja " + Msg);

                    // Detalle de diferencia de canje
                    if (!string.IsNullOrEmpty(CueDif))
                    {
                        // Only the side comes from the DIFERENCIA_CANJE setup; the account is
                        // CueDif from the caller. With no rows returned, tipoCuentaAux keeps the
                        // CANJEADO side, or stays empty if dtCheques3 had no rows.
                        aTipoMov.Consultar(tablaParms, "SELECT *.AUTOASIENTO FROM AUTOASIENTO WHERE UNINEG = " +
                            FuncionesComunes.NNString(UniNeg) + " AND AUTONUM = " + Environment.CTZ._TIPMOV_.DIFERENCIA_CANJE.ToString()); //CTZ.TIPMOV = 9 Diferencia Canje.
                        if (tablaParms != null && tablaParms.Rows.Count > 0)
                        {
                            tipoCuentaAux = FuncionesComunes.NNString(tablaParms.Rows[0]["TIPO"]); // Cuenta para renglon de debe y haber.
                        }
                        dAsien.TIPO_ = tipoCuentaAux;
                        dAsien.CENCOS_ = centroCosto;
                        dAsien.CUENTA_ = CueDif;
                        dAsien.NUMERO_ = aAsien.NUMERO_;
                        dAsien.REGLON_ = (short)Reglon;
                        dAsien.MONTO_ = MonDif;
                        // A negative difference is written as its absolute value on the opposite
                        // side; for example, MonDif -15 with side T_DEBE becomes 15 on T_HABER. A
                        // zero MonDif still writes a line of 0.
                        if (dAsien.MONTO_ < 0)
                        {
                            dAsien.MONTO_ = Math.Abs(dAsien.MONTO_);
                            dAsien.TIPO_ = FuncionesComunes.NNString(FuncionesComunes.IIf(dAsien.TIPO_ == Environment.CTZ.T_DEBE, Environment.CTZ.T_HABER, Environment.CTZ.T_DEBE));
                        }
                        if (!dAsien.Agregar(false, ref Msg))
                            throw new Exception("Error al Grabar detalle de asiento " + Msg);

                        if (dAsien.TIPO_ == Environment.CTZ.T_DEBE)
                            totalDebe += dAsien.MONTO_;
                        else
                            totalHaber += dAsien.MONTO_;

                        Reglon = (short)((int)Reglon + 1); // Incremento el siguiente renglon.
                    }

                    // Carga de renglones de efectivo
                    if (dtEfectivo.Rows.Count > 0)
                    {
                        // Obtengo el centro de costo de la caja según el último movimiento del cheque. Solo el primero sino habria error.
                        dtHistoria = UltimoMov(FuncionesComunes.NNInt32(dtChequesCanje.Rows[0]["NUMINT_"]), FuncionesComunes.EEstadosCheques.Caja_Ingresado);
                        // The cost center is looked up again from the first exchanged cheque, so
                        // it matches the cheque lines whenever UltimoMov finds a row.
                        if (dtHistoria != null && dtHistoria.Rows.Count > 0)
                            centroCosto = FuncionesComunes.NNInt16(dtHistoria.Rows[0]["CENCOS"]);
                        // Cash lines take their side from the DIFERENCIA_CANJE setup; only the
                        // first returned row is read.
                        aTipoMov.Consultar(tablaParms, "SELECT *.AUTOASIENTO FROM AUTOASIENTO WHERE UNINEG = " +
                            FuncionesComunes.NNString(UniNeg) + " AND AUTONUM = " + Environment.CTZ._TIPMOV_.DIFERENCIA_CANJE.ToString()); //CTZ.TIPMOV = 9 Diferencia Canje.
                        if (tablaParms != null && tablaParms.Rows.Count > 0)
                        {
                            tipoCuentaAux = FuncionesComunes.NNString(tablaParms.Rows[0]["TIPO"]); // Tipo de cuenta para debe y haber
                            // Here cuentaRenglonAux is filled from the TIPO column, and in this
                            // block it only feeds the emptiness test below. Each cash line takes
                            // its account from the row's CUENTA.
                            cuentaRenglonAux = FuncionesComunes.NNString(tablaParms.Rows[0]["TIPO"]); // Cuenta para renglon de debe y haber.
                        }
                        if (string.IsNullOrEmpty(cuentaRenglonAux))
                            throw new Exception("No se pudo obtener cuenta para generar la operación.");

                        //  Aquí entramos con el listado de efectivos  y la moneda de pago.
                        foreach (DataRow drEfectivo in dtEfectivo.Select("TIPMOV = " + ((int)FuncionesComunes.EEstadosCheques.Efectivo).ToString())) // 5 - Efectivo
                        {
                            // Only dtEfectivo rows whose TIPMOV equals the Efectivo state are
                            // posted. The side flips for a negative RECIBIDO, and the amount is
                            // stored as its absolute value, so RECIBIDO -50 on a T_DEBE setup
                            // writes 50 on T_HABER.
                            dAsien.TIPO_ = Convert.ToString(FuncionesComunes.IIf(FuncionesComunes.NNDecimal(drEfectivo["RECIBIDO"]) < 0,
                                FuncionesComunes.IIf(tipoCuentaAux == Environment.CTZ.T_DEBE, Environment.CTZ.T_HABER, Environment.CTZ.T_DEBE), tipoCuentaAux));

                            dAsien.CENCOS_ = centroCosto;
                            dAsien.CUENTA_ = FuncionesComunes.NNString(drEfectivo["CUENTA"]);
                            dAsien.NUMERO_ = aAsien.NUMERO_;
                            dAsien.REGLON_ = (short)Reglon;
                            dAsien.MONTO_ = Math.Abs(FuncionesComunes.NNDecimal(drEfectivo["RECIBIDO"]));

                            if (!dAsien.Agregar(false, ref Msg))
                                throw new Exception("Error al Grabar detalle de asiento " + Msg);

                            if (dAsien.TIPO_ == Environment.CTZ.T_DEBE)
                                totalDebe += dAsien.MONTO_;
                            else
                                totalHaber += dAsien.MONTO_;

                            // Reglon advances before any exchange-rate line, so that line takes
                            // the next number.
                            Reglon = (short)((int)Reglon + 1); // Incremento el siguiente renglon.
                            // A MONTAR other than 1 adds an exchange-difference line for the same
                            // row. CENCOS_ and NUMERO_ are not reassigned and stay as set for the
                            // cash line just written.
                            if (FuncionesComunes.NNInt32(drEfectivo["MONTAR"]) != 1)
                            {
                                // Genero tambien el de conversion de divisa.
                                // Obtengo cuenta de diferencia de cambio de la cuenta de tabla Cuentas a la direccion Cuentas(CJCUECAM) de la tabla EmpParms
                                string CDifVta = Environment.DB.GetString(@"SELECT Cuentas.CJCUECAM FROM Cuentas" +
                                    " WHERE Cuentas.CJUNINEG = " + FuncionesComunes.NNString(UniNeg) + " AND Cuentas.CJEMPRESA = " + FuncionesComunes.NNString(FuncionesComunes.EnteroEntreguemos(Environment.Empresa.NUMERO_)) +
                                    " GROUP BY Cuentas.CJCUECAM");
                                // The exchange-difference account is CJCUECAM from Cuentas for
                                // this business unit and company; an empty result aborts the
                                // operation.
                                if (string.IsNullOrEmpty(CDifVta))
                                    throw new Exception("No se pudo obtener cuenta para generar la operación.");

                                // This line takes the current Reglon and then advances it, so the
                                // next cash row's line follows it.
                                dAsien.REGLON_ = (short)Reglon;
                                Reglon = (short)((int)Reglon+1);

                                dAsien.CUENTA_ = CDifVta;
                                dAsien.TASA_ = 1;
                                // The amount is RECIBIDO times TASA minus RECIBIDO, using the
                                // signed RECIBIDO, rounded to cents with banker's rounding.
                                // RECIBIDO 100 and TASA 1.25 give 25 on tipoCuentaAux; RECIBIDO
                                // -100 gives -25, which the check below turns into 25 on the
                                // opposite side.
                                dAsien.MONTO_ = Math.Round(FuncionesComunes.NNDecimal(drEfectivo["TASA"]) * FuncionesComunes.NNDecimal(drEfectivo["RECIBIDO"]) -
                                    FuncionesComunes.NNDecimal(drEfectivo["RECIBIDO"]), 2);
                                dAsien.TIPO_ = tipoCuentaAux;
                                if (dAsien.MONTO_ < 0)
                                {
                                    dAsien.MONTO_ = Math.Abs(dAsien.MONTO_);
                                    dAsien.TIPO_ = FuncionesComunes.NNString(FuncionesComunes.IIf(dAsien.TIPO_ == Environment.CTZ.T_DEBE, Environment.CTZ.T_HABER, Environment.CTZ.T_DEBE));
                                }
                                if (!dAsien.Agregar(false, ref Msg))
                                    throw new Exception("Error al Grabar detalle de asiento de tasa: " + dAsien.CUENTA_ + "\n" + Msg);

                                if (dAsien.TIPO_ == Environment.CTZ.T_DEBE)
                                    totalDebe += dAsien.MONTO_;
                                else
                                    totalHaber += dAsien.MONTO_;
                            }
                        }
                    }

                    // Carga de renglones de Transferencias
                    if (dtTransferencias.Rows.Count > 0)
                    {
                        // Obtengo el centro de costo de la caja según el último movimiento del cheque. Solo el primero sino habria error.
                        dtHistoria = UltimoMov(FuncionesComunes.NNInt32(dtChequesCanje.Rows[0]["NUMINT_"]), FuncionesComunes.EEstadosCheques.Caja_Ingresado);
                        if (dtHistoria != null && dtHistoria.Rows.Count > 0)
                            centroCosto = FuncionesComunes.NNInt16(dtHistoria.Rows[0]["CENCOS"]);
                        // Transfers also take their side from the DIFERENCIA_CANJE setup; the
                        // account comes from each row.
                        aTipoMov.Consultar(tablaParms, "SELECT *.AUTOASIENTO FROM AUTOASIENTO WHERE UNINEG = " +
                            FuncionesComunes.NNString(UniNeg) + " AND AUTONUM = " + Environment.CTZ._TIPMOV_.DIFERENCIA_CANJE.ToString()); //CTZ.TIPMOV = 9 Diferencia Canje.
                        if (tablaParms != null && tablaParms.Rows.Count > 0)
                        {
                            tipoCuentaAux = FuncionesComunes.NNString(tablaParms.Rows[0]["TIPO"]); // Tipo de cuenta para debe y haber
                        }

                        //  Aquí entramos con el listado de transferencias  y la moneda de pago.
                        MOVBANCOS movBanco = new MOVBANCOS(Environment);
                        // One MOVBANCOS object is refilled for every transfer row, in the same way
                        // as dAsien.
                        foreach (DataRow drTransferencia in dtTransferencias.Rows)
                        {
                            // The side flips for a negative RECIBIDO, as for cash.
                            dAsien.TIPO_ = FuncionesComunes.NNString(FuncionesComunes.IIf(FuncionesComunes.NNDecimal(drTransferencia["RECIBIDO"]) < 0,
                                FuncionesComunes.IIf(tipoCuentaAux == Environment.CTZ.T_DEBE, Environment.CTZ.T_HABER, Environment.CTZ.T_DEBE), tipoCuentaAux));

                            dAsien.CENCOS_ = centroCosto;
                            dAsien.CUENTA_ = FuncionesComunes.NNString(drTransferencia["CUENTA"]);
                            dAsien.NUMERO_ = aAsien.NUMERO_;
                            dAsien.REGLON_ = (short)Reglon;

                            // Both branches store the absolute RECIBIDO, so the amount here does
                            // not depend on MONTAR or TASA.
                            if (FuncionesComunes.NNInt32(drTransferencia["MONTAR"]) != 1 && FuncionesComunes.NNInt32(drTransferencia["TASA"]) != 1)
                            {
                                dAsien.MONTO_ = Math.Abs(FuncionesComunes.NNDecimal(drTransferencia["RECIBIDO"]));
                            }
                            else
                            {
                                dAsien.MONTO_ = Math.Abs(FuncionesComunes.NNDecimal(drTransferencia["RECIBIDO"]));
                            }
                            // OBSERV_ is not cleared afterwards, so it stays on dAsien for every
                            // following line, including the cheque-reversal lines below.
                            dAsien.OBSERV_ = "Transferencia Nro: " + FuncionesComunes.NNString(drTransferencia["COMPROBANTE"]);
                            if (!dAsien.Agregar(false, ref Msg))
                                throw new Exception("Error al Grabar detalle de asiento " + Msg);

                            if (dAsien.TIPO_ == Environment.CTZ.T_DEBE)
                                totalDebe += dAsien.MONTO_;
                            else
                                totalHaber += dAsien.MONTO_;

                            // The bank movement shares the entry number, line number and amount of
                            // the line just written. Both of its dates are the entry date, NUMERO_
                            // is the row's CUENTA converted to Int16, and the type is DEPOSITO.
                            movBanco.ASIENT_ = dAsien.NUMERO_;
                            movBanco.REGLON_ = dAsien.REGLON_;
                            movBanco.ALICUO_ = 0;
                            movBanco.FECHA_ = aAsien.FECHA_;
                            movBanco.FECVEN_ = aAsien.FECHA_;
                            movBanco.MONTO_ = dAsien.MONTO_;
                            movBanco.NROCOM_ = FuncionesComunes.NNString(drTransferencia["COMPROBANTE"]);
                            movBanco.NUMERO_ = FuncionesComunes.NNInt16(drTransferencia["CUENTA"]);
                            movBanco.OBSERV_ = FuncionesComunes.NNString(drTransferencia["COMPROBANTE"]);
                            movBanco.TIPMOV_ = (short)Environment.CTZ._TIPMOV_.DEPOSITO; // = 9
                            if (!movBanco.Agregar(false, ref Msg))
                                throw new Exception("Error al Grabar movimiento de banco " + Msg);

                            // An exchange-difference line is added only when MONTAR is not 1 and
                            // TASA is not exactly 1.
                            if (FuncionesComunes.NNInt16(drTransferencia["MONTAR"]) != 1 && FuncionesComunes.NNDecimal(drTransferencia["TASA"]) != 1)
                            {
                                // Genero tambien el de conversion de divisa.
                                // Obtengo cuenta de diferencia de cambio de la cuenta de tabla Cuentas a la direccion Cuentas(CJCUEACR) de la tabla EmpParms
                                string CDifVta = Environment.DB.GetString(@"SELECT Cuentas.CJCUEACR FROM Cuentas" +
                                    " WHERE Cuentas.CJUNINEG = " + FuncionesComunes.NNString(UniNeg) + " AND Cuentas.CJEMPRESA = " + FuncionesComunes.NNString(FuncionesComunes.EnteroEntreguemos(Environment.Empresa.NUMERO_)) +
                                    " GROUP BY Cuentas.CJCUEACR");
                                // The account here is CJCUEACR, not the CJCUECAM used for cash
                                // rows.
                                if (string.IsNullOrEmpty(CDifVta))
                                    throw new Exception("No se pudo obtener cuenta para generar la operación.");

                                // The side here follows the sign of TASA, not the sign of RECIBIDO
                                // or of the resulting amount.
                                dAsien.TIPO_ = FuncionesComunes.NNString(FuncionesComunes.IIf(FuncionesComunes.NNDecimal(drTransferencia["TASA"]) < 0,
                                    FuncionesComunes.IIf(tipoCuentaAux == Environment.CTZ.T_DEBE, Environment.CTZ.T_HABER, Environment.CTZ.T_DEBE), tipoCuentaAux));
                                dAsien.CENCOS_ = centroCosto;
                                dAsien.CUENTA_ = CDifVta;
                                dAsien.NUMERO_ = aAsien.NUMERO_;
                                // Written at Reglon+1 without advancing Reglon; the increment by 2
                                // below reserves that number.
                                dAsien.REGLON_ = (short)(Reglon+1);
                                // The absolute amount received times TASA, minus that amount, rounded
                                // to cents. For example, RECIBIDO -200 and TASA 1.2 give 240 - 200 = 40.
                                dAsien.MONTO_ = Math.Round(Math.Abs(FuncionesComunes.NNDecimal(drTransferencia["RECIBIDO"])) * FuncionesComunes.NNDecimal(drTransferencia["TASA"]) -
                                    Math.Abs(FuncionesComunes.NNDecimal(drTransferencia["RECIBIDO"])), 2);
                                dAsien.OBSERV_ = "Transferencia Nro: " + FuncionesComunes.NNString(drTransferencia["COMPROBANTE"]);
                                if (!dAsien.Agregar(false, ref Msg))
                                    throw new Exception("Error al Grabar detalle de asiento " + Msg);

                                if (dAsien.TIPO_ == Environment.CTZ.T_DEBE)
                                    totalDebe += dAsien.MONTO_;
                                else
                                    totalHaber += dAsien.MONTO_;
                            }

                            // Repeats the condition above, so Reglon skips the exchange line only
                            // when one was written. For example, Reglon 5 with a rate line uses 5
                            // and 6 and moves to 7.
                            if (FuncionesComunes.NNInt32(drTransferencia["MONTAR"]) != 1 && FuncionesComunes.NNDecimal(drTransferencia["TASA"]) != 1)
                                Reglon = (short)((int)Reglon + 2); // Incremento los dos renglones por diferencia de cambio.
                            else
                                Reglon = (short)((int)Reglon + 1); // Incremento el siguiente renglon.
                        }
                    }

                    // Carga de renglón de historia anterior para los cheques canjeados (ya en 3ros)
                    if (dtChequesCanje != null && dtChequesCanje.Rows.Count > 0)
                    {
                        // Each exchanged cheque gets a line reversing the movement UltimoMov
                        // returns for state Caja_Ingresado: the opposite side, that movement's
                        // cost center and account, and the cheque's MONTO. A cheque with no such
                        // movement writes nothing; the final check catches any resulting
                        // imbalance.
                        foreach (DataRow drCheque in dtChequesCanje.Rows)
                        {
                            // Obtengo el centro de costo de la caja según el último movimiento de cada cheque.
                            dtHistoria = UltimoMov(FuncionesComunes.NNInt32(drCheque["NUMINT_"]), FuncionesComunes.EEstadosCheques.Caja_Ingresado);
                            if (dtHistoria != null && dtHistoria.Rows.Count > 0)
                            {
                                // Only the first returned movement is used.
                                DataRow drHistoria = dtHistoria.Rows[0];
                                // Cada vez que haya un asiento se genera renglón en el debe y en el haber.
                                if (FuncionesComunes.NNString(drHistoria["TIPO"]) == Environment.CTZ.T_DEBE)
                                    dAsien.TIPO_ = Environment.CTZ.T_HABER;
                                else
                                    dAsien.TIPO_ = Environment.CTZ.T_DEBE;

                                dAsien.CENCOS_ = FuncionesComunes.NNInt16(drHistoria["CENCOS"]);
                                dAsien.CUENTA_ = FuncionesComunes.NNString(drHistoria["CUENTA"]);
                                dAsien.NUMERO_ = aAsien.NUMERO_;
                                dAsien.REGLON_ = (short)Reglon;
                                dAsien.MONTO_ = FuncionesComunes.NNDecimal(drCheque["MONTO"]);
                                if (!dAsien.Agregar(false, ref Msg))
                                    throw new Exception("Error al Grabar detalle de asiento " + Msg);

                                if (dAsien.TIPO_ == Environment.CTZ.T_DEBE)
                                    totalDebe += dAsien.MONTO_;
                                else
                                    totalHaber += dAsien.MONTO_;

                                Reglon = (short)((int)Reglon + 1); // Incremento el siguiente renglon.

                                // Y agregando un movimiento a cada cheque en este caso al pasarlo al movimiento correspondiente.
                                movCheque3.ASIENT_ = dAsien.NUMERO_;
                                movCheque3.ESTADO_ = (short)Environment.CTZ._ESTADO_.TERCERO;
                                movCheque3.FECHA_ = aAsien.FECHA_;
                                movCheque3.NUMINT_ = FuncionesComunes.NNInt32(drCheque["NUMINT_"]);
                                movCheque3.REGLON_ = dAsien.REGLON_;
                                // Falls back to the cheque's own NUMINT_ when nroTurnoDest is 0,
                                // whereas the new-cheque history above falls back to roAnt.
                                movCheque3.CAJA_ = nroTurnoDest != 0 ? (int)nroTurnoDest : FuncionesComunes.NNInt32(drCheque["NUMINT_"]);
                                if (!movCheque3.Agregar(false, ref Msg))
                                    throw new Exception("Error al Grabar historial de Cheque " + Msg);
                            }
                        }
                    }
                }

                // Both totals are rounded to cents before comparing, using Math.Round's default
                // banker's rounding, so 100.125 becomes 100.12. Any remaining difference aborts,
                // with the totals formatted as currency in the current culture.
                totalDebe = Math.Round(totalDebe, 2);
                totalHaber = Math.Round(totalHaber, 2);
                if (totalDebe != totalHaber)
                    throw new Exception("El asiento no cierra. Debe: " + totalDebe.ToString("c") + " Haber: " + totalHaber.ToString("c"));

                // result is set only on success; the catch always throws, so a false return is
                // never reached.
                result = true;
                Environment.DB.FinTransaccion();
            }
            catch (Exception ex)
            {
                // Rolls back and rethrows with the original exception as InnerException, so
                // callers see the generic message and must read the inner exception for the cause.
                Environment.DB.RollbackTransaccion();
                throw new Exception("Error al generar asiento: ", ex);
            }
            return result;
        }
    }
}
