/*
 * Undoes the bank and ledger effects of a rejected cheque, looks up perception rates in a local
 * table or from a web service, creates internal surcharge and discount vouchers, and uploads a
 * voucher to an external JSON API. Both cheque-rejection methods read the pending cheque from
 * DrCheRec and write through Asi, Cab and entity objects built on EN, so DrCheRec and Cab must be
 * loaded before either is called. GenerarRecargoYDescuento calls GrabarRecargoODescuento once per
 * nonzero amount and appends the resulting rows to DtApli(). SubscribeToEvents connects Reseteando
 * and CambioElCodigo to the Reset and CambiaCodigo events. Failures in the rejection and voucher
 * paths are thrown again to the caller, while the rate lookups and the upload catch them and fall
 * back to defaults or false.
 */
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using BE_Queries;
using SylaVel;
using BE_Tesoreria;
using BE_Ventas;
using Comunes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {
        #region Métodos Públicos
        /// <summary>
        /// Rejects a third-party cheque. Only a cheque that is deposited or endorsed, and whose
        /// original entry has a bank movement, gets a new reversing entry, two opposite detail
        /// lines and a new bank movement. Every cheque then gets a rejected-state row in
        /// MOVCHEQUES3. The method returns true on success, and any failure is thrown as an
        /// exception that wraps the cause.
        /// </summary>
        private bool RechazarCheque3ro()
        {
            var ma_ = FuncionesComunes.MensajeAuxiliar();
            bool retorno = false;
            try
            {
                if (DrCheRec == null)
                    throw new Exception("No existe cheque a rechazar");

                // The stored state decides whether any bank and ledger reversal is needed. A
                // cheque in any other state is only marked as rejected.
                FuncionesComunes.EEstadosCheques iTipo =
                    (FuncionesComunes.EEstadosCheques)FuncionesComunes.NNInt16(DrCheRec["ESTADO_"]);

                if ((iTipo == FuncionesComunes.EEstadosCheques.ecDepositado ||
                     iTipo == FuncionesComunes.EEstadosCheques.Endosado))
                {
                    // Asi.NUMERO_ first holds the cheque's original entry number. It serves as the
                    // query parameter here and is still set when Asi is validated further down,
                    // before it is replaced by a freshly generated number.
                    Asi.NUMERO_ = FuncionesComunes.NNInt32((DrCheRec["ASIENT_"]));
                    // Parameters are cleared first so that ones left over from earlier queries on
                    // the shared connection object are not sent with this query.
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter("NUMERO_", Asi.NUMERO_);
                    var MB = new MOVBANCOS(EN)
                    {
                        NUMERO_ = FuncionesComunes.NNInt16(EN.DB.GetNumber(" SELECT NUMERO_ FROM MOVBANCOS WHERE ASIENT_=@NUMERO_"))
                    };

                    // A result of zero means no bank movement points at the original entry, so the
                    // reversal is skipped entirely and only the rejection row below is written.
                    if (MB.NUMERO_ > 0)
                    {
                        CUEBANCOS CB = new CUEBANCOS(EN) { NUMERO_ = MB.NUMERO_ };
                        if (!CB.Validar())
                            throw new Exception("Error en los datos del banco a contra-asentar");
                        if (!Asi.Validar())
                            throw new Exception("Error en los datos del asiento de contra-asiento de cheques de 3ros");
                        // Gen_ID asks for the next number of the entry table. Zero or a negative
                        // number is treated as failure.
                        int nasi = EN.DB.Gen_ID(Asi.TableName, 1);
                        if (nasi <= 0)
                            throw new Exception("Error obteniedo el número para asiento de contra-asiento de cheques de 3ros");
                        Asi.NUMERO_ = nasi; // Nuevo numero
                        Asi.CONCEP_ = FuncionesComunes.NNString(DrCheRec["CONCEP_"]);
                        Asi.FECHA_ = Cab.FECHA_;
                        Asi.FECING_ = DateTime.Now;
                        Asi.DEPOSI_ = EN.Usuario.DEPOSI_;
                        Asi.RESPON_ = EN.Usuario.NUMERO_;
                        Asi.TIPO_ = FuncionesComunes.NNInt16(FuncionesComunes.ETipoAsientos.Normal);
                        Asi.UNINEG_ = EN.Usuario.UNINEG_;
                        Asi.ASIDEP_ = EN.Usuario.DEPOSI_;
                        // ASINUM_ repeats the new entry number.
                        Asi.ASINUM_ = Asi.NUMERO_;
                        if (!Asi.Agregar(false, ref ma_))
                            throw new Exception("No se pudo agrega el asiento de contra-asiento de cheques de 3ros: " + ma_);

                        // Contra-asiento
                        var DETA = new DETASIENTOS(EN)
                        {
                            NUMERO_ = FuncionesComunes.NNInt32(DrCheRec["ASIENT_"]),
                            REGLON_ = FuncionesComunes.NNInt16(DrCheRec["REGLON_"])
                        };
                        // DETA is loaded using the original entry number and line, so TIPO_ holds
                        // the original side before the object is moved onto the new entry.
                        if (!DETA.Validar())
                            throw new Exception("Error esperando el asiento de contra-asiento de cheques de 3ros");
                        DETA.NUMERO_ = Asi.NUMERO_;
                        DETA.REGLON_ = 1;
                        DETA.TIPO_ = (DETA.TIPO_ == FuncionesComunes.DebitoCeditoParaSetHab) ?
                            FuncionesComunes.DebitoCeditoParaSetDeb :
                            FuncionesComunes.DebitoCeditoParaSetHab; // Lo doy vuelta
                        DETA.MONTO_ = FuncionesComunes.NNDecimal(DrCheRec["MONTO_"]); //invierto
                        DETA.CUENTA_ = EN.DB.GetString("SELECT PARAM_ACTIVO FROM param WHERE param_id = 'CUENTA_CHEQUES_3ROS'");// SE AGREGO PARAM NUEVO
                        if (!DETA.Agregar(false, ref ma_))
                            throw new Exception("No se pudo agrega el asiento de contra-asiento de cheques de 3ros: Error en detalle - CHEQUE->DEBE: " + ma_);

                        DETA.NUMERO_ = Asi.NUMERO_;
                        DETA.REGLON_ = 2;
                        DETA.CUENTA_ = CB.CUENTA_;
                        DETA.TIPO_ = (DETA.TIPO_ == FuncionesComunes.DebitoCeditoParaSetHab) ?
                            FuncionesComunes.DebitoCeditoParaSetDeb :
                            FuncionesComunes.DebitoCeditoParaSetHab; // Lo doy vuelta
                        DETA.MONTO_ = FuncionesComunes.NNDecimal(DrCheRec["MONTO_"]); // invierto
                        if (!DETA.Agregar(false, ref ma_))
                            throw new Exception("No se pudo agrega el asiento de contra-asiento de cheques de 3ros: Error en detalle - BANCO->HABER: " + ma_);

                        // Vuelve a cuenta del banco el valor - la el movi de cheque
                        MB.ALICUO_ = 0;
                        MB.ASIENT_ = Asi.NUMERO_;
                        MB.REGLON_ = 1;
                        MB.FECHA_ = Asi.FECHA_;
                        MB.FECVEN_ = Asi.FECHA_;
                        MB.MONTO_ = FuncionesComunes.NNDecimal(DrCheRec["MONTO_"]);
                        MB.NROCOM_ = EN.Usuario.LOGIN_;
                        MB.OBSERV_ = "Contra-Asiento " + FuncionesComunes.NNString(DrCheRec["CONCEP_"]);
                        MB.TIPMOV_ = 8; // EGRESO
                        if (!MB.Agregar(false, ref ma_))
                            throw new Exception("ERROR AL AGREGAR CHEQUE 3ROS: " + ma_);
                    }
                }

                // Actualizo el cheque
                var MCHE = new MOVCHEQUES3(EN)
                {
                    NUMINT_ = FuncionesComunes.NNInt32(DrCheRec["NUMINT_"]),
                    ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EEstadosCheques.ecRechazado),
                    FECHA_ = Cab.FECHA_,
                    ASIENT_ = Cab.ASIENT_,
                    REGLON_ = 1,
                    CAJA_ = TurnoCaja
                };
                // The rejection row links to the current voucher's entry (Cab.ASIENT_), not to the
                // reversing entry created above.
                if (!MCHE.Agregar(false, ref ma_))
                    throw new Exception("Error al AGREGAR MOVIMIENTO DE CHEQUE 3RO: " + ma_);

                retorno = true;
            }
            catch (Exception e)
            {
                // The method name is attached as the outer message so the caller can tell which
                // rejection path failed.
                throw new Exception("RechazarChe3ro", e);
            }
            return retorno;
        }

        private bool RechazarChequePropio()
        {
            var ma_ = FuncionesComunes.MensajeAuxiliar();
            bool retorno = false;
            try
            {
                if (DrCheRec == null)
                    throw new Exception("No existe cheque a rechazar");

                FuncionesComunes.EEstadosCheques iTipo =
                    (FuncionesComunes.EEstadosCheques)FuncionesComunes.NNInt16(DrCheRec["ESTADO_"]);

                var MCHE = new MOVCHEQUESPRO(EN)
                {
                    NUMERO_ = FuncionesComunes.NNInt32(DrCheRec["NUMERO_"]),
                    CHEQUE_ = FuncionesComunes.NNInt16(DrCheRec["CHEQUE_"]),
                    ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EEstadosCheques.ecRechazado),
                    FECHA_ = Cab.FECHA_,
                    ASIENT_ = Cab.ASIENT_,
                    REGLON_ = 1,
                    CAJA_ = TurnoCaja
                };
                // This row is added before the bank lookup, so a failure further down throws after
                // the cheque movement has already been added.
                if (!MCHE.Agregar(false, ref ma_))
                    throw new Exception("No se pudo grabar el MOVCHEQUESPRO" + ma_);

                // Only NUMERO_ of Asi is set here. The FECHA_ used further down for the bank
                // movement dates is whatever Asi already held.
                Asi.NUMERO_ = FuncionesComunes.NNInt32(DrCheRec["ASIENT_"]);

                EN.DB.ClearAllParameters();
                EN.DB.AddParameter("NUMERO_", Asi.NUMERO_);
                var MB = new MOVBANCOS(EN)
                {
                    NUMERO_ = FuncionesComunes.NNInt16(EN.DB.GetNumber(" SELECT NUMERO_ FROM MOVBANCOS WHERE ASIENT_=@NUMERO_"))
                };

                if (MB.NUMERO_ > 0)
                {
                    CUEBANCOS CB = new CUEBANCOS(EN) { NUMERO_ = MB.NUMERO_ };
                    if (!CB.Validar())
                        throw new Exception("Error en los datos del banco a contra-asentar");
                    // Vuelve a cuenta del banco el valor - la el movi de cheque
                    MB.ALICUO_ = 0;
                    MB.ASIENT_ = Cab.ASIENT_;
                    MB.REGLON_ = 2;
                    MB.FECHA_ = Asi.FECHA_;
                    MB.FECVEN_ = Asi.FECHA_;
                    MB.MONTO_ = FuncionesComunes.NNDecimal(DrCheRec["MONTO_"]);
                    MB.NROCOM_ = EN.Usuario.LOGIN_;
                    MB.OBSERV_ = "Contra-Asiento " + FuncionesComunes.NNString(DrCheRec["CONCEP_"]);
                    // The movement type number is read from TIPMOVBAN by its code 'CHR' instead of
                    // being fixed in the code.
                    MB.TIPMOV_ = FuncionesComunes.NNInt16(EN.DB.GetNumber(@"SELECT NUMMOV_ FROM TIPMOVBAN WHERE TIPMOV_ = 'CHR' ")); // CHEQUE EN CARTERA
                    if (!MB.Agregar(false, ref ma_))
                        throw new Exception("Error al ganerar el movimiento del banco por rechazo de cheque propio: " + ma_);
                }
                retorno = true;

            }
            catch (Exception e)
            {
                throw new Exception("RechazarChequePropio", e);
            }
            return retorno;
        }

        /// <summary>
        /// Looks for a perception rate in ALICUOTASPER by locality, by CUIT with its hyphens
        /// removed (for example "12-34-5" becomes "12345"), and by a validity window that includes
        /// the voucher date at both ends. Only exactly one matching row counts. Zero rows, several
        /// rows or any exception leave ExisteEnPadron false and return the ALICUO_ of a fresh,
        /// unloaded ALICUOTASPER.
        /// </summary>
        private decimal GetAlicuotaPercepPadron(int id, string cuit, ref bool ExisteEnPadron)
        {
            ALICUOTASPER cAlic = new ALICUOTASPER(EN);
            try
            {
                ExisteEnPadron = false;
                string cuitPadre = cuit.Replace("-", "");
                EN.DB.AddParameter("@CUITPA_", cuitPadre);
                EN.DB.AddParameter("@LOCALI_", id);
                EN.DB.AddParameter("@FECHA_", this.Cab.FECHA_);
                cAlic.dt = EN.Query(@"SELECT * FROM ALICUOTASPER WHERE LOCALI_ = @LOCALI_ AND @FECHA_>=FECHAD_ AND @FECHA_<=FECHAH_ AND CUITPA_ = @CUITPA_");
                if (cAlic.dt.Rows.Count == 1)
                {
                    cAlic.SetProperty(cAlic.dt.Rows[0]);
                    ExisteEnPadron = true;
                }
            }
            catch (Exception)
            {
                ExisteEnPadron = false;
            }

            return cAlic.ALICUO_;
        }



        /// <summary>
        /// Fills alicIBR from a web service. The request URL is the base url, then the province of
        /// the company's locality, a slash and the CUIT; for example, a base ".../alic/" with
        /// province 3 gives ".../alic/3/" followed by the CUIT. The data is kept only when the
        /// response carries a CUIT and the server date is not past VIGHST_. In every other case,
        /// including an empty url, a null response, an expired validity or any exception, all
        /// fields are reset to empty or zero.
        /// </summary>
        private void GetAlicuotaFromWeb(ref ALICUOTASPER alicIBR, string url)
        {
            try
            {
                if (!string.IsNullOrEmpty(url))
                {
                    var localidad = new LOCALIDADES(EN) { NUMERO_ = FuncionesComunes.NNInt32(EN.Empresa.LOCALI_) };
                    localidad.Validar();
                    url = url + localidad.PROVIN_.ToString() + @"/" + alicIBR.CUIT_;
                    object resultadoAlicuota = FuncionesHTTP.HttpGet(url, null, null);

                    //Procesando json
                    if (resultadoAlicuota != null)
                    {
                        var jsonResultado = JToken.Parse(FuncionesComunes.NNString(resultadoAlicuota));

                        // CUIT_ and VIGHST_ are overwritten before the validity check, but the
                        // reset below clears them again if the check fails.
                        alicIBR.CUIT_ = FuncionesComunes.NNString(jsonResultado["CUIT_"]);
                        alicIBR.VIGHST_ = FuncionesComunes.NNDateTime(jsonResultado["VIGHST_"]);

                        //Comprobando valides de datos devueltos
                        if (alicIBR.CUIT_ != null && EN.FechaServer() <= alicIBR.VIGHST_)
                        {
                            alicIBR.REGIME_ = FuncionesComunes.NNString(jsonResultado["REGIME_"]);
                            alicIBR.FECPUB_ = FuncionesComunes.NNDateTime(jsonResultado["FECPUB_"]);
                            alicIBR.VIGDSD_ = FuncionesComunes.NNDateTime(jsonResultado["VIGDSD_"]);
                            alicIBR.TIPCON_ = FuncionesComunes.NNString(jsonResultado["TIPCON_"]);
                            alicIBR.SUJETO_ = FuncionesComunes.NNString(jsonResultado["SUJETO_"]);
                            alicIBR.CAMBIO_ = FuncionesComunes.NNString(jsonResultado["CAMBIO_"]);
                            alicIBR.ALICUO_ = FuncionesComunes.NNDecimal(jsonResultado["ALICUO_"]);
                            // The early return skips the reset block, which runs only on the
                            // invalid paths.
                            return; //Todo valido
                        }
                    }
                }
            }
            catch (Exception)
            { }

            //valores null o fecha invalida
            alicIBR.JURISD_ = 0;
            // These values mark the result as unusable: an empty CUIT, default dates and a rate of
            // zero.
            alicIBR.CUIT_ = "";
            alicIBR.REGIME_ = "";
            alicIBR.FECPUB_ = new DateTime();
            alicIBR.VIGDSD_ = new DateTime();
            alicIBR.VIGHST_ = new DateTime();
            alicIBR.TIPCON_ = "";
            alicIBR.SUJETO_ = "";
            alicIBR.CAMBIO_ = "";
            alicIBR.ALICUO_ = 0;
        }





        /// <summary>
        /// Runs only when a surcharge or a discount is nonzero and no specific account is set. For
        /// each nonzero amount it saves an internal voucher and appends an application row marked
        /// "A" for a surcharge or "-" for a discount. Example: Recargo 50 and Descuento 0 give a
        /// single row with COMPRO_ = ComproRecargo, APLICA_ = 50 and ES_APLICA_ = "A".
        /// </summary>
        private void GenerarRecargoYDescuento()
        {
            try
            {
                if (Recargo != 0 || Descuento != 0)
                {
                    if (AplicaACuentaEspecifica == "")
                    {
                        string codCompro = "";
                        decimal monto = 0;

                        if (Recargo != 0)
                        {
                            codCompro = ComproRecargo;
                            monto = Recargo;
                            int nroCompro = GrabarRecargoODescuento(codCompro, monto);
                            DataRow dr = DtApli().NewRow();
                            dr["NUMCOM_"] = nroCompro;
                            dr["APLICA_"] = monto;
                            dr["ES_APLICA_"] = "A";
                            dr["COMPRO_"] = codCompro;
                            DtApli().Rows.Add(dr);
                        }
                        if (Descuento != 0)
                        {
                            codCompro = ComproDescuento;
                            monto = Descuento;

                            int nroCompro = GrabarRecargoODescuento(codCompro, monto, true);
                            DataRow dr = DtApli().NewRow();
                            dr["NUMCOM_"] = nroCompro;
                            dr["APLICA_"] = monto;
                            dr["ES_APLICA_"] = "-";
                            dr["COMPRO_"] = codCompro;
                            DtApli().Rows.Add(dr);
                        }
                        // AcceptChanges marks the appended rows as unchanged in the DataTable.
                        DtApli().AcceptChanges();
                    }
                }
            }
            catch (Exception e)
            {

                throw e;
            }

        }

        /// <summary>
        /// Builds and saves a separate BEComproCon for the given code on the same account, copying
        /// date, payment form, price list, currency and rate from this header. It adds a single
        /// article with quantity 1 at the given amount and returns the number that Grabar gives
        /// back. A validation failure, or any message left in ma_ after saving, is thrown as an
        /// exception.
        /// </summary>
        private int GrabarRecargoODescuento(string codCompro, decimal monto, bool esDescuento = false)
        {
            string ma_ = "";
            int retorno;
            try
            {
                var cComproRec = new BEComproCon(EN)
                {
                    Codigo = codCompro,
                    NroCtaCte = Cab.CTACTE_
                };
                cComproRec.Letra = cComproRec.GetLetra();
                cComproRec.UseCase = UseCase;
                // With no default cash box the child uses this voucher's turn. Otherwise it uses
                // the TURNO_ of that box, falling back to this turn when the query returns
                // nothing.
                if (cComproRec.CajaXDefecto == 0)
                    cComproRec.TurnoCaja = TurnoCaja;
                else
                {
                    DataTable dt = TesoreriaHelper.ConsultarCajas(cComproRec.CajaXDefecto);
                    if (dt != null && dt.Rows.Count > 0)
                        cComproRec.TurnoCaja = FuncionesComunes.NNInt32(dt.Rows[0]["TURNO_"]);
                    else
                        cComproRec.TurnoCaja = TurnoCaja;
                }
                cComproRec.Cab.FECHA_ = Cab.FECHA_;
                cComproRec.Cab.FORPAG_ = Cab.FORPAG_;
                cComproRec.Cab.LISPRE_ = Cab.LISPRE_;
                cComproRec.Cab.MONEDA_ = Cab.MONEDA_;
                cComproRec.Cab.TASA_ = Cab.TASA_;
                if (CAEHelper != null)
                {
                    cComproRec.CAEHelper = CAEHelper;
                    // From here on the shared CAEHelper points back at the child voucher, not at
                    // this instance, so any later use of CAEHelper.CCon sees the child.
                    CAEHelper.CCon = cComproRec;
                }

                if (cComproRec.MuestraVendedor)
                    cComproRec.MV.VENDED_ = Cta.VENDED_;
                //Le decimos al grabar que se comporte indiferente
                cComproRec.NoAtomico = true;

                if (!EN.PH.Setear("CONPRECOD"))
                    throw new Exception("Error al obtener / actualizar los numeros de comprobantes de internos");

                string coArt;
                // A discount takes the second text and number pair, and a surcharge takes the
                // first.
                if (esDescuento)
                {
                    coArt = EN.PH.TEXTO2_;
                    cComproRec.SetTalonario(cComproRec.Letra, FuncionesComunes.NNInt16(EN.PH.NUMER2_));
                    cComproRec.Cab.OBSERV_ = "Internamente de descuento";
                }
                else
                {
                    coArt = EN.PH.TEXTO1_;
                    cComproRec.SetTalonario(cComproRec.Letra, FuncionesComunes.NNInt16(EN.PH.NUMER1_));
                    cComproRec.Cab.OBSERV_ = "Internamente de recargo";
                }

                cComproRec.AddArt(coArt, 1, monto, -1, 0);
                if (!cComproRec.ValidarGrabacion(ref ma_))
                    throw new Exception("Error al validar grabacion de comprobante de recargo: " + ma_);
                retorno = cComproRec.Grabar(ref ma_);

                // A nonempty message counts as failure even when Grabar returned a number.
                if (!string.IsNullOrEmpty(ma_))
                    throw new Exception("Error al grababar comprobante de recargo: " + ma_);
            }
            catch (Exception e)
            {
                throw e;
            }
            return retorno;
        }


        #endregion

        #region Métodos Privados

        /// <summary>
        /// Drops the cached header, entry, account, detail and payment tables, and the pending
        /// cheque row. Once SubscribeToEvents has run, this is triggered by the Reset event.
        /// </summary>
        private void Reseteando()
        {
            Cab_ = null;
            Asi_ = null;
            Cta_ = null;
            dtDet_ = null;
            dtEfe_ = null;
            dtApli_ = null;
            dtCup_ = null;
            dtCupLiq_ = null;
            DtLiq = null;
            dtCheP_ = null;
            dtChe3_ = null;
            dtTran_ = null;
            dtRetDet_ = null;
            dtRetDin_ = null;
            dtDtos_ = null;
            Ven_ = null;
            MV_ = null;
            MCaja_ = null;
            DrCheRec = null;
        }
        /// <summary>
        /// Supplies the value of a named variable. The fixed names return dates derived from the
        /// voucher date, tax regimes, the client's NUMINT_, or amounts rounded to 2 decimals after
        /// subtracting the matching item of retFuera. Any other name is looked up in arrayRet, and
        /// when arrayRet has rows the result is always turned into a double rounded to 6 decimals.
        /// </summary>
        private void EvaRet_GetVariable(string name, ref object value)
        {
            switch (name)
            {
                case "FECHA_":
                    value = Cab.FECHA_;
                    return;
                // Same year and month as the voucher date, day 1.
                case "FINI": //Primer fecha del mes
                    value = new DateTime(Cab.FECHA_.Year, Cab.FECHA_.Month, 1);
                    return;
                case "FFIN": //Ultimo dia del mes
                    // DaysInMonth handles month length and leap years; a date in a 30-day month
                    // gives day 30.
                    int iA = DateTime.DaysInMonth(Cab.FECHA_.Year, Cab.FECHA_.Month);
                    value = new DateTime(Cab.FECHA_.Year, Cab.FECHA_.Month, iA);
                    return;
                case "1FINI": //1 año antes del mes
                    // Moves the voucher date back exactly one year, keeping the day when possible.
                    value = Cab.FECHA_.AddYears(-1);
                    return;
                case "REGIVA": // Config sistema  Inscripto / No Resp / Exento /Monotributo
                    value = EN.Empresa.REGIVA_;
                    return;
                case "REGIVA_CLI": // Cliente recibe: Consumidor Final / Inscripto / No Resp / Exento /Monotributo
                    value = Tit.REGIVA_;
                    return;
                case "JURIS_CLI": // Jurisdiccion del cliente
                    value = Tit.NUMINT_;
                    return;
                case "NEGRAVADO":// Base Imponible
                    // Example: NETO1_ 1000 and retFuera.Item1 200.456 give 799.544, which is
                    // rounded to 799.54.
                    value = Math.Round(Cab.NETO1_ - retFuera.Item1, 2);
                    return;
                case "NOGRAVADO":// Base Imponible
                    value = Math.Round(Cab.NOGRAB_ - retFuera.Item2, 2);
                    return;
                case "IVA": // IVA
                    value = Math.Round(Cab.IVA1_ - retFuera.Item3, 2);
                    return;
                case "TOTAL": //Total
                    value = Math.Round(Cab.DEDTOT_ - retFuera.Item4, 2);
                    return;
                case "RECDES":
                    // The result is negative when the surcharge is larger than the discount.
                    value = Math.Round(Descuento - Recargo, 2);
                    return;


            }
            // Es un tipo contable en bd
            if (arrayRet != null && arrayRet.Length > 0) //Otros valores solo pueden ser del arreglo de arrayRet
            {
                // The loop does not stop at the first match, so the last row whose NOMBRE_ equals
                // the name and whose FECHAN_ is not null wins. When no row matches, the caller's
                // value is kept.
                foreach (DataRow drMax in arrayRet)
                {
                    if (name == FuncionesComunes.NNString(drMax["NOMBRE_"]) && drMax["FECHAN_"] != DBNull.Value)
                        value = Math.Round(FuncionesComunes.NNDouble(drMax["ALICUO_"]), 6);
                }
                // This runs even without a match, so a name that was not found still comes back as
                // a double, for example 0.0123456789 becomes 0.012346.
                value = Math.Round(FuncionesComunes.NNDouble(value), 6);
            }
        }
        /// <summary>
        /// Keeps the header's COMPRO_ in step with Codigo; it is called through the CambiaCodigo
        /// event.
        /// </summary>
        private void CambioElCodigo()
        {
            Cab.COMPRO_ = Codigo;
        }
        #endregion

        #region Funciones API Digitalma

        /// <summary>
        /// Uploads a voucher in three steps. It logs in with the JSON stored in PH.MEMO1_ and takes
        /// the token from the "data" field of the reply. It then posts the rows returned by
        /// ConsultarComprobante, serialized and placed into the PH.TEXTO2_ template, to "/json".
        /// Finally it posts content to "/vtacpra/{nomAsi}". The method returns true only when the
        /// last post succeeds. Every failure returns false, and exceptions are caught and logged.
        /// </summary>
        public async Task<bool> PostUploadComprobanteDigitalmaAsync(string url, string content, int nomAsi)
        {
            bool retorno = false;
            string strResult = "";
            try
            {
                using (var cli = new System.Net.Http.HttpClient())
                {
                    if (String.IsNullOrEmpty(url))
                    {
                        MyLogger.logger.Error("No se pudo cargar la url para bajar comprobantes");
                        return false;
                    }
                    // Setear must succeed before the PH fields (login body and template) can be
                    // read.
                    if (EN.PH.Setear("DIGTA"))
                    {
                        string estructuradata = EN.PH.TEXTO2_;
                        string token = "";
                        if (!string.IsNullOrEmpty(EN.PH.MEMO1_))
                        {
                            var StGen = new System.Net.Http.StringContent(EN.PH.MEMO1_, System.Text.Encoding.UTF8, "application/json");
                            // The login response must be a JSON object with a "data" member.
                            // Without a MEMO1_ body no login is tried and the token stays empty.
                            System.Net.Http.HttpResponseMessage resGen = await cli.PostAsync(url + "/login", StGen);
                            if (resGen.IsSuccessStatusCode)
                            {
                                strResult = await resGen.Content.ReadAsStringAsync();
                                JObject jObject = JObject.Parse(strResult);
                                token = jObject["data"].ToString();
                            }
                        }

                        if (!string.IsNullOrEmpty(token))
                        {
                            var asi = ConsultarComprobante(nomAsi);
                            // When the query finds no rows, nothing is posted and false is
                            // returned without a log entry.
                            if (asi != null && asi.Rows.Count > 0)
                            {
                                cli.DefaultRequestHeaders.Add("x-token", token);
                                // Member names are camel-cased, dictionary keys are left as they
                                // are, and the output is indented.
                                var contractResolver = new DefaultContractResolver
                                {
                                    NamingStrategy = new CamelCaseNamingStrategy
                                    {
                                        ProcessDictionaryKeys = false
                                    }
                                };
                                JsonSerializerSettings jSet = new JsonSerializerSettings
                                {
                                    ContractResolver = contractResolver,
                                    Formatting = Newtonsoft.Json.Formatting.Indented
                                };

                                var json = JsonConvert.SerializeObject(asi, jSet);

                                if (string.IsNullOrEmpty(estructuradata))
                                {
                                    MyLogger.logger.Error("No se puedo cargar la estructura para insertar comprobantes en la api");
                                    return false;
                                }

                                // Example: a template {"rows": #VALUE} becomes {"rows": [...]}
                                // with the serialized table in place of the marker.
                                var str = new System.Net.Http.StringContent(estructuradata.Replace("#VALUE", json),
                                                                 System.Text.Encoding.UTF8, "application/json");
                                System.Net.Http.HttpResponseMessage res = await cli.PostAsync(url + "/json", str);
                                if (res.IsSuccessStatusCode)
                                {
                                    // The second client does not inherit headers from the first,
                                    // so the token is added to it again.
                                    using (var client = new System.Net.Http.HttpClient())
                                    {
                                        client.DefaultRequestHeaders.Add("x-token", token);
                                        var strContent = new System.Net.Http.StringContent(content, System.Text.Encoding.UTF8, "application/json");
                                        // Example: nomAsi 15 posts to url + "/vtacpra/15".
                                        System.Net.Http.HttpResponseMessage resPost = await client.PostAsync(url + string.Format("/vtacpra/{0}", nomAsi), strContent);
                                        if (resPost.IsSuccessStatusCode)
                                        {
                                            strResult = await resPost.Content.ReadAsStringAsync();
                                            retorno = true;
                                        }
                                        else
                                        {
                                            strResult = await resPost.Content.ReadAsStringAsync();
                                            MyLogger.logger.Error("Post Comprpbante value: " + nomAsi.ToString() + " response:" + strResult);
                                            retorno = false;
                                        }
                                    }
                                }
                                else
                                {

                                    strResult = await res.Content.ReadAsStringAsync();
                                    MyLogger.logger.Error("Post json value: " + nomAsi.ToString() + " response:" + strResult);
                                    retorno = false;
                                }
                            }
                        }
                        else
                        {
                            MyLogger.logger.Error("No se pudo recuperar el token para la API de Digitalma");
                            retorno = false;
                        }

                    }
                    else
                    {
                        MyLogger.logger.Error("No se pudo cargar el parametro para conectarse a la API de Digitalma");
                        retorno = false;
                    }
                }

            }
            catch (Exception e)
            {

                // Both the outer message and the inner exception message, if any, are logged
                // before returning false.
                MyLogger.logger.Error("Error en la doble comunicación con la API Digitalma, error: " + e.Message + " - " + e.InnerException?.Message);
                retorno = false;
            }

            return retorno;
        }

        #endregion

        /// <summary>
        /// Handler signature that receives a code and a description.
        /// </summary>
        public delegate void HayEventoEventHandler(string cod, string descri);
        /// <summary>
        /// EventsSubscribed keeps the handlers from being added twice, which would make each of
        /// them run twice for every Reset or CambiaCodigo event.
        /// </summary>
        void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            Reset += Reseteando;
            CambiaCodigo += CambioElCodigo;
        }

    }
}
