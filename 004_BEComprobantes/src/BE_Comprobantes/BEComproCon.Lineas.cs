/*
 * Builds the detail lines of a voucher and the payment rows that settle it, all held in
 * DataTables. AddArt and PasoReglas each make a detail row, fill its columns and call CalcSubTot,
 * which derives net price, tax, discount and subtotal before the row is added to DtDet(). Article,
 * price-list and exchange-rate lookups go through shared objects (StockHelper.Article, LIS,
 * TesoreriaHelper), so their state reflects the last row handled. AddEfe, CargarCajas and AddCup
 * append rows to the cash and coupon tables. SetTarjeta, SetMonedaYTasaDeCta and SetTranfer
 * complete an existing row with card data or with currency, rate and local amount.
 */
using System;
using System.Collections.Generic;
using Comunes;
using System.Data;
using SqlKata;
using SqlKata.Execution;
using BE_Ws_Afip;
using System.Data.SqlClient;
namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {

        /// <summary>
        /// Adds one article line to the detail table and returns that row. Quantity is rounded to 4
        /// decimals, and price and discount to 6. A TipPro of 0 makes it load the article by code
        /// to get its product type. An iva of -1 means the tax rate is not known yet and is
        /// resolved below. Prices, subtotal and margin columns are derived by CalcSubTot once the
        /// inputs are set.
        /// </summary>
        public DataRow AddArt(string codart, decimal can, decimal preuni, decimal iva, decimal pordto, string descri = "", decimal ImpInt = decimal.Zero, short AUnidad = 0, decimal AUniPre = decimal.Zero, decimal APresen = decimal.Zero, string ACtaCon = "", decimal AValAdi = decimal.Zero, string AGenArt = "", int nLisPre = 0, decimal Comisi = decimal.Zero, decimal MaxBon = decimal.Zero, int TipPro = 0, int ConSer = 0, bool EsComp = false, int RegPad = 0, int NumintRegla = 0, short ACenCos = 1, string ANomCen = "")
        {
            var row = DtDet().NewRow();
            can = Math.Round(can, 4);
            preuni = Math.Round(preuni, 6);
            pordto = Math.Round(pordto, 6);
            // Loading the article here also supplies the IVA_ rate used when iva is -1 and the
            // UBICAC_ location written further down.
            if (TipPro == 0)
            {
                StockHelper.Article.CODIGO_ = codart;
                StockHelper.Article.Validar();
                TipPro = StockHelper.Article.TIPPRO_;
            }

            // The sentinel -1 makes the rate come from the article, or zero for budgets or when
            // the voucher type's LIBIVA_ is 3. When DiscrIVA() is true, the passed price is then
            // treated as tax-included and turned into a net price: 121 at 21% gives 100. An
            // explicit rate leaves preuni as passed.
            if (iva == -1)
            {
                if (EsPresupuesto || Com.LIBIVA_ == 3)
                {
                    iva = decimal.Zero;
                }
                else
                {
                    iva = StockHelper.Article.IVA_;
                }

                if (DiscrIVA())
                    preuni = preuni / (decimal.One + iva / 100m);
            }

            string Art = NUMART;
            row[Art] = 0;
            string Sec = SECCI_;
            row[Sec] = 0;
            string Can = CANTID;
            row[Can] = can;
            string Cod = CODIGO;
            row[Cod] = codart;
            string Des = DESCRI;
            row[Des] = descri;
            string Pre = PREUNI;
            row[Pre] = preuni;
            string Dto = PORDTO3;
            row[Dto] = pordto;
            string Iva = PORIVA;
            row[Iva] = iva;
            string Sub = RECGAN_;
            row[Sub] = 0;
            string Stk = STKACT_;
            row[Stk] = 0;
            string pSto = PORDTO32;
            // PORDTO32 receives the same discount as text, next to the numeric value stored in
            // PORDTO3.
            row[pSto] = pordto.ToString();
            string Uni = UNIAUX_;
            row[Uni] = 0;
            string Dig = DIGITA_;
            row[Dig] = 0;
            string Ori = ORIGEN;
            row[Ori] = "";
            string Imp = IMPPOR;
            row[Imp] = 0;
            string Ofe = CUSTO;
            row[Ofe] = 0;
            row[CANMOV] = 0;
            string Imi = IMPIMP_;
            row[Imi] = 0;
            string Ubi = UBICAC_;
            // The location is read from StockHelper.Article, which holds whichever article was
            // last loaded. It is reloaded only when TipPro came in as 0.
            row[Ubi] = StockHelper.Article.UBICAC_;
            // The serial and parent-line columns are written only when the corresponding options
            // are on.
            if (ConNrosSerie)
            {
                string cSe = SERIE;
                row[cSe] = ConSer;
            }

            if (SolapaHijos)
            {
                row[IMPORTES_AUX] = EsComp ? true : false;
                row[FLF_REGPAD] = RegPad;          // Hijo de: 
            }

            string Tip = TIPO_PROD;
            row[Tip] = TipPro;

            // Impuestos internos
            if (can > 0)
            {
                // ImpInt arrives as a total for the line and is stored per unit: 30 for a quantity
                // of 3 stores 10. With a zero or negative quantity the column keeps the NewRow
                // default.
                row[IMPUINT_] = ImpInt / can;
            }

            row[INGB_] = 0;
            row[POR_COMISION] = 0;

            // A price list of 0 falls back to the header's list. Either way, the number is then
            // validated through the shared LIS object to fetch its description.
            if (nLisPre == 0)
            {
                row[LIS_NUM] = Cab.LISPRE_;
            }
            else
            {
                row[LIS_NUM] = nLisPre;
            }

            LIS.NUMERO_ = FuncionesComunes.NNInt16(row[LIS_NUM]);
            LIS.Validar();
            row[LIS_RUBRO] = LIS.DESCRI_;
            // Porcentaje de comisión 
            row[POR_COMISION] = Comisi;
            row[POR_RETENCION] = MaxBon; // Para comision de cobrador bonificaciones maximas

            // A presentation of zero is treated as 1, so CANMOV does not start at zero when no
            // unit handling applies.
            if (APresen == decimal.Zero)
            {
                APresen = decimal.One;
            }

            row[CANMOV] = APresen;
            row[PRECIO_ORIGINAL] = AUniPre;
            // Unit handling runs only when both the line's unit and the configured display unit
            // are non-zero. If they match, the quantity is already in units and CANTIDAD takes the
            // presentation. Otherwise the quantity counts packages and units equal can times
            // AUniPre: 2 with AUniPre 12 moves 24.
            if (AUnidad != 0 && MuestraColumnaEnUnidad != 0)
            {
                row[UNIDAD_] = AUnidad;
                if (AUnidad == MuestraColumnaEnUnidad)
                {
                    row[UNIDADES_] = can;
                    row[CANTIDAD] = APresen;
                    row[CANMOV] = row[CANTIDAD];
                }
                else
                {
                    row[UNIDADES_] = can * AUniPre;
                    row[CANTIDAD] = can;
                    row[CANMOV] = row[UNIDADES_];
                }
            }



            row[VALORADICIONAL_] = AValAdi;
            row[DESADI_] = AGenArt;
            // MODADI is set to 1 only when an additional value is given; otherwise it keeps its
            // default.
            if (AValAdi != decimal.Zero)
            {
                row["MODADI"] = 1;
            }

            // PREUNG_ holds the tax-included unit price. With discriminated tax, PREUNI is net, so
            // 100 at 21% gives 121; without it, PREUNI is copied. CalcSubTot treats PREUNG_ as the
            // source price in final-price mode.
            if (DiscrIVA())
            {
                row[PREUNG_] = Math.Round(FuncionesComunes.NNDecimal(row[PREUNI]) * (decimal.One + FuncionesComunes.NNDecimal(row[PORIVA]) / 100m), 6);
            }
            else
            {
                row[PREUNG_] = Math.Round(FuncionesComunes.NNDecimal(row[PREUNI]), 6);
            }

            // Subtotals are computed before the account and cost-centre columns are filled,
            // because CalcSubTot reads only price, tax, discount, quantity, internal-tax and cost
            // columns.
            CalcSubTot(row);
            string CtaCon = CUENTA, Ctacos = CTACON, AcenCos = CCOSTO_NOMB;
            row[CtaCon] = ACtaCon;
            row[Ctacos] = ACenCos;
            row[AcenCos] = ANomCen;
            string Nnu = CODREG;
            row[Nnu] = NumintRegla;
            // The returned row is the one now in the detail table, so later edits by the caller
            // change the voucher line directly.
            DtDet().Rows.Add(row);
            return (row);
        }





        /// <summary>
        /// Recomputes the derived columns of one detail row from PREUNI, PREUNG_, PORDTO3, CANTID,
        /// PORIVA and IMPUINT_. It can be called again after any of those change. It writes the
        /// discount amount, net unit price, unit tax, gross unit price, subtotal and, when shown,
        /// the margin.
        /// </summary>
        public void CalcSubTot(DataRow row)
        {
            decimal nPor = FuncionesComunes.NNDecimal(row[PORIVA]);
            decimal nImpi = FuncionesComunes.NNDecimal(row[IMPUINT_]);
            var nPreFinal = FuncionesComunes.NNDecimal(row[PREUNG_]);
            // In final-price mode PREUNG_ is the price the user works with. PREUNI is rebuilt from
            // it minus the unit internal tax, rounded to 4 decimals. If PREUNG_ is zero, it is
            // seeded from PREUNI instead.
            if (MuestraPrecioFinal)
            {
                if (nPreFinal != decimal.Zero)
                {
                    row[PREUNI] = Math.Round(nPreFinal - nImpi, 4);
                }
                else
                {
                    row[PREUNG_] = row[PREUNI];
                }
            }

            var nPre = FuncionesComunes.NNDecimal(row[PREUNI]);
            var nDto = FuncionesComunes.NNDecimal(row[PORDTO3]);
            var nCant = FuncionesComunes.NNDecimal(row[CANTID]);
            // When prices carry tax (tax not discriminated, LIBIVA_ 3, or final-price mode), tax
            // is stripped for the calculations: 121 at 21% gives 100. Only in final-price mode is
            // that net written back to PREUNI.
            if (!DiscrIVA() || Com.LIBIVA_ == 3 || MuestraPrecioFinal)
            {
                nPre = nPre / (decimal.One + nPor / 100m);
                if (MuestraPrecioFinal)
                {
                    row[PREUNI] = nPre;
                }
            }

            // IMPUINT2 is the discount amount for the whole line: net 100, discount 10% and
            // quantity 3 give 30.
            row[IMPUINT2] = Math.Round(nPre / 100m * nDto * nCant, 6);
            // With net 100, discount 10% and tax 21%, the next three lines give PRENET_ 90,
            // IVAUNI_ 18.9 and PRECIOS_UNI 108.9.
            row[PRENET_] = Math.Round(nPre * (decimal.One - nDto / 100m), 6);
            row[IVAUNI_] = Math.Round(nPre * (decimal.One - nDto / 100m) / 100m * nPor, 8);
            row[PRECIOS_UNI] = Math.Round(nPre * (decimal.One - nDto / 100m) * (decimal.One + nPor / 100m), 6);
            // The unit internal tax is added to the discounted unit price before multiplying by
            // quantity, and the result is rounded to 2 decimals. The subtotal includes tax unless
            // tax is discriminated outside final-price mode. With the numbers above, internal tax
            // 10 and quantity 3, that is 356.70 with tax or 300.00 without.
            if (!DiscrIVA() || MuestraPrecioFinal)
            {
                row[SUBTOT] = Math.Round(nCant * (nPre * (decimal.One - nDto / 100m) * (decimal.One + nPor / 100m) + nImpi), 2);
            }
            else
            {
                row[SUBTOT] = Math.Round(nCant * (nPre * (decimal.One - nDto / 100m) + nImpi), 2);
            }

            // For the surcharge article code, a non-zero CUSTO_SF replaces the line's cost before
            // the margin is worked out.
            if (FuncionesComunes.NNString(row[CODIGO]) == CodArtSobreFac && FuncionesComunes.NNDecimal(row[CUSTO_SF]) != decimal.Zero)
            {
                row[CUSTO] = FuncionesComunes.NNDecimal(row[CUSTO_SF]);
            }

            if (MuestraRentabilidad)
            {
                decimal nCosto, nCosto2, nRenta;
                nCosto = FuncionesComunes.NNDecimal(row[CUSTO]);
                // The unit cost is rounded to 6 decimals, multiplied by quantity and rounded to 2.
                // With a zero cost no ratio can be formed, so RENTAB_ gets RentabilidadSobreCosto
                // instead.
                nCosto = Math.Round(Math.Round(nCosto, 6) * nCant, 2);
                if (nCosto == 0)
                {
                    row[RENTAB_] = RentabilidadSobreCosto;
                    return;
                }

                // The margin is discounted net sales over cost, minus one, as a percentage: sales
                // 300 against cost 240 gives 25.00. It is formatted with RptN and a percent sign.
                // The net here is the tax-stripped price when tax was removed above.
                nCosto2 = Math.Round(nPre * (decimal.One - nDto / 100m) * nCant, 2);
                nRenta = Math.Round((nCosto2 / nCosto - decimal.One) * 100m, 2);
                row[RENTAB_] = nRenta.ToString(RptN) + " %";
            }
        }

        /// <summary>
        /// Completes a card payment row from the card number in NUMTAR_. Nothing is written if the
        /// card is not found. Coupon and authorisation take the default numbers, and the holder
        /// column gets the holder's name and tax id on separate lines.
        /// </summary>
        public void SetTarjeta(DataRow r)
        {
            var Tar = new TARJETAS(EN)
            {
                NUMERO_ = FuncionesComunes.NNInt16(r[NUMTAR_])
            };
            if (Tar.Validar())
            {
                r[NROTAR_] = DefaultNroCupon;
                r[NROAUTO_] = DefaultNroAutoriCupon;
                r[TITULAUTO_] = Tit.NOMBRE_ + SylaVel.Tabla.VBCRLF + Tit.CUIT_;
                r[TELEFUTO_] = Tit.TELEFO_;
                r[TIPPAGO_] = 1;
                TIPO_PAGO P;
                // A card description containing "CHEQ", in any case, selects payment type 3;
                // anything else selects type 1. That type's name is then loaded into TIPPAG_N.
                if (Tar.DESCRI_.ToUpper().Contains("CHEQ"))
                {
                    r[TIPOTAR_] = 3;
                    P = new TIPO_PAGO(EN)
                    {
                        NUMERO_ = 3
                    };
                }
                else
                {
                    r[TIPOTAR_] = 1;
                    P = new TIPO_PAGO(EN)
                    {
                        NUMERO_ = 1
                    };
                }

                P.Validar();
                r[TIPPAG_N] = P.NOMBRE_;
                r[TIPOCTA_] = Tar.TIPO_;
            }
        }

        /// <summary>
        /// Created on first access. It holds one component table per composed line, named "TB" plus
        /// the line's FLF_REGPAD id.
        /// </summary>
        public DataSet DsComposiciones
        {
            get
            {
                if (dsComposiciones_ == null)
                {
                    dsComposiciones_ = new DataSet();
                }

                return (dsComposiciones_);
            }
        }

        /// <summary>
        /// Loads the components of the line's article for price list nlis into DsComposiciones. A
        /// line with no FLF_REGPAD id gets the next value of idProxComp_, which only increases, so
        /// ids stay distinct within this object.
        /// </summary>
        public void SetComposicion(DataRow row, short nlis)
        {
            try
            {
                int cId = FuncionesComunes.NNInt32(row[FLF_REGPAD]);
                string cCod = FuncionesComunes.NNString(row[CODIGO_]);
                if (cId == 0)
                {
                    idProxComp_ = idProxComp_ + 1;
                    row[FLF_REGPAD] = idProxComp_;
                    cId = idProxComp_;
                }

                // A previous table for the same id is removed first, because DataSet.Tables.Add
                // rejects a second table with the same name.
                if (DsComposiciones.Tables.Contains("TB" + cId.ToString()))
                {
                    DsComposiciones.Tables.Remove("TB" + cId.ToString());
                }

                StockHelper.DtComp = StockHelper.ConsultarComposicion(cCod, nlis, "", 1);
                // When the article has no components, no table is added for the id.
                if (StockHelper.DtComp.Rows.Count > 0)
                {
                    StockHelper.DtComp.TableName = "TB" + cId.ToString();
                    // cambio la moneda de los componentes
                    foreach (DataRow R in StockHelper.DtComp.Rows)
                    {
                        // Component costs in another currency are converted to the header currency
                        // at the rate for the server date.
                        if (Cab.MONEDA_ != FuncionesComunes.NNInt16(R[MONEDA_]))
                        {
                            decimal tasacambio = TesoreriaHelper.ObtenerTasa(FuncionesComunes.NNInt16(R[MONEDA_]), Cab.MONEDA_, EN.FechaServer());
                            R[COSTO_] = FuncionesComunes.NNDecimal(R[COSTO_]) * tasacambio;
                        }
                    }
                    DsComposiciones.Tables.Add(StockHelper.DtComp);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the whole detail from rule rows: the detail and header observations are cleared
        /// first. Each row's quantity is CANTIDAD_, or, when AplicaTodo is set, the column for
        /// stage 0, 1 or 2. Any other stage number keeps CANTIDAD_. Rows whose quantity ends up
        /// zero add nothing.
        /// </summary>
        public void PasoReglas(DataTable dt_Reglas, bool AplicaTodo = false, int AplicaEtapa = 0)
        {
            DtDet().Rows.Clear();
            Cab.OBSERV_ = "";
            var tma = new List<string>();
            int n = 1;
            // A fresh helper voucher is used below to look up, for each rule row, the voucher
            // named by its external code.
            AuxCom = new BEComprobantes(EN);

            foreach (DataRow r in dt_Reglas.Rows)
            {
                var dQ_ = Math.Round(FuncionesComunes.NNDecimal(r[CANTIDAD_]), 4);
                if (AplicaTodo)
                {
                    if (AplicaEtapa == 0)
                    {
                        dQ_ = FuncionesComunes.NNDecimal(r[MODFAC_Q]);
                    }

                    if (AplicaEtapa == 1)
                    {
                        dQ_ = FuncionesComunes.NNDecimal(r[MODENT_Q]);
                    }

                    if (AplicaEtapa == 2)
                    {
                        dQ_ = FuncionesComunes.NNDecimal(r[MODSTK_Q]);
                    }
                }

                if (dQ_ != decimal.Zero)
                {
                    // n counts lines added, starting at 1, so only the first row with a non-zero
                    // quantity sets header data: deposit, dispatch number, due date, general
                    // discounts and general cost centre.
                    if (n == 1)
                    {
                        if (MuestraDepositos)
                            Asi.DEPOSI_ = FuncionesComunes.NNInt16(r[DEPOS_]);
                        if (ConNroDespacho)
                            Cab.NRODES_ = FuncionesComunes.NNString(EN.DB.GetString("Select NUMERO_ from DESPACHO WHERE NUMINT_ = " + FuncionesComunes.NNInt32(r[NUMINT__MOVNOCONTABLES]).ToString()));

                        if (HeredaFecha)
                            Cab.FECVEN_ = FuncionesComunes.NNDateTime(r[FCH_VEN]);
                        if (PermiteDtosGenerales)
                        {
                            // General discounts come from the non-accounting movement when the row
                            // names one. Otherwise they come from the accounting movement whose
                            // seat number is the row's NUMART value.
                            if (FuncionesComunes.NNInt32(r[NUMINT__MOVNOCONTABLES]) != 0)
                            {
                                var m = new MOVNOCONTABLES(EN)
                                {
                                    NUMINT_ = FuncionesComunes.NNInt32(r[NUMINT__MOVNOCONTABLES])
                                };
                                if (m.Validar())
                                {
                                    Cab.STRDES_ = m.STRDES_;
                                    Cab.PORDES_ = m.PORDES_;
                                }
                            }
                            else
                            {
                                var m = new MOVCONTABLES(EN)
                                {
                                    ASIENT_ = FuncionesComunes.NNInt32(r[NUMART])
                                };
                                if (m.Validar())
                                {
                                    Cab.STRDES_ = m.STRDES_;
                                    Cab.PORDES_ = m.PORDES_;
                                }
                            }
                        }

                        if (CenCosGral)
                            CentroDeCostoGral = FuncionesComunes.NNInt16(r[CENCOS]);
                    }

                    n = n + 1;
                    DataRow row = DtDet().NewRow();
                    var dPre_ = Math.Round(FuncionesComunes.NNDecimal(r[PRECIO_UNI]), 6);
                    // A price in another currency is converted to the header currency with the
                    // server-date rate before any rounding of the result.
                    if (FuncionesComunes.NNInt16(r[MONE]) != Cab.MONEDA_)
                    {
                        decimal tasacambio = TesoreriaHelper.ObtenerTasa(FuncionesComunes.NNInt16(r[MONE]), Cab.MONEDA_, EN.FechaServer());
                        dPre_ = dPre_ * tasacambio;
                    }

                    var dPor_ = Math.Round(FuncionesComunes.NNDecimal(r[PORDTO_]), 6);
                    var dPreCIVA_ = dPre_;
                    // PREUNG_ gets the tax-included price only when tax is discriminated: 100 at
                    // 21% gives 121. Otherwise it equals the net price.
                    if (DiscrIVA())
                        dPreCIVA_ = Math.Round(dPre_ * (decimal.One + FuncionesComunes.NNDecimal(r[IMPORT_IVA]) / 100m), 6);

                    int pNIS = FuncionesComunes.NNInt32(r[STK_NIS]);
                    row[NUMART] = 0;
                    row[SECCI_] = 0;
                    row[CANTID] = dQ_;
                    row[CODIGO] = FuncionesComunes.NNString(r[CODIGO_]);
                    row[PORIVA] = FuncionesComunes.NNDecimal(r[IMPORT_IVA]);
                    row[LIS_NUM] = FuncionesComunes.NNInt16(r[LISPRE]);
                    // SetArticulo runs after code, tax and price list are set. Description,
                    // prices, discount, cost and the remaining columns are written after it, so
                    // the rule's values replace whatever it put there.
                    SetArticulo(row);
                    row[DESCRI] = FuncionesComunes.NNString(r[NOM]);
                    row[PREUNI] = dPre_;
                    row[PREUNG_] = dPreCIVA_;
                    row[PORDTO3] = dPor_;
                    row[PORDTO32] = FuncionesComunes.NNString(r[PORDTO32]);
                    row[CUSTO] = FuncionesComunes.NNDecimal(r[CUSTOREG]);
                    // A NIS of 0 is stored as 1 in CANMOV.
                    if (pNIS == 0)
                        pNIS = 1;
                    row[CANMOV] = pNIS;
                    row[IMPIMP_] = FuncionesComunes.NNDecimal(r[IMPINT]);
                    row[POR_COMISION] = FuncionesComunes.NNInt16(r[NUMTAB]);
                    row[LIS_NUM] = FuncionesComunes.NNInt16(r[LISPRE]);
                    LIS.NUMERO_ = FuncionesComunes.NNInt16(r[LISPRE]);
                    LIS.Validar();
                    row[LIS_RUBRO] = LIS.DESCRI_;
                    row[RECGAN_] = FuncionesComunes.NNInt32(r[CUSTOID_]);
                    row[STKACT_] = FuncionesComunes.NNInt16(r[PRECIOID_]);
                    row[NUMINT__MOVNOCONTABLES] = FuncionesComunes.NNInt32(r[NUMTAR_]);
                    row[CODREG] = FuncionesComunes.NNInt32(r[PRECIOIDMIN]);
                    row[SERIE] = FuncionesComunes.NNInt16(r[SERIE_]);
                    row[ESOFERTA] = FuncionesComunes.NNInt16(r[OFERTA]);
                    row[UBICAC_] = FuncionesComunes.NNInt16(r[UBICACION]);
                    AuxCom.Codigo = FuncionesComunes.NNString(r[P1CO_FV_EXTERNO]);
                    // The line is flagged only when the looked-up voucher has a code and its type
                    // asks that discounts be left alone when recalculating.
                    if (AuxCom.Com.CODIGO_ != "" && AuxCom.AlRecalcularNoTocarDtos)
                    {
                        row[COLUMNA__EXPTO_NETO_1] = 1;
                    }

                    CalcSubTot(row);
                    row[COD] = "";
                    // Without per-line cost centres, every line gets centre 1 with an empty name.
                    // With them, the rule's centre is copied only when non-zero; otherwise the
                    // NewRow default stays.
                    if (!CenCosXLinea)
                    {
                        row[CENCOS] = 1;
                        row[CCOSTO] = "";
                    }
                    else if (FuncionesComunes.NNInt16(r[CENCOS]) != 0)
                    {
                        row[CENCOS] = FuncionesComunes.NNInt16(r[CENCOS]);
                        row[CCOSTO] = FuncionesComunes.NNString(r[NOMCCOSTO]);
                    }

                    // IMPPOR marks the surcharge article with 1 when summarised and hidden
                    // articles are enabled, and every other line with 0.
                    if (CodArtSobreFac == FuncionesComunes.NNString(r[CODIGO_]) && ResumirYOcultarArticulos)
                    {
                        row[IMPPOR] = 1;
                    }
                    else
                    {
                        row[IMPPOR] = 0;
                    }

                    // The same unit split as AddArt, except CANTIDAD comes from STK_NIS and units
                    // are the quantity times VALOR_ACONSIDERAR: 3 times 6 gives 18 units moved.
                    if (MuestraColumnaEnUnidad != 0)
                        if (FuncionesComunes.NNInt32(r["UNIDAD_"]) == MuestraColumnaEnUnidad)
                        {
                            row[UNIDADES_] = dQ_;
                            row[CANTIDAD] = FuncionesComunes.NNDecimal(r[STK_NIS]);
                            row[CANMOV] = row[CANTIDAD];
                        }
                        else
                        {
                            row[UNIDADES_] = dQ_ * FuncionesComunes.NNDecimal(r["VALOR_ACONSIDERAR"]);
                            row[CANTIDAD] = dQ_;
                            row[CANMOV] = row[UNIDADES_];
                        }

                    DtDet().Rows.Add(row);
                    // RenInterno is read as text and must be at least 8 characters long.
                    // Characters 3 to 6 give one number and everything from position 8 gives the
                    // other.
                    int n__1 = FuncionesComunes.NNInt32(FuncionesComunes.NNString(r[RenInterno]).Substring(3, 4));
                    int n2 = FuncionesComunes.NNInt32(FuncionesComunes.NNString(r[RenInterno]).Substring(8));
                    string str;
                    // Each line's observation is the external code and the two numbers on separate
                    // lines. Unless NoPasarObservaPorRegla is set, it is followed by the rule
                    // description and "|||".
                    if (NoPasarObservaPorRegla)
                    {
                        str = FuncionesComunes.NNString(r[P1CO_FV_EXTERNO]) + SylaVel.Tabla.VBCRLF + n__1.ToString() + SylaVel.Tabla.VBCRLF + n2.ToString();
                    }
                    else
                    {
                        str = FuncionesComunes.NNString(r[P1CO_FV_EXTERNO]) + SylaVel.Tabla.VBCRLF + n__1.ToString() + SylaVel.Tabla.VBCRLF + n2.ToString() + ": " + FuncionesComunes.NNString(r[DESCRIP]) + "|||";
                    }

                    // Identical observation texts are appended only once, each followed by a tab.
                    if (!tma.Contains(str))
                    {
                        tma.Add(str);
                        Cab.OBSERV_ = Cab.OBSERV_ + str + SylaVel.Tabla.TAB;
                    }
                }
            }

            // When any text was built, its last three characters are dropped.
            if (Cab.OBSERV_ != "")
            {
                Cab.OBSERV_ = FuncionesComunes.Left(Cab.OBSERV_, Cab.OBSERV_.Length - 3);
            }
        }

        /// <summary>
        /// Passes true to each table accessor. Cash and coupons are always included; cheques,
        /// transfers, discounts and withholdings are included only for collections or payments.
        /// </summary>
        public void RecargarValores()
        {
            {
                var withBlock = this;
                withBlock.DtEfe(0, true);
                withBlock.DtCup(0, true);
            }

            if (EsCobros || EsPagos)
            {
                DtCheP(0, true);
                DtChe3(0, true);
                DtTran(0, true);
                DtDtos(0, true);
                DtRetDin(0, true);
                DtRetDet(0, "", true);
            }
        }

        /// <summary>
        /// Appends a cash row. With an empty account and a turn, the first cash account of that
        /// turn supplies account, name, box and currency, so the Moneda, Caja and descri arguments
        /// are ignored. If that lookup finds nothing, the row is still added with default values
        /// only. IMPPESOS is Monto times Tasa: 100 at rate 350 gives 35000.
        /// </summary>
        public void AddEfe(string Cuenta, decimal Monto, short Moneda = 1, decimal Tasa = decimal.One, short Caja = 0, int Turno = 0, string descri = "")
        {
            var fila = DtEfe(0, false).NewRow();
            if (string.IsNullOrEmpty(Cuenta) && Turno != 0)
            {
                DataTable dt = TesoreriaHelper.ConsultarCtasCajas(0, Turno);
                if (dt.Rows.Count > 0)
                {
                    DataRow r = dt.Rows[0];
                    string Ban = BANTAR;
                    fila[Ban] = 0;
                    string Stk = SECCI_;
                    fila[Stk] = 0;
                    string Cue = CUENTA;
                    fila[Cue] = FuncionesComunes.NNString(r[COD]);
                    string Tar = TARNUM;
                    fila[Tar] = "";
                    string Mon = MONTO;
                    fila[Mon] = Monto;
                    string Tit = TITULA;
                    fila[Tit] = "";
                    string Cue1 = CTACON;
                    fila[Cue1] = 0;
                    string Tas = TASAMON;
                    fila[Tas] = Tasa;
                    string cPesos = IMPPESOS;
                    fila[cPesos] = Monto * Tasa;
                    string Descri_ = DESCRI;
                    fila[Descri_] = FuncionesComunes.NNString(r[NOM]);
                    string nCaja = CAJA_;
                    fila[nCaja] = FuncionesComunes.NNInt16(r[APE]);
                    string num = MONEDA_;
                    fila[num] = FuncionesComunes.NNString(r[MONE]);
                    string Sim = SIMMON;
                    fila[Sim] = FuncionesComunes.NNString(r[NOMMONE]);
                }
            }
            else
            {
                string Ban = BANTAR;
                fila[Ban] = 0;
                string Stk = SECCI_;
                fila[Stk] = 0;
                string Cue = CUENTA;
                fila[Cue] = Cuenta;
                string Tar = TARNUM;
                fila[Tar] = "";
                string Mon = MONTO;
                fila[Mon] = Monto;
                string Tit = TITULA;
                fila[Tit] = "";
                string Cue1 = CTACON;
                fila[Cue1] = 0;
                string Tas = TASAMON;
                fila[Tas] = Tasa;
                string cPesos = IMPPESOS;
                fila[cPesos] = Monto * Tasa;
                string Descri_ = DESCRI;
                fila[Descri_] = descri;
                string nCaja = CAJA_;
                fila[nCaja] = Caja;
                string num = MONEDA_;
                fila[num] = Moneda;
                var m = new MONEDAS(EN)
                {
                    NUMERO_ = Moneda
                };
                // The currency symbol column is filled only when the currency number exists.
                if (m.Validar())
                {
                    string Sim = SIMMON;
                    fila[Sim] = m.NOMBRE_;
                }
            }

            DtEfe(0, false).Rows.Add(fila);
        }

        /// <summary>
        /// Clears the cash table and adds one zero-amount row per box account of TurnoCaja.
        /// Currency 1 gets rate 1, and any other currency gets its rate against 1. Because the
        /// account code is passed, AddEfe uses the given values unless a code is empty.
        /// </summary>
        public void CargarCajas()
        {
            var Tes = new BE_Tesoreria.BETesoreria(EN);
            DtEfe(0, false).Rows.Clear();
            foreach (DataRow r in Tes.ConsultarCtasCajas(0, TurnoCaja).Rows)
            {
                decimal dTasa;
                if (FuncionesComunes.NNInt16(r[MONE]) != 1)
                {
                    dTasa = Tes.ObtenerTasa(FuncionesComunes.NNInt16(r[MONE]), 1);
                }
                else
                {
                    dTasa = decimal.One;
                }

                AddEfe(FuncionesComunes.NNString(r[COD]), decimal.Zero, FuncionesComunes.NNInt16(r[MONE]), dTasa, FuncionesComunes.NNInt16(r[APE]), TurnoCaja, FuncionesComunes.NNString(r[NOM]));
            }
        }

        /// <summary>
        /// Sets currency and rate of a row from the account in COD, defaulting both to 1. Only
        /// currencies numbered above 1 look up a rate, using the server date when no date is given.
        /// PESOS becomes MONTO_ times TASA, and only when the account is found.
        /// </summary>
        public void SetMonedaYTasaDeCta(DataRow dr, DateTime afecha = default)
        {
            string Mon = MONE;
            dr[Mon] = 1;
            string pTasa = TASA;
            dr[pTasa] = 1;
            var cta = new PLANCUENTAS(EN)
            {
                CUENTA_ = FuncionesComunes.NNString(dr[COD])
            };
            if (cta.Validar())
            {
                dr[Mon] = cta.MONEDA_;
                var mon = new MONEDAS(EN)
                {
                    NUMERO_ = cta.MONEDA_
                };
                mon.Validar();
                dr[NOMMONE] = mon.NOMBRE_;
                if (cta.MONEDA_ > 1)
                {
                    if (afecha.Equals(default(DateTime)))
                    {
                        afecha = EN.FechaServer();
                    }

                    dr[TASA] = TesoreriaHelper.ObtenerTasa(cta.MONEDA_, 1, afecha);
                }

                dr[PESOS] = FuncionesComunes.NNDecimal(dr[MONTO_]) * FuncionesComunes.NNDecimal(dr[TASA]);
            }
        }

        /// <summary>
        /// Appends a card coupon row. If type, description or account is missing, all four card
        /// values, including any that were passed, are taken from the card when it exists. Holder,
        /// authorisation and coupon number fall back to the account name and the default numbers.
        /// The phone always comes from the account.
        /// </summary>
        public void AddCup(short idTarjeta, decimal Monto, string NumTar = "", string Autori = "", short TipPag = 1, string Titula = "", short TipTar = 0, string Descri = "", string CtaCon = "", short DiaPag = 0)
        {
            DataRow r;
            if (TipTar == 0 || string.IsNullOrEmpty(Descri) || string.IsNullOrEmpty(CtaCon))
            {
                var Tar_ = new TARJETAS(EN)
                {
                    NUMERO_ = idTarjeta
                };
                if (Tar_.Validar())
                {
                    TipTar = Tar_.TIPO_;
                    Descri = Tar_.DESCRI_;
                    CtaCon = Tar_.CTACON_;
                    DiaPag = Tar_.DIAPAG_;
                }
            }

            if (string.IsNullOrEmpty(Titula))
            {
                Titula = Cta.NOMBRE_;
            }

            if (string.IsNullOrEmpty(Autori))
            {
                Autori = DefaultNroAutoriCupon;
            }

            if (string.IsNullOrEmpty(NumTar))
            {
                NumTar = DefaultNroCupon;
            }
            r = DtCup(0, false).NewRow();
            string Num = NUMINT__MOVNOCONTABLES;
            r[Num] = idTarjeta;
            string Pre = PRESEN_;
            r[Pre] = Descri;
            string Cup = CUPON;
            r[Cup] = NumTar;
            string Aut = AUTORI;
            r[Aut] = Autori;
            string Tit = TITULAUTO_;
            r[Tit] = Titula;
            string Tel = TELEFUTO_;
            r[Tel] = Cta.TELEFO_;
            string Tp = TIPPAG_;
            r[Tp] = TipPag;
            string Tpt = TIPPAG_N;
            r[Tpt] = "";
            string Mon = IMPORTE;
            r[Mon] = Monto;
            string Tta = TIPTAR_;
            r[Tta] = TipTar;
            string Ex = EXTRA1_;
            r[Ex] = 1;
            string Ctc = CTA_CONT;
            r[Ctc] = CtaCon;
            string Dpg = DIAPAG_;
            r[Dpg] = DiaPag;
            DtCup(0, false).Rows.Add(r);
        }

        /// <summary>
        /// Completes a transfer row from the bank in BANCO_. CTALIQFEC_ takes the machine's current
        /// time, while a rate lookup without a date uses the server date. Currency and local amount
        /// change only when the bank exists.
        /// </summary>
        public void SetTranfer(DataRow r, DateTime afecha = default)
        {
            string fec = CTALIQFEC_;
            r[fec] = FuncionesComunes.NNDateTime(System.DateTime.Now);
            string pTasa = TASA;
            // The default rate of 1 is written to TASAMON and TASA. The rate lookup and the PESOS
            // calculation below use TASA, so a local currency keeps the rate of 1.
            r[TASAMON] = 1;
            r[pTasa] = 1;
            string nMoneda = MONEDA_;
            r[nMoneda] = 1;
            var banco = new CUEBANCOS(EN)
            {
                NUMERO_ = FuncionesComunes.NNInt16(r[BANCO_])
            };
            if (banco.Validar())
            {
                string cCuenta = COD;
                r[cCuenta] = banco.CUENTA_;
                string nmone = MONE;
                r[nmone] = banco.MONEDA_;
                var mon = new MONEDAS(EN)
                {
                    NUMERO_ = banco.MONEDA_
                };
                mon.Validar();
                string numimone = NOMMONE;
                r[numimone] = mon.NOMBRE_;
                if (banco.MONEDA_ > 1)
                {
                    if (afecha.Equals(default(DateTime)))
                    {
                        afecha = EN.FechaServer();
                    }

                    r[pTasa] = TesoreriaHelper.ObtenerTasa(banco.MONEDA_, 1, afecha);
                }

                // PESOS is MONTO_ times the rate, which stays 1 for currencies numbered 1 or
                // below: 500 at rate 1 gives 500.
                r[PESOS] = FuncionesComunes.NNDecimal(r[MONTO_]) * FuncionesComunes.NNDecimal(r[pTasa]);
            }
        }
    }
}
