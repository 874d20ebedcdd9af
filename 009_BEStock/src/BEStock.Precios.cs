/*
 * Prices articles and saves price data for them. GetPrecioComp prices an article from its
 * component table DtComp. ObtenerValoresAdicionales reads one set of extra values from the
 * VAL_ADIC database function, and AgregarValoresAdicionales copies that set onto a line and adds
 * the resulting amount to a running price. ModificarPrecios runs a batch of article rows inside
 * one transaction: it can create or update a price list, then adds or updates articles and writes
 * either per-list prices or the article's own price, logging each price change. The two private
 * helpers each replace one article's per-list prices or per-supplier costs by deleting and
 * re-inserting inside their own transaction, and they report failure as false instead of throwing.
 */
using System;
using System.Data;
using SylaVel;

namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Comi and MaxBon are passed by reference to every GetPrecio call, so in the package case
        /// each component's call receives what the previous one left in them. The result is 0 when
        /// DtComp has no rows or when Article.TIPCOM_ matches none of the four handled types.
        /// </summary>
        public decimal GetPrecioComp(short lista, decimal TT,ref decimal Comi,ref decimal MaxBon,bool Modificada)
        {
            decimal RES = 0;
            try
            {
                // An empty component table skips pricing entirely and returns 0.
                if (DtComp.Rows.Count > 0)
                {
                    switch (Article.TIPCOM_)
                    {
                        // Both equipment types price the article as a whole through the
                        // four-argument GetPrecio, ignoring the individual component rows.
                        case (short)Enumerados.EnumTipcomEns.eEquClasico:
                        case (short)Enumerados.EnumTipcomEns.eEquOptico:
                            RES = GetPrecio(lista,TT,ref Comi,ref MaxBon);
                            break;
                        case (short)Enumerados.EnumTipcomEns.ePacClasico:
                        case (short)Enumerados.EnumTipcomEns.ePacOptico:
                            // Each component is priced by its CODIGO, and the price is written
                            // back into its npre column, so DtComp itself changes. The total adds
                            // npre times CANTID; components at 100 x 2 and 50 x 1 give 250.
                            foreach (DataRow row in DtComp.Rows)
                            {
                                row["npre"] = GetPrecio(lista, TT,ref Comi,ref MaxBon,Comunes.FuncionesComunes.NNString(row["CODIGO"]),false);
                                RES += Comunes.FuncionesComunes.NNDecimal(row["npre"]) * Comunes.FuncionesComunes.NNDecimal(row["CANTID"]);
                            }
                            break;
                    }
                }
            }
            catch(Exception)
            {
                // Any exception from the pricing calls or the row access is replaced by this one
                // with no inner exception, so callers see only this message.
                throw new Exception("Error al obtener el precio de componentes");
            }
            return RES;
        }

        /// <summary>
        /// Each filter defaults to -1, or "-1" for the article code, and is passed to VAL_ADIC
        /// unchanged; how those values are interpreted is decided in the database. The parameters
        /// are queued on Environment.DB and must all be added before Query runs.
        /// </summary>
        public DataTable ObtenerValoresAdicionales(short nSUBRUB = -1, int nMODELO= -1,string sCODART="-1", short nLISPRE=-1,
            short nTIPPRO=-1,int nClient=-1,short nCatego=-1, short nZONA=-1, short nVENDED=-1)
        {
            this.Environment.DB.AddParameter("@nSUBRUB", nSUBRUB, null);
            this.Environment.DB.AddParameter("@nMODELO", nMODELO, null);
            this.Environment.DB.AddParameter("@sCODART", sCODART, null);
            this.Environment.DB.AddParameter("@nLISPRE", nLISPRE, null);
            this.Environment.DB.AddParameter("@nTIPPRO", nTIPPRO, null);
            this.Environment.DB.AddParameter("@nCLIENT", nClient, null);
            this.Environment.DB.AddParameter("@nCATEGO", nCatego, null);
            this.Environment.DB.AddParameter("@nZONA", nZONA, null);
            this.Environment.DB.AddParameter("@nVENDED", nVENDED, null);
            // These five columns are exactly the ones AgregarValoresAdicionales copies onto the
            // line.
            var sql = "SELECT BONVEN_ ,STRBON_,FLGPRO_,POSPOR_,PRECIO_ FROM VAL_ADIC(@nSUBRUB,@nMODELO,@sCODART,@nLISPRE,@nTIPPRO,@nCLIENT,@nCATEGO,@nZONA,@nVENDED)";
            return this.Environment.Query(sql);
        }
        /// <summary>
        /// Unlike ObtenerValoresAdicionales, this method defaults sCODART to an empty string, so
        /// callers that rely on its defaults send "" rather than "-1". Extra values are applied
        /// only when VAL_ADIC returns exactly one row. Zero rows, or more than one, clear the six
        /// columns and leave tpre unchanged.
        /// </summary>
        public void AgregarValoresAdicionales(DataRow row,ref decimal tpre,short nSUBRUB=-1, int nMODELO = -1, string sCODART = "", short nLISPRE = -1
            , short nTIPPRO = -1,int nClient=-1, short nCatego = -1, short nZONA = -1, short nVENDED = -1)
        {
            var dt = this.ObtenerValoresAdicionales(nSUBRUB, nMODELO, sCODART, nLISPRE, nTIPPRO, nClient, nCatego, nZONA, nVENDED);
            decimal porcRow=0;
            // A single matching row is required; an ambiguous result is treated the same as no
            // result.
            if (dt.Rows.Count == 1)
            {
                var valAdicRow = dt.Rows[0];
                decimal porc = Comunes.FuncionesComunes.NNDecimal(valAdicRow["BONVEN_"]);
                decimal pesos = Comunes.FuncionesComunes.NNDecimal(valAdicRow["PRECIO_"]);
                decimal comisi = Comunes.FuncionesComunes.NNDecimal(valAdicRow["FLGPRO_"]);

                row["STRBON_"] = valAdicRow["STRBON_"];
                row["POSPOR_"] = valAdicRow["POSPOR_"];
                row["BONVEN_"] = porc;
                row["PRECIO_"] = pesos;
                row["FLGPRO_"] = comisi;
                // The three sources are mutually exclusive, in this order: a BONVEN_ percentage,
                // then a fixed PRECIO_ amount, then FLGPRO_. Example: with tpre 200 and BONVEN_ 5,
                // porcRow is (200/100)*5 = 10.0000, and tpre becomes 210.
                if (porc != 0)
                {
                    porcRow = Math.Round((tpre / 100) * porc, 4);
                }
                else if (pesos != 0)
                {
                    // A fixed amount is added as it is, rounded to four decimals, whatever tpre
                    // is.
                    porcRow = Math.Round(pesos, 4);
                }
                else if (comisi != 0 && Comunes.FuncionesComunes.NNDecimal(row["CANTID"]) != 0)
                {
                    // BONIFI_ times the flag, spread over the line quantity; a line without quantity adds nothing.
                    porcRow = Math.Round(Comunes.FuncionesComunes.NNDecimal(row["BONIFI_"]) * comisi /
                        Comunes.FuncionesComunes.NNDecimal(row["CANTID"]), 4);
                }
                // PESOS_ records the amount that was added. Because tpre is passed by reference,
                // later calls that share it compute their percentages on the total as it has grown
                // so far.
                row["PESOS_"] = porcRow;
                tpre += porcRow;
                // Returning here keeps the values just copied from being cleared by the reset
                // below.
                return;
            }
            // The columns are reset so that a row left over from an earlier call does not keep
            // extra values when no single match is found.
            row["STRBON_"] = "";
            row["POSPOR_"] = 0;
            row["BONVEN_"] = 0;
            row["PRECIO_"] = 0;
            row["FLGPRO_"] = 0;
            row["PESOS_"] = 0;
        }
        /// <summary>
        /// Lists each distinct subrubro that appears in ARTICULOS_X_DESTINONOV with PUBLNOV=1,
        /// along with its description from SUBRUBR. Failures are rethrown with the original
        /// exception kept as the inner one.
        /// </summary>
        public DataTable ConsultarDestinosDeNovedadPublicada()
        {
            var sql = "SELECT DISTINCT d.CODSUB,d.PUBLNOV,s.DESCRI FROM ARTICULOS_X_DESTINONOV AS d INNER JOIN SUBRUBR AS s ON d.CODSUB=s.CODIGO WHERE PUBLNOV=1";
            try
            {
                return Environment.Query(sql);
            }
            catch (Exception e)
            {
                throw new Exception("no se pudo obtener las caracteristicas de los articulos", e);
            }
        }
        /// <summary>
        /// FecVig equal to default(DateTime) means no override date was given. ArtCosto 1 also
        /// writes the article's own cost fields when a list is given. The method returns true or
        /// throws; it never returns false.
        /// </summary>
        public bool ModificarPrecios(DataTable dtArt,LISTAPRECIOS lisPre=null, string UseCase="MODIARTICU", string Obsolmedornes = "" ,DateTime FecVig=new DateTime(),int ArtCosto=0)
        {
            var msj = "";
            bool res;
            try
            {
                // The transaction starts before any write, so the list, article and price changes
                // are committed or rolled back together.
                Environment.DB.InicioTransaccion();
                if (lisPre!=null)
                {
                    // The ListaPre field is replaced by a new object that carries only the list
                    // number. If Validar reports that the list is missing, it is added and logged
                    // before its fields are set.
                    ListaPre = new LISTAPRECIOS(Environment) { NUMERO_ = lisPre.NUMERO_ };
                    if (!(ListaPre.Validar()))
                    {
                        if (!ListaPre.Agregar(false, ref msj))
                        {
                            throw new Exception("No se pudo Agregar la Lista de Precio. "+msj);
                        }
                        Environment.GrabarLog(UseCase, "Agregar Lista de Precio: " + lisPre.DESCRI_ + " Obsolmedornes: " + Obsolmedornes, (int)ListaPre.NUMERO_, "");
                    }
                    // The descriptive fields are copied and saved whether the list was just added
                    // or already existed; a failed Modificar aborts the whole batch.
                    ListaPre.DESCRI_ = lisPre.DESCRI_;
                    ListaPre.CATEGO_ = lisPre.CATEGO_;
                    ListaPre.FACTOR_ = lisPre.FACTOR_;
                    ListaPre.DIAVEN_ = lisPre.DIAVEN_;
                    ListaPre.FACSUB_ = lisPre.FACSUB_;
                    ListaPre.VALDES_ = lisPre.VALDES_;
                    ListaPre.VALHAS_ = lisPre.VALHAS_;
                    if (!ListaPre.Modificar("", ref msj))
                    {
                        throw new Exception("Error en modificación de Lista de Precio. "+msj);
                    }

                }
                // One ARTICULOS instance is reused for every row. Each iteration sets CODIGO_ and
                // calls SetProperty from that row before using it.
                ARTICULOS Articulo = new ARTICULOS(Environment);
                foreach (DataRow row in dtArt.Rows)
                {
                    Articulo.CODIGO_ = Comunes.FuncionesComunes.NNString(row["CODIGO_"]);
                    // Existence is checked with the row's code before SetProperty overwrites the
                    // properties from the row.
                    var Existe = Articulo.Validar();
                    Articulo.SetProperty(row);
                    if (Existe)
                    {
                        // The existing article's STRBON_ and STRUTI_ strings are rebuilt only when
                        // no list was passed.
                        if (lisPre == null)
                        {
                            // si lista de precio es null modifico los valores solamente
                            var msjmodart = "";
                            // The base string is joined to its extension with "|" only when the
                            // extension is not empty: "10+5" with extension "3" gives "10+5|3",
                            // and with an empty extension it stays "10+5".
                            Articulo.STRBON_ = Comunes.FuncionesComunes.NNString(row["STRBON_"]) +
                                Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRBONEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRBONEXT_"]), ""));

                            Articulo.STRUTI_ =Comunes.FuncionesComunes.NNString(row["STRUTI_"]) +
                                Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"]), ""));
                            Articulo.Modificar("", ref msjmodart);
                        }
                    }
                    else
                    {
                        var msjag = "";
                        // An article not found by Validar is added from the row's properties
                        // before any price handling.
                        Articulo.Agregar(false, ref msjag);
                    }
                    // Only rows whose MODIARTICUPRE_ is 1 get price writes; the other rows stop
                    // after the add or update above.
                    if (Comunes.FuncionesComunes.NNInt16(row["MODIARTICUPRE_"]) == 1)
                    {
                        // A list with a non-zero number receives per-list prices. Otherwise the
                        // prices go onto the article itself, using different column names.
                        if (lisPre!=null && lisPre.NUMERO_!=0)
                        {
                            // With ArtCosto 1 the article's own cost, bonus, markup and list price
                            // are also updated from the *ART columns, and a failed save aborts the
                            // batch.
                            if( ArtCosto == 1)
                            {
                                Articulo.COSREP_ = Comunes.FuncionesComunes.NNDecimal(row["COSTO_"]);                                
                                Articulo.STRBON_ = Comunes.FuncionesComunes.NNString(row["STRBONART_"]) +
                                Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRBONEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRBONEXT_"]), ""));
                                Articulo.BONIFI_ = Comunes.FuncionesComunes.NNDecimal(row["BONIFI_"]);
                                Articulo.STRUTI_ = Comunes.FuncionesComunes.NNString(row["STRUTIART_"]) +
                                Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"]), ""));
                                Articulo.PORUTI_ = Comunes.FuncionesComunes.NNDecimal(row["PORUTI_"]);
                                Articulo.PRELIS_ = Comunes.FuncionesComunes.NNDecimal(row["PRECIO_"]);
                                if (!Articulo.Modificar("", ref msj))
                                {
                                    throw new Exception("Error en modificación de Articulo. " + msj);
                                }
                            }
                            // A per-list price is identified by list number, article code and
                            // effective date, taken from the row's FECVIG_.
                            var preXLis = new PRECIOS_X_LISTAPRE(Environment)
                            {
                                LISTA_ = lisPre.NUMERO_,
                                CODART_ = Articulo.CODIGO_
                                ,FECVIG_ = Comunes.FuncionesComunes.NNDate(row["FECVIG_"])
                            };
                            // A non-default FecVig replaces the row's date for every row in the
                            // batch.
                            if (FecVig!=new DateTime())
                            {
                                preXLis.FECVIG_ = FecVig;
                            }
                            // An existing entry is updated in place; a missing one goes to the
                            // insert branch below.
                            if (preXLis.Validar()) //si existe relacion en precios_x_listapre
                            {
                                preXLis.STRBON_ = Comunes.FuncionesComunes.NNString(row["STRBONART_"]) +
                                    Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRBONEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRBONEXT_"]), ""));
                                preXLis.BONIFI_ = Comunes.FuncionesComunes.NNDecimal(row["BONIFI_"]);
                                preXLis.STRUTI_ = Comunes.FuncionesComunes.NNString(row["STRUTIART_"]) +
                                    Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"]), ""));
                                preXLis.PORUTI_ = Comunes.FuncionesComunes.NNDecimal(row["PORUTI_"]);
                                // The old price is read before it is overwritten so the log can
                                // show both prices.
                                var precioI = preXLis.PRECIO_;
                                preXLis.PRECIO_ = Comunes.FuncionesComunes.NNDecimal(row["PRECIO_"]);
                                preXLis.MAXBON_ = Comunes.FuncionesComunes.NNDecimal(row["MAXBON_"]);
                                if (!preXLis.Modificar("", ref msj))
                                {
                                    throw new Exception("Error en modificación de PreciosXLista. " + msj);
                                }
                                Environment.GrabarLog(UseCase, "Modificar Precio de Lista de Precio: " + lisPre.NUMERO_ +
                                                                    " Artículo: " + Articulo.CODIGO_ +
                                                                    " Precio1: " + precioI.ToString("n4") +
                                                                    " Precio2: " + preXLis.PRECIO_.ToString("n4") +
                                                                    " Fecha Vigencia: " + preXLis.FECVIG_.ToShortDateString() +
                                                                    " Obsolmedornes: " + Obsolmedornes
                                                                    , 0, Articulo.CODIGO_);
                            }
                            else  //si NO existe relacion en precios_x_listapre
                            {
                                // The new entry gets the same values as the update branch; only
                                // the call (Agregar) and the log text differ.
                                preXLis.STRBON_ = Comunes.FuncionesComunes.NNString(row["STRBONART_"]) +
                                    Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRBONEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRBONEXT_"]), ""));
                                preXLis.BONIFI_ = Comunes.FuncionesComunes.NNDecimal(row["BONIFI_"]);
                                preXLis.STRUTI_ = Comunes.FuncionesComunes.NNString(row["STRUTIART_"]) +
                                    Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"]), ""));
                                preXLis.PORUTI_ = Comunes.FuncionesComunes.NNDecimal(row["PORUTI_"]);
                                preXLis.PRECIO_ = Comunes.FuncionesComunes.NNDecimal(row["PRECIO_"]);
                                preXLis.MAXBON_ = Comunes.FuncionesComunes.NNDecimal(row["MAXBON_"]);
                                if (!preXLis.Agregar(false, ref msj))
                                {
                                    throw new Exception("Error al agregar Precio por Lista. "+msj);
                                }
                                Environment.GrabarLog(UseCase, "Agregar Precio de Lista de Precio: " + lisPre.NUMERO_ +
                                                                    " Artículo: " + Articulo.CODIGO_ +
                                                                    " Precio: " + preXLis.PRECIO_.ToString("n4") +
                                                                    " Fecha Vigencia: " + preXLis.FECVIG_.ToShortDateString() +
                                                                    " Obsolmedornes: " + Obsolmedornes,
                                                                    0,Articulo.CODIGO_);
                            }
                        }
                        else
                        {
                            // The article is validated again and the row reapplied. This branch
                            // reads BONIFICADICIONAL_, UTILIDAD_ and PLISTA_ instead of BONIFI_,
                            // PORUTI_ and PRECIO_, and an article that cannot be found aborts the
                            // batch.
                            if (!(Articulo.Validar()))
                            {
                                throw new Exception("No se pudo ENcontrar el Artículo ");
                            }
                            Articulo.SetProperty(row);
                            Articulo.COSREP_ = Comunes.FuncionesComunes.NNDecimal(row["COSTO_"]);
                            Articulo.STRBON_ = Comunes.FuncionesComunes.NNString(row["STRBON_"]) +
                                Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRBONEXT_"])), "|" + Comunes.FuncionesComunes.NNString(row["STRBONEXT_"]), ""));
                            Articulo.BONIFI_ = Comunes.FuncionesComunes.NNDecimal(row["BONIFICADICIONAL_"]);
                            Articulo.STRUTI_ = Comunes.FuncionesComunes.NNString(row["STRUTI_"]) +
                                Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"])),"|" + Comunes.FuncionesComunes.NNString(row["STRUTIEXT_"]),""));
                            Articulo.PORUTI_ = Comunes.FuncionesComunes.NNDecimal(row["UTILIDAD_"]);
                            Articulo.PRELIS_ = Comunes.FuncionesComunes.NNDecimal(row["PLISTA_"]);

                            if (!Articulo.Modificar("", ref msj))
                            {
                                throw new Exception("Error en modificación de Articulo. " + msj);
                            }
                            Environment.GrabarLog(UseCase, "Modificar Precio de Lista de Precio: " + Articulo.CODIGO_ +
                                                                    " Precio: " + Articulo.PRELIS_.ToString("n4") +
                                                                    " Obsolmedornes: " + Obsolmedornes
                                                                    , 0, Articulo.CODIGO_);
                        }
                    }
                }
                // res is set before the commit; if FinTransaccion throws, the catch rolls back and
                // the method throws instead of returning.
                res = true;
                Environment.DB.FinTransaccion();
            }
            catch (Exception ex)
            {
                // Every failure in the batch rolls back all of its writes and is rethrown with the
                // cause attached as the inner exception.
                Environment.DB.RollbackTransaccion();
                throw new Exception("Error al ejecutar modificar precios.", ex);
            }
            return res;
        }

        /// <summary>
        /// Replaces every per-list price of one article: it deletes them all, then inserts one
        /// entry for each row, all in its own transaction. Any exception rolls back and returns
        /// false, and the exception is not passed on.
        /// </summary>
        private bool ModificarPreciosPorLista(DataTable dtPreciosPorLista, string codArt)
        {
            try
            {
                Environment.DB.InicioTransaccion();
                // Single quotes in the article code are doubled so the code stays a single SQL
                // string literal.
                var sql = "DELETE FROM PRECIOS_X_LISTAPRE WHERE CODART_='" + Comunes.FuncionesComunes.NNString(codArt).Replace("'", "''") + "'";
                Environment.DB.Execute(sql);
                // A null table leaves the article with no per-list prices once the delete runs.
                if (dtPreciosPorLista != null)
                {
                    foreach (DataRow row in dtPreciosPorLista.Rows)
                    {
                        var preXLis = new PRECIOS_X_LISTAPRE(Environment);
                        preXLis.CODART_ = codArt;
                        preXLis.LISTA_ = Comunes.FuncionesComunes.NNInt16(row["LISTA_"]);
                        preXLis.PRECIO_ = Comunes.FuncionesComunes.NNDecimal(row["PRECIO_"]);
                        preXLis.COMISI_ = Comunes.FuncionesComunes.NNDecimal(row["COMISI_"]);
                        preXLis.MAXBON_ = Comunes.FuncionesComunes.NNDecimal(row["MAXBON_"]);
                        // Unlike ModificarPrecios, this reads COMISI_ and converts the date with
                        // NNDateTime.
                        preXLis.FECVIG_ = Comunes.FuncionesComunes.NNDateTime(row["FECVIG_"]);

                        var msj = "";
                        if (!preXLis.Agregar(false, ref msj))
                        {
                            throw new Exception("Error al agregar Precio por Lista. " + msj);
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
        /// Saves the article, then replaces all of its supplier cost rows, in one transaction. A
        /// rollback happens only when a call throws, because the boolean results of Modificar,
        /// Eliminar and Agregar are not checked.
        /// </summary>
        private bool ModificarCostosPorProveedor(ARTICULOS Articulo, DataTable dtCostoProv)
        {
            try
            {
                Environment.DB.InicioTransaccion();
                var msj = "";
                Articulo.Modificar("", ref msj);
                var artProv = new ARTICULOS_X_PROVEEDOR(Environment);
                // The delete filter matches on the article code, with quotes doubled in the same
                // way as in ModificarPreciosPorLista.
                artProv.Eliminar("CODIGO_='" + Comunes.FuncionesComunes.NNString(Articulo.CODIGO_).Replace("'", "''") + "'", false, ref msj);
                if (dtCostoProv != null)
                {
                    foreach (DataRow row in dtCostoProv.Rows)
                    {                       
                        // The supplier discount string comes from the STRDESCUENTO column, while
                        // the other values come from columns that share their property names.
                        var artProvRow = new ARTICULOS_X_PROVEEDOR(Environment)
                        {
                            ARTICU_ = Articulo.CODIGO_,
                            PRECIO_ = Comunes.FuncionesComunes.NNDecimal(row["PRECIO_"]),
                            STRDES_ = Comunes.FuncionesComunes.NNString(row["STRDESCUENTO"]),
                            PROVEE_ = Comunes.FuncionesComunes.NNInt32(row["PROVEE_"]),
                            PROCES_ = Comunes.FuncionesComunes.NNInt16(row["PROCES_"]),
                        };
                        artProvRow.Agregar(false, ref msj);
                    }
                }
                // The commit covers the article update, the delete and every insert together.
                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception)
            {
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }
    }
}
