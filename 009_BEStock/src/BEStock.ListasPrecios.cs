/*
 * Builds and runs database queries for price lists, per-list prices, supplier costs, negotiations
 * and exchange rates, and computes a price breakdown from cost, chained discounts, chained
 * markups, VAT and internal tax. Every query goes through Environment: named parameters are added
 * to Environment.DB, then Environment.Query or a DB getter runs the SQL. Some methods clear the
 * parameter set first and others add to whatever parameters are already there.
 * ConsultarListaPrecios turns an option dictionary into arguments for a selectable procedure plus
 * extra WHERE filters. Each CalcularPrecios overload ends in the full overload, which uses
 * AplicarBonificacion and AplicarUtilidad to apply percentage chains. ObtenerNegociacionVigente
 * keeps its result in the shared Negoci field and reuses it between calls.
 */
using SylaVel;
using BE_Stock;
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Only the fixed key names handled in the switch have any effect, and any other key is
        /// ignored. An absent key leaves its local at the default set below. For example,
        /// StockMayorA and StockMenorA default to 4 and 6, so a reference search compares ITEREF
        /// characters 4 through 9. Any exception raised while building or running the query is
        /// rethrown wrapped in one with a fixed message, keeping the cause as inner exception.
        /// </summary>
        public DataTable ConsultarListaPrecios(Dictionary<string, object> cp)
        {
            DataTable dt = new DataTable();
            string sqlFiltros = "";

            // Propiedades
            int PlgOpcOrd = 0;
            bool PBooConStockPed = false;
            int PlgRubArt5 = 0;
            string PszTexto = "";
            string PszBusqueda = "";
            int PlgRubArt3 = 0;
            int PlgRubArt1 = 4;
            int PlgRubArt2 = 6;
            int PlgRubArt4 = 0;
            int Pnum_nue_plis = 0;
            int PlgRubArt8 = 0;
            int PlgRubArt6 = 0;
            string PszRefArt = "";
            string PszCodCatego = "";
            string PszCodArtPro = "";
            bool PbooNoSolManual = false;
            bool PbooVerInt = false;
            string PszListos = "";
            string PszIDsListos = "";
            int PlgRubArt9 = 0;
            bool PbooSinPrecio = false;
            int PlgRubArt10 = 0;
            DateTime dtmFecha = DateTime.Now;

            // The loop reads a copy of the key set, and each value is read through the dictionary
            // indexer by its own key.
            string[] vecKeys = cp.Keys.ToArray();
            foreach (var Key in vecKeys)
            {
                // The mapping from key to local is the only link between the option names and the
                // SQL, because the local names do not match the keys. For example, "CodDeposi"
                // fills PlgRubArt5, which later becomes @plgcoddeposi, and "filstock" fills
                // PlgRubArt8, which feeds @planivel. Every value goes through an NN converter of
                // the matching type.
                switch (Key)
                {
                    case "CodArt":
                        FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "Orden":
                        PlgOpcOrd = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "CompraVenta":
                        PBooConStockPed = FuncionesComunes.NNBoolean(cp[Key]);
                        break;
                    case "CodDeposi":
                        PlgRubArt5 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "ClaveSCC":
                        PszTexto = FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "Busqueda":
                        PszBusqueda = FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "StockMayorA":
                        PlgRubArt1 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "StockMenorA":
                        PlgRubArt2 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "TipoMov":
                        PlgRubArt3 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "Cantidad":
                        PlgRubArt4 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "PrecioPorLista":
                        Pnum_nue_plis = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "filstock":
                        PlgRubArt8 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "EsPadre":
                        PlgRubArt6 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "CodRubro":
                        PszRefArt = FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "CodCatego":
                        PszCodCatego = FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "FiltroCod":
                        PszCodArtPro = FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "MostrarSoloActivos":
                        FuncionesComunes.NNBoolean(cp[Key]);
                        break;
                    case "ConStock":
                        FuncionesComunes.NNBoolean(cp[Key]);
                        break;
                    case "NoSolManual":
                        PbooNoSolManual = FuncionesComunes.NNBoolean(cp[Key]);
                        break;
                    case "VerIntAddiProveProductoSC":
                        PbooVerInt = FuncionesComunes.NNBoolean(cp[Key]);
                        break;
                    case "Listos":
                        PszListos = FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "IdsListos":
                        PszIDsListos = FuncionesComunes.NNString(cp[Key]);
                        break;
                    case "FilSinPrecio":
                        PbooSinPrecio = FuncionesComunes.NNBoolean(cp[Key]);
                        break;
                    case "filDolar":
                        FuncionesComunes.NNBoolean(cp[Key]);
                        break;
                    case "ItemTecnico":
                        PlgRubArt10 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                    case "CodItem":
                        PlgRubArt9 = FuncionesComunes.NNInt32(cp[Key]);
                        break;
                }
            }

            // ARMADO DE SQL
            try
            {
                // ClaveSCC holds a list of item codes and ranges: commas separate entries and a
                // dash marks a range. The list becomes an itemcodigo IN (...) filter, but only
                // when no deposit was given. Positions follow the 1-based InStr/Mid convention
                // used throughout.
                if (!string.IsNullOrEmpty(FuncionesComunes.Trim(PszTexto)) && PlgRubArt5 == 0)
                {
                    int lgPos = 0;
                    int lgPosDel = 0;
                    string pszTemp = null;
                    int i = 0;
                    int j = 0;
                    int lgId1 = 0;
                    int lgId2 = 0;

                    // The first pass walks comma-separated tokens and appends each token without a
                    // dash as an integer. Dashed tokens are skipped here and handled in the second
                    // pass. The last token has no comma after it, so it is read up to the string
                    // length and appended without a trailing comma.
                    pszTemp = "itemcodigo in (";
                    lgPos = 0;
                    lgPosDel = 1;
                    while (lgPosDel <= FuncionesComunes.Len(FuncionesComunes.Trim(PszTexto)))
                    {
                        lgPos = FuncionesComunes.InStr(lgPosDel, FuncionesComunes.Trim(PszTexto), ",");
                        if (lgPos != 0)
                        {
                            i = FuncionesComunes.InStr(1, FuncionesComunes.Mid(PszTexto, lgPosDel, checked(lgPos - lgPosDel)), "-");
                            if (i == 0)
                            {
                                j = FuncionesComunes.NNInt32((object)FuncionesComunes.Val((object)FuncionesComunes.Mid(PszTexto, lgPosDel, checked(lgPos - lgPosDel))));
                                pszTemp = pszTemp + " " + j.ToString() + ",";
                            }
                            lgPosDel = checked(lgPos + 1);
                        }
                        else
                        {
                            lgPos = FuncionesComunes.InStr(lgPosDel, FuncionesComunes.Trim(PszTexto), "-");
                            i = checked(1 + FuncionesComunes.Len(PszTexto));
                            if (lgPos == 0)
                            {
                                j = FuncionesComunes.NNInt32((object)FuncionesComunes.Val((object)FuncionesComunes.Mid(PszTexto, lgPosDel, checked(i - lgPosDel))));
                                pszTemp = pszTemp + " " + j.ToString();
                            }
                            lgPosDel = i;
                        }
                    }
                    // The second pass finds each dash and emits "(start TO end)". A comma is
                    // inserted first when single codes were already written. For example, "7-9"
                    // gives j = 7 and lgId2 = 9, so the final text is "itemcodigo in ( (7 TO 9))".
                    // For "5,12", no dash is found, the loop breaks at once, and the result is
                    // "itemcodigo in ( 5,  12)".
                    lgPosDel = 1;
                    while (lgPosDel < FuncionesComunes.Len(FuncionesComunes.Trim(PszTexto)))
                    {
                        lgPos = FuncionesComunes.InStr(lgPosDel, FuncionesComunes.Trim(PszTexto), "-");
                        if (lgPos <= 0)
                        {
                            break;
                        }
                        if (lgPosDel == 1 && pszTemp != "itemcodigo in (" && FuncionesComunes.Mid(pszTemp, FuncionesComunes.Len(pszTemp), 1) != ",")
                        {
                            pszTemp = pszTemp + ",";
                        }
                        j = FuncionesComunes.NNInt32((object)FuncionesComunes.Val((object)FuncionesComunes.Mid(PszTexto, FuncionesComunes.NNInt32((object)FuncionesComunes.IIf(lgPosDel == 1, (object)lgPosDel, (object)(lgPosDel + 1))), checked(lgPos - lgPosDel))));
                        i = FuncionesComunes.InStr(lgPos, FuncionesComunes.Trim(PszTexto), ",");
                        lgId1 = FuncionesComunes.InStr(checked(lgPos + 1), FuncionesComunes.Trim(PszTexto), "-");
                        if (i > 0)
                        {
                            lgId2 = FuncionesComunes.NNInt32((object)FuncionesComunes.Val((object)FuncionesComunes.Mid(PszTexto, lgPos + 1, checked(i - lgPos))));
                            lgPosDel = i;
                        }
                        else
                        {
                            lgId2 = FuncionesComunes.NNInt32((object)FuncionesComunes.Val((object)FuncionesComunes.Mid(PszTexto, lgPos + 1, checked(FuncionesComunes.Len(PszTexto) - lgPos))));
                            lgPosDel = FuncionesComunes.Len(PszTexto);
                        }
                        // A trailing comma is added only when both a comma and another dash remain
                        // after this range, so the last range closes the list cleanly.
                        pszTemp = pszTemp + " (" + j.ToString() + " TO " + lgId2.ToString() + ")" + FuncionesComunes.NNString((object)FuncionesComunes.IIf(i > 0 && lgId1 > 0, (object)",", (object)""));
                    }
                    pszTemp = pszTemp + ")";
                    // The replace runs after the whole list is built, so every separator gets one
                    // extra space. This includes the commas added by the second pass.
                    pszTemp = FuncionesComunes.Replace(pszTemp, ",", ", ");
                    if (!string.IsNullOrEmpty(pszTemp))
                    {
                        sqlFiltros = sqlFiltros + " AND " + pszTemp;
                    }
                }

                // Busqueda is consumed by reference through two successive ExtractValor calls. The
                // first result is matched against the item reference and the second against the
                // description, both with a case-insensitive substring LIKE. Single quotes are
                // doubled before the values are placed inside the literals. The search applies
                // only when TipoMov is 0.
                if (!string.IsNullOrEmpty(FuncionesComunes.Trim(PszBusqueda)) && PlgRubArt3 == 0)
                {
                    string pszTemp = null;
                    // When StockMenorA is nonzero, the reference match is limited to
                    // SUBSTR(ITEREF, StockMayorA, StockMenorA), that is, start and length. When it
                    // is 0, the whole ITEREF is compared.
                    if (PlgRubArt2 != 0)
                    {
                        string sRef = FuncionesComunes.ExtractValor(ref PszBusqueda, "-");
                        string sBus = FuncionesComunes.ExtractValor(ref PszBusqueda, "-");
                        pszTemp = " ((UPPER(SUBSTR(ITEREF, " + PlgRubArt1.ToString() + "," + PlgRubArt2.ToString() + ")) LIKE UPPER('%" + FuncionesComunes.Replace(sRef, "'", "''") + "%')) OR (UPPER(ITEDESCRIP) LIKE UPPER('%" + FuncionesComunes.Replace(sBus, "'", "''") + "%'))) ";
                        sqlFiltros = sqlFiltros + " AND " + pszTemp;
                    }
                    else
                    {
                        string sRef = FuncionesComunes.ExtractValor(ref PszBusqueda, "-");
                        string sBus = FuncionesComunes.ExtractValor(ref PszBusqueda, "-");
                        pszTemp = " ((UPPER(ITEREF) LIKE UPPER('%" + FuncionesComunes.Replace(sRef, "'", "''") + "%')) OR (UPPER(ITEDESCRIP) LIKE UPPER('%" + FuncionesComunes.Replace(sBus, "'", "''") + "%'))) ";
                        sqlFiltros = sqlFiltros + " AND " + pszTemp;
                    }
                }

                // With filstock set, the stock filter applies only when FilSinPrecio is off. When
                // both are set, the filstock value goes to the procedure as @planivel instead (see
                // the argument list below).
                if (PlgRubArt8 != 0 && !PbooSinPrecio)
                    sqlFiltros += " AND STKACTUAL > 0";

                if (PBooConStockPed)
                    sqlFiltros += " AND STKPEDIENTE > 0";

                if (PbooVerInt)
                    sqlFiltros += " AND ITEBACOMRA = 'CO'";

                if (PbooNoSolManual)
                    sqlFiltros += " AND ITEMANUAL = 0";

                // Listos names a column. It is trimmed, uppercased, has its double quotes doubled
                // and is written as a quoted identifier. NULL is treated as 0 and the value is
                // compared with @pszidslistos, which carries IdsListos.
                if (!string.IsNullOrEmpty(PszListos))
                    sqlFiltros = sqlFiltros + " AND COALESCE(\"" + FuncionesComunes.Ucase(FuncionesComunes.Trim(PszListos)).Replace("\"", "\"\"") + "\",0) = @pszidslistos";

                string PszRefArts = "";
                string PszRefArts1 = "";
                string PszRefArts2 = "";
                string PszRefArts3 = "";

                // CodRubro is consumed by three ExtractValor calls on the dash-separated text.
                // Each part that comes back empty becomes the literal NULL. Any other part becomes
                // an uppercased single-quoted literal with its quotes doubled, written straight
                // into the argument list.
                PszRefArts = FuncionesComunes.NNString((object)FuncionesComunes.IIf(!string.IsNullOrEmpty(PszRefArt), (object)FuncionesComunes.Trim(PszRefArt), (object)""));
                PszRefArts1 = FuncionesComunes.ExtractValor(ref PszRefArts, "-");
                PszRefArts2 = FuncionesComunes.ExtractValor(ref PszRefArts, "-");
                PszRefArts3 = FuncionesComunes.ExtractValor(ref PszRefArts, "-");
                PszRefArts1 = FuncionesComunes.NNString((object)FuncionesComunes.IIf(string.IsNullOrEmpty(PszRefArts1), (object)"NULL", (object)("'" + FuncionesComunes.Replace(FuncionesComunes.Ucase(PszRefArts1), "'", "''") + "'")));
                PszRefArts2 = FuncionesComunes.NNString((object)FuncionesComunes.IIf(string.IsNullOrEmpty(PszRefArts2), (object)"NULL", (object)("'" + FuncionesComunes.Replace(FuncionesComunes.Ucase(PszRefArts2), "'", "''") + "'")));
                PszRefArts3 = FuncionesComunes.NNString((object)FuncionesComunes.IIf(string.IsNullOrEmpty(PszRefArts3), (object)"NULL", (object)("'" + FuncionesComunes.Replace(FuncionesComunes.Ucase(PszRefArts3), "'", "''") + "'")));

                // The procedure's arguments are positional, so this order must match its
                // signature. Each optional argument becomes its named parameter only when its
                // source is nonzero or non-empty, and otherwise the literal NULL; item tecnico
                // falls back to 0 instead. Date and currency are always passed as parameters, and
                // CodItem is inlined as an integer. WHERE 1 = 1 lets every collected filter start
                // with " AND".
                string sql = "SELECT * FROM STK_LISTAPRECIOS_CONSULTAR ("
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(!string.IsNullOrEmpty(PszCodArtPro), (object)"@pszcodartpro", (object)"NULL")) + ","
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(PlgRubArt5 != 0, (object)"@plgcoddeposi", (object)"NULL")) + ","
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(PlgRubArt3 != 0, (object)"@plgtipomov", (object)"NULL")) + ","
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(PlgRubArt8 != 0 & PbooSinPrecio, (object)"@planivel", (object)"NULL")) + ","
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(PlgRubArt6 != 0, (object)"@pidcategoria", (object)"NULL")) + ",:pdtmfecha,"
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(PlgRubArt10 != 0, (object)"@pszitemtecnico", (object)"0")) + ","
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(PlgRubArt4 != 0, (object)"@plgcantidad", (object)"NULL")) + ",:pnimoneda,"
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(PlgOpcOrd != 0, (object)"@plgopcord", (object)"NULL")) + ","
                    + PszRefArts1 + "," + PszRefArts2 + "," + PszRefArts3 + ","
                    + FuncionesComunes.NNString((object)FuncionesComunes.IIf(!string.IsNullOrEmpty(PszCodCatego), (object)"@pszcodcatego", (object)"NULL")) + ", "
                    + PlgRubArt9.ToString() + ") WHERE 1 = 1" + sqlFiltros;

                // exec
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>("@pszcodartpro", PszCodArtPro);
                Environment.DB.AddParameter<int>("@plgcoddeposi", PlgRubArt5);
                Environment.DB.AddParameter<int>("@plgtipomov", PlgRubArt3);
                Environment.DB.AddParameter<int>("@planivel", PlgRubArt8);
                Environment.DB.AddParameter<int>("@pidcategoria", PlgRubArt6);
                // dtmFecha is always the moment the method started, because no option key sets it.
                Environment.DB.AddParameter<DateTime>("pdtmfecha", dtmFecha);
                Environment.DB.AddParameter<int>("@plgcantidad", PlgRubArt4);
                Environment.DB.AddParameter<string>("@pszcodcatego", PszCodCatego);
                Environment.DB.AddParameter<int>("@pszitemtecnico", PlgRubArt10);
                Environment.DB.AddParameter<int>("@plgopcord", PlgOpcOrd);
                Environment.DB.AddParameter<string>("@pszrubro1", PszRefArts1);
                Environment.DB.AddParameter<string>("@pszrubro2", PszRefArts2);
                Environment.DB.AddParameter<string>("@pszrubro3", PszRefArts3);
                Environment.DB.AddParameter<string>("@pszidslistos", PszIDsListos);
                // When PrecioPorLista is 0, the currency argument is sent as database NULL rather
                // than 0.
                if (Pnum_nue_plis != 0)
                {
                    Environment.DB.AddParameter<int>("pnimoneda", Pnum_nue_plis);
                }
                else
                {
                    Environment.DB.AddParameter<object>("pnimoneda", DBNull.Value);
                }

                dt = Environment.Query(sql);
            }
            catch (Exception e)
            {
                throw new Exception("Error al ejecutar consulta de lista de precios.", e);
            }

            return dt;
        }
        /// <summary>
        /// Adds three constant zero columns, minutos1 to minutos3, to every row. With a code, the
        /// result is wrapped in an outer select filtered by itemcodigo. With a null or empty code,
        /// every item is returned. Parameters are not cleared here, so any left in Environment.DB
        /// from earlier calls are still set when this query runs.
        /// </summary>
        public DataTable ConsultarPreciosPorLista(string sCodArt)
        {
            string sql = "select *,0 minutos1,0 minutos2,0 minutos3 from ";
            if (!string.IsNullOrEmpty(sCodArt))
            {
                sql = "select * from (" + sql + "ITEMPRECIOS_CONSULTA_TOTAL(0,'01.01.1900')) where itemcodigo = :Codart";

                Environment.DB.AddParameter<string>("Codart", sCodArt);
            }
            else
            {
                sql += "ITEMPRECIOS_CONSULTA_TOTAL(0,'01.01.1900')";
            }

            return Environment.Query(sql);
        }

        /// <summary>
        /// The currency is inlined as an integer and today's date as a dd.MM.yyyy literal.
        /// FilCategoDet is appended unchanged after the procedure call, so it must be an empty
        /// string or a valid SQL tail such as a WHERE clause. Any exception is caught and an empty
        /// DataTable is returned.
        /// </summary>
        public DataTable ConsultarListaPreciosArticulo(string codArt, int moneda = 0, string FilCategoDet = "")
        {
            DataTable dt = new DataTable();
            string fecha = DateTime.Now.ToString("dd.MM.yyyy");
            try
            {
                Environment.DB.AddParameter<string>("pszcodart", codArt);
                string sql = $"SELECT * FROM ITEMPRECIOS_CONSULTA_PRELISTA_CURSOR(:pszcodart, {moneda},'{fecha}'){FilCategoDet}";
                dt = Environment.Query(sql);
            }
            catch (Exception)
            {
            }
            return dt;
        }

        /// <summary>
        /// Returns supplier cost rows valid today: currency field 'UNDEF', the flag column 'N' or
        /// null, and CURRENT_DATE between the period start and end. Currency and VAT data are
        /// left-joined, and rows are ordered newest first by ITECOSTFECDES. A null or empty code
        /// returns rows for all items.
        /// </summary>
        public DataTable ConsultarCostosProveedor(string pszCodArt)
        {
            string sql = "select ivacostos.itecostroid,ivacostos.itemcodigo,ivacostos.itecostfecdes,ivacostos.itecostilfecha,maestroiva.iaalicreal,ivacostos.NITECOBONBONI, ivacostos.NITECOBONBONIARTI,ivacostos.itecosttipocam, ivacostos.itecostmoncod as iitecostmoncod,moneda.nmonedealiasrel,ivacostos.itecosto sitemcosto1,ivacostos.itecosprecep sitemperpaga,moneda.nmonedecurrenci,maestroiva.iafprdel,ivacostos.itecosfvenp,ivacostos.itecosdiaspague,ivacostos.prvprecodigo,ivacostos.netecodprovcod,ivacostos.netecodprovbrand,ivacostos.nitecoenviado,ivacostos.nitecoaceptado,ivacostos.nitecoacepcab,ivacostos.ITECOSMANTRAANUA  from ivacostos ivacostos left join monedas moneda on (ivacostos.itecostmoncod=moneda.nmonedecodigo)  left join IVAPORS maestroiva on (ivacostos.itecostilaliciva=maestroiva.iaalicodigo) " +
            "where (((ivacostos.itecostmoneda='UNDEF')) and ((ivacostos.itecosINACQUEJCDESP = 'N' or  ivacostos.itecosINACQUEJCDESP is null)) and (ivacostos.itecostperenddesd<=CURRENT_DATE) and (ivacostos.itecostperhasta>=CURRENT_DATE))";

            if (!string.IsNullOrEmpty(pszCodArt))
            {
                Environment.DB.AddParameter<string>("pszcodart", pszCodArt);
                sql = sql + " and  ivacostos.itemcodigo = :pszcodart  ORDER BY ITECOSTFECDES desc;";
            }
            else
            {
                sql = sql + "  ORDER BY ITECOSTFECDES desc;";
            }
            return Environment.Query(sql);
        }

        /// <summary>
        /// Overload with FijaTotal false.
        /// </summary>
        public void CalcularPrecios(ref decimal CosRep, ref string StrBon, ref string StrUti, decimal PorIva, ref decimal PorBon, ref decimal ValBon, ref decimal PorUti, ref decimal ValUti, ref decimal PreLis, ref decimal ValIva, ref decimal ImpInt, ref decimal TotIIn, ref decimal Total, ref decimal CosRea, bool FijaCosto, bool FijaLista)
        {
            CalcularPrecios(ref CosRep, ref StrBon, ref StrUti, PorIva, ref PorBon, ref ValBon, ref PorUti, ref ValUti, ref PreLis, ref ValIva, ref ImpInt, ref TotIIn, ref Total, ref CosRea, FijaCosto, FijaLista, false);
        }
        /// <summary>
        /// Overload with FijaLista and FijaTotal false.
        /// </summary>
        public void CalcularPrecios(ref decimal CosRep, ref string StrBon, ref string StrUti, decimal PorIva, ref decimal PorBon, ref decimal ValBon, ref decimal PorUti, ref decimal ValUti, ref decimal PreLis, ref decimal ValIva, ref decimal ImpInt, ref decimal TotIIn, ref decimal Total, ref decimal CosRea, bool FijaCosto)
        {
            CalcularPrecios(ref CosRep, ref StrBon, ref StrUti, PorIva, ref PorBon, ref ValBon, ref PorUti, ref ValUti, ref PreLis, ref ValIva, ref ImpInt, ref TotIIn, ref Total, ref CosRea, FijaCosto, false, false);
        }
        /// <summary>
        /// Overload with every fixing flag false.
        /// </summary>
        public void CalcularPrecios(ref decimal CosRep, ref string StrBon, ref string StrUti, decimal PorIva, ref decimal PorBon, ref decimal ValBon, ref decimal PorUti, ref decimal ValUti, ref decimal PreLis, ref decimal ValIva, ref decimal ImpInt, ref decimal TotIIn, ref decimal Total, ref decimal CosRea)
        {
            CalcularPrecios(ref CosRep, ref StrBon, ref StrUti, PorIva, ref PorBon, ref ValBon, ref PorUti, ref ValUti, ref PreLis, ref ValIva, ref ImpInt, ref TotIIn, ref Total, ref CosRea, false, false, false);
        }
        /// <summary>
        /// Overload that passes a local CosRea, so the real cost worked out by the full overload is
        /// not returned to the caller.
        /// </summary>
        public void CalcularPrecios(ref decimal CosRep, ref string StrBon, ref string StrUti, decimal PorIva, ref decimal PorBon, ref decimal ValBon, ref decimal PorUti, ref decimal ValUti, ref decimal PreLis, ref decimal ValIva, ref decimal ImpInt, ref decimal TotIIn, ref decimal Total)
        {
            decimal CosRea = default;
            CalcularPrecios(ref CosRep, ref StrBon, ref StrUti, PorIva, ref PorBon, ref ValBon, ref PorUti, ref ValUti, ref PreLis, ref ValIva, ref ImpInt, ref TotIIn, ref Total, ref CosRea, false, false, false);
        }
        /// <summary>
        /// Works in one of three modes. By default, list price and total come from the cost. With
        /// FijaLista, the list price is kept and either the markup (FijaCosto) or the cost is
        /// solved. With FijaTotal, the list price and markup are solved from the total. Every value
        /// is passed by reference and updated in place. Total is always rounded to 4 decimals at
        /// the end.
        /// </summary>
        public void CalcularPrecios(ref decimal CosRep, ref string StrBon, ref string StrUti, decimal PorIva, ref decimal PorBon, ref decimal ValBon, ref decimal PorUti, ref decimal ValUti, ref decimal PreLis, ref decimal ValIva, ref decimal ImpInt, ref decimal TotIIn, ref decimal Total, ref decimal CosRea, bool FijaCosto, bool FijaLista, bool FijaTotal)
        {
            // Procedimiento
            decimal decCosBon = CosRep;
            decimal PorBonC = 0m;
            if (!FijaTotal)
            {
                if (!FijaLista)
                {
                    // Default mode example: CosRep 100, StrBon "10+5", StrUti "30", PorIva 21 and
                    // ImpInt 0 give ValBon 14.5 and CosRea 85.5. PreLis is 85.5 × 1.3 = 111.15,
                    // ValIva is 23.3415, and Total is 134.4915 plus TotIIn. A cost of 0 or less
                    // zeroes every output except CosRea.
                    if (CosRep > 0)
                    {
                        // Ver bonificacióm
                        AplicarBonificacion(CosRep, StrBon, ref PorBon, ref ValBon, ref decCosBon, false, true);
                        CosRea = decCosBon;
                        // Ver utilidades
                        AplicarUtilidad(StrUti, ref PorUti, ref ValUti, ref decCosBon, false, true);
                        // Ver precio de lista
                        PreLis = decCosBon;
                        ValIva = System.Math.Round(PorIva * PreLis / 100m, 4);
                        // When ImpInt is not positive, TotIIn keeps the value the caller passed
                        // in, and that value still goes into Total.
                        if (ImpInt > 0)
                        {
                            TotIIn = System.Math.Round((CosRep - ValBon) / 100m * ImpInt, 4);
                        }
                        Total = PreLis + ValIva + TotIIn;
                    }
                    else
                    {
                        PorBon = 0;
                        ValBon = 0;
                        PorUti = 0;
                        ValUti = 0;
                        PreLis = 0;
                        ValIva = 0;
                        TotIIn = 0;
                        Total = 0;
                    }
                }
                else
                {
                    decimal ValIvaC;
                    // Example with list price and cost fixed: CosRep 100, PorBon 10 and PreLis 117
                    // give PorBonC 10 and PorUti (117 / 90 − 1) × 100 = 30. In both FijaLista
                    // branches, VAT goes into the local ValIvaC and only into Total; ValIva is not
                    // updated. A PorBon of 100 makes the divisor zero, which raises a
                    // DivideByZeroException.
                    if (FijaCosto)
                    {
                        PorBonC = System.Math.Round((CosRep / 100m) * PorBon, 4);
                        if (CosRep != 0)
                        {
                            PorUti = System.Math.Round((PreLis / (CosRep - PorBonC) - 1) * 100, 6);
                        }
                        else
                        {
                            PorUti = 0;
                        }
                        StrUti = PorUti.ToString();
                        ValIvaC = System.Math.Round((PreLis / 100m) * PorIva, 4);
                        TotIIn = System.Math.Round((CosRep - PorBonC) / 100m * ImpInt, 4);
                        Total = PreLis + ValIvaC + TotIIn;
                    }
                    else
                    {
                        // The chains run only to refresh PorBon and PorUti from the strings. Their
                        // running subtotal is not used afterwards.
                        if (!string.IsNullOrEmpty(StrBon))
                        {
                            AplicarBonificacion(CosRep, StrBon, ref PorBon, ref ValBon, ref decCosBon, false, true);
                        }
                        if (!string.IsNullOrEmpty(StrUti))
                        {
                            AplicarUtilidad(StrUti, ref PorUti, ref ValUti, ref decCosBon, false, true);
                        }
                        // The cost is solved by undoing markup and discount. For example, PreLis
                        // 117, PorUti 30 and PorBon 10 give 117 / 1.3 / 0.9 = 100. This treats the
                        // discount as a single percentage, and it divides by zero when PorBon is
                        // 100 or PorUti is −100.
                        CosRep = System.Math.Round(PreLis / (1 + PorUti / 100) / (1 - PorBon / 100), 4);
                        PorBonC = System.Math.Round((CosRep / 100m) * PorBon, 4); ;
                        ValIvaC = System.Math.Round((PreLis / 100m) * PorIva, 4);
                        TotIIn = System.Math.Round((CosRep - PorBonC) / 100m * ImpInt, 4);
                        Total = PreLis + ValIvaC + TotIIn;
                    }
                }
            }
            else
            {
                // With the total fixed, internal tax and VAT are stripped to recover PreLis. For
                // example, Total 145.2, PorIva 21, ImpInt 0, CosRep 100 and PorBon 0 give PreLis
                // 120, ValIva 25.2 and PorUti 20. PorUti is kept to 6 decimals while StrUti gets a
                // 4-decimal rounding. A zero cost leaves PorUti and StrUti unchanged.
                ValBon = System.Math.Round((CosRep / 100m) * PorBon, 4);
                PorBonC = ValBon;
                TotIIn = System.Math.Round((CosRep - PorBonC) / 100m * ImpInt, 4);
                PreLis = System.Math.Round((Total - TotIIn) / (1 + PorIva / 100), 4);
                ValIva = System.Math.Round((PreLis / 100m) * PorIva, 4);
                if (CosRep != 0)
                {
                    PorUti = System.Math.Round((PreLis / (CosRep - PorBonC) - 1) * 100, 6);
                    StrUti = FuncionesComunes.NNString(System.Math.Round((PreLis / (CosRep - ValBon) - 1) * 100, 4));
                }
            }
            Total = System.Math.Round(Total, 4);
        }

        /// <summary>
        /// Applies a '+'-separated chain of discount percentages, each to the subtotal left by the
        /// previous one. For example, "10+5" on 100 takes 10, then 4.5, leaving SubTot 85.5 with
        /// ValBon 14.5. Each step is rounded to 4 decimals. PorBon becomes the overall percentage
        /// of CosRep, which divides by zero when CosRep is 0. An empty string changes nothing.
        /// </summary>
        private void AplicarBonificacion(decimal CosRep, string StrBon, ref decimal PorBon, ref decimal ValBon, ref decimal SubTot, bool APorLis, bool APorCos)
        {
            decimal decCos;
            if (!string.IsNullOrEmpty(StrBon))
            {
                string[] RuBon = StrBon.Split('+');
                ValBon = 0;
                for (int i2 = 0, loopTo = FuncionesComunes.NNInt32((object)RuBon.GetUpperBound(0)); i2 <= loopTo; i2++)
                {
                    decCos = System.Math.Round(((FuncionesComunes.NNDecimal((object)RuBon[i2]) * SubTot) / 100), 4);
                    SubTot -= decCos;
                    ValBon += decCos;
                }

                PorBon = System.Math.Round((ValBon * 100) / CosRep, 4);

            }
        }

        /// <summary>
        /// Multiplies SubTot by each '+'-separated percentage in turn: upward with PorCos, downward
        /// with PorLis. Afterwards PorUti is set to the compounded effective percentage against the
        /// starting value, so "10+10" on 100 gives 121 and PorUti 21. PorUti is recomputed only
        /// when the starting value is nonzero. An empty string changes nothing. ValUti is never
        /// written here.
        /// </summary>
        private void AplicarUtilidad(string StrUti, ref decimal PorUti, ref decimal ValUti, ref decimal SubTot, bool PorLis, bool PorCos)
        {
            decimal Total = SubTot;

            if (!string.IsNullOrEmpty(StrUti))
            {
                string[] RuUti = StrUti.Split('+');
                for (int i2 = 0, loopTo = FuncionesComunes.NNInt32((object)RuUti.GetUpperBound(0)); i2 <= loopTo; i2++)
                {
                    decimal Porcentaje = FuncionesComunes.NNDecimal((object)RuUti[i2]);
                    if (PorLis)
                    {
                        SubTot *= 1 - (Porcentaje / 100);
                    }

                    if (PorCos)
                    {
                        SubTot *= 1 + (Porcentaje / 100);
                    }

                    if (PorCos == false & PorCos == false)
                    {
                        SubTot *= 1 + (Porcentaje / 100);
                    }
                }
                if (Total != 0)
                {
                    if (PorLis)
                    {
                        if (SubTot != 0)
                        {
                            PorUti = ((Total / FuncionesComunes.NNDecimal((object)FuncionesComunes.IIf(SubTot == 0, (object)1, (object)SubTot))) - 1) * 100;
                        }
                        else
                        {
                            PorUti = 100;
                        }
                    }

                    if (PorCos)
                    {
                        PorUti = ((SubTot / FuncionesComunes.NNDecimal((object)FuncionesComunes.IIf(Total == 0, (object)1, (object)Total))) - 1) * 100;
                    }

                    if (!PorLis && !PorCos)
                    {
                        PorUti = ((SubTot / FuncionesComunes.NNDecimal((object)FuncionesComunes.IIf(Total == 0, (object)1, (object)Total))) - 1) * 100;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached Negoci without querying when its code or number matches and
        /// Reconsultar is false. Otherwise it queries again, with a fresh object if none is cached.
        /// The number comes from GetNumber on the SQL; if it is 0 or Validar fails, the cache is
        /// cleared and null is returned. If not, the same SQL fills Negoci.dt. Parameters are not
        /// cleared before they are added.
        /// </summary>
        public NEGOCIACIONES ObtenerNegociacionVigente(int id = 0, string sCod = "", bool Reconsultar = false)
        {
            if (Negoci is null)
            {
                Negoci = new NEGOCIACIONES(Environment);
            }
            else if (Negoci.CODART_ == sCod || id == Negoci.NUMERO_)
            {
                if (!Reconsultar)
                {
                    return Negoci;
                }
            }
            string Sql = "select * from itegrales_consultar_plista(0,0,'01.01.1900',CURRENT_DATE,0) it where 1 = 1";
            // Both the numeric id and the text code filter the same ITEMCODIGO column, so when
            // both are given a row must match both.
            if (id != 0)
            {
                Environment.DB.AddParameter<int>("Codart", id);
                Sql += " and it.ITEMCODIGO = :Codart";
            }
            if (!string.IsNullOrEmpty(sCod))
            {
                Environment.DB.AddParameter<string>("sCod", sCod);
                Sql += " and it.ITEMCODIGO = :sCod";
            }

            Sql += " order by val_str";

            Negoci.NUMERO_ = Environment.DB.GetNumber(Sql);
            if (Negoci.NUMERO_ != 0 && Negoci.Validar())
            {
                Negoci.dt = Environment.Query(Sql);
            }
            else
            {
                Negoci = null;
            }
            return Negoci; 
        }

        /// <summary>
        /// Clears the parameters and calls the procedure with the code and list number. Any failure
        /// is replaced by a new exception with a fixed message and no inner exception.
        /// </summary>
        public DataTable ConsultarPreciosPorLista(string CodArt, int NumLis)
        {
            DataTable dt = new DataTable();
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>("pszcodart", CodArt);
                Environment.DB.AddParameter<int>("pnum_nue_plis", NumLis);
                string Sql = "SELECT * FROM ITEMPRECIOS_CONSULTA_PRECIOLISTA_CURSOR (:pszcodart,:pnum_nue_plis)";
                dt = Environment.Query(Sql);
            }
            catch (Exception)
            {
                throw new Exception("Error al ejecutar el procedimiento NVSDS_PRECLIS_CONS_CURSOR_PIPE");
            }
            return dt;
        }

        /// <summary>
        /// Returns the exchange rate from Moneda to Respec on Fecha, or on the server date when
        /// Fecha is null. Any exception makes the result 0, so callers get 0 both when no rate
        /// exists and when the query fails.
        /// </summary>
        public decimal DarTasa(int Moneda, int Respec, DateTime? Fecha = null)
        {
            decimal Cambio;
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<int>("pnimoneda", Moneda);
                Environment.DB.AddParameter<int>("pnirespec", Respec);
                Environment.DB.AddParameter<Object>("pdtmfecha", FuncionesComunes.IIf(!Fecha.HasValue || Fecha.HasValue == false, Environment.DB.FechaServer(), Fecha));
                Cambio = Environment.DB.GetDecimal("select COTICAMC1 from COTIZACION_MONEDAS_ENTRE (:pnimoneda,:pnirespec,:pdtmfecha,1)");
                // When the direct column is 0, the reverse column is read and inverted, so a
                // stored 4 becomes 0.25.
                if (Cambio == 0)
                {
                    Cambio = Environment.DB.GetDecimal("select COTICAMC2 from COTIZACION_MONEDAS_ENTRE (:pnimoneda,:pnirespec,:pdtmfecha,1)");
                    if (Cambio != 0)
                    {
                        Cambio = 1 / Cambio;
                    }
                }
                // Currency 1 against itself falls back to 1 when no rate is stored; any other pair
                // with no rate stays 0.
                if (Cambio == 0 && Moneda == 1 && Respec == 1)
                {
                    Cambio = 1;
                }

            }
            catch (Exception)
            {
                Cambio = 0;
            }
            return Cambio;
        }

    }
}
