/*
 * Fills invoice detail rows from the article held in StockHelper, and loads and caches the
 * DataTables behind the voucher's payment, withholding and discount grids. SetArticulo first
 * validates the article by the code already in the row. It then copies unit, location, lot,
 * serial, list and tax data into the row and takes one of two paths: purchases price from COSREP_,
 * sales from a negotiation, a price list or the article's composition. Each Dt* accessor keeps its
 * table in a private field and queries again when the field is null, an entry number is given or a
 * reload is requested. A reload refills the existing instance, so callers holding the table keep
 * seeing it. Every query helper adds its EN.DB parameters right before running its own query.
 */
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BE_Stock;
using BE_Tesoreria;
using BE_Queries;

using Microsoft.CSharp;
using System.CodeDom;
using Comunes;
using static Comunes.FuncionesComunes;
using SylaVel;
using BE_Contabilidad;
using System.Runtime.CompilerServices;

namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {

        /// <summary>
        /// Returns false as soon as the code in the row fails StockHelper.Article.Validar, leaving
        /// the other columns untouched; otherwise it writes every derived column and returns true.
        /// StockHelper.Serial and StockHelper.Negoci are read as StockHelper holds them at call
        /// time.
        /// </summary>
        public bool SetArticulo(DataRow row)
        {
            StockHelper.Article.CODIGO_ = NNString(row[基.꿝()]);
            if (!StockHelper.Article.Validar())
            {
                return false;
            }

            // A positive MuestraColumnaEnUnidad makes the article's unit and factor go into the
            // row; a CANTID_ of zero is stored as 1 so the multiplication below cannot give zero.
            if (MuestraColumnaEnUnidad > 0)
            {
                row[基.꾔꿙()] = StockHelper.Article.CANTID_ == 0 ? 1 : StockHelper.Article.CANTID_;
                row[基.꾔꾗()] = StockHelper.Article.UNIDAD_;
                // Only when the row already has a non-zero 꾢꿀 value and the shown unit differs
                // from the article's unit is the value expanded. For example, factor 12 and value
                // 3 store 36 in 꾔꾣 and 꾔꽱, and the 3 moves to 꾔꽺.
                if (NNDecimal(row[基.꾢꿀()]) != 0 && MuestraColumnaEnUnidad != StockHelper.Article.UNIDAD_)
                {
                    row[基.꾔꾣()] = NNDecimal(row[基.꾔꿙()]) * NNDecimal(row[基.꾢꿀()]);
                    row[基.꾔꽱()] = row[基.꾔꾣()];
                    row[基.꾔꽺()] = NNDecimal(row[基.꾢꿀()]);
                }
            }
            else if (AceptaCantidadDePresentacion)
            {
                // Without the unit column, presentation mode stores the pack factor (again 1 when
                // CANTID_ is zero) and the PRESEN_ value instead.
                row[基.꾔꿙()] = StockHelper.Article.CANTID_ == 0 ? 1 : StockHelper.Article.CANTID_;
                row[基.꽫꿊()] = StockHelper.Article.PRESEN_;
            }
            // The cost-centre number comes from GetCenCos for this article code, and its name is
            // read from CEN right after that call.
            row[基.꽼꾮()] = GetCenCos(StockHelper.Article.CODIGO_);
            row[基.꾔꾝()] = CEN.NOMBRE_;
            row[基.꾔꾪()] = StockHelper.Article.IMPINT_;
            // With ConCantid1, a zero 꾢꿀 becomes a default of one item. In presentation mode that
            // means one pack in 꾔꾣ow and the pack size in 꾢꿀; for example, CANTID_ 6 stores 6.
            if (ConCantid1 && NNDecimal(row[基.꾢꿀()]) == 0)
            {
                if (AceptaCantidadDePresentacion)
                {
                    row[基.꾔꾣()] = 1;
                    row[基.꾢꿀()] = row[基.꾔꿙()];
                }
                else
                {
                    row[基.꾢꿀()] = 1;
                }

            }
            row[基.꾔꿌()] = StockHelper.Article.TIPPRO_;
            row[基.꽫꿟()] = StockHelper.Article.PERCEP_;
            row[基.꽫꿋()] = StockHelper.Article.MUESTK_;
            if (VerUbicacionXLinea)
            {
                // The deposit is taken from Asi.DEPOSI_, then DepositoXDef, then the user's
                // DEPOSI_; each zero falls through to the next.
                short nDepo = Asi.DEPOSI_ != 0 ? Asi.DEPOSI_ : NNInt16(DepositoXDef);
                nDepo = nDepo == 0 ? EN.Usuario.DEPOSI_ : nDepo;
                row[基.꽲꿅()] = StockHelper.ObtenerPosicionXDefecto(StockHelper.Article.CODIGO_, EsVentas, nDepo);
                BE.UBICACIONES_ART rUbi = new BE.UBICACIONES_ART(EN) { NUMERO_ = NNInt32(row[基.꽲꿅()]) };
                // The location name is written only when the default position number validates;
                // otherwise that column keeps whatever it held.
                if (rUbi.Validar())
                {
                    row[基.꽫꾓()] = rUbi.NOMBRE_;
                }
            }
            else
            {
                row[基.꽲꿅()] = StockHelper.Article.UBICAC_;
            }

            row[基.꾔꿗()] = StockHelper.Article.CONSER_;
            row[基.꾔꾲()] = StockHelper.Article.CONLOTE_;
            // The serial's internal number is copied only when the voucher uses serial numbers and
            // the article itself has CONSER_ set.
            if (ConNrosSerie && StockHelper.Article.CONSER_)
            {
                row[基.꾢꾇()] = StockHelper.Serial.NUMINT_;
            }
            // nTasa converts the article's currency into the header currency at the header date,
            // and every cost and list price below is multiplied by it.
            decimal nTasa = TesoreriaHelper.ObtenerTasa(StockHelper.Article.MONEDA_, Cab.MONEDA_, Cab.FECHA_);
            // The list defaults to 1 and becomes LIS.NUMERO_ when lists are shown. With
            // ListasXLinea, the row's own list is kept only if GetListas has a row matching a
            // filter built from it; otherwise the row shows LIS's description.
            short nLis = 1;
            if (MuestraListas)
            {
                nLis = LIS.NUMERO_;
                if (ListasXLinea)
                {
                    DataTable dtLis = GetListas();
                    if (dtLis.Select(基.꾭() + NNInt16(row[基.꾔꽵()]).ToString()).Length > 0)
                    {
                        nLis = NNInt16(row[基.꾔꽵()]);
                        BE.LISTAPRECIOS rLisX = new BE.LISTAPRECIOS(EN) { NUMERO_ = nLis };
                        // The result of Validar is not checked, so DESCRI_ is written whatever the
                        // lookup found.
                        rLisX.Validar();
                        row[基.꾔꾱()] = rLisX.DESCRI_;
                    }
                    else
                    {
                        row[基.꾔꾱()] = LIS.DESCRI_;
                    }
                }
            }
            row[基.꾔꾊()] = StockHelper.Article.ESCOMP_;
            if (SolapaHijos && StockHelper.Article.ESCOMP_)
            {
                // Composite articles get their composition set with the list chosen above, before
                // any price or cost is computed.
                SetComposicion(row, nLis);
            }
            decimal nPrecio = 0;

            ETipoComp nTipcom;
            // When SetOferta returns true for the server date, the article's DESCRI_ replaces the
            // row's description.
            if (StockHelper.SetOferta(EN.FechaServer(), EsCompras))
            {
                row[基.꾔꽫()] = StockHelper.Article.DESCRI_;
            }
            decimal nCosto = 0;
            if (EsCompras)
            {
                // Purchases store a tax rate of zero when LIBIVA_ is 3, for a budget, or when
                // DiscrIVA returns false; otherwise the article's IVA_ is stored.
                if (Com.LIBIVA_ == 3 || EsPresupuesto || !DiscrIVA())
                {
                    row[基.꾔꾂()] = 0;
                }
                else
                {
                    row[基.꾔꾂()] = StockHelper.Article.IVA_;
                }
                if (SolapaHijos && StockHelper.Article.ESCOMP_)
                {
                    // Composite purchase cost depends on TIPCOM_. Combo and GS1 use COSREP_ times
                    // the rate. Both recipe types add component cost times quantity from the
                    // DsComposiciones table named by a prefix plus the row's 꾔꾢 value, and that
                    // sum is not multiplied by nTasa. Any other type leaves the cost at 0.
                    nTipcom = (ETipoComp)StockHelper.Article.TIPCOM_;
                    switch (nTipcom)
                    {
                        case ETipoComp.Combo:
                        case ETipoComp.CodigosBarraGS1:
                            nCosto = StockHelper.Article.COSREP_ * nTasa;
                            break;
                        case ETipoComp.Receta:
                        case ETipoComp.Recetax100:
                            foreach (DataRow dr in DsComposiciones.Tables[基.꾔꿏() + NNInt16(row[基.꾔꾢()]).ToString()].Rows)
                            {
                                nCosto += NNDecimal(dr[基.꾔꾼()]) * NNDecimal(dr[基.꾢꿀()]);
                            }
                            break;
                        default:
                            break;
                    }

                }
                else
                {
                    nCosto = StockHelper.Article.COSREP_ * nTasa;
                }
                // Both columns start at the net cost; 꾔꿂 may be replaced by the gross value below.
                row[基.꾔꽻()] = nCosto;
                row[基.꾔꿂()] = nCosto;
                // BONIFI_ is copied into both columns unless parameter 꽫꾳 exists and its TEXTO1_
                // equals the given text.
                if (!EN.PH.Setear(基.꽫꾳()) || EN.PH.TEXTO1_ != 基.꽫꽣())
                {
                    row[基.꾢꽤()] = StockHelper.Article.BONIFI_;
                    row[基.꾢꾜()] = StockHelper.Article.BONIFI_;
                }
                // When tax is not discriminated, for book 3 or for a budget, both price columns
                // hold the gross value rounded to 4 places, for example cost 100 with IVA_ 21
                // gives 121.0000. Otherwise 꾔꿂 stays net and only 꾔꿔 is gross.
                if (!DiscrIVA() || Com.LIBIVA_ == 3 || EsPresupuesto)
                {
                    row[基.꾔꿂()] =Math.Round(nCosto * (1 + StockHelper.Article.IVA_ / 100), 4);
                    row[基.꾔꿔()] = row[基.꾔꿂()];
                }
                else
                {
                    row[基.꾔꿔()] = Math.Round(nCosto * (1 + StockHelper.Article.IVA_ / 100), 4);
                }
                // For budgets, when parameter 꽫꿍 has BOOLE2_ set, both columns revert to the net
                // cost rounded to 4 places, overriding the step above.
                if (EsPresupuesto && EN.PH.Setear(基.꽫꿍()) && EN.PH.BOOLE2_)
                {
                    row[基.꾔꿂()] = Math.Round(nCosto, 4);
                    row[基.꾔꿔()] = row[基.꾔꿂()];
                }
                // IMPINT_ is applied as a percentage of the 꾔꽻 value; for example, 100 with
                // IMPINT_ 8 gives 8.0000. When IMPINT_ is not zero, the unrounded amount is also
                // added to 꾔꿔.
                row[基.꾔꽿()] = Math.Round(NNDecimal(row[基.꾔꽻()]) / 100 * StockHelper.Article.IMPINT_, 4);
                if (StockHelper.Article.IMPINT_ != 0)
                {
                    row[基.꾔꿔()] = NNDecimal(row[基.꾔꿔()]) + NNDecimal(row[基.꾔꽻()]) / 100 * StockHelper.Article.IMPINT_;
                }
            }
            else
            {
                // Commission and maximum discount are filled either from the negotiation or
                // through the ref arguments of GetPrecio.
                decimal nComis = 0, nMaxDto = 0;

                // Unlike purchases, the sales tax rate ignores DiscrIVA; only book 3 or a budget
                // zero it.
                if (Com.LIBIVA_ == 3 || EsPresupuesto)
                {
                    row[基.꾔꾂()] = 0;
                }
                else
                {
                    row[基.꾔꾂()] = StockHelper.Article.IVA_;
                }

                row[基.꾔꿕()] = 0;
                row[基.꽫꾃()] = 0;
                // An active negotiation sets the price (negotiated PRECIO_ times rate),
                // commission, maximum discount and its number. The remaining quantity is CANTID_
                // minus the first row's 꽫꾸 value, for example 10 − 4 = 6. This needs Negoci.dt to
                // have at least one row.
                if (StockHelper.Negoci != null && StockHelper.Negoci.NUMERO_ != 0)
                {
                    DataRow drN = StockHelper.Negoci.dt.Rows[0];
                    nPrecio = StockHelper.Negoci.PRECIO_ * nTasa;
                    nComis = StockHelper.Negoci.COMISI_;
                    nMaxDto = StockHelper.Negoci.MAXBON_;
                    row[基.꽫꾃()] = StockHelper.Negoci.NUMERO_;
                    // With the unit column shown, the remainder goes into units when the article's
                    // unit equals the shown one, and into the factor otherwise; 꾢꿀 mirrors
                    // whichever column received it.
                    if (MuestraColumnaEnUnidad > 0)
                    {
                        if (StockHelper.Article.UNIDAD_ == MuestraColumnaEnUnidad)
                        {
                            row[基.꾔꽱()] = StockHelper.Negoci.CANTID_ - NNDecimal(drN[基.꽫꾸()]);
                            row[基.꾔꽺()] = 1;
                            row[基.꾢꿀()] = row[基.꾔꽱()];
                        }
                        else
                        {
                            row[基.꾔꽱()] = 1;
                            row[基.꾔꽺()] = StockHelper.Negoci.CANTID_ - NNDecimal(drN[基.꽫꾸()]);
                            row[基.꾢꿀()] = row[基.꾔꽺()];
                        }
                    }
                    else
                    {
                        row[基.꾢꿀()] = StockHelper.Negoci.CANTID_ - NNDecimal(drN[基.꽫꾸()]);
                    }

                }
                else
                {
                    if (SolapaHijos && StockHelper.Article.ESCOMP_)
                    {
                        nTipcom = (ETipoComp)StockHelper.Article.TIPCOM_;
                        switch (nTipcom)
                        {
                            case ETipoComp.Combo:
                            case ETipoComp.CodigosBarraGS1:
                                // Without a negotiation, Combo and GS1 articles are priced as a
                                // whole from the chosen list.
                                nPrecio = StockHelper.GetPrecio(nLis, nTasa, ref nComis, ref nMaxDto);
                                break;
                            case ETipoComp.Receta:
                            case ETipoComp.Recetax100:
                                foreach (DataRow dr in DsComposiciones.Tables[基.꾔꿏() + NNInt16(row[基.꾔꾢()]).ToString()].Rows)
                                {
                                    // Recipes are priced per component by its own code. Each
                                    // component price is stored on its component row and added up
                                    // weighted by its quantity, for example 2 × 5 + 1 × 3 = 13.
                                    decimal nPrecioC = StockHelper.GetPrecio(nLis, nTasa, ref nComis, ref nMaxDto, NNString(dr[基.꾔꾿()]), false);
                                    dr[基.꽫꾛()] = nPrecioC;
                                    nPrecio += nPrecioC * NNDecimal(dr[基.꾢꿀()]);
                                }
                                break;
                            default:

                                nPrecio = StockHelper.GetPrecio(nLis, nTasa, ref nComis, ref nMaxDto);
                                break;
                        }

                    }
                    else
                    {
                        nPrecio = StockHelper.GetPrecio(nLis, nTasa, ref nComis, ref nMaxDto);
                    }
                }
                // AgregarValoresAdicionales receives nPrecio by ref, so it can change the price
                // before the price is written to the row.
                if (!string.IsNullOrEmpty(ValoresAdicionalesTitulo))
                {
                    StockHelper.AgregarValoresAdicionales(row, ref nPrecio, StockHelper.Article.SUBRUB_, StockHelper.Article.MODELO_, StockHelper.Article.CODIGO_, nLis,
                                            StockHelper.Article.TIPPRO_, Cta.NUMINT_, Cta.CATEGO_, Cta.ZONA_, MV.VENDED_);
                }

                row[基.꾔꿂()] = nPrecio;
                row[基.꾔꽵()] = nLis;
                row[基.꾔꿕()] = nComis;
                row[基.꾔꾫()] = nMaxDto;
                // Sales cost is COSREP_ less BONIFI_ percent, times the rate; for example, 200
                // with BONIFI_ 10 gives 180 × nTasa.
                row[基.꾔꽻()] = (StockHelper.Article.COSREP_ - StockHelper.Article.COSREP_ / 100 * StockHelper.Article.BONIFI_) * nTasa;
                if (StockHelper.Article.ESCOMP_)
                {
                    nTipcom = (ETipoComp)StockHelper.Article.TIPCOM_;
                    // For recipes, the cost is replaced by the sum over the composition query of
                    // quantity × cost × that component's own currency rate, but only when the
                    // query returns rows.
                    if (nTipcom == ETipoComp.Receta || nTipcom == ETipoComp.Recetax100)
                    {
                        //Recalcular Costo por componente
                        DataTable dtC = StockHelper.ConsultarComposicion(StockHelper.Article.CODIGO_, 0, 基.꽻(), 1);
                        if (dtC.Rows.Count > 0)
                        {
                            decimal nCostoXComp = 0;
                            foreach (DataRow drC in dtC.Rows)
                            {
                                decimal nTasaComp = 0;
                                nTasaComp = TesoreriaHelper.ObtenerTasa(NNInt16(drC[基.꽭꿕()]), Cab.MONEDA_, Cab.FECHA_);
                                nCostoXComp += NNDecimal(drC[基.꾢꿀()]) * NNDecimal(drC[基.꾔꽻()]) * nTasaComp;
                            }
                            row[基.꾔꽻()] = nCostoXComp;
                        }
                    }
                }

                // SetDtoXVenta runs after the price, list, commission and maximum discount are
                // already in the row.
                SetDtoXVenta(row, Cta.NUMINT_);

                // The same gross or net rule as for purchases is applied, now to nPrecio.
                if (!DiscrIVA() || Com.LIBIVA_ == 3 || EsPresupuesto)
                {
                    row[基.꾔꿂()] = Math.Round(nPrecio * (1 + StockHelper.Article.IVA_ / 100), 4);
                    row[基.꾔꿔()] = row[基.꾔꿂()];
                }
                else
                {
                    row[基.꾔꿔()] = Math.Round(nPrecio * (1 + StockHelper.Article.IVA_ / 100), 4);
                }
                if (EsPresupuesto && EN.PH.Setear(基.꽫꿍()) && EN.PH.BOOLE2_)
                {
                    row[基.꾔꿂()] = Math.Round(nPrecio, 4);
                    row[基.꾔꿔()] = row[基.꾔꿂()];
                }
                // As in the purchase path, IMPINT_ is taken as a percentage of the stored cost,
                // not of the price.
                row[基.꾔꽿()] = Math.Round(NNDecimal(row[基.꾔꽻()]) / 100 * StockHelper.Article.IMPINT_, 4);
                if (StockHelper.Article.IMPINT_ != 0)
                {
                    row[基.꾔꿔()] = NNDecimal(row[基.꾔꿔()]) + NNDecimal(row[基.꾔꽻()]) / 100 * StockHelper.Article.IMPINT_;
                }
            }

            return true;

        }


        /// <summary>
        /// Runs the stored query with the entry number as its only parameter and returns the
        /// resulting table.
        /// </summary>
        public DataTable ObtenerDetalleDeImpresion(int nAsi)
        {
            string s1 = 基.꽫꾰();
            EN.DB.AddParameter<int>(基.꿑(), nAsi);
            return EN.Query(s1);
        }

        public DataTable ObtenerContablesAplicadosAfip(int nAsi)
        {
            string s1 = 基.꽫꾞();
            EN.DB.AddParameter<int>(基.꿑(), nAsi);
            return EN.Query(s1);
        }
        /// <summary>
        /// Returns the single decimal produced by the query for the given entry.
        /// </summary>
        public decimal ObtenerTotalKilos(int nAsi)
        {
            string sQry = 基.꽫꽾();
            EN.DB.AddParameter<int>(基.꿑(), nAsi);
            return EN.DB.GetDecimal(sQry);
        }

        /// <summary>
        /// Each row's text column is split on '\n'. In every line, each placeholder made of a
        /// prefix, table name, separator, upper-cased column name and suffix is replaced with the
        /// first-row value of that column. The tables are searched in this order: header, user,
        /// company, account, then seller.
        /// </summary>
        public List<string> ObtenerLineasDeTextoNoFiscal(int nAsi)
        {
            string sQry = 基.꽫꾼();
            List<string> li = new List<string>();
            foreach (DataRow drV in EN.Query(sQry).Rows)
            {
                foreach (string sLine1 in NNString(drV[基.꽫꾡()]).Split('\n'))
                {
                    string sLine = sLine1;
                    //DE
                    Cab.SetTable();
                    foreach (DataColumn de in Cab.Columns)
                    {
                        if (sLine.Contains(基.꽫꾇() + de.Table.TableName + 基.꾢꿉() + de.ColumnName.ToUpper() + 基.꽫꽷()))
                        {
                            sLine = sLine.Replace(基.꽫꾇() + de.Table.TableName + 基.꾢꿉() + de.ColumnName.ToUpper() + 基.꽫꽷(), NNString(Cab.Rows[0][de.ColumnName]));
                        }
                    }
                    //DU
                    EN.Usuario.SetTable();
                    foreach (DataColumn du in EN.Usuario.Columns)
                    {
                        if (sLine.Contains(基.꽫꾇() + du.Table.TableName + 基.꾢꿉() + du.ColumnName.ToUpper() + 基.꽫꽷()))
                        {
                            sLine = sLine.Replace(基.꽫꾇() + du.Table.TableName + 基.꾢꿉() + du.ColumnName.ToUpper() + 基.꽫꽷(), NNString(EN.Usuario.Rows[0][du.ColumnName]));
                        }
                    }
                    //DEM
                    EN.Empresa.SetTable();
                    foreach (DataColumn dem in EN.Empresa.Columns)
                    {
                        if (sLine.Contains(基.꽫꾇() + dem.Table.TableName + 基.꾢꿉() + dem.ColumnName.ToUpper() + 基.꽫꽷()))
                        {
                            sLine = sLine.Replace(基.꽫꾇() + dem.Table.TableName + 基.꾢꿉() + dem.ColumnName.ToUpper() + 基.꽫꽷(), NNString(EN.Empresa.Rows[0][dem.ColumnName]));
                        }

                    }
                    //DC
                    Cta.SetTable();
                    foreach (DataColumn dc in Cta.Columns)
                    {
                        if (sLine.Contains(基.꽫꾇() + dc.Table.TableName + 基.꾢꿉() + dc.ColumnName.ToUpper() + 基.꽫꽷()))
                        {
                            sLine = sLine.Replace(基.꽫꾇() + dc.Table.TableName + 基.꾢꿉() + dc.ColumnName.ToUpper() + 基.꽫꽷(), NNString(Cta.Rows[0][dc.ColumnName]));
                        }
                    }
                    //DV
                    VENDEDORES vnd = new VENDEDORES(EN) { NUMERO_ = MV.VENDED_ };
                    // The seller's fields are substituted only when MV.VENDED_ validates;
                    // otherwise their placeholders stay in the line.
                    if (vnd.Validar())
                    {
                        foreach (DataColumn dv in vnd.Columns)
                        {
                            if (sLine.Contains(基.꽫꾇() + dv.Table.TableName + 基.꾢꿉() + dv.ColumnName.ToUpper() + 基.꽫꽷()))
                            {
                                sLine = sLine.Replace(基.꽫꾇() + dv.Table.TableName + 基.꾢꿉() + dv.ColumnName.ToUpper() + 基.꽫꽷(), NNString(vnd.Rows[0][dv.ColumnName]));
                            }
                        }
                    }

                    li.Add(sLine);
                }
            }
            return li;
        }



        public DataTable DtEfe(int nAsi = 0, bool Recarga = false)
        {

            // Queries when nothing is cached yet, when an entry number is given, or when Recarga
            // is set; otherwise the cached table is returned as is.
            if ((dtEfe_ == null || nAsi != 0) || Recarga)
            {
                string s1 = 基.꽫꽨();
                // With an entry number, the entry and a type text chosen by EsPagos become
                // parameters, and a fragment of the base query is swapped for another.
                if (nAsi != 0)
                {
                    EN.DB.AddParameter<int>(基.꿑(), nAsi);
                    EN.DB.AddParameter<string>(基.꾨(), EsPagos ? 基.꽫꾟() : 基.꽫꾲());
                    s1 = s1.Replace(基.꽫꾻(), 基.꽫꽢());
                }
                // A reload of an existing table clears it and imports the new rows, keeping the
                // same instance that callers may already be bound to.
                if (Recarga && dtEfe_ != null)
                {
                    dtEfe_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtEfe_.ImportRow(dr);
                    }
                }
                else
                {
                    dtEfe_ = EN.Query(s1);
                }

                // CargarCajas runs only on a reload without an entry number.
                if (nAsi == 0 & Recarga)
                {
                    CargarCajas();
                }

                // After every load the first three columns are moved to ordinals 0, 1 and 2.
                dtEfe_.Columns[基.꽭꿛()].SetOrdinal(0);
                dtEfe_.Columns[基.꾔꽫()].SetOrdinal(1);
                dtEfe_.Columns[基.꾔꽤()].SetOrdinal(2);
            }
            return dtEfe_;
        }
        public DataTable DtPer(int nAsi = 0, bool Recarga = false)
        {
            if ((dtPer_ == null || nAsi != 0) || Recarga)
            {
                string s1 = 基.꽫꿞();
                // With an entry number, a different query is used and the entry becomes its
                // parameter.
                if (nAsi != 0)
                {
                    s1 = 基.꽫꽬();
                    EN.DB.AddParameter<int>(基.꿑(), nAsi);
                }
                if (Recarga && dtPer_ != null)
                {
                    dtPer_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtPer_.ImportRow(dr);
                    }
                }
                else
                {
                    dtPer_ = EN.Query(s1);
                }

                dtPer_.Columns[基.꽭꿛()].SetOrdinal(0);
                dtPer_.Columns[基.꾔꽫()].SetOrdinal(1);
                dtPer_.Columns[基.꾔꽤()].SetOrdinal(2);
            }
            return dtPer_;
        }
        public DataTable DtCup(int nAsi = 0, bool Recargar = false)
        {
            if ((dtCup_ == null || nAsi != 0) || Recargar)
            {
                string s1 = 基.꽫꾩();
                // For payments without an entry, the budget flag, the cash register number and the
                // value 3 become parameters. A register of 0 switches to another base query, and a
                // suffix is appended either way.
                if (nAsi == 0 && EsPagos)
                {
                    EN.DB.AddParameter<int>(基.꽫꽽(), EsPresupuesto ? 1 : 0);
                    EN.DB.AddParameter<short>(基.꾢꾹(), MCaja.NROCAJ_);
                    EN.DB.AddParameter<int>(基.꽫꾜(), 3);
                    if (MCaja.NROCAJ_ == 0)
                    {
                        s1 = 基.꽫꾬();
                    }
                    s1 += 基.꽫꿉();
                }
                else
                {
                    // In every other case the base query is extended with an entry filter when an
                    // entry number is given, or with a different suffix otherwise.
                    s1 = 基.꽫꽤();
                    if (nAsi != 0)
                    {
                        EN.DB.AddParameter<int>(基.꿑(), nAsi);
                        s1 += 基.꽫꽸();
                    }
                    else
                    {
                        s1 += 基.꽫꾑();
                    }
                }

                if (Recargar && dtCup_ != null)
                {
                    dtCup_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtCup_.ImportRow(dr);
                    }
                }
                else
                {
                    dtCup_ = EN.Query(s1);
                }
            }
            return dtCup_;
        }
        public DataTable DtCheP(int nAsi = 0, bool Recargar = false)
        {
            if ((dtCheP_ == null || nAsi != 0) || Recargar)
            {
                string s1 = 基.꽫꾮();
                if (nAsi != 0)
                {
                    s1 += 基.꽫꾯();
                    EN.DB.AddParameter<int>(基.꿑(), nAsi);
                }
                if (Recargar && dtCheP_ != null)
                {
                    dtCheP_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtCheP_.ImportRow(dr);
                    }
                }
                else
                {
                    dtCheP_ = EN.Query(s1);
                }
                // Without an entry number the table is emptied after loading, leaving only the
                // query's columns for new lines.
                if (nAsi == 0)
                {
                    dtCheP_.Rows.Clear();
                }
            }
            return dtCheP_;
        }
        public DataTable DtChe3(int nAsi = 0, bool Recargar = false)
        {
            if ((dtChe3_ == null || nAsi != 0) || Recargar)
            {
                string s1;
                // For payments without an entry, the budget flag and cash register are the
                // parameters. Otherwise the cheque state parameter is ecEn_Cartera for collections
                // and EnTransito for anything else, and a suffix is added when there is no entry.
                if (nAsi == 0 && EsPagos)
                {
                    EN.DB.AddParameter<int>(基.꽫꽽(), EsPresupuesto ? 1 : 0);
                    EN.DB.AddParameter<short>(基.꾢꾹(), MCaja.NROCAJ_);
                    s1 = 基.꽫꾎();
                }
                else
                {
                    EN.DB.AddParameter<FuncionesComunes.EEstadosCheques>(基.꽫꽮(), EsCobros ? FuncionesComunes.EEstadosCheques.ecEn_Cartera : FuncionesComunes.EEstadosCheques.EnTransito);
                    EN.DB.AddParameter<int>(基.꿑(), nAsi);
                    s1 = 基.꽫꿐();
                    if (nAsi == 0)
                    {
                        s1 += 基.꽫꾄();
                    }
                }

                if (Recargar && dtChe3_ != null)
                {
                    dtChe3_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtChe3_.ImportRow(dr);
                    }
                }
                else
                {
                    dtChe3_ = EN.Query(s1);
                }
            }
            return dtChe3_;
        }
        /// <summary>
        /// True only when the query returns exactly 1 for the two numbers given.
        /// </summary>
        public bool ExisteChequePro(int che, int num)
        {
            EN.DB.AddParameter<int>(基.꿑(), che);
            EN.DB.AddParameter<int>(基.꾨(), num);
            return EN.DB.GetNumber(基.꽫꾈()) == 1;
        }

        public DataTable DtTran(int nAsi = 0, bool Recargar = false)
        {
            if ((dtTran_ == null || nAsi != 0) || Recargar)
            {
                // The entry is passed even when it is 0. The type parameter is 12 for collections
                // and 11 otherwise, and the table is emptied after loading when there is no entry.
                EN.DB.AddParameter<int>(基.꿑(), nAsi);
                EN.DB.AddParameter<int>(基.꾨(), EsCobros ? 12 : 11);
                string s1 = 基.꽫꿅();
                if (Recargar && dtTran_ != null)
                {
                    dtTran_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtTran_.ImportRow(dr);
                    }
                }
                else
                {
                    dtTran_ = EN.Query(s1);
                }
                if (nAsi == 0)
                {
                    dtTran_.Rows.Clear();
                }
            }
            return dtTran_;
        }
        public DataTable DtRetDin(int nAsi = 0, bool Recargar = false)
        {
            if (dtRetDin_ == null || nAsi != 0 || Recargar)
            {
                string s1;
                // Without an entry, payments use one query (with a suffix added when
                // NoHaceRetencion is set) and other vouchers use another; with an entry, a third
                // query filters by it.
                if (nAsi == 0)
                {
                    if (EsPagos)
                    {
                        s1 = 基.꽫꽹();
                        if (NoHaceRetencion)
                        {
                            s1 += 基.꽫꾄();
                        }
                    }
                    else
                    {
                        s1 = 基.꽫꾾();
                    }

                }
                else
                {
                    EN.DB.AddParameter<int>(基.꿑(), nAsi);
                    s1 = 基.꽫꿆();
                }

                if (Recargar && dtRetDin_ != null)
                {
                    dtRetDin_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtRetDin_.ImportRow(dr);
                    }
                }
                else
                {
                    dtRetDin_ = EN.Query(s1);
                }
            }
            return dtRetDin_;
        }

        public DataTable DtRetDet(int nAsi = 0, string sCom = "", bool Recargar = false)
        {
            if ((dtRetDet_ == null || nAsi != 0) || Recargar)
            {
                // The middle fragment of the query depends on whether sCom is empty, and sCom is
                // passed as a parameter in both cases.
                string s1 = 基.꽫꽪() + (!string.IsNullOrEmpty(sCom) ? 基.꽫꽦() : 基.꽻()).ToString() + 基.꽫꾶();
                EN.DB.AddParameter<int>(基.꿑(), nAsi);
                EN.DB.AddParameter<string>(基.꾨(), sCom);
                if (Recargar && dtRetDet_ != null)
                {
                    dtRetDet_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtRetDet_.ImportRow(dr);
                    }
                }
                else
                {
                    dtRetDet_ = EN.Query(s1);
                }

                // As with the other grids, a load without an entry number keeps only the columns.
                if (nAsi == 0)
                {
                    dtRetDet_.Rows.Clear();
                }
            }
            return dtRetDet_;
        }

        public DataTable DtDtos(int nAsi = 0, bool Recargar = false)
        {
            if ((dtDtos_ == null || nAsi != 0) || Recargar)
            {
                string s1 = 基.꽫꿇();
                // The user's UNINEG_ is passed on every load; with an entry number, a different
                // query also takes the entry.
                EN.DB.AddParameter<short>(基.꿏꾧(), EN.Usuario.UNINEG_);
                if (nAsi != 0)
                {
                    s1 = 基.꽫꾠();
                    EN.DB.AddParameter<int>(基.꿑(), nAsi);
                }
                if (Recargar && dtDtos_ != null)
                {
                    dtDtos_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtDtos_.ImportRow(dr);
                    }
                }
                else
                {
                    dtDtos_ = EN.Query(s1);
                }
            }
            return dtDtos_;
        }

        public DataTable DtCuentasCon(int nAsi = 0, bool Recargar = false)
        {
            // Cached in dtCar_. The entry and a type text chosen by EsPagos are always passed, and
            // the table is emptied when the entry is 0.
            if (dtCar_ == null || nAsi != 0 || Recargar)
            {
                string s1 = 基.꽫꾽();
                EN.DB.AddParameter<int>(基.꾔꾏(), nAsi);
                EN.DB.AddParameter<string>(基.꽫꾷(), EsPagos ? 基.꽫꾲() : 基.꽫꾟());
                if (Recargar && dtCar_ != null)
                {
                    dtCar_.Rows.Clear();
                    foreach (DataRow dr in EN.Query(s1).Rows)
                    {
                        dtCar_.ImportRow(dr);
                    }
                }
                else
                {
                    dtCar_ = EN.Query(s1);
                }
                if (nAsi == 0)
                {
                    dtCar_.Rows.Clear();
                }
            }
            return dtCar_;
        }

        public bool YaExiste()
        {
            // Returns false without querying when Codigo or NroComGraba is empty, or for a
            // purchase with no account; purchases also add the account to the lookup.
            if (string.IsNullOrEmpty(Codigo) || string.IsNullOrEmpty(NroComGraba) || (EsCompras && Cab.CTACTE_ == 0))
            {
                return false;
            }
            EN.DB.AddParameter<string>(基.꿑(), Codigo);
            EN.DB.AddParameter<string>(基.꾨(), NroComGraba);
            int nEx;
            if (EsCompras)
            {
                if (Cab.CTACTE_ == 0)
                {
                    return false;
                }
                EN.DB.AddParameter<int>(基.꾢꿌(), Cab.CTACTE_);
                nEx = EN.GetNumber(基.꽫꿓());
            }
            else
            {
                nEx = EN.GetNumber(基.꽫꾨());
            }

            return nEx != 0;
        }
        /// <summary>
        /// Returns 0 without querying when Codigo or NroComGraba is empty; otherwise returns the
        /// number produced by the query for that code and voucher number.
        /// </summary>
        public int ObtenerUltimoAsi()
        {
            if (string.IsNullOrEmpty(Codigo) || string.IsNullOrEmpty(NroComGraba))
            {
                return 0;
            }
            EN.DB.AddParameter<string>(基.꿑(), Codigo);
            EN.DB.AddParameter<string>(基.꾨(), NroComGraba);
            return EN.GetNumber(基.꽫꿖());
        }
        public bool ValidarNroFiscal()
        {
            // Calls the ref overload with a local starting from 基.꽻() and returns only its boolean
            // result, dropping the value passed back through ref.
            string nCodigoFac = 基.꽻();
            return ValidarNroFiscal(ref nCodigoFac);
        }
    }
}
