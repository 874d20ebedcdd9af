/*
 * Loads, imports, edits and saves accounting vouchers for the BEComproCon partial class, working
 * on shared state such as the header Cab, the entry Asi, the sales movement MV, the currency Mon
 * and the account Cta. SetearDatos fills that state from an existing entry. ImportFromNoCon fills
 * it from a non-accounting document, one line at a time through AddArt. ModificarDatos writes the
 * header, seller and entry back in one transaction, and GrabarAplicaciones records settled entries
 * and marks cheques applied using Saldo. Most queries add their EN.DB parameters immediately
 * before the call that reads them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Comunes;
using SylaVel;

namespace BE_Comprobantes
{
    // CLASE DE COMPROBANTES
    public partial class BEComproCon : BEComprobantes
    {
        /// <summary>
        /// Writes the application details of a collection or payment and marks applied cheques; it
        /// does nothing for other voucher types or when DtApli has no rows. The three helper
        /// objects are created once and reused for each row, so any field read later must be set
        /// again inside the loop. Any failed insert or load throws an Exception with a short
        /// description.
        /// </summary>
        public void GrabarAplicaciones()
        {
            if (EsCobros || EsPagos)
            {
                if (DtApli().Rows.Count > 0)
                {
                    DETAPLICACIONES LOrigen = new DETAPLICACIONES(EN);
                    // Only rows with a positive destination and a positive amount are applied;
                    // zero or negative rows are skipped.
                    DataRow[] drDest = DtApli().Select(" DESTIN_>0 AND MONTO_ > 0");
                    
                    MOVCHEQUES3 aux = new MOVCHEQUES3(EN);
                    CHEQUES3 Ch = new CHEQUES3(EN);
                    MOVCONTABLES MorOrigen = new MOVCONTABLES(EN);
                    foreach (DataRow r in drDest)
                    {
                        // Each detail links this entry as origin to the settled entry as
                        // destination, with the applied amount.
                        LOrigen.ORIGEN_ = Asi.NUMERO_;
                        LOrigen.DESTIN_ = FuncionesComunes.NNInt32(r["APL_DESTININT"]);
                        LOrigen.MONTO_ = FuncionesComunes.NNDecimal(r["APL_MONTO"]);
                        if (!LOrigen.Agregar()) { throw new Exception("Detalle de aplicaciónes: " + LOrigen.MONTO_.ToString()); }

                        //  Actualiza estado de cheques a APLICADO.
                        EN.DB.AddParameter("@NUMINT", LOrigen.DESTIN_);
                        // The parameters are added just before GetNumber so the lookup of the
                        // value movement linked to the destination entry can read @NUMINT.
                        EN.DB.AddParameter("@ESTADO", FuncionesComunes.EEstadosCheques.ecDepositado);
                        aux.ASIENT_ = LOrigen.DESTIN_;
                        // A zero result means the destination entry has no linked value movement,
                        // and the cheque steps are skipped.
                        aux.NUMINT_ = EN.DB.GetNumber("SELECT NUMINT_COR FROM MOVVALORES WHERE NUMINT_ = @NUMINT");
                        if (aux.NUMINT_ != 0)
                        {
                            if (!aux.Validar()) { throw new Exception("Carga de Movimiento de Cheque"); }
                            //  ESTADO INTERNO DEL CHEQUE
                            Ch.NUMINT_ = aux.NUMINT_;
                            if (!Ch.Validar()) { throw new Exception("Carga de Cheque"); }
                            
                            // TOTAL DEL ASIENTO
                            MorOrigen.ASIENT_ = aux.ASIENT_;
                            // Validar loads the destination entry's total, and Saldo gives its
                            // remaining balance, so total minus balance is the amount already
                            // settled. Example: total 1000 and balance 200 give 800, so a cheque
                            // of 500 is marked applied and one of 900 is not. Saldo returns 0 on
                            // any error, which counts the whole total as settled.
                            if (!MorOrigen.Validar()) { throw new Exception("Carga de Movimientos Contables Origen"); }

                            // SALDO DEL ASIENTO
                            if ((MorOrigen.TOTAL_ - Saldo(MorOrigen.ASIENT_)) >= Ch.MONTO_)
                            {
                                // ACTUALIZAR ESTADO DEL CHEQUE
                                aux.ESTADO_ = (short)FuncionesComunes.EEstadosCheques.Aplicado;
                                aux.FECHA_ = Asi.FECHA_;
                                aux.ASIENT_ = Asi.NUMERO_;
                                aux.REGLON_ = 1;
                                aux.CAJA_ = TurnoCaja;
                                if (!aux.Agregar()) { throw new Exception("Carga de Movimiento de Cheque"); }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loads existing entry nAsi into this object; if the header fails to load, nothing
        /// changes. With newCod set, the entry becomes the source of a new voucher of type newCod:
        /// the observation gets an " - AT$:" reference to the source, and the user, date and time
        /// are reset. SinGenerar true skips the number-series setup and the rate reversal.
        /// </summary>
        public void SetearDatos(int nAsi, string newCod = "", bool SinGenerar = false)
        {
            Cab.ASIENT_ = nAsi;
            if (Cab.Validar())
            {
                NroComGraba = Cab.NROCOM_;
                if (!string.IsNullOrEmpty(newCod))
                {
                    // EsApartirDe is built before Codigo changes, while Cab.COMPRO_ still holds
                    // the source voucher type.
                    EsApartirDe = Cab.COMPRO_ + " " + NroComMostrar + "Asiento N°: " + nAsi.ToString();
                    Codigo = newCod;
                    Cab.OBSERV_ = Cab.OBSERV_ + " - AT$:" + EsApartirDe;
                }
                else
                {
                    Codigo = Cab.COMPRO_;
                }

                Asi.NUMERO_ = nAsi;
                Asi.Validar();

                if (!string.IsNullOrEmpty(newCod))
                {
                    // Only a copy takes the current user, server date and local time; reloading
                    // the same voucher keeps the stored values.
                    Asi.RESPON_ = EN.Usuario.NUMERO_;
                    Asi.FECING_ = EN.FechaServer();
                    Asi.HORA_ = DateTime.Now.TimeOfDay;
                }

                NroCtaCte = Cab.CTACTE_;
                NroCtaCteTit = Cab.NUMTIT_;
                if (EsGenerado && !SinGenerar) { SetTalonario(Letra, PtoVta, 0); }

                EN.DB.AddParameter("@NUMINT", nAsi);

                MV.ASIENT_ = nAsi;
                MV.VENDED_ = FuncionesComunes.NNInt16(EN.GetNumber("SELECT VENDED_ FROM MOVVENTAS WHERE ASIENT_ = @NUMINT"));
                MV.Validar();
                // TurnoCaja takes the cash box of the entry's lowest-numbered payment line.
                TurnoCaja = FuncionesComunes.NNInt32(EN.GetNumber("SELECT TOP 1 CAJA_ FROM MOVPAGOS WHERE ASIENT_ = @NUMINT ORDER BY REGLON_"));

                Mon.NUMERO_ = Cab.MONEDA_;
                Mon.Validar();

                // Currency 1 needs no rate handling; for any other currency DesAplicoTasa runs
                // unless SinGenerar is set.
                if (Cab.MONEDA_ != 1 && !SinGenerar)
                {
                    DesAplicoTasa();
                }

                if (TomaPercepOriginal)
                {
                    // Example: NETO1_ 100, NETO2_ 50 and NOGRAB_ 20 give NetoOriginal 170, kept
                    // together with the original tax detail loaded by DtDetImp.
                    NetoOriginal = Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_;
                    DtDetImp(nAsi);
                }
            }
        }
        /// <summary>
        /// Returns the locality of the delivery address attached to non-accounting document nocon,
        /// using only the first matching row. It returns 0 when there is no row, the address number
        /// is not positive, or the address cannot be loaded.
        /// </summary>
        private int LocalidadDelDomicilioDeEntrega(int nocon)
        {
            MOVNOCON_DOMICILIOS MNO = new MOVNOCON_DOMICILIOS(EN);

            // Parameters are cleared first so leftovers from earlier calls are not sent with this
            // query.
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter("@NUMINT", nocon);
            MNO.Consultar(MNO.dt, "WHERE MOVNOCON = @NUMINT");
            if (MNO.dt.Rows.Count == 0) { return 0; }
            MNO.SetProperty(MNO.dt.Rows[0]);
            DOMICILIOS DM = new DOMICILIOS(EN);
            DM.NUMERO_ = MNO.DOMICI_;
            if (MNO.DOMICI_ > 0 && DM.Validar())
            {
                return DM.LOCALI_;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Copies non-accounting document id into this voucher: payment terms, price list, seller,
        /// currency and rate, an " - AT$:" source note, optionally the delivery locality, and each
        /// detail line through AddArt. ConRegla also carries each line's rule voucher id. The
        /// source is loaded with SinGenerar true.
        /// </summary>
        public void ImportFromNoCon(int id, bool ConRegla = false)
        {
            BEComproNoCon BENoCon = new BEComproNoCon(EN);
            BENoCon.SetearDatos(id, "", true);
            EsApartirDe = BENoCon.DescriCorta + " " + BENoCon.NroComMostrar + "Nro.: " + id.ToString();
            NroCtaCte = BENoCon.NroCuenta;
            Cab.FORPAG_ = BENoCon.Cab.FORPAG_;
            Cab.LISPRE_ = BENoCon.Cab.LISPRE_;
            MV.VENDED_ = BENoCon.Ven.NUMERO_;
            Cab.MONEDA_ = BENoCon.Cab.MONEDA_;
            Cab.TASA_ = BENoCon.Cab.TASA_;
            Cab.OBSERV_ = BENoCon.Cab.OBSERV_ + " - AT$:" + EsApartirDe;
            if (ConLocalidadEntrega)
            {
                Cab.LOCENT_ = LocalidadDelDomicilioDeEntrega(id);
            }
            // The cash turn comes from the currently open turn, not from the source document.
            TurnoCaja = TesoreriaHelper.ObtenerTurnoCajaAbierta();
            bool DiscrIVA_ = DiscrIVA();

            decimal PorBoni = 0;
            // Resetting the general cost centre lets the first imported line with a non-zero cost
            // centre set it below.
            if (CenCosGral) { CentroDeCostoGral = 0; }
            // z is read once, so the row count is fixed when the loop starts.
            for (int z = BENoCon.DtDet(id).Rows.Count, i = 0; i < z; i++)
            {
                DataRow r = BENoCon.DtDet(id).Rows[i];
                // BONIFICACION GENERAL DEFINIDA EN LA REGLA
                if (i < (BENoCon.DtDet(id).Rows.Count - 1))
                {
                    // A rule row directly after a line carries that line's general discount. Its
                    // percentage is added to the line's own percentage, and its article code goes
                    // into the line's observation. Example: a line discount of 5 followed by a
                    // rule row with 10 gives 15, and PorBoni 10 is also passed to AddArt. When the
                    // next row is not a rule row, PorBoni returns to 0. The last row has no next
                    // row and keeps PorBoni from the previous pass.
                    DataRow r1 = BENoCon.DtDet(id).Rows[i + 1];
                    if (r1 != null && FuncionesComunes.NNBoolean(r1["ITE2_REGLA"]))
                    {
                        PorBoni = FuncionesComunes.NNDecimal(r1["ITE_PORBONI"]);
                        r["ITE_PORBONI"] = FuncionesComunes.NNDecimal(r["ITE_PORBONI"]) + PorBoni;
                        r["ITE_OBSERV"] = FuncionesComunes.NNString(r1["ARTI_CODIGO"]);
                    }
                    else
                    {
                        PorBoni = 0;
                    }
                }
                // Rule rows themselves are never added as articles; they only feed the line before
                // them.
                if (r != null && !FuncionesComunes.NNBoolean(r["ITE2_REGLA"]))
                {
                    if (EsPresupuesto)
                    {
                        // For budgets, parameter "20" decides the price conversion. When its
                        // BOOLE2_ is false and this voucher discriminates VAT, the unit price
                        // gains VAT, so 100 at 21% becomes 121. When BOOLE2_ is true and VAT is
                        // not discriminated, VAT is removed, so 121 becomes 100. Prices keep six
                        // decimals, and the VAT rate is then set to 0.
                        if (EN.PH.Setear("20"))
                        {
                            if (!EN.PH.BOOLE2_ && DiscrIVA_)
                            {
                                r["ITE_PRECUNI"] = Math.Round(FuncionesComunes.NNDecimal(r["ITE_PRECUNI"]) * (1 + (FuncionesComunes.NNDecimal(r["ITE_PORIVA"]) / 100)), 6);
                            }
                            if (EN.PH.BOOLE2_ && (!DiscrIVA_))
                            {
                                r["ITE_PRECUNI"] = Math.Round(FuncionesComunes.NNDecimal(r["ITE_PRECUNI"]) / (1 + (FuncionesComunes.NNDecimal(r["ITE_PORIVA"]) / 100)), 6);
                            }
                        }
                        r["ITE_PORIVA"] = 0;
                    }
                    int _IDComproRegla = 0;
                    if (ConRegla)
                    {
                        _IDComproRegla = FuncionesComunes.NNInt32(r["COMPR_REGLA"]);
                    }

                    // Setea que centro de costo
                    //------------------------------------------------
                    short _IDCentroDeCosto = FuncionesComunes.NNInt16(r["ITE_CENTCOS"]);
                    if (CenCosGral && CentroDeCostoGral == 0) { CentroDeCostoGral = _IDCentroDeCosto; }
                    // The per-line cost centre is used only when CenCosXLinea is on and the line
                    // has one; otherwise cost centre 1 with an empty name is passed.
                    bool _UseCCXLinea = (CenCosXLinea && _IDCentroDeCosto != 0);
                    //------------------------------------------------

                    AddArt(FuncionesComunes.NNString(r["ARTI_CODIGO"]),
                        FuncionesComunes.NNDecimal(r["ITE_CANTID"]),
                        FuncionesComunes.NNDecimal(r["ITE_PRECUNI"]),
                        FuncionesComunes.NNDecimal(r["ITE_PORIVA"]),
                        FuncionesComunes.NNDecimal(r["ITE_PORDESC"]),
                        FuncionesComunes.NNString(r["ITE_UNIDAD"]),
                        FuncionesComunes.NNDecimal(r["ITE_COSTO"]),
                        FuncionesComunes.NNInt16(r["ITE_IVANRO"]),
                        FuncionesComunes.NNDecimal(r["ITE_PORIMP1"]),
                        FuncionesComunes.NNDecimal(r["ITE_IMPO2"]),
                        "",
                        PorBoni,
                        FuncionesComunes.NNString(r["ITE_OBSERV"]),
                        FuncionesComunes.NNInt16(r["ITE_COMPLE"]),
                        FuncionesComunes.NNDecimal(r["ITE_IMPORTE"]),
                        FuncionesComunes.NNDecimal(r["ITE_PORDESC"]),
                        0,
                        FuncionesComunes.NNInt16(r["ITE_SUBRUB"]),
                        FuncionesComunes.NNBoolean(r["ITE_OPT"]),
                        FuncionesComunes.NNInt32(r["NUMINT"]),
                        _IDComproRegla,
                        _UseCCXLinea ? _IDCentroDeCosto : (short) 1,
                        _UseCCXLinea ? FuncionesComunes.NNString(r["CCOS_NOMBRE"]) : "");
                }
            }
            // The composition tables are copied because a DataTable can belong to only one
            // DataSet. This happens only when both source and destination use the child tab.
            if (BENoCon.SolapaHijos && SolapaHijos)
            {
                // Establecer los datasets que cargaron en el de destino
                foreach (DataTable dt in BENoCon.DsComposiciones.Tables) { DsComposiciones.Tables.Add(dt.Copy()); }
            }
        }
        /// <summary>
        /// Applies the same budget VAT conversion as ImportFromNoCon to this voucher's own lines.
        /// Each converted line is recomputed with CalcSubTot, and the totals with CalcTot at the
        /// end; for non-budget vouchers only CalcTot runs.
        /// </summary>
        public void LimpiarIVAEnSilencioso()
        {
            bool DiscrIVA_ = DiscrIVA();
            for (int z = DtDet().Rows.Count, i = 0; i < z; i++)
            {
                DataRow r = DtDet().Rows[i];
                if (EsPresupuesto && r != null)
                {
                    if (EN.PH.Setear("20"))
                    {
                        if (!EN.PH.BOOLE2_ && DiscrIVA_)
                        {
                            r["ITE_PRECUNI"] = Math.Round(FuncionesComunes.NNDecimal(r["ITE_PRECUNI"]) * (1 + (FuncionesComunes.NNDecimal(r["ITE_PORIVA"]) / 100)), 6);
                        }
                        if (EN.PH.BOOLE2_ && (!DiscrIVA_))
                        {
                            r["ITE_PRECUNI"] = Math.Round(FuncionesComunes.NNDecimal(r["ITE_PRECUNI"]) / (1 + (FuncionesComunes.NNDecimal(r["ITE_PORIVA"]) / 100)), 6);
                        }
                    }
                    r["ITE_PORIVA"] = 0;
                    CalcSubTot(r);
                }
            }
            CalcTot();
        }
        /// <summary>
        /// True only in point-of-sale mode when TesoreriaHelper reports at least one cash box.
        /// </summary>
        public bool ModoPtoVta()
        {
            if (EsPtoVta && TesoreriaHelper.ConsultarCajas().Rows.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the article of this entry's lowest-numbered item line, or null when none is
        /// found or it fails to load.
        /// </summary>
        public ARTICULOS ObtenerElPrimerArticulo()
        {
            ARTICULOS r = new ARTICULOS(EN);
            EN.DB.AddParameter("@NUMINT", Cab.ASIENT_);
            r.CODIGO_ = EN.DB.GetString("SELECT TOP 1 ARTI_CODIGO FROM MOVITEMS " +
                                        "WHERE ASIENT_ = @NUMINT ORDER BY REGLON_");
            if (r.Validar())
            {
                return r;
            }
            else
            {
                return null;
            }
        }
        public short ObtenerElVendedorPorBalanza(string codigo)
        {
            string consultaSql = "SELECT NUMERO_ FROM VENDEDOR WHERE CODIGO_ = @NUMINT";
            EN.DB.AddParameter("@NUMINT", codigo);
            return FuncionesComunes.NNInt16(EN.DB.GetNumber(consultaSql));
        }
        /// <summary>
        /// Returns the pending balance of entry Asi from the database function FX_SALDO. Asi
        /// defaults to the header's entry, and if FPag or Total is 0, both are read from that
        /// entry's accounting movement. Any failure, including a missing entry, returns 0, so
        /// callers cannot tell an error from a settled balance.
        /// </summary>
        public decimal Saldo(int Asi = 0, int FPag = 0, decimal Total = 0)
        {
            try
            {
                if (Asi == 0) { Asi = Cab.ASIENT_; }
                if (FPag == 0 || Total == 0)
                {
                    MOVCONTABLES m = new MOVCONTABLES(EN) { ASIENT_ = Asi };
                    if (!m.Validar()) { throw new Exception("Error al cargar datos del asiento contable."); }
                    FPag = m.FORPAG_;
                    Total = m.TOTAL_;
                }

                EN.DB.AddParameter("@NUMINT", Asi);
                EN.DB.AddParameter("@FPAG", FPag);
                EN.DB.AddParameter("@TOT", Total);
                
                return EN.DB.GetDecimal("SELECT SALDO FROM FX_SALDO (@NUMINT, @FPAG, @TOT)");
            }
            catch(Exception ex)
            {
                return 0;
            }
        }
        /// <summary>
        /// Returns the price lists for category idCat, which defaults to the account's category. In
        /// SQL, AND binds tighter than OR, so the SoloSubePrecio filter means: category equals
        /// idCat, or idCat is 0 together with automatic lists and the budget-type limit. For idCat
        /// 3 only category 3 lists match; for idCat 0, category 0 lists and automatic ones match.
        /// </summary>
        public DataTable GetListas(short idCat = 0)
        {
            if (idCat == 0) { idCat = Cta.CATEGO_; }

            // Limitar a tipo de presupuesto
            string LimiteTipoPTO = "";
            // With SoloListasXTipoPresupuesto, budgets see only lists with PRESUP_TIPOPTO 1 and
            // other vouchers only those with 0.
            if (SoloListasXTipoPresupuesto) { if (EsPresupuesto) { LimiteTipoPTO = " AND PRESUP_TIPOPTO = 1"; } else { LimiteTipoPTO = " AND PRESUP_TIPOPTO = 0"; } }

            string OrdenListas = "";
            // The sort text comes from parameter ORDENLISTAS and is applied only in the
            // SoloSubePrecio branch.
            if (EN.PH.Setear("ORDENLISTAS")) { OrdenListas = EN.PH.TEXTO1_; }

            DataTable dtGet = new DataTable();
            if (SoloSubePrecio)
            {
                LIS.Consultar(dtGet, " WHERE LIST_CATGRAL = " + idCat.ToString() + " OR 0 = " + idCat.ToString() + " AND LIST_AUTOMATICO = 1 " + LimiteTipoPTO + (string.IsNullOrWhiteSpace(OrdenListas) ? "" : " ORDER BY " + OrdenListas));
            } else
            {
                LIS.Consultar(dtGet, " WHERE (LIST_CATGRAL = " + idCat.ToString() + ")" + LimiteTipoPTO);
            }

            return dtGet;
        }
        /// <summary>
        /// Builds the price-list search helper with the same category filter as GetListas, but
        /// without the budget-type limit. It shows list number and name and returns the number.
        /// </summary>
        public BuscadorHelper GetBusHelperListas(short idCat = 0)
        {
            BuscadorHelper toRet = new BuscadorHelper(EN) { CampoPK = "LIST_NUMERO", SQLSelect = "SELECT * FROM LISTAPRECIOS" };
            if (idCat == 0) { idCat = Cta.CATEGO_; }

            string OrdenListas = "";
            if (EN.PH.Setear("ORDENLISTAS")) { OrdenListas = EN.PH.TEXTO1_; }

            if (SoloSubePrecio)
            {
                toRet.SQLWhereFijo = " WHERE LIST_CATGRAL = " + idCat.ToString() + " OR 0 = " + idCat.ToString() + " AND LIST_AUTOMATICO = 1 ";
                toRet.SQLOrden = OrdenListas;
            }
            else
            {
                toRet.SQLWhereFijo = " WHERE (LIST_CATGRAL = " + idCat.ToString() + ")";
            }

            toRet.Campos_ = new List<DataColumn>() { new DataColumn("LIST_NUMERO", Type.GetType("System.Int64")) };
            toRet.Campos_[0].ExtendedProperties.Add("MaxLength", 30);
            toRet.Campos_[0].Caption = "Código";
            toRet.Campos_.Add(new DataColumn("LIST_NOMBRE", Type.GetType("System.String")));
            toRet.Campos_[1].ExtendedProperties.Add("MaxLength", 70);
            toRet.Campos_[1].ExtendedProperties.Add("Align", "Left");
            toRet.Campos_[1].Caption = "Descripción";
            toRet.Ancho_ = 500;
            toRet.CampoAMostrar = "LIST_NUMERO";
            toRet.MuestraPK_ = true;
            return toRet;
        }
        /// <summary>
        /// Overloads that save without writing a log.
        /// </summary>
        public bool ModificarDatos(ref string strErr)
        {
            return ModificarDatos(ref strErr, null);
        }
        public bool ModificarDatos()
        {
            string o = "";
            return ModificarDatos(ref o, null);
        }
        /// <summary>
        /// Saves the header, the entry's seller in MOVVENTAS and the entry in one transaction, and
        /// writes the log if one is given. Any failure rolls back, puts the message in strErr and
        /// returns false.
        /// </summary>
        public bool ModificarDatos(ref string strErr, LOGS Log)
        {
            try
            {
                EN.DB.InicioTransaccion();
                if (!Cab.Modificar("", ref strErr)) { throw new Exception("Cabecera: " + strErr); }

                // Actualizar ventas
                string vtasmodif = "UPDATE MOVVENTAS SET VENDED_ = @NUMEROVEND WHERE ASIENT_ = @ASIENTO";
                EN.AddParameter("NUMEROVEND", MV.VENDED_);
                EN.AddParameter("ASIENTO", MV.ASIENT_);
                if(!EN.DB.Execute(vtasmodif, true, ref strErr)) { throw new Exception("Error al modificar movimientos de venta: " + strErr); }

                if (!Asi.Modificar("", ref strErr)) { throw new Exception("Asiento: " + strErr); }

                if (Log != null)
                {
                    EN.GrabarLog(Log.CASOUS_, Log.OBSERV_, Log.PKNUME_, Log.PKTEXT_);
                }

                EN.DB.FinTransaccion();

                return true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                strErr = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Currency 0 or 1 uses the standard "c2" currency format of the current culture. Other
        /// currencies put the trimmed symbol before a custom pattern, so 1234.5 shows as the symbol
        /// followed by 1,234.50 with the culture's separators.
        /// </summary>
        public string ObtenerFormatoMoneda()
        {
            if (Mon.NUMERO_ == 1 || Mon.NUMERO_ == 0)
            {
                return "c2";
            }
            return Mon.SIMBOL_.Trim() + "#,##0.00";
        }
        /// <summary>
        /// Returns false when ConCtaMadreN1 is off; otherwise returns whether the parent account in
        /// NUMER1_ exists.
        /// </summary>
        public bool ValidaCtaMadre()
        {
            if (ConCtaMadreN1)
            {
                CUENTAS c1 = new CUENTAS(EN) { NUMINT_ = Cta.NUMER1_ };
                return c1.YaExiste();
            }
            return false;
        }
        /// <summary>
        /// Resolves the default account, with CtaCteXDef overriding name. A numeric name is taken
        /// as the id on every call. Otherwise the account is searched by its upper-cased, trimmed
        /// name, with type 1 for sales and 2 for others. That search runs only while IDCtaxDef_ is
        /// still 0, so later calls return the first result.
        /// </summary>
        public int ObtenerIDCtaxDef(string name = "CONSUMIDOR FINAL")
        {
            if (!string.IsNullOrEmpty(CtaCteXDef)) { name = CtaCteXDef; }
            if (FuncionesComunes.IsNumeric(name))
            {
                IDCtaxDef_ = FuncionesComunes.NNInt32(name);
            }
            else if (!string.IsNullOrEmpty(name) && IDCtaxDef_ == 0)
            {                   
                EN.DB.AddParameter("@NOMBRE", name.ToUpper().Trim());
                EN.DB.AddParameter("@TIPO", FuncionesComunes.NNInt16(EsVentas ? 1 : 2));
                IDCtaxDef_ = EN.DB.GetNumber("SELECT NUMERO_ FROM CUENTAS WHERE NOMBRE_ = @NOMBRE AND TIPO_ = @TIPO");
            }
            return IDCtaxDef_;
        }
        /// <summary>
        /// True when the account's stored VAT regime differs from oldri.
        /// </summary>
        public bool EsDiferenteRegIVA(int nCta, short oldri)
        {
            EN.DB.AddParameter("@NUMINT", nCta);
            return (FuncionesComunes.NNInt16(EN.DB.GetNumber("SELECT REGIVA_ FROM CUENTAS WHERE NUMERO_ = @NUMINT")) != oldri);
        }
        /// <summary>
        /// Splits a line's unit price, read as an int, into a stage amount and a tax part. The rate
        /// ET_ET comes from the newest ETAPAS row for the article, else for its rubro, else a
        /// general row, else a fixed row with rate 0. Example: price 1000 and rate 18 give
        /// ITE2_CAPACAPA 180 and ITE2_ETAPA 820; with rate 0 the whole price is the stage amount.
        /// </summary>
        public void SetearEtapas (ref DataRow dr)
        {
            string Codigo = FuncionesComunes.NNString(dr["ARTI_CODIGO"]);
            int Rubro = FuncionesComunes.NNInt32(dr["ARTI_RUBRO_"]);
            int Importe = FuncionesComunes.NNInt32(dr["ITE_PRECUNI"]);
            // ET de artículo selección, si no de rubro selección, si no GENERAL.
            int Etapa = 0;
            int IVA = 0;
            EN.DB.AddParameter("@ARTI_CODIGO", Codigo);
            int IDArt = EN.DB.GetNumber("SELECT ARTI_NUMINT FROM ARTICULO WHERE ARTI_CODIGO = @ARTI_CODIGO");
            DataTable dtET = new DataTable();
            EN.DB.AddParameter("@IDART", IDArt);
            EN.DB.AddParameter("@IDRUBRO", Rubro);
            dtET = EN.Query("SELECT TOP 1 * FROM ETAPAS WHERE ET_IDREF = @IDART ORDER BY ET_FECHA DESC");
            if (dtET.Rows.Count == 0)
            {
                dtET = EN.Query("SELECT TOP 1 * FROM ETAPAS WHERE ET_IDREF = @IDRUBRO ORDER BY ET_FECHA DESC");
                if (dtET.Rows.Count == 0)
                {
                    dtET = EN.Query("SELECT TOP 1 * FROM ETAPAS WHERE ET_IDREN = 0 OR ET_IDREN IS NULL ORDER BY ET_FECHA DESC");
                    if (dtET.Rows.Count == 0) { dtET = EN.Query("SELECT 18 ET_IVA, 0 ET_ET, 0 ET_GAN"); }
                }
            }
            if (dtET.Rows.Count > 0)
            {
                decimal ET = FuncionesComunes.NNDecimal(dtET.Rows[0]["ET_ET"]);
                IVA = FuncionesComunes.NNInt32(Math.Round(FuncionesComunes.NNDecimal((decimal)Importe / 100 * ET), 0));
                Etapa = (Importe - IVA);
            }
            dr["ITE2_ETAPA"] = Etapa;
            dr["ITE2_CAPACAPA"] = IVA;
        }
        /// <summary>
        /// Returns the cached rule table, rebuilding it when it is null or Refrescar is true. The
        /// rules are read through a separate Entorno instance, which is disposed right after. A
        /// rebuild adds and fills the stage columns when Etapas_Fac is non-zero, and applies the
        /// budget VAT conversion.
        /// </summary>
        public DataTable DtReglas(bool Refrescar = false, int IDComproRegla = 0)
        {
            if ((dtReglas_ == null) || Refrescar)
            {
                newEN = Entorno.GetInstance(false);
                SylaVel.Sistema SylaVel = new SylaVel.Sistema(newEN);
                dtReglas_ = SylaVel.GetReglas(Cta.NUMINT_, Codigo, this.EstadoPermitido, false, 0, IDComproRegla, SoloPreparadosPorRegla, Com.DESCPR_, PasaSoloHijos, TraerSoloNoVencidosPorRegla);
                newEN.Dispose();

                if (Etapas_Fac != 0)
                {
                    dtReglas_.Columns.Add("ITE2_ETAPA", Type.GetType("System.Int32"));
                    dtReglas_.Columns.Add("ITE2_CAPACAPA", Type.GetType("System.Int32"));
                    foreach (DataRow r in dtReglas_.Rows)
                    {
                        DataRow dr = r;
                        SetearEtapas(ref dr);
                    }
                }

                if (dtReglas_ != null && EsPresupuesto)
                {
                    if (EN.PH.Setear("20"))
                    {
                        bool DiscrIVA_ = DiscrIVA();
                        foreach (DataRow r in dtReglas_.Rows)
                        {
                            // Only rows with a non-zero COMPR_ARTSINIEMPRE are converted, and
                            // clearing the flag afterwards marks them as done.
                            if (FuncionesComunes.NNDecimal(r["COMPR_ARTSINIEMPRE"]) != 0)
                            {
                                if (!EN.PH.BOOLE2_ && DiscrIVA_)
                                {
                                    r["ITE_PRECUNI"] = Math.Round(FuncionesComunes.NNDecimal(r["ITE_PRECUNI"]) * (1 + (FuncionesComunes.NNDecimal(r["ITE_PORIVA"]) / 100)), 6);
                                }
                                if (EN.PH.BOOLE2_ && (!DiscrIVA_))
                                {
                                    r["ITE_PRECUNI"] = Math.Round(FuncionesComunes.NNDecimal(r["ITE_PRECUNI"]) / (1 + (FuncionesComunes.NNDecimal(r["ITE_PORIVA"]) / 100)), 6);
                                }
                                r["COMPR_ARTSINIEMPRE"] = 0;
                            }
                        }
                    }
                }
            }
            return dtReglas_;
        }
    }
}
