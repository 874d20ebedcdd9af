/*
 * Edits stock articles and their related records inside database transactions on the shared
 * Environment.DB object. The bulk editor walks a table of articles, blends each row with the
 * values chosen on the general, price, value and stock tabs, and recomputes cost, bonus, profit
 * and list price according to the price mode. It can also push the new cost to a supplier and a
 * percentage change to one price list. Other methods delete or link images, replace an article's
 * composition, update cost after a purchase, clone an article with its prices, composition and
 * images, and look up codes and images. Each writing method starts a transaction, and on any
 * failure it rolls back and reports the error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Resources;
using SylaVel;
using Comunes;
using UtilData;
using Serilog;
using SqlKata;
using SqlKata.Compilers;
using Dapper;
using BE_Queries;

namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Modifica los articulos segun los datos pasados por parametros
        /// </summary>
        /// <param name="dtArt">Articulos</param>
        /// <param name="FP">Fijacion de Precios</param>
        /// <param name="DPGeneral">Pestana general</param>
        /// <param name="DPPrecios">Pestana precios</param>
        /// <param name="DPValores">Pestana valores</param>
        /// <param name="DPStock">Pestana stock</param>
        /// <param name="PUSOCLAVE">Usuario permite pantalla de clave</param>
        /// <param name="BLOQDESDE">Bloqueo precio costo masivo desde</param>
        /// <param name="BLOQHASTA">Bloqueo precio costo masivo hasta</param>
        /// <param name="BLOQCLAVE">Codigos de articulos a excluir de la modificacion</param>
        /// <param name="BLOQTIPPRO">Tipo de productos a excluir de la modificacion</param>
        /// <param name="BLOQMODI">Bloquear modificacion del precio de costo</param>
        /// <returns></returns>
        public int ModificarArticulosMasivo(DataTable dtArt, ref Dictionary<string, object> FP, ref Dictionary<string, object> DPGeneral, ref Dictionary<string, object> DPPrecios, 
            ref Dictionary<string, object> DPValores, ref Dictionary<string, object> DPStock, bool PUSOCLAVE, string BLOQTIPPRO = "", long BLOQDESDE = 0, long BLOQHASTA = 0, string BLOQCLAVE = "", bool BLOQMODI = false)
        {
            // These two helpers are created once and reused for every row. Their fields are
            // overwritten before each Modificar call, so nothing carries over between articles
            // except what is set again.
            ARTICULOS_X_PROVEEDOR objProv = new ARTICULOS_X_PROVEEDOR(Environment);
            PRECIOS_X_LISTAPRE objPre = new PRECIOS_X_LISTAPRE(Environment);
            int MODIFICADOS = 0;
            // This error text is shared by every Modificar call in the loop through ref, and the
            // thrown messages read it.
            string strErr = FuncionesComunes.QTB();

            try
            {
                // All rows, the supplier and price-list updates and the log share one transaction.
                // A failure on any single article rolls back every article already modified in
                // this call.
                Environment.DB.InicioTransaccion();
                LOGS Log;
                foreach (DataRow RowArt in dtArt.Rows)
                {
                    int TIPOPROD = 0;               //Tipodeproducto
                    bool EXIST = false;             //Existe en la lista de tipo productos a excluir
                    // The code comes from the row as an integer so it can be compared with the
                    // numeric lock range below.
                    int codArt = FuncionesComunes.NNInt32(RowArt["Codigo"]);

                    // BLOQTIPPRO is a comma-separated list of product types exempt from the lock.
                    // For example, "3,7" with a row TipoPro of 7 sets EXIST and skips the lock
                    // check for that row.
                    if (!string.IsNullOrEmpty(FuncionesComunes.Trim(BLOQTIPPRO)))
                    {
                        string[] arrTipPro = BLOQTIPPRO.Split(',');
                        foreach (string item in arrTipPro)
                        {
                            TIPOPROD = FuncionesComunes.NNInt32(item);
                            if (FuncionesComunes.NNInt32(RowArt["TipoPro"]) == TIPOPROD)
                            {
                                EXIST = true;
                                break;
                            }
                        }
                    }

                    // The lock flag is rebuilt from false for every row, so a row is locked only
                    // by the test below and never by the value passed in or by the previous row.
                    BLOQMODI = false;
                    // The lock applies only when the range is valid (DESDE > 0 and HASTA > DESDE),
                    // the user lacks PUSOCLAVE and the type is not exempt. The code must also lie
                    // strictly inside the range: with DESDE 100 and HASTA 200, code 150 is checked
                    // but 100 and 200 are not.
                    if (BLOQDESDE > 0 && BLOQHASTA > BLOQDESDE && !PUSOCLAVE && !EXIST && (codArt > BLOQDESDE && codArt < BLOQHASTA))
                    {
                        // Inside the range, the article is locked only if the edit touches product
                        // type, unit, price list or VAT. Each line ORs one key test into the flag.
                        BLOQMODI = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((DPGeneral.ContainsKey("Tippro") || BLOQMODI), true, false));
                        BLOQMODI = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((DPGeneral.ContainsKey("Unidad") || BLOQMODI), true, false));
                        BLOQMODI = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((DPPrecios.ContainsKey("Prelis") || BLOQMODI), true, false));
                        BLOQMODI = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((DPPrecios.ContainsKey("Iva") || BLOQMODI), true, false));
                    }

                    // A locked row, or a row whose code fails Validar, is skipped silently and not
                    // counted in MODIFICADOS.
                    ARTICULOS objArt = new ARTICULOS(Environment);
                    if (!BLOQMODI)
                    {
                        objArt.CODIGO_ = FuncionesComunes.NNString(RowArt["Codigo"]);
                        // Validar is called with only the code set, and the fields below are
                        // assigned only when it returns true.
                        if (objArt.Validar())
                        {
                            objArt.CODABR_ = FuncionesComunes.NNString(RowArt["CodAbr"]);
                            objArt.CODBAR_ = FuncionesComunes.NNString(RowArt["CodBar"]);
                            objArt.CODIGO_ = FuncionesComunes.NNString(RowArt["Codigo"]);
                            objArt.DESCRI_ = FuncionesComunes.NNString(RowArt["Descri"]);
                            objArt.UBICAC_ = FuncionesComunes.NNInt16(RowArt["ID_Ubica"]);

                            // For each field, a key present in a tab dictionary overrides the
                            // row's value, and an absent key keeps the row's value. Empty
                            // dictionaries therefore save the article as it appears in dtArt.
                            if (DPGeneral.ContainsKey("Fecalt"))
                            {
                                objArt.FECALT_ = FuncionesComunes.NNDateTime(DPGeneral["Fecalt"]);
                            }
                            else
                            {
                                objArt.FECALT_ = FuncionesComunes.NNDateTime(RowArt["Fecalt"]);
                            }

                            if (DPPrecios.ContainsKey("Iva"))
                            {
                                objArt.IVA_ = FuncionesComunes.NNDecimal(DPPrecios["Iva"]);
                            }
                            else
                            {
                                objArt.IVA_ = FuncionesComunes.NNDecimal(RowArt["Iva"]);
                            }

                            if (DPGeneral.ContainsKey("Modelo"))
                            {
                                objArt.MODELO_ = FuncionesComunes.NNInt32(DPGeneral["Modelo"]);
                            }
                            else
                            {
                                objArt.MODELO_ = FuncionesComunes.NNInt32(RowArt["Modelo"]);
                            }

                            if (DPPrecios.ContainsKey("Moneda"))
                            {
                                objArt.MONEDA_ = FuncionesComunes.NNInt16(DPPrecios["Moneda"]);
                            }
                            else
                            {
                                objArt.MONEDA_ = FuncionesComunes.NNInt16(RowArt["Moneda"]);
                            }

                            if (DPGeneral.ContainsKey("Mustk"))
                            {
                                // Flag fields from the tabs are true only when the value converts
                                // to the integer 1. Any other value gives false, while the row
                                // fallback converts the row value directly.
                                objArt.MUESTK_ = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((FuncionesComunes.NNInt32(DPGeneral["Mustk"]) == 1), true, false));
                            }
                            else
                            {
                                objArt.MUESTK_ = FuncionesComunes.NNBoolean(RowArt["Mustk"]);
                            }

                            if (DPStock.ContainsKey("Nivmin"))
                            {
                                objArt.NIVMIN_ = FuncionesComunes.NNDecimal(DPStock["Nivmin"]);
                            }
                            else
                            {
                                objArt.NIVMIN_ = FuncionesComunes.NNDecimal(RowArt["Nivmin"]);
                            }

                            if (DPStock.ContainsKey("Nivopt"))
                            {
                                objArt.NIVOPT_ = FuncionesComunes.NNDecimal(DPStock["Nivopt"]);
                            }
                            else
                            {
                                objArt.NIVOPT_ = FuncionesComunes.NNDecimal(RowArt["Nivopt"]);
                            }

                            if (DPStock.ContainsKey("Nivrep"))
                            {
                                objArt.NIVREP_ = FuncionesComunes.NNDecimal(DPStock["Nivrep"]);
                            }
                            else
                            {
                                objArt.NIVREP_ = FuncionesComunes.NNDecimal(RowArt["Nivrep"]);
                            }

                            if (DPStock.ContainsKey("Vtaweb"))
                            {
                                objArt.VTAWEB_ = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((FuncionesComunes.NNInt32(DPStock["Vtaweb"]) == 1), true, false));
                            }
                            else
                            {
                                objArt.VTAWEB_ = FuncionesComunes.NNBoolean(RowArt["Vtaweb"]);
                            }

                            if (DPGeneral.ContainsKey("Observ"))
                            {
                                objArt.OBSERV_ = FuncionesComunes.NNString(DPGeneral["Observ"]);
                            }
                            else
                            {
                                objArt.OBSERV_ = FuncionesComunes.NNString(RowArt["Observ"]);
                            }

                            if (DPGeneral.ContainsKey("Perfil"))
                            {
                                objArt.PERFIL_ = FuncionesComunes.NNInt16(DPGeneral["Perfil"]);
                            }
                            else
                            {
                                objArt.PERFIL_ = FuncionesComunes.NNInt16(RowArt["Perfil"]);
                            }

                            if (DPGeneral.ContainsKey("Subrub"))
                            {
                                objArt.SUBRUB_ = FuncionesComunes.NNInt16(DPGeneral["Subrub"]);
                            }
                            else
                            {
                                objArt.SUBRUB_ = FuncionesComunes.NNInt16(RowArt["Subrub"]);
                            }

                            // A location from the general tab replaces the ID_Ubica value assigned
                            // from the row earlier.
                            if (DPGeneral.ContainsKey("ID_Ubica"))
                            {
                                objArt.UBICAC_ = FuncionesComunes.NNInt16(DPGeneral["ID_Ubica"]);
                            }
                            else
                            {
                                objArt.UBICAC_ = FuncionesComunes.NNInt16(RowArt["ID_Ubica"]);
                            }

                            if (DPPrecios.ContainsKey("Tipmov"))
                            {
                                objArt.TIPMOV_ = FuncionesComunes.NNInt16(DPPrecios["Tipmov"]);
                            }
                            else
                            {
                                objArt.TIPMOV_ = FuncionesComunes.NNInt16(RowArt["Tipmov"]);
                            }

                            if (DPGeneral.ContainsKey("Tippro"))
                            {
                                objArt.TIPPRO_ = FuncionesComunes.NNInt16(DPGeneral["Tippro"]);
                            }
                            else
                            {
                                // The row fallback reads the column TipoPro, while the tab key is
                                // Tippro.
                                objArt.TIPPRO_ = FuncionesComunes.NNInt16(RowArt["TipoPro"]);
                            }

                            if (DPGeneral.ContainsKey("Unidad"))
                            {
                                objArt.UNIDAD_ = FuncionesComunes.NNInt16(DPGeneral["Unidad"]);
                            }
                            else
                            {
                                //Unidad
                                objArt.UNIDAD_ = FuncionesComunes.NNInt16(RowArt["Unidad"]);
                            }

                            if (DPGeneral.ContainsKey("Conser"))
                            {
                                objArt.CONSER_ = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((FuncionesComunes.NNInt32(DPGeneral["Conser"]) == 1), true, false));
                            }
                            else
                            {
                                objArt.CONSER_ = FuncionesComunes.NNBoolean(RowArt["Conser"]);
                            }

                            if (DPGeneral.ContainsKey("Muelis"))
                            {
                                objArt.MUELIS_ = FuncionesComunes.NNBoolean(FuncionesComunes.IIf((FuncionesComunes.NNInt32(DPGeneral["Muelis"]) == 1), true, false));
                            }
                            else
                            {
                                objArt.MUELIS_ = FuncionesComunes.NNBoolean(RowArt["Muelis"]);
                            }

                            if (DPPrecios.ContainsKey("Comisi"))
                            {
                                objArt.COMISI_ = FuncionesComunes.NNDecimal(DPPrecios["Comisi"]);
                            }
                            else
                            {
                                objArt.COMISI_ = FuncionesComunes.NNDecimal(RowArt["Comisi"]);
                            }

                            if (DPGeneral.ContainsKey("Presen"))
                            {
                                objArt.PRESEN_ = FuncionesComunes.NNInt16(DPGeneral["Presen"]);
                            }
                            else
                            {
                                objArt.PRESEN_ = FuncionesComunes.NNInt16(RowArt["Presen"]);
                            }

                            if (DPGeneral.ContainsKey("Gtacom"))
                            {
                                objArt.GTACOM_ = FuncionesComunes.NNInt16(DPGeneral["Gtacom"]);
                            }
                            else
                            {
                                objArt.GTACOM_ = FuncionesComunes.NNInt16(RowArt["GtaCom"]);
                            }

                            if (DPGeneral.ContainsKey("Gtavta"))
                            {
                                objArt.GTAVTA_ = FuncionesComunes.NNInt16(DPGeneral["Gtavta"]);
                            }
                            else
                            {
                                objArt.GTAVTA_ = FuncionesComunes.NNInt16(RowArt["GtaVta"]);
                            }

                            // Cost, profit percentage, list price and bonus always start from the
                            // row, and the price-mode switch below derives new values from them.
                            objArt.STRUTI_ = FuncionesComunes.NNString(RowArt["Struti"]);
                            objArt.COSREP_ = FuncionesComunes.NNDecimal(RowArt["Cosrep"]);
                            objArt.PORUTI_ = FuncionesComunes.NNDecimal(RowArt["Poruti"]);
                            objArt.PRELIS_ = FuncionesComunes.NNDecimal(RowArt["Prelis"]);
                            objArt.BONIFI_ = FuncionesComunes.NNDecimal(RowArt["Bonifi"]);

                            // Net cost after bonus. For example, a cost of 110 with a 5% bonus
                            // gives 104.5.
                            decimal PrecioEnPesos = 0;

                            // Without TipoPrecio the prices stay as read from the row. Values
                            // other than 1 to 5 match no case and also leave them unchanged.
                            if (DPValores.ContainsKey("TipoPrecio"))
                            {
                                int TipoPrecio = FuncionesComunes.NNInt32(DPValores["TipoPrecio"]);
                                switch (TipoPrecio)
                                {
                                    // Mode 1 raises cost by the Aumento percentage: a cost of 100
                                    // with Aumento 10 gives 110.
                                    case 1:
                                        //% Aumento
                                        objArt.COSREP_ = objArt.COSREP_ * (1.0M + FuncionesComunes.NNDecimal(DPValores["Aumento"]) / 100);
                                        PrecioEnPesos = objArt.COSREP_ * (1 - objArt.BONIFI_ / 100);
                                        // With IpPrLi the list price is kept and the profit
                                        // percentage is derived from it. Otherwise, when ValU is
                                        // set, the list price is rebuilt from net cost and the
                                        // existing profit.
                                        if (DPValores.ContainsKey("IpPrLi") && FuncionesComunes.NNBoolean(DPValores["IpPrLi"]))
                                        {
                                            //P.Utilidad
                                            if (PrecioEnPesos == 0)
                                            {
                                                // With zero net cost the profit formula would divide
                                                // by zero, so the profit field takes the list price
                                                // itself.
                                                objArt.PORUTI_ = objArt.PRELIS_;
                                            }
                                            else
                                            {
                                                // Profit is the margin over net cost as a
                                                // percentage. For example, a list price of 125.4
                                                // over a net cost of 104.5 gives 20.
                                                objArt.PORUTI_ = (100 / PrecioEnPesos) * (objArt.PRELIS_ - PrecioEnPesos);
                                            }
                                            // STRUTI_ holds the profit as text rounded to two
                                            // decimals.
                                            objArt.STRUTI_ = FuncionesComunes.NNString(Math.Round(objArt.PORUTI_, 2));
                                        }
                                        else
                                        {
                                            // With net cost 104.5 and profit 20, the list price
                                            // becomes 125.4.
                                            if (FuncionesComunes.NNBoolean(DPValores["ValU"])) 
                                            {
                                                //Precio en pesos y P.Utilidad
                                                objArt.PRELIS_ = PrecioEnPesos * (1.0M + objArt.PORUTI_ / 100);
                                            }
                                        }
                                        break;

                                    // Mode 2 sets the bonus and recomputes the list price from
                                    // cost. For example, cost 100, bonus 10 and profit 50 give a
                                    // net of 90 and a list price of 135.
                                    case 2:
                                        //Bonificacion
                                        objArt.BONIFI_ = FuncionesComunes.NNDecimal(DPValores["Bonifi"]);
                                        objArt.STRBON_ = FuncionesComunes.NNString(objArt.BONIFI_);
                                        PrecioEnPesos = FuncionesComunes.NNDecimal(objArt.COSREP_ * (1.0M - objArt.BONIFI_ / 100));
                                        objArt.PRELIS_ = PrecioEnPesos * (1.0M + objArt.PORUTI_ / 100);
                                        break;

                                    // Mode 3 adds Utilidad to the current profit when IpPrLi is
                                    // set, and otherwise replaces the profit when Utilidad is
                                    // given.
                                    case 3:
                                        //P.Utilidad
                                        if (DPValores.ContainsKey("IpPrLi") && FuncionesComunes.NNBoolean(DPValores["IpPrLi"]))
                                        {
                                            objArt.PORUTI_ += FuncionesComunes.NNDecimal(DPValores["Utilidad"]);
                                        }
                                        else if (DPValores.ContainsKey("Utilidad"))
                                        {
                                            objArt.PORUTI_ = FuncionesComunes.NNDecimal(DPValores["Utilidad"]);
                                        }

                                        objArt.STRUTI_ = FuncionesComunes.NNString(Math.Round(objArt.PORUTI_, 2));

                                        // AdEnCo keeps the list price and back-computes cost from
                                        // the new profit, so list price 120 with profit 20 gives
                                        // cost 100. PCSBon instead keeps cost and rebuilds the
                                        // list price from net cost.
                                        if (DPValores.ContainsKey("AdEnCo") && FuncionesComunes.NNBoolean(DPValores["AdEnCo"]))
                                        {
                                            //Agregar Porcentaje de utilidad en costo
                                            objArt.COSREP_ = objArt.PRELIS_ / (1.0M + objArt.PORUTI_ / 100);
                                        }
                                        else if (DPValores.ContainsKey("PCSBon") && FuncionesComunes.NNBoolean(DPValores["PCSBon"]))
                                        {
                                            //Utilizar precio de costo cons bonificacion
                                            PrecioEnPesos = FuncionesComunes.NNDecimal(objArt.COSREP_ * (1.0M - objArt.BONIFI_ / 100));
                                            objArt.PRELIS_ = PrecioEnPesos * (1.0M + objArt.PORUTI_ / 100);
                                        }
                                        break;

                                    // Mode 4 raises the list price by the Prelis percentage: 100
                                    // with 10 gives 110.
                                    case 4:
                                        //Precio en pesos
                                        objArt.PRELIS_ = objArt.PRELIS_ * (1.0M + FuncionesComunes.NNDecimal(DPValores["Prelis"]) / 100);

                                        // UpACos derives cost from the new list price by removing
                                        // the profit. A profit of exactly -100% would make the
                                        // divisor zero, so in that case cost equals the list
                                        // price.
                                        if (DPValores.ContainsKey("UpACos") && FuncionesComunes.NNBoolean(DPValores["UpACos"]))
                                        {
                                            //Utilizar precio de lista como costo
                                            if (objArt.PORUTI_ / 100 == -1)
                                            {
                                                objArt.COSREP_ = objArt.PRELIS_;
                                            }
                                            else
                                            {
                                                objArt.COSREP_ = objArt.PRELIS_ / (1.0M + objArt.PORUTI_ / 100);
                                            }
                                        }
                                        else if (DPValores.ContainsKey("CalcU") && FuncionesComunes.NNBoolean(DPValores["CalcU"]))
                                        {
                                            //Calcular Utilidad
                                            PrecioEnPesos = FuncionesComunes.NNDecimal(objArt.COSREP_ * (1.0M - objArt.BONIFI_ / 100));
                                            if (PrecioEnPesos == 0)
                                            {
                                                objArt.PORUTI_ = objArt.PRELIS_;
                                            }
                                            else
                                            {
                                                objArt.PORUTI_ = (100 / PrecioEnPesos) * (objArt.PRELIS_ - PrecioEnPesos);
                                            }
                                            objArt.STRUTI_ = FuncionesComunes.NNString(Math.Round(objArt.PORUTI_, 2));
                                        }
                                        break;

                                    // Mode 5 sets cost to the given Cosrep when CosNue is set, or
                                    // adds Cosrep to the current cost when AdCosr is set. The list
                                    // price and profit are left as they are.
                                    case 5:
                                        if (DPValores.ContainsKey("CosNue") && FuncionesComunes.NNBoolean(DPValores["CosNue"]))
                                        {
                                            objArt.COSREP_ = FuncionesComunes.NNDecimal(DPValores["Cosrep"]);
                                        }
                                        else if (DPValores.ContainsKey("AdCosr") && FuncionesComunes.NNBoolean(DPValores["AdCosr"]))
                                        {
                                            objArt.COSREP_ += FuncionesComunes.NNDecimal(DPValores["Cosrep"]);
                                        }
                                        break;
                                }
                            }

                            // A failed save throws, and the catch below rolls back the whole
                            // batch.
                            if (!objArt.Modificar("|Aplicar Modificacion Masiva", ref strErr))
                            {
                                throw new Exception("[EXCEPTION]Error al modificar el articulo Codigo:" + objArt.CODIGO_ + "- " + strErr);
                            }

                            //Modifica tambien el precio de costo del articulo en el proveedor
                            if (DPValores.ContainsKey("TipoPrecio") && FuncionesComunes.NNInt32(FuncionesComunes.NNString(DPValores["TipoPrecio"])) != 0 && FP.ContainsKey("CheckCost") && FuncionesComunes.NNBoolean(DPPrecios["CheckCost"]))
                            {
                                objProv.ARTICU_ = objArt.CODIGO_;
                                objProv.PROVEE_ = FuncionesComunes.NNInt32(FP["CheckCost"]);
                                objProv.PRECIO_ = objArt.COSREP_;
                                if (!objProv.Modificar("", ref strErr))
                                {
                                    throw new Exception("[EXCEPTION]Error al modificar el precio en artxprov para el articulo seleccionado - " + strErr);
                                }
                            }

                            // A percentage change is applied to one price list only when the price
                            // tab names a list in Prelis and Diferencia is non-zero.
                            if (DPPrecios.ContainsKey("Prelis") && Math.Abs(FuncionesComunes.NNDecimal(DPPrecios["Diferencia"])) != 0M)
                            {
                                //Incrementar precio de lista en la lista indicada
                                objPre.CODART_ = objArt.CODIGO_;
                                objPre.LISTA_ = FuncionesComunes.NNInt16(DPPrecios["Prelis"]);

                                // The article and list parameters are added to Environment.DB just
                                // before the GetDate call whose result sets FECVIG_.
                                Environment.DB.AddParameter("@CODART", objPre.CODART_);
                                Environment.DB.AddParameter("@LISTA", objPre.LISTA_);

                                objPre.FECVIG_ = FuncionesComunes.NNDate( Environment.DB.GetDate("GetDateConTabla"));

                                // The list price is changed only when Validar accepts the record;
                                // otherwise the row is still counted as modified.
                                if (objPre.Validar())
                                {
                                    // The new price is the old price plus Diferencia percent of
                                    // it. For example, 200 with Diferencia 10 gives 220. When the
                                    // old price is 0, 1 is used as the base, so Diferencia 10
                                    // gives 0.1.
                                    objPre.PRECIO_ = (objPre.PRECIO_ + (FuncionesComunes.NNDecimal(
                                        FuncionesComunes.IIf(objPre.PRECIO_ == 0, 1, objPre.PRECIO_)) / 100 *
                                                                        FuncionesComunes.NNDecimal(DPPrecios["Diferencia"])));
                                    if (!objPre.Modificar("|Aplicar Modificacion Masiva", ref strErr))
                                    {
                                        throw new Exception("[EXCEPTION]Error al modificar el precio de lista - " + strErr);
                                    }
                                }
                            }
                            // Only articles that passed the lock check and Validar and were saved
                            // are counted.
                            MODIFICADOS += 1;

                        }
                    }
                }

                // The log records the keys and values of the general and price tabs, for example
                // "Tippro: 3|", on separate lines after a header. The value and stock tabs are not
                // included.
                Log = new LOGS(Environment) {OBSERV_ = "Propiedades updated"};
                Log.OBSERV_ += System.Environment.NewLine;
                foreach (KeyValuePair<string, object> item in DPGeneral)
                {
                    Log.OBSERV_ += item.Key + ": " + FuncionesComunes.NNString(item.Value) + "|";
                }
                Log.OBSERV_ += System.Environment.NewLine;
                foreach (KeyValuePair<string, object> item in DPPrecios)
                {
                    Log.OBSERV_ += item.Key + ": " + FuncionesComunes.NNString(item.Value) + "|";
                }
                // The log is written before the commit call, after all rows have been processed.
                Environment.GrabarLog("4837", Log.OBSERV_, 0, "|Aplicar Modificacion Masiva");
                
                Environment.DB.FinTransaccion();
            }
            catch (Exception e)
            {
                // The rollback undoes every article in the batch. The original exception is kept
                // as the inner exception of the one thrown to the caller.
                Environment.DB.RollbackTransaccion();
                throw new Exception("[EXCEPTION] Error al modificar articulos a granel", e);
            }

            // Returns the number of articles saved. The value is 0 when every row was locked,
            // invalid or dtArt was empty.
            return MODIFICADOS;
        }

        /// <summary>
        /// Elimina una imagen del articulo
        /// </summary>
        /// <param name="codArt"></param>
        /// <param name="img"></param>
        /// <param name="Log"></param>
        /// <returns></returns>
        public bool EliminarImagenArticulo(string codArt, IMAGENES img, LOGS Log = null)
        {
            // Removes an image from an article in one transaction. The article-image link is
            // deleted first, then the image record itself.
            string strErr = FuncionesComunes.QTB();
            IMG_ART objImgArt = new IMG_ART(Environment);
            try
            {
                Environment.DB.InicioTransaccion();
                objImgArt.CODART_ = codArt;
                objImgArt.IMAGEN_ = img.NUMERO_;                
                // A failure in either delete rolls back both. The method then returns false, and
                // strErr and the exception details are not passed back to the caller.
                if (!objImgArt.Eliminar("|Eliminar Foto Articulo", false, ref strErr))
                {
                    throw new Exception("[EXCEPTION]Error al eliminar la imagen art " + strErr);
                }
                if (!img.Eliminar("|Eliminar Foto Articulo", false, ref strErr, Log))
                {
                    throw new Exception("[EXCEPTION]Error al eliminar la imagen art " + strErr);
                }
                
                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception)
            {
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole composition of an article: every component currently listed for
        /// CodArt is deleted, then each row of dtComp is inserted as a component with its quantity.
        /// </summary>
        private bool AgregarComposicion(DataTable dtComp, string CodArt)
        {
            try
            {
                Environment.DB.InicioTransaccion();
                // Existing components are read through ConsultarComposicion and deleted one by
                // one, with CodArt as parent and the row's Codigo as child.
                foreach (DataRow item in ConsultarComposicion(CodArt, 0, FuncionesComunes.QTB(), 1.0M).Rows)
                {
                    GRUPO_ART objGA = new GRUPO_ART(Environment);
                    objGA.PADRE_ = CodArt;
                    objGA.HIJO_ = FuncionesComunes.NNString(item["Codigo"]);

                    string strErr = FuncionesComunes.QTB();
                    if (!objGA.Eliminar("|Eliminar grupo art", false, ref strErr, null))
                    {
                        throw new Exception("[EXCEPTION]Error al eliminar grupo art " + strErr);
                    }
                }
                // A null dtComp leaves the article with no components once the deletes succeed.
                if (dtComp != null)
                {
                    foreach (DataRow item in dtComp.Rows)
                    {
                        GRUPO_ART objGA = new GRUPO_ART(Environment);
                        objGA.PADRE_ = CodArt;
                        objGA.HIJO_ = FuncionesComunes.NNString(item["Codigo"]);
                        objGA.CANTID_ = FuncionesComunes.NNDecimal(item["Cantid"]);

                        string strErr = FuncionesComunes.QTB();
                        // Each component gets a new GRUPO_ART with parent, child code and quantity
                        // from the row. Any failed insert rolls back the deletes as well, and the
                        // method returns false.
                        if (!objGA.Agregar(false, ref strErr, null))
                        {
                            throw new Exception("[EXCEPTION]Error al agregar grupo art " + strErr);
                        }
                    }
                }
                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception)
            {
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that discards the error message and returns only the success flag.
        /// </summary>
        public bool ActualizarPrecioCosto(DataRow detCompro, int monedaCompro, DateTime fechaCompro)
        {
            string strErr = FuncionesComunes.QTB();
            return ActualizarPrecioCosto(detCompro, monedaCompro, fechaCompro, ref strErr);
        }

        /// <summary>
        /// Updates an article's cost from a purchase detail row with Codigo, Cantid, Costo and
        /// Repone1. It converts currency and either averages or replaces the cost, then recomputes
        /// the profit or the list price. The return value is true on success or when the update
        /// setting is off, and false with a message in strErr otherwise.
        /// </summary>
        public bool ActualizarPrecioCosto(DataRow detCompro, int monedaCompro, DateTime fechaCompro, ref string strErr)
        {
            bool bRet = false;

            decimal CotizaMoneda = 0;

            try
            {
                // When the SttkAlwaysUpdateCost setting can't be loaded or its flag is off, the
                // method returns true without touching the article.
                if (!Environment.PH.Setear("SttkAlwaysUpdateCost") || !Environment.PH.BOOLE1_)
                {
                    return true;
                }

                // The article is loaded into the class-level Article field, so its values stay
                // there after this call.
                Article = new ARTICULOS(Environment) {CODIGO_ = FuncionesComunes.NNString(detCompro["Codigo"])};
                Article.Validar();

                // Only a positive purchase quantity on an article that moves stock updates the
                // cost; anything else returns false with a message.
                if (FuncionesComunes.NNDecimal(detCompro["Cantid"]) > 0 && Article.MUESTK_)
                {
                    decimal CotizaV = 1.0M;
                    //Actualiza precio de costo del articulo

                    if (Article.MONEDA_ != monedaCompro)
                    {
                        // When the article's currency differs from the purchase currency, the rate
                        // from DarTasa for the purchase date converts the purchase cost into the
                        // article's currency by division.
                        if (CotizaMoneda == 0)
                        {
                            MONEDAS Mon1 = new MONEDAS(Environment) {NUMERO_ = Article.MONEDA_};
                            Mon1.Validar();
                            CotizaV = FuncionesComunes.NNDecimal(DarTasa(Article.MONEDA_, monedaCompro,
                                fechaCompro));
                            if (CotizaV == 0)
                            {
                                strErr = "El TC es igual a 0, NO se actualiza el costo del artículo.";
                                bRet = false;
                            }
                        }
                        else
                        {
                            CotizaV = CotizaMoneda;
                        }
                    }

                    decimal Costo = 0;

                    //Bonificacion
                    if (Environment.PH.NUMER2_ == 1)
                    {
                        Costo = FuncionesComunes.NNDecimal(detCompro["Costo"]) / CotizaV *
                                    (1 - FuncionesComunes.NNDecimal(detCompro["Repone1"]) / 100);
                        Article.BONIFI_ = 0;
                        Article.STRBON_ = "0";
                    }
                    else
                    {
                        Costo = FuncionesComunes.NNDecimal(detCompro["Costo"]) / CotizaV;
                        Article.BONIFI_ = FuncionesComunes.NNDecimal(detCompro["Repone1"]);
                        Article.STRBON_ = FuncionesComunes.NNDecimal(detCompro["Repone1"]).ToString();
                    }

                    // The article is saved only when the cost changed or a bonus is set; otherwise
                    // bRet stays false.
                    if (Article.COSREP_ != FuncionesComunes.NNDecimal(Costo) || Article.BONIFI_ != 0)
                    {
                        //Actualiza Promedio de costo
                        if (Environment.PH.NUMER1_ == 1)
                        {
                            decimal StockAnt = ObtenerStockFisico(Article.CODIGO_);
                            StockAnt =
                                FuncionesComunes.NNDecimal(FuncionesComunes.IIf(StockAnt < 0, 0, StockAnt));
                            Article.COSREP_ =
                                (StockAnt * Article.COSREP_ + FuncionesComunes.NNDecimal(detCompro["Cantid"]) * Costo) /
                                (StockAnt + FuncionesComunes.NNDecimal(detCompro["Cantid"]));
                        }
                        else
                        {
                            //Actualiza Ultimo de costo
                            Article.COSREP_ = FuncionesComunes.NNDecimal(Math.Round(Costo, 4));
                        }

                        //Recalcula P.Venta o P.Utilidad
                        if (Environment.PH.BOOLE2_)
                        {
                            Article.PORUTI_ = Math.Round((Article.PRELIS_ / (Article.COSREP_ * (1 - Article.BONIFI_ / 100)) - 1) * 100, 2);
                            Article.STRUTI_ = FuncionesComunes.NNString(Article.PORUTI_);
                        }
                        else
                        {
                            Article.PRELIS_ = Math.Round(Article.COSREP_ * (1 - Article.BONIFI_ / 100) * (1 + Article.PORUTI_ / 100), 4);
                        }

                        // The outcome of this save decides the return value and the message in
                        // strErr.
                        if (!Article.Modificar("Modificar Precio Costo", ref strErr))
                        {
                            strErr = "[EXCEPTION]Error al modificar el precio de costo " + strErr;
                            bRet = false;
                        }
                        else
                        {
                            bRet = true;
                        }
                    }
                }
                else
                {
                    strErr = "El articulo está sin stock o no mueve stock.";
                    bRet = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into a message carrying the article code, and the method
                // returns false instead of throwing.
                strErr = "[EXCEPTION]Modificar Precio Costo - " +
                         FuncionesComunes.NNString(detCompro["Codigo"]) + " - " + ex.Message;
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Clonar el articulo completo
        /// </summary>
        /// <param name="oldCod">Codigo del articulo a clonar</param>
        /// <param name="newCod">Codigo para el nuevo articulo</param>
        /// <param name="pbConPrecioProveedor"></param>
        /// <param name="poDtArtComp"></param>
        /// <param name="Log"></param>
        /// <param name="ConImg"></param>
        /// <returns></returns>
        public string ClonarTodo(string oldCod, string newCod, 
            bool pbConPrecioProveedor, DataTable poDtArtComp, ref LOGS Log, bool ConImg = false)
        {
            // Copies an article under a new code in one transaction, together with its supplier
            // costs, price-list prices, the given composition and, optionally, its image links.
            // Returns "OK", or the message of the exception that caused the rollback.
            try
            {
                Environment.DB.InicioTransaccion();
                //Inserta el artculo
                ARTICULOS objArt = new ARTICULOS(Environment) {CODIGO_ = oldCod};
                // The source article is loaded by its old code; only the code and the WOOID_ field
                // are changed before it is inserted as a new article.
                if (objArt.Validar())
                {
                    //Llenar los campos necesarios                
                    objArt.CODIGO_ = newCod;
                    objArt.WOOID_ = 0;

                    string strErr = FuncionesComunes.QTB();
                    if (!objArt.Agregar(false, ref strErr))
                    {
                        throw new Exception("[EXCEPTION]Error al cargar el articulo - " + strErr);
                    }

                    //Inserta el precio de costo asociado a cada proveedor
                    DataTable dtPrecProv = ConsultarCostosProveedor(oldCod);
                    // Supplier costs and list prices are copied only when the source has rows for
                    // them.
                    if (dtPrecProv.Rows.Count > 0)
                    {
                        if (!ModificarCostosPorProveedor(objArt, dtPrecProv))
                        {
                            throw new Exception("[EXCEPTION]Error al clonar el precio de costo por proveedor");
                        }
                    }
                    //Inserta el precio de las distintas Listas
                    DataTable dtListPre = ConsultarPreciosPorLista(oldCod);
                    if (dtListPre.Rows.Count > 0)
                    {
                        if (!ModificarPreciosPorLista(dtListPre, newCod))
                        {
                            throw new Exception("[EXCEPTION]Error al clonar el precio en la lista");
                        }
                    }

                    // The composition comes from poDtArtComp rather than from the source article,
                    // and is copied only when that table has rows.
                    if (poDtArtComp != null && poDtArtComp.Rows.Count > 0)
                    {
                        //Copia la composicion del articulo
                        if (!AgregarComposicion(poDtArtComp, newCod))
                        {
                            throw new Exception("[EXCEPTION]Error al agregar la composicion");
                        }
                    }

                    // Images are not duplicated. Each image number already linked to the source is
                    // linked to the new code as well.
                    if (ConImg)
                    {
                        DataTable dtImagenes = ObtenerImagenesFromCodArt(oldCod);
                        foreach (DataRow rowImg in dtImagenes.Rows)
                        {
                            if (!new IMG_ART(Environment)
                            {
                                IMAGEN_ = FuncionesComunes.NNInt32(rowImg["NUMERO"]),
                                CODART_ = newCod
                            }.Agregar(false, ref strErr))
                            {
                                throw new Exception("[EXCEPTION]Error al vincular la imagen " + strErr);
                            }
                        }
                    }

                    // The caller's log entry is recorded only when one is given, and inside the
                    // same transaction as the copy.
                    if (Log != null)
                    {
                        Environment.GrabarLog(Log.CASOUS_, Log.OBSERV_, Log.PKNUME_, Log.PKTEXT_);
                    }
                }
                else
                {
                    // A source code that fails Validar aborts the copy, and the caller receives
                    // this message.
                    throw new Exception("El código origen no existe en la BD");
                }
                Environment.DB.FinTransaccion();

                return "OK";
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                return ex.Message;
            }
        }

        /// <summary>
        /// Obtiene la imagen de un articulo
        /// </summary>
        /// <param name="codArt"></param>
        /// <returns></returns>
        public byte[] ObtenerImagenArticulo(string codArt)
        {
            // Returns the bytes of the first image listed for the article, or null when there is
            // none or Validar rejects it.
            IMAGENES objImg = new IMAGENES(Environment);
            Sistema objSis = new Sistema(Environment);
            try
            {
                DataTable dt = objSis.ConsultarImagenes(codArt);
                if (dt.Rows.Count > 0)
                {
                    objImg.NUMERO_ = FuncionesComunes.NNInt32(dt.Rows[0]["NUMERO"]);
                    if (objImg.Validar())
                    {
                        return objImg.IMAGEN_;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string ObtenerCodArtForCodBar( string cb )
        {
            // Looks up an article code from a barcode through the named query GetCodArtForCodBar,
            // which receives the @CODBAR parameter.
            Environment.DB.AddParameter( "@CODBAR", cb ); 
            return Environment.DB.GetString( "GetCodArtForCodBar" );
        }
        
        public DataTable ObtenerImagenesFromCodArt(string codart, bool SoloNuevos = false)
        {
            // Lists the images linked to an article with their article code. For example, with
            // SoloNuevos the query becomes: SELECT I.*,IA.ARTICU FROM IMAGENES I JOIN IMG_ART IA
            // ON I.NUMERO=IA.IMAGEN LEFT JOIN WEBIMG W ON I.NUMERO=W.NUMERO WHERE ARTICU=@CODART
            // AND W.NUMERO IS NULL.
            string Query = "SELECT I.*,IA.ARTICU FROM IMAGENES I JOIN IMG_ART IA ON I.NUMERO=IA.IMAGEN  ";
            if (SoloNuevos)
                Query += "LEFT JOIN WEBIMG W ON I.NUMERO=W.NUMERO   ";
            Query += "WHERE ARTICU=@CODART";
            // The left join paired with IS NULL keeps only images that have no WEBIMG row.
            if (SoloNuevos)
                Query += " AND W.NUMERO IS NULL";

            // The article code is passed as the @CODART parameter rather than written into the SQL
            // text.
            Environment.AddParameter("@CODART", codart);
            return Environment.Query(Query);
        }
    }
}
