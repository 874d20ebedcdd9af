/*
 * Reads stock items and per-warehouse stock from the database and hands the results back as
 * DataTables or as mapped product objects. The older search turns a dictionary of filter keys into
 * string pieces and splices them into a call to SP_STKITEMS. Its extra parameters are staged on
 * the shared Environment.DB object before Environment.Query runs. The newer searches take their
 * SQL and parameters from Environment.Queries.Articulos.PConsultarElementos. The DataTable version
 * then may overwrite list prices with today's values. The two stock queries total one column into
 * a ref argument, and any failure in them yields what was built so far instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Comunes;
using Dapper;

namespace BE_Stock
{
    public partial class BEStock
    {
        public DataTable ConsultarElementosOLD(Dictionary<string, object> cp)
        {
            DataTable dt;

            try
            {
                string filtroDescripcion = "";
                string filtroModelo = "";
                string filtroCodArt = "";
                string filtroCodBarra = "";
                string filtroCodAlternativo = "";
                string SelFamilias = "";
                string filtroRubro = "";
                string filtroEstado = "";
                string filtroFamilias = "";
                string filtroMarca = "";
                string filtroClasificador = "";
                string filtroStkSelected = "";
                string aliasStock = "";
                string filtroIdProv = "";
                int filtroIdItmCode = 0;
                int TipoElemento = 0;
                string filtroFechaTolerancia = "";
                string solocategoria = "";
                int SysJerarquiaStockComm = 0;
                int Dep1 = 0;
                int Dep2 = 0;
                string filtroCampo1 = "";
                int comparacion1 = 0;
                string valorComparar1 = "";
                string filtroCampo2 = "";
                int comparacion2 = 0;
                string valorComparar2 = "";
                string filtroCampo3 = "";
                int comparacion3 = 0;
                string valorComparar3 = "";
                string Sql = null;
                // "S" or "N". It picks the first procedure argument (1 or 0) and the shape of the
                // trailing argument list in the SQL built below.
                string SoloConStock = "N";
                int ItmIsKit = 0;
                int ItmLock = 0;
                // 2 is sent to the procedure unless itmBuyItem or itmSellItem is given.
                int itmBuyItem = 2;
                int itmSellItem = 2;

                // Keys that match no case are ignored, so unknown filters have no effect. A filter
                // that is not given keeps its empty default, which leaves its slot in the
                // procedure's argument list blank.
                foreach (string campoFiltro in cp.Keys)
                {
                    switch (campoFiltro)
                    {
                        case "Descripcion":
                            // Text filters become SQL string literals: the value goes inside
                            // single quotes and embedded quotes are doubled, so O'Neil becomes
                            // 'O''Neil'.
                            filtroDescripcion = "'" + Comunes.FuncionesComunes.NNString(cp[campoFiltro]).Replace("'", "''") + "'";
                            break;

                        case "Modelo":
                            filtroModelo = "'" + Comunes.FuncionesComunes.NNString(cp[campoFiltro]).Replace("'", "''") + "'";
                            break;

                        case "CodArt":
                            filtroCodArt = "'" + Comunes.FuncionesComunes.NNString(cp[campoFiltro]).Replace("'", "''") + "'";
                            break;

                        case "CodBarra":
                            filtroCodBarra = "'" + Comunes.FuncionesComunes.NNString(cp[campoFiltro]).Replace("'", "''") + "'";
                            break;

                        case "CodAlternativo":
                            filtroCodAlternativo = "'" + Comunes.FuncionesComunes.NNString(cp[campoFiltro]).Replace("'", "''") + "'";
                            break;

                        case "SelFamDesglosadas":
                            // Uppercased here and split on '+' further down into family, brand and
                            // classifier codes.
                            SelFamilias = Comunes.FuncionesComunes.NNString(cp[campoFiltro]).ToUpper();
                            break;

                        case "Stk":
                            filtroStkSelected = "'" + Comunes.FuncionesComunes.NNString(cp[campoFiltro]).Replace("'", "''") + "'";
                            break;

                        case "AliasStock":
                            // Not quoted. It is concatenated directly in front of the _join table
                            // name in the argument list.
                            aliasStock = Comunes.FuncionesComunes.NNString(cp[campoFiltro]);
                            break;

                        case "IdProv":
                            filtroIdProv = Comunes.FuncionesComunes.NNString(cp[campoFiltro]);
                            break;

                        case "IdItmCode":
                            filtroIdItmCode = Comunes.FuncionesComunes.NNInt32(cp[campoFiltro]);
                            break;

                        case "TipoElemento":
                            TipoElemento = Comunes.FuncionesComunes.NNInt32(cp[campoFiltro]);
                            break;

                        case "UltFechaTolerancia":
                            // Only the date part is kept, written as a quoted yyyy-MM-dd literal.
                            filtroFechaTolerancia = "'" + Comunes.FuncionesComunes.NNDateTime(cp[campoFiltro]).Date.ToString("yyyy-MM-dd") + "'";
                            break;

                        case "FiltroCampo1":
                            filtroCampo1 = Comunes.FuncionesComunes.NNString(cp[campoFiltro]);
                            // All three FiltroCampo cases read the same Comparacion and
                            // ValorComparar keys. Whenever any FiltroCampo key is present, those
                            // two keys must exist, or the indexer throws.
                            comparacion1 = Comunes.FuncionesComunes.NNInt32(cp["Comparacion"]);
                            valorComparar1 = Comunes.FuncionesComunes.NNString(cp["ValorComparar"]);
                            break;

                        case "FiltroCampo2":
                            filtroCampo2 = Comunes.FuncionesComunes.NNString(cp[campoFiltro]);
                            comparacion2 = Comunes.FuncionesComunes.NNInt32(cp["Comparacion"]);
                            valorComparar2 = Comunes.FuncionesComunes.NNString(cp["ValorComparar"]);
                            break;

                        case "FiltroCampo3":
                            filtroCampo3 = Comunes.FuncionesComunes.NNString(cp[campoFiltro]);
                            comparacion3 = Comunes.FuncionesComunes.NNInt32(cp["Comparacion"]);
                            valorComparar3 = Comunes.FuncionesComunes.NNString(cp["ValorComparar"]);
                            break;

                        case "SysJerarquiaStockComm":
                            SysJerarquiaStockComm = Comunes.FuncionesComunes.NNInt32(cp[campoFiltro]);
                            break;

                        case "Dep1":
                            Dep1 = Comunes.FuncionesComunes.NNInt32(cp[campoFiltro]);
                            break;

                        case "Dep2":
                            Dep2 = Comunes.FuncionesComunes.NNInt32(cp[campoFiltro]);
                            break;

                        case "ItsStk":
                            // A false or unset ItsStk leaves SoloConStock at "N".
                            if (Comunes.FuncionesComunes.NNBoolean(cp[campoFiltro]))
                                SoloConStock = "S";
                            break;

                        case "SoloCategorit":
                            solocategoria = "'" + Comunes.FuncionesComunes.NNString(cp[campoFiltro]).Replace("'", "''") + "'";
                            break;

                        case "Rubro":
                            filtroRubro = Comunes.FuncionesComunes.NNString(cp[campoFiltro]);
                            break;

                        case "Estado":
                            filtroEstado = Comunes.FuncionesComunes.NNString(cp[campoFiltro]);
                            break;

                        case "ItmIsKit":
                            // The boolean is passed to the procedure as 1 or 0.
                            ItmIsKit = Comunes.FuncionesComunes.NNBoolean(cp[campoFiltro]) ? 1 : 0;
                            break;

                        case "ItmLockStock":
                            ItmLock = Comunes.FuncionesComunes.NNInt32(cp[campoFiltro]);
                            break;

                        case "itmBuyItem":
                            itmBuyItem = Comunes.FuncionesComunes.NNInt16(cp[campoFiltro]);
                            break;

                        case "itmSellItem":
                            itmSellItem = Comunes.FuncionesComunes.NNInt16(cp[campoFiltro]);
                            break;
                    }
                }

                // depoCompro depends on the SysJerarquiaStockComm band: 0 gives STKCOMP, the first
                // ValEntre range (1 to 5) gives STKBININ and the second (6 to 10) gives STKDEPCOM.
                // Any other value leaves it empty.
                string depoCompro = "";
                if (Comunes.FuncionesComunes.ValEntre(SysJerarquiaStockComm, 1, 5))
                    depoCompro = "STKBININ";
                else if (Comunes.FuncionesComunes.ValEntre(SysJerarquiaStockComm, 6, 10))
                    depoCompro = "STKDEPCOM";
                if (SysJerarquiaStockComm == 0)
                    depoCompro = "STKCOMP";

                // Levels 1 to 5 and 6 to 10 map pairwise onto the same table name, with STKCOMP as
                // the fallback. For example, level 8 gives depoCompro STKDEPCOM and _join
                // STKDEPDES.
                string _join = "";
                switch (SysJerarquiaStockComm)
                {
                    case 1:
                    case 6:
                        _join = "STKBININ";
                        break;

                    case 2:
                    case 7:
                        _join = "STKDEPCOM";
                        break;

                    case 3:
                    case 8:
                        _join = "STKDEPDES";
                        break;

                    case 4:
                    case 9:
                        _join = "STKORG";
                        break;

                    case 5:
                    case 10:
                        _join = "STKCOMP";
                        break;

                    default:
                        _join = "STKCOMP";
                        break;
                }

                // A single code fills only the family filter. Otherwise the '+' parts fill family,
                // brand and classifier by position, and any fourth part is dropped. For example,
                // "A+B" sets the family to A and the brand to B, and leaves the classifier empty.
                if (SelFamilias != "")
                {
                    string[] vIdFamilias = SelFamilias.Split('+');
                    int Orden = 0;
                    if (vIdFamilias.Length == 1)
                    {
                        filtroFamilias = "ITM_FMCODE.FAM_CODE='" + SelFamilias.Replace("'", "''") + "'";
                    }
                    else
                    {
                        foreach (string idFam in vIdFamilias)
                        {
                            switch (Orden)
                            {
                                case 0:
                                    filtroFamilias = "ITM_FMCODE.FAM_CODE='" + idFam.Replace("'", "''") + "'";
                                    break;

                                case 1:
                                    filtroMarca = "ITM_FMCODE.FAM_CODE='" + idFam.Replace("'", "''") + "'";
                                    break;

                                case 2:
                                    filtroClasificador = "ITM_FMCODE.FAM_CODE='" + idFam.Replace("'", "''") + "'";
                                    break;
                            }
                            Orden++;
                        }
                    }
                }

                // With SoloConStock "S" the list ends in ",,1," followed by TipoElemento. With "N"
                // it ends in ",0,1," followed by ItmLock, ItmIsKit, itmBuyItem, itmSellItem and
                // TipoElemento. "WHERE 1=1" lets every later clause start with AND.
                Sql = "SELECT FIRST (@Dep1) SKIP (@Dep2) * FROM SP_STKITEMS(" + Comunes.FuncionesComunes.IIf(SoloConStock == "S", "1", "0").ToString() +
                    ",'" + depoCompro + "','" + SoloConStock + "'," +
                    filtroCodArt + "," + filtroDescripcion + "," + filtroCodBarra + "," + filtroModelo + "," + filtroCodAlternativo + "," +
                    filtroFechaTolerancia + "," + filtroStkSelected + "," + aliasStock + _join + "," +
                    filtroFamilias + "," + filtroMarca + "," + filtroClasificador + "," + solocategoria + "," +
                    Comunes.FuncionesComunes.IIf(SoloConStock == "S", "", "0").ToString() + ",1" +
                    Comunes.FuncionesComunes.IIf(SoloConStock == "S", "", "," + ItmLock.ToString() + "," + ItmIsKit.ToString() + "," + itmBuyItem.ToString() + "," + itmSellItem.ToString()).ToString() +
                    "," + TipoElemento.ToString() + ") WHERE 1=1";

                // Provider and category filters are applied to the procedure's output rows as
                // quoted literals with doubled quotes.
                if (!string.IsNullOrEmpty(filtroIdProv))
                    Sql = Sql + " AND SYS_IDPROV='" + filtroIdProv.Replace("'", "''") + "'";

                if (!string.IsNullOrEmpty(filtroRubro))
                    Sql = Sql + " AND COD_RUBRO='" + filtroRubro.Replace("'", "''") + "'";

                if (!string.IsNullOrEmpty(filtroEstado) && filtroEstado != "TODOS")
                {
                    string estado;
                    if (filtroEstado == "ACTIVOS")
                        estado = "1";
                    else if (filtroEstado == "INACTIVOS")
                        estado = "0";
                    else
                        estado = string.Empty;
                    Sql = Sql + " AND ITM_ACTIVE=" + estado + " ";
                }

                // The numeric item code is compared as a quoted string. A value of 0 means no item
                // filter.
                if (filtroIdItmCode != 0)
                    Sql = Sql + " AND SYS_ITMCODE='" + filtroIdItmCode.ToString() + "'";

                // A filter field is SQL text: only a column name, with or without its comparison, is taken.
                foreach (string campo in new[] { filtroCampo1, filtroCampo2, filtroCampo3 })
                    if (!string.IsNullOrEmpty(campo) && !System.Text.RegularExpressions.Regex.IsMatch(campo, @"^\s*\w+\s*(=|<>|<|>|<=|>=)?\s*$"))
                        throw new ArgumentException("Campo de filtro no valido: " + campo);
                // Fields are appended in the order 2, 1, 3. When Comparacion is 0, the parameter
                // name follows the field text directly, so the field must carry its own operator.
                // For example, FiltroCampo1 "STOCK >" gives " AND STOCK >@ValorComparar1".
                Sql += Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(filtroCampo2), " AND " + filtroCampo2 + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(comparacion2 == 0, "@ValorComparar2", CampoAComparar(comparacion2))), ""));
                Sql += Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(filtroCampo1), " AND " + filtroCampo1 + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(comparacion1 == 0, "@ValorComparar1", CampoAComparar(comparacion1))), ""));
                Sql += Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(!string.IsNullOrEmpty(filtroCampo3), " AND " + filtroCampo3 + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(comparacion3 == 0, "@ValorComparar3", CampoAComparar(comparacion3))), ""));

                // The shared parameter set is cleared and then given all five values, including
                // comparison values that the SQL does not use.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<int>("@Dep1", Dep1);
                Environment.DB.AddParameter<int>("@Dep2", Dep2);
                Environment.DB.AddParameter<string>("@ValorComparar1", valorComparar1);
                Environment.DB.AddParameter<string>("@ValorComparar2", valorComparar2);
                Environment.DB.AddParameter<string>("@ValorComparar3", valorComparar3);

                // The SQL and its parameters are logged only while a debugger is attached.
                if (System.Diagnostics.Debugger.IsAttached)
                    MyLogger.logger.Information($"Consulta: {Sql} {Environment.DB.ObtenerParametrosComoString()}" );

                dt = Environment.Query(Sql);
            }
            catch (Exception Ex)
            {
                // The original exception is kept as the inner exception.
                throw new Exception("Error", Ex);
            }

            return dt;
        }

        /// <summary>
        /// Newer item search. It runs the query from PConsultarElementos with the same page number
        /// and page size, then may replace list prices in the result before returning it.
        /// </summary>
        public DataTable ConsultarElementos(Dictionary<string, object> Filtros, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                var _consulta  = Environment.Queries.Articulos.PConsultarElementos(Filtros, nroPagina, nRegistros);

                if (System.Diagnostics.Debugger.IsAttached)
                    MyLogger.logger.Information($"Consulta: {_consulta.Query} {Environment.ObtenerParametrosComoString(_consulta.Parametros)}" );

                var dt = Environment.Query(_consulta.Query, _consulta.Parametros);

                // This must run after the main query, because it changes price cells of rows
                // already in dt.
                AplicarPrecioListaVigenteHoy(dt, Filtros, nroPagina, nRegistros);

                return dt;
            }
            catch (Exception Ex)
            {
                throw new Exception("Error", Ex);
            }
        }

        /// <summary>
        /// Si la búsqueda pidió precios de las listas 5 o 10 a una fecha distinta de hoy,
        /// reemplaza los precios de cada artículo con los vigentes hoy.
        /// Los artículos que no aparecen en la consulta de hoy conservan sus precios.
        /// </summary>
        private void AplicarPrecioListaVigenteHoy(DataTable dt, Dictionary<string, object> filtros, int nroPagina, int nRegistros)
        {
            // The guards leave dt as queried unless every condition below holds.
            if (dt == null || dt.Rows.Count == 0 || !dt.Columns.Contains("PRECIO"))
                return;

            // ItmServDescrip must be present and false. A missing key skips the price update.
            if (!filtros.ContainsKey("ItmServDescrip") || Comunes.FuncionesComunes.NNBoolean(filtros["ItmServDescrip"]))
                return;

            int listNominal = filtros.ContainsKey("PreListNominal") ? Comunes.FuncionesComunes.NNInt32(filtros["PreListNominal"]) : 0;
            if (listNominal != 5 && listNominal != 10)
                return;

            // A null or missing reference date means prices are already the current ones.
            if (!filtros.ContainsKey("PreListServDesde") || filtros["PreListServDesde"] == null)
                return;

            DateTime fecha = Comunes.FuncionesComunes.NNDateTime(filtros["PreListServDesde"]);
            // A reference date of today needs no second query.
            if (fecha.Date == DateTime.Today)
                return;

            // Armar los filtros de la segunda consulta: los mismos, pero sin la fecha de referencia
            // (asi coge los precios vigentes hoy).
            var filtros2 = new Dictionary<string, object>(filtros);
            // The copy keeps the caller's dictionary unchanged. Only the reference date is
            // removed.
            filtros2.Remove("PreListServDesde");

            // The same page number and size are used, so only items that also appear on today's
            // page get updated.
            var consulta2 = Environment.Queries.Articulos.PConsultarElementos(filtros2, nroPagina, nRegistros);
            var dt2 = Environment.Query(consulta2.Query, consulta2.Parametros);
            if (dt2 == null || dt2.Rows.Count == 0)
                return;

            // Indexar los resultados de hoy por codigo de artículo.
            var indexNominal = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            // Codes are trimmed and compared without regard to case. If a code repeats, the first
            // row wins.
            foreach (DataRow drN in dt2.Rows)
            {
                string codigoNominal = Comunes.FuncionesComunes.NNString(drN["CODIGO"]).Trim();
                if (!indexNominal.ContainsKey(codigoNominal))
                    indexNominal[codigoNominal] = drN;
            }

            // Campos de precio a reemplazar con los vigentes hoy.
            string[] camposPrecio = { "PRECIO", "PRECIO_SIN_IMP", "PRECIO_CON_IMP", "PRECIO_FINAL" };

            // El PRECIO_TOTAL se recalcula como PRECIO por la cantidad asociada a la lista.
            string campoCant = listNominal == 10 ? "PreListCant PLU10" : "PreListCant PLU9";
            // For example, list 10 with PRECIO 12.50 and "PreListCant PLU10" 4 gives PRECIO_TOTAL
            // 50.00. The total is skipped if either column is missing.
            bool aplicarPrecioTotal = dt.Columns.Contains("PRECIO_TOTAL") && dt.Columns.Contains(campoCant);

            foreach (DataRow dr1 in dt.Rows)
            {
                DataRow drN;
                // A row whose code is not among today's results keeps all of its prices.
                if (!indexNominal.TryGetValue(Comunes.FuncionesComunes.NNString(dr1["CODIGO"]).Trim(), out drN))
                    continue;

                foreach (string campo in camposPrecio)
                {
                    // A price column is copied only when both tables have it.
                    if (dt.Columns.Contains(campo) && dt2.Columns.Contains(campo))
                        dr1[campo] = drN[campo];
                }

                // This uses the already replaced PRECIO, so the total reflects today's price.
                if (aplicarPrecioTotal)
                    dr1["PRECIO_TOTAL"] = Comunes.FuncionesComunes.NNDecimal(dr1["PRECIO"]) * Comunes.FuncionesComunes.NNDecimal(dr1[campoCant]);
            }
        }


        /// <summary>
        /// Async form of the same search. It runs the PConsultarElementos SQL through Dapper on
        /// Environment.DB.connection and does not apply today's-price replacement.
        /// </summary>
        public async Task<IEnumerable<Comunes.Models.Stock.Producto>> ConsultarElementosAsync(
            Dictionary<string, object> filtros, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                var consulta = Environment.Queries.Articulos.PConsultarElementos(filtros, nroPagina, nRegistros);

                // Dapper mapea cada fila a la propiedad del mismo nombre (case-insensitive).
                // Las columnas que sobren se ignoran.
                var productos = await Environment.DB.connection.QueryAsync<Comunes.Models.Stock.Producto>(
                    consulta.Query, consulta.Parametros);

                return productos;
            }
            catch (Exception Ex)
            {
                // The error is logged, then rethrown wrapped in a generic exception.
                Comunes.MyLogger.logger.Error("Error", Ex);
                throw new Exception("Error", Ex);
            }
        }

        /// <summary>
        /// Same as the three-argument form with no warehouse filter.
        /// </summary>
        public DataTable ConsultarStockPorDepositos(string codArt, ref decimal sFis)
        {
            return ConsultarStockPorDepositos(codArt, ref sFis, "");
        }
        /// <summary>
        /// For callers that do not need the total. The total goes into a local that is then
        /// discarded.
        /// </summary>
        public DataTable ConsultarStockPorDepositos(string codArt)
        {
            decimal decSFis = 0;
            return ConsultarStockPorDepositos(codArt, ref decSFis, "");
        }
        /// <summary>
        /// Returns stock per application, warehouse and location for one item, and writes the sum
        /// of SFIS into sFis. ListaDepo optionally limits the result to semicolon-separated
        /// warehouse codes.
        /// </summary>
        public DataTable ConsultarStockPorDepositos(string codArt, ref decimal sFis, string ListaDepo)
        {
            var dt = new DataTable();
            string Filtro = "";
            try
            {
                // Codes are cut out with 1-based InStr/Mid. For "A1;B2": ';' is found at 3, giving
                // A1, and Desde moves to 4. No further ';' sets Hasta = Desde, so Mid reads 2
                // characters, giving B2, and the loop stops.
                if (!string.IsNullOrEmpty(FuncionesComunes.Trim(ListaDepo)))
                {
                    int Desde = 1;
                    Filtro = " AND (";
                    int Long = FuncionesComunes.Len(ListaDepo);
                    for (int i = 1; i <= Long; i++)
                    {
                        int Hasta = FuncionesComunes.InStr(Desde, FuncionesComunes.Trim(ListaDepo), ";");
                        if (Hasta == 0)
                            Hasta = Desde;
                        // Quotes are doubled once more because the filter ends up inside a string
                        // literal passed to SP_STKWHLOC. The result looks like WAR_CODE=''A1''.
                        Filtro = Filtro + "WAR_CODE=''" + FuncionesComunes.Mid(FuncionesComunes.Trim(ListaDepo), Desde, FuncionesComunes.NNInt32(FuncionesComunes.IIf(Hasta - Desde == 0, 2, Hasta - Desde))).Replace("'", "''''") + "'' OR ";
                        if (Hasta == Desde)
                            break;
                        Desde = Hasta + 1;
                    }

                    // This removes the trailing " OR " (4 characters) before closing the
                    // parenthesis.
                    Filtro = FuncionesComunes.Mid(Filtro, 1, FuncionesComunes.Len(Filtro) - 4);
                    Filtro = Filtro + " )";
                }

                // If parsing throws before this line, sFis keeps the caller's value.
                sFis = 0;
                // With a filter, the last procedure argument carries " WITH STOCK," plus the
                // warehouse conditions. Without one it is empty. Rows are grouped per application,
                // warehouse and location.
                string Sql = "SELECT APP_COD,WAR_CODE,LOC_CODE,SUM(APP_STOCK) as SFIS FROM SP_STKWHLOC(@CODART,'','','','','','','" + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(FuncionesComunes.Trim(Filtro)), " WITH STOCK," + Filtro, (object)"")) + "')  GROUP BY APP_COD, WAR_CODE, LOC_CODE";
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>("@CODART", codArt ?? "");
                dt = Environment.Query(Sql);
                // sFis is the sum of SFIS over all returned rows. It stays 0 when nothing is
                // found.
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow item in dt.Rows)
                        sFis += FuncionesComunes.NNDecimal(item["SFIS"]);
                }
            }
            catch (Exception)
            {
            }

            // Errors are swallowed. The caller gets an empty or partial table and cannot tell the
            // difference.
            return dt;
        }


        /// <summary>
        /// Returns committed stock per location, labelled like "01-DEP A", and writes the total
        /// into stkFisico. EsSaliente picks TRX_TYPE&lt;&gt;0 rows or TRX_TYPE=0 rows.
        /// </summary>
        public DataTable ConsultarStockComprometido(string CodArt, ref decimal stkFisico, bool DepoSTKCompro = false, int FijarDeposito = 0, int ExceptoYo = 0, bool EsSaliente = true)
        {
            DataTable dt = new DataTable();
            try
            {
                // FijarDeposito is inlined as a number. DepoSTKCompro selects the 'WITH STOCK' or
                // ', ERASE' mode. Only transactions no more than SYS_PENDIENTES_STA days old are
                // counted: with 30, a 31-day-old row is excluded.
                string Sql = @"SELECT (APP_COD || '-' || WAR_CODE || ' ' || LOC_CODE) AS ITEM,
	                                        SUM(APP_STOCK) AS STKCOMPRO 
                                            FROM SP_STKWHLOC(@CODART, '', '', '', " + FijarDeposito.ToString() + ", '', '', '" + (DepoSTKCompro ? "WITH STOCK')" : ", ERASE')") +
                               " WHERE TRX_TYPE" + (EsSaliente ? "<>0" : "=0") + " AND DATEDIFF(DAY, TRX_DATE, CURRENT_DATE)<=SYS_PENDIENTES_STA";

                // Excludes one detail row by DET_ID, so a document line's own reservation is not
                // counted against it.
                if (ExceptoYo != 0)
                    Sql = Sql + " AND DET_ID<>" + ExceptoYo.ToString().Trim();
                Sql = Sql + @" GROUP BY APP_COD,WAR_CODE,LOC_CODE";

                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@CODART", CodArt);
                dt = Environment.Query(Sql);
                // This is reset only after the query succeeds. If the query throws, stkFisico
                // keeps the caller's value.
                stkFisico = 0;
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                        stkFisico += FuncionesComunes.NNDecimal(row["STKCOMPRO"]);
                }

            }
            catch (Exception)
            {
            }

            // Exceptions are swallowed here as well, so a failure returns an empty DataTable.
            return dt;
        }
    }
}
