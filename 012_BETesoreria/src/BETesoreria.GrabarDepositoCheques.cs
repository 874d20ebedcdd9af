/*
 * Records a cheque deposit as one accounting entry inside a database transaction. It writes the
 * entry header and links it to the current cash transaction. It then adds a bank-account debit
 * line for the total and one credit line per cheque, and each credit line also gets a cheque
 * movement and a bank movement pointing at the same entry number and line. Debits and credits must
 * balance before commit, and the entry number is returned on success.
 */
using System;
using SylaVel;
using Comunes;
using System.Data;
using BE_Contabilidad;

namespace BE_Tesoreria
{
    public partial class BETesoreria
    {
        public int GrabarDepositoCheques(DataTable dtLocal, string CueBan, decimal MonTot, short NumBan, string Compro, DateTime FecDep, string Observ, Boolean APresup = false, DateTime FecVen = default(DateTime))
        {
            // Holds 0 until the transaction is committed, so a caller only receives a real entry
            // number after a successful commit.
            int AsiNum = 0;
            string vMensaje = "";
            try
            {
                // Every Agregar call below runs inside this transaction, so one failure lets the
                // catch block roll back the whole deposit.
                Environment.DB.InicioTransaccion();
                //Cargo ASIENTOS
                ASIENTOS ASI = new ASIENTOS(Environment);
                // The generated number is the key shared by the entry header, its lines, the cash
                // link and every cheque and bank movement.
                ASI.NUMERO_ = Environment.DB.Gen_ID(TablasInternas.ASIENTOS_CHEQ, 1);
                ASI.FECHA_ = FecDep;
                ASI.CONCEP_ = "DEP. CHEQUE - COMP. " + Compro + " BANCO " + NumBan.ToString() + " - " + Observ;
                ASI.PRESUP_ = APresup;
                ASI.TIPO_ = (short)FuncionesComunes.EListados.asiento;
                ASI.UNINEG_ = Environment.Usuario.UNINEG_;
                ASI.ASIDEP_ = Environment.Usuario.DEPOSI_;
                ASI.ASINUM_ = ASI.NUMERO_;
                ASI.DEPOSI_ = Environment.Usuario.DEPOSI_;
                ASI.RESPON_ = Environment.Usuario.NUMERO_;
                if (!ASI.Agregar(false, ref vMensaje))
                    throw new Exception("Grabar Asiento:" + vMensaje);
                Environment.GrabarLog("DEPOSITO CHEQUES", ASI.CONCEP_, 0, "");
                MOVCHEQUES3 oMovCheq = new MOVCHEQUES3(Environment);
                MOVBANCOS oMovBan = new MOVBANCOS(Environment);

                // Only the first cheque row's ASI_TRANS_SEQ is used to look up the cash
                // transaction for the whole deposit.
                DataTable dtTrans = Environment.Query("ASI_TRANS_SEQ:" + Comunes.FuncionesComunes.NNString(dtLocal.Rows[0]["ASI_TRANS_SEQ"]));
                ASIXCAJA AXC = new ASIXCAJA(Environment);
                AXC.ASIENT_ = ASI.NUMERO_;
                //La primer linea de dtTrans es la transaccion de movimiento en Caja actual.
                AXC.NROMOV_ = Comunes.FuncionesComunes.NNInt32(dtTrans.Rows[0][0]);
                if (!AXC.Agregar(false, ref vMensaje))
                    throw new Exception("Relacionar cheques con Asiento:" + vMensaje);
                decimal MonDeb = 0;
                decimal MonHab = 0;
                //Cargo DETASIENTOS
                DETASIENTOS DAS = new DETASIENTOS(Environment);
                DAS.NUMERO_ = ASI.NUMERO_;
                DAS.REGLON_ = 1;
                DAS.CUENTA_ = CueBan;
                DAS.TIPO_ = Entorno.DebeHaber[0];
                DAS.MONTO_ = MonTot;
                DAS.OBSERV_ = ASI.CONCEP_;
                DAS.CENCOS_ = 1;
                // TIPO_ was just set to the debit side, so this adds MonTot to MonDeb.
                if (DAS.TIPO_ == Entorno.DebeHaber[0])
                    MonDeb += DAS.MONTO_;
                else
                    MonHab += DAS.MONTO_;
                if (!DAS.Agregar(false, ref vMensaje))
                    throw new Exception("Grabar Renglon Asientos:" + vMensaje);
                if (dtLocal.Rows.Count == 0)
                    throw new Exception("El deposito no contiene cheques");
                foreach (DataRow oRow in dtLocal.Rows)
                {
                    // The same DETASIENTOS object is reused, so every field is overwritten for
                    // each cheque before Agregar saves it as a new line.
                    DAS.REGLON_ = FuncionesComunes.NNInt16(DAS.REGLON_ + 1);
                    DAS.CUENTA_ = FuncionesComunes.NNString(oRow["CODCUE"]);
                    DAS.TIPO_ = Entorno.DebeHaber[1];
                    DAS.MONTO_ = FuncionesComunes.NNDecimal(oRow["MONTO"]);
                    DAS.OBSERV_ = "CHEQUE NRO:" + FuncionesComunes.NNString(oRow["NUMCHEQUE"]);
                    
                    if (!DAS.Agregar(false, ref vMensaje))
                        throw new Exception("Grabar Ingreso Cheque:" + vMensaje);
                    if (DAS.TIPO_ == Entorno.DebeHaber[0])
                        MonDeb += DAS.MONTO_;
                    else
                        MonHab += DAS.MONTO_;
                    //Cargo MOVCHEQUES
                    oMovCheq.NUMINT_ = FuncionesComunes.NNInt32(oRow["NUMINT"]);
                    oMovCheq.ASIENT_ = ASI.NUMERO_;
                    // Storing the entry number and line number ties each cheque's movement to the
                    // exact credit line that records it.
                    oMovCheq.REGLON_ = DAS.REGLON_;
                    oMovCheq.FECHA_ = FecDep;
                    oMovCheq.ESTADO_ = 2;
                    oMovCheq.CAJA_ = Comunes.FuncionesComunes.NNInt32(oRow["CAJA"]);
                    if (!oMovCheq.Agregar(false, ref vMensaje))
                        throw new Exception("Grabar Ingreso Cheque:" + vMensaje);
                    //Cargo MOVBANCOS
                    oMovBan.NUMERO_ = NumBan;
                    oMovBan.FECHA_ = FecDep;
                    oMovBan.FECCON_ = default(DateTime);
                    // A FecVen left at its default means none was given, so the due date falls
                    // back to the deposit date. For example, with no FecVen and a deposit on the
                    // 10th, FECVEN_ is the 10th.
                    oMovBan.FECVEN_ = FuncionesComunes.NNDate(FuncionesComunes.IIf(FecVen.Equals(default(DateTime)), FecDep, FecVen));
                    oMovBan.ASIENT_ = ASI.NUMERO_;
                    oMovBan.REGLON_ = DAS.REGLON_;
                    oMovBan.MONTO_ = FuncionesComunes.NNDecimal(oRow["MONTO"]);
                    oMovBan.TIPMOV_ = 9;
                    oMovBan.OBSERV_ = FuncionesComunes.Trim(Observ) + " Cheque nro " + FuncionesComunes.NNString(oRow["NUMCHEQUE"]) + " Por " + FuncionesComunes.Trim(FuncionesComunes.NNString(oRow["CLIENTE"]));
                    oMovBan.NROCOM_ = Compro;
                    if (!oMovBan.Agregar(false, ref vMensaje))
                        throw new Exception("Grabar Ingreso Cheque:" + vMensaje);
                }
                // Both totals are rounded to 2 decimals before comparing. For example, MonTot
                // 150.00 against cheques of 100.00 and 49.99 gives 150.00 ≠ 149.99, and the
                // deposit throws.
                MonDeb = Math.Round(MonDeb, 2);
                MonHab = Math.Round(MonHab, 2);
                if (MonDeb != MonHab)
                    throw new Exception("El asiento no esta cerrado");
                // The commit and the returned number both depend on a transaction still being
                // open.
                if (Environment.DB.HayTransaccionActiva())
                {
                    Environment.DB.FinTransaccion();
                    AsiNum = ASI.NUMERO_;
                }
            }
            catch (Exception ex)
            {
                // A rollback discards every row written so far. The error is logged with the
                // current use case and rethrown, wrapping the original exception.
                if (Environment.DB.HayTransaccionActiva())
                {
                    Environment.DB.RollbackTransaccion();
                    Environment.GrabarLog(Environment.UseCase, "Error al grabar deposito cheques:" + ex.Message, 0, "");
                    throw new Exception("No se pudo grabar los depositos", ex);
                }
            }
            return AsiNum;
        }
    }
}
