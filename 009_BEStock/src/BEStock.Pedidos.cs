/*
 * Serves the stock module's order work from one shared Environment: it reads article images and
 * the web catalogue, lists web orders, builds the SQL for delivery notes to invoice or to settle,
 * lists orders and their lines for picking, and changes order and line states. Most methods run
 * SQL through the shared Environment.DB, whose parameter list carries over between calls, so each
 * query first clears, adds or imports its parameters and then runs through Environment.Query or
 * Execute. SqlKata queries are turned into SQL text by the compiler field, and their named
 * bindings must be imported before the text runs. Settings come from Environment.PH: Setear picks
 * a parameter, and only then are NUMER1_, TEXTO1_, BOOLE1_ or MEMO2_ read. Writes are wrapped in
 * begin/commit/rollback calls.
 */
using BE_Queries;
using SylaVel;
using Comunes;
using Comunes.Models;
using Comunes.Models.Stock;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using SqlKata;
using SqlKata.Compilers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BE_Stock
{
    
    public partial class BEStock
    {
        /// <summary>
        /// Returns the IMAGEN blob of the ARTIC row with the given ID, read as bytes by
        /// GetBytesAsync; any failure is rethrown as a new exception with a fixed message and no
        /// inner exception.
        /// </summary>
        public async Task<byte[]?> ConsultarImagenPorIdAsync(int id)
        {
            byte[]? imagen = null;

            try
            {
                // Configurar parámetros usando el Entorno existente
                Environment.DB.ClearAllParameters();
                // The list is cleared first because Environment.DB is shared, so parameters left
                // by an earlier call would otherwise travel with this query.
                Environment.DB.AddParameter("@id", id);

                string strQuery = "SELECT IMAGEN FROM ARTIC WHERE ID = @id";

                imagen = await Environment.DB.GetBytesAsync(strQuery);
            }
            catch (Exception)
            {
                // Callers only ever get this generic message, because the cause is not attached.
                throw new Exception("Error al consultar imagen del artículo");
            }

            return imagen;
        }

        /// <summary>
        /// Reads the image and its length in the same row, so the two always describe the same
        /// record; an ID with no row gives (null, 0).
        /// </summary>
        public async Task<(byte[]? imagen, long tamanio)> ConsultarImagenConTamanioAsync(int id)
        {
            try
            {
                // Configurar parámetros
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@id", id);

                // Query que obtiene ambos datos
                string strQuery = "SELECT IMAGEN, LEN(IMAGEN) AS TAMANO_IMAGEN FROM ARTIC WHERE ID = @id";

                // Usar método existente del Entorno
                DataTable dtResult = await Task.Run(() => Environment.Query(strQuery));

                // The null-conditional makes a null table compare as false, so a null result and
                // an empty table both fall through to (null, 0).
                if (dtResult?.Rows.Count > 0)
                {
                    DataRow row = dtResult.Rows[0];

                    // Extraer imagen
                    var blobData = row["IMAGEN"];
                    // The as cast yields null instead of throwing when the cell is DBNull or is
                    // not a byte array.
                    byte[]? imagen = blobData as byte[];

                    // Extraer tamaño
                    long tamanio = row["TAMANO_IMAGEN"] != DBNull.Value
                        ? Convert.ToInt64(row["TAMANO_IMAGEN"])
                        : 0;

                    // The size comes from the LEN column the database computed, not from
                    // imagen.Length, and it is 0 whenever that column is null.
                    return (imagen, tamanio);
                }

                return (null, 0);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error("Error al consultar imagen con tamaño del artículo", ex);
                // Unlike ConsultarImagenPorIdAsync, this path logs the error and keeps it as the
                // inner exception.
                throw new Exception("Error al consultar imagen con tamaño del artículo", ex);
            }
        }

        /// <summary>
        /// Gets the SQL text and its parameters from Queries.Articulos.PObtenerCatalogoWeb, passing
        /// the filters and paging values through, and runs them with Dapper on
        /// Environment.DB.connection. Dapper maps result columns to Producto properties by name,
        /// and the shared DB parameter list is not involved.
        /// </summary>
        public async Task<IEnumerable<Producto>> ConsultarCatalogoWeb(
            Dictionary<string, object> filtros, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                // The query builder returns both the text and a parameter dictionary, so filter
                // values reach the SQL as bound parameters.
                var resultado = Environment.Queries.Articulos.PObtenerCatalogoWeb(filtros, nroPagina, nRegistros);

                // Usar método asíncrono
                return await Environment.DB.connection.QueryAsync<Producto>(
                    resultado.Query,
                    resultado.Parametros);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar catálogo web", ex);
            }
        }

        /// <summary>
        /// Runs synchronously. It fetches rows through ConsultarArticulosWeb using only the filters
        /// and turns them into Producto objects through MapDataTableToProductos.
        /// </summary>
        public   IEnumerable<Producto> ConsultarArticulosWebFarmaAsync(
            Dictionary<string, object> filtros, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                // The table must contain every column MapDataTableToProductos reads, or the
                // mapping throws and the error is wrapped below.
                DataTable dt=  ConsultarArticulosWeb(filtros);
                return MapDataTableToProductos(dt);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar catálogo web", ex);
            }
        }

        /// <summary>
        /// Builds one Producto per row. Numeric columns that are null become 0, and text columns
        /// become their string form, which is empty for DBNull. A column name missing from the
        /// table makes the indexer throw. For example, a row with STOCK null and PVP 12.5 gives
        /// STOCKS 0 and PVP 12.5.
        /// </summary>
        public static List<Producto> MapDataTableToProductos(DataTable dt)
        {
            var productos = new List<Producto>();

            // An empty table yields an empty list, never null.
            foreach (DataRow row in dt.Rows)
            {
                var producto = new Producto
                {
                    CODART = row["COD_ART"]?.ToString(),
                    DESCRI = row["DESCRIPCION"]?.ToString(),
                    STOCKS = row.IsNull("STOCK") ? 0 : Convert.ToDecimal(row["STOCK"]),
                    PVP = row.IsNull("PVP") ? 0 : Convert.ToDecimal(row["PVP"]),
                    STRDES = row["strdes"]?.ToString(),
                    DESCUE = row.IsNull("descuento") ? 0 : Convert.ToDecimal(row["descuento"]),
                    PREIVA = row.IsNull("precioxiva") ? 0 : Convert.ToDecimal(row["precioxiva"]),
                    IVA = row.IsNull("PORCEN") ? 0 : Convert.ToDecimal(row["PORCEN"]),
                    NOMDES = row["nomdes"]?.ToString(),
                    PRECIO = row.IsNull("PRECIO") ? 0 : Convert.ToDecimal(row["PRECIO"]),
                    MINIMOS = row["cant_min_vta"].ToString()
                };

                productos.Add(producto);
            }

            return productos;
        }


        /// <summary>
        /// Same pattern as ConsultarCatalogoWeb: Queries.NoContables.QObtenerPedidosWeb builds the
        /// text and parameters for the filters and page, and Dapper maps the rows to Pedido.
        /// </summary>
        public async Task<IEnumerable<Pedido>> ConsultarPedidosWeb(
            Dictionary<string, object> filtros, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                var resultado = Environment.Queries.NoContables.QObtenerPedidosWeb(filtros, nroPagina, nRegistros);
                string query = resultado.Query;
                Dictionary<string, object> parametros = resultado.Parametros;

                // Runs directly on the connection with the builder's dictionary, so nothing is
                // imported into Environment.DB.
                return await Environment.DB.connection.QueryAsync<Pedido>(query, parametros);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar Pedidos web", ex);
            }
        }



        /// <summary>
        /// Builds the WHERE tail from known keys of cp, then imports all of cp as parameters and
        /// runs a grouped query over MOVMERC headers and DETMOVMER lines. The caller's dictionary
        /// is changed, since FEMISI is overwritten.
        /// </summary>
        public DataTable ConsultarRemitosValorizados(Dictionary<string, object> cp)
        {

            // The default look-back is 120 days, used unless the PARENT setting exists, in which
            // case its NUMER1_ replaces it.
            int iDias = 120;
            if (Environment.PH.Setear("PARENT"))
            {
                iDias = FuncionesComunes.NNInt32(Environment.PH.NUMER1_);
            }
            // FEMISI becomes the given date, or today, minus iDias, so the key always exists and
            // the M.FEMISI >= filter is always added. With no FEMISI and no PARENT setting, the
            // lower bound is today minus 120 days. The dictionary is changed here, before the
            // foreach, because changing it during enumeration would throw.
            cp["FEMISI"] = (cp.ContainsKey("FEMISI") ? FuncionesComunes.NNDateTime(cp["FEMISI"]) : DateTime.Today).AddDays(-1 * iDias);
            string sFiltro = "";
            // Each recognised key appends one AND clause. Other keys add no SQL, but they are
            // still imported as parameters below.
            foreach (string c in cp.Keys)
            {
                switch (c)
                {
                    case "REM_C":
                        // When SERIAL is also given, REM_C adds no clause, and continue moves to
                        // the next key. REM_C still sets PORFACTU to 1 further down.
                        if (cp.ContainsKey("SERIAL"))
                        {
                            continue;
                        }
                        sFiltro = sFiltro + " AND M." + c + " = @" + c;
                        break;
                    case "COD_INGE":
                        // The value is a list of article codes; an empty value adds no clause.
                        string sArts = cp[c].ToString();
                        if (string.IsNullOrEmpty(sArts))
                        {
                            break;
                        }
                        sFiltro = sFiltro + " AND M.NUMINT IN (SELECT NUMINT FROM MOVCOMC WHERE COD_INGE IN (";
                        while (!string.IsNullOrEmpty(sArts))
                        {
                            // Each pass takes one value off sArts through the ref parameter and
                            // stops when the text is empty. If A and then B are taken off, the
                            // clause grows to "IN (A , B , ".
                            sFiltro = sFiltro + FuncionesComunes.ExtractValor(ref sArts) + " , ";
                        }
                        // Dropping the last 3 characters removes the trailing " , " and the two
                        // closing brackets end the IN list and the subquery, so "A , B , " becomes
                        // "A , B))".
                        sFiltro = FuncionesComunes.Left(sFiltro, FuncionesComunes.Len(sFiltro) - 3) + "))";
                        break;
                    case "FEMISI":
                        sFiltro = sFiltro + " AND M.FEMISI >= @" + c;
                        break;
                    case "SERIAL":
                        sFiltro = sFiltro + " AND D.NROSER = @" + c;
                        break;
                    case "COD_CLIE":
                        sFiltro = sFiltro + " AND M." + c + " = @" + c;
                        break;
                    case "S_REM_C":
                        // Splits on commas, skips blank entries and passes each remaining piece,
                        // untrimmed, through SQLTexto. If every entry is blank, no clause is
                        // added.
                        string[] sArs = cp[c].ToString().Split(',');
                        string sParte = "";
                        string[] array2 = sArs;
                        foreach (string s in array2)
                        {
                            if (!string.IsNullOrEmpty(s.Trim()))
                            {
                                sParte = sParte + FuncionesComunes.SQLTexto(s) + ",";
                            }
                        }

                        if (!string.IsNullOrEmpty(sParte))
                        {
                            // Remove at the last comma cuts the trailing separator, so "x,y,"
                            // becomes "x,y" inside M.REM_C IN (...).
                            sParte = "M.REM_C IN (" + sParte.Remove(sParte.LastIndexOf(",")) + ")";
                            sFiltro = sFiltro + " AND (" + sParte + ")";
                        }
                        break;
                    case "S_COIN":
                        // Splits on semicolons, wraps each non-blank piece in single quotes and
                        // doubles any quote inside it, so "X;O'K" becomes "'X','O''K')" before it
                        // is appended to the IN list.
                        string[] sArtss = cp[c].ToString().Split(';');
                        string sPartes = "";
                        string[] array3 = sArtss;
                        foreach (string s2 in array3)
                        {
                            if (!string.IsNullOrEmpty(s2.Trim()))
                            {
                                sPartes = sPartes + "'" + s2.Replace("'", "''") + "',";
                            }
                        }
                        sPartes = sPartes.Substring(0, sPartes.Length - 1) + ")";
                        sFiltro = sFiltro + " AND M.COD_INGE IN (" + sPartes;
                        break;
                }
            }
            // PORFACTU is a constant column in the result: 1 when REM_C was passed and 0
            // otherwise, even when the SERIAL key stopped REM_C from filtering.
            string sPorFactu = "0";
            if (cp.ContainsKey("REM_C"))
            {
                sPorFactu = "1";
            }
            // PENDIENTE is the summed quantity minus the fulfilled quantity for each group, cast
            // to real and 0 when null. NUMINT_FACT joins the line's NUMINT with the header's type,
            // letter and number.
            string strQuery = "SELECT " + sPorFactu + "AS PORFACTU,MFC.*, MFC.numint || M.tipcom || M.letcom || M.numcom AS NUMINT_FACT, cast(COALESCE(sum(MFC.QUAN_ART - MFC.COD_CUMPLI),0)as real) as PENDIENTE FROM MOVMERC as M , DETMOVMER as MFC WHERE M.NUMINT = MFC.NUMINT " + sFiltro + " GROUP BY M.NUMINT,MFC.ARTICU,MFC.NUMINT,MFC.STRCOM,MFC.IVA,MFC.QUAN_ART,MFC.QUAN_CONTROL,MFC.COD_CUMPLI,MFC.PRECI_UN,MFC.PRECI_IVA,MFC.VALORI,MFC.NROPED,MFC.DESCRI,MFC.ALMACE,MFC.NROSER,MFC.NLIN,MFC.ID,M.FECHA_LIBERADO,M.REM_C,M.FEMISI,M.TIPCOM,M.LETCOM,M.NUMCOM,M.NUMSUC, M.FECHA_LIBERADO";
            // The @ names in sFiltro resolve against these imported entries, including the
            // recomputed FEMISI.
            Environment.DB.ImportParameters(cp);
            return Environment.Query(strQuery);
        }

        /// <summary>
        /// Builds a grouped line listing of delivery notes for settlement. Only FECHA_LIBERADO,
        /// REM_C, COD_CLIE and SERIAL add conditions, but every entry of cp is imported as a
        /// parameter.
        /// </summary>
        public DataTable ConsultarRemitosALiquidar(Dictionary<string, object> cp)
        {
            string sFiltro = "";
            foreach (string c in cp.Keys)
            {
                switch (c)
                {
                    case "FECHA_LIBERADO":
                        sFiltro = sFiltro + " AND M.FECHA_LIBERADO = @" + c;
                        break;
                    case "REM_C":
                        sFiltro = sFiltro + " AND M.REM_C = @" + c + " ";
                        break;
                    case "COD_CLIE":
                        sFiltro = sFiltro + " AND M.COD_CLIE = @" + c;
                        break;
                    case "SERIAL":
                        sFiltro = sFiltro + " AND MFC.NROSER = @" + c;
                        break;
                }
            }
            // The string carries the PORFACTU constant, the FROM clause and the join condition, so
            // sFiltro can be appended straight after it as more AND conditions.
            string sPorFactu = "0 AS PORFACTU FROM MOVMERC as M , DETMOVMER as MFC WHERE M.NUMINT = MFC.NUMINT ";
            if (cp.ContainsKey("REM_C"))
            {
                sPorFactu = "1 AS PORFACTU FROM MOVMERC as M , DETMOVMER as MFC WHERE M.NUMINT = MFC.NUMINT ";
            }
            // cantidad sums QUAN_ART over lines that agree on every grouped column, and NUMERO_REM
            // joins type, letter, number and branch with hyphens.
            string strQuery = "SELECT MFC.articu, MFC.numint, MFC.STRCOM, MFC.IVA, sum(MFC.QUAN_ART) AS cantidad, MFC.COD_CUMPLI, MFC.PRECI_UN,MFC.PRECI_IVA, MFC.VALORI,MFC.DESCRI,MFC.ALMACE,MFC.NLIN,MFC.NROSER,MFC.ID,MFC.NROPED AS NRO_REM, M.TIPCOM || '-' || M.LETCOM || '-' || M.NUMCOM || '-' || M.NUMSUC AS NUMERO_REM, M.FEMISI AS FECHA_REMITO, " + sPorFactu + sFiltro + " GROUP BY M.TIPCOM,M.LETCOM,M.NUMCOM,M.NUMSUC,M.FEMISI,MFC.articu,MFC.numint,MFC.STRCOM,MFC.IVA,MFC.COD_CUMPLI,MFC.PRECI_UN,MFC.PRECI_IVA,MFC.VALORI,MFC.NROPED,MFC.DESCRI,MFC.ALMACE,MFC.NLIN,MFC.ID,MFC.NROSER;";
            Environment.DB.ImportParameters(cp);
            return Environment.Query(strQuery);
        }

        /// <summary>
        /// Returns quantity, article code and rule ID for each preparation rule of the order,
        /// following preparacion_pedidos to preparacion_reglas to preparacion_items. Any exception
        /// gives null.
        /// </summary>
        public DataTable GetReglasXPedido(int idPedido)
        {
            try
            {

                // @idPedido is added to whatever parameters Environment.DB already holds; nothing
                // is cleared here.
                Environment.DB.AddParameter("@idPedido", idPedido);
                string strQuery = "select r.CANTIDAD, pr.CODART, r.IDREGLA from preparacion_pedidos pp inner join preparacion_reglas r on pp.ID=r.idpedido inner join preparacion_items pr on r.IDREGLA=pr.id where pp.id = @idPedido;";
                return Environment.Query(strQuery);
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Sets PICKING_EN to 0 on one preparacion_pedidos row inside a transaction. On any
        /// exception it rolls back and rethrows, so a normal return is always true.
        /// </summary>
        public bool LimpiarPrepPedidos(int idPedidoSeleccionado)
        {
            bool bTodoOK;
            try
            {
                Environment.DB.InicioTransaccion();

                // UPDATE preparacion_pedidos SET PICKING_EN = 0 WHERE ID = @id
                var query = new SqlKata.Query("preparacion_pedidos")
                    .Where("ID", idPedidoSeleccionado)
                    .AsUpdate(new { PICKING_EN = 0 });

                // Compiling yields SQL with named placeholders, and their values must be imported
                // into Environment.DB before Execute runs the text.
                SqlResult r = compiler.Compile(query);
                string strQuery = r.Sql;
                Environment.DB.ImportParameters(r.NamedBindings);

                bTodoOK = Environment.DB.Execute(strQuery);
                // Commits only after Execute has returned.
                Environment.DB.FinTransaccion();
                bTodoOK = true;
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                throw ex;
            }
            return bTodoOK;
        }

        /// <summary>
        /// Obtiene los estados de pedidos permitidos para preparación
        /// </summary>
        /// <param name="EstadosPermitidos">Filtro de estados permitidos (ej: "(1,3,5)")</param>
        /// <returns>DataTable con los estados de MOVNOCONESTADOS</returns>
        public DataTable ObtenerEstadosNoCon(string EstadosPermitidos = "")
        {
            // EstadosPermitidos is pasted raw after "CODIGO IN", so it must include its own
            // brackets, as in "(1,3,5)". An empty value returns all states, ordered by CODIGO.
            var query = new SqlKata.Query("MOVNOCONESTADOS")
                .Select("ID", "CODIGO");

            if (!string.IsNullOrEmpty(EstadosPermitidos))
            {
                query.WhereRaw(@"CODIGO IN " + EstadosPermitidos + @"");
            }

            query.OrderBy("CODIGO");

            SqlResult r = compiler.Compile(query);
            string strQuery = r.Sql;
            Environment.DB.ImportParameters(r.NamedBindings);

            return Environment.Query(strQuery);
        }

        /// <summary>
        /// Lists order headers with joined descriptions, applies the text filters built from
        /// txtobserv and FiltroCom, the keys in filtros, the picking flag and the branch, and then
        /// sorts. Any failure is logged and returns null, so callers must check for null.
        /// </summary>
        public DataTable ConsultarPedidos(Dictionary<string, object> filtros, bool YaFac, string FiltroCom,
            string txtobserv, int modo, int sucu, bool SoloPicking = false, string EstadosPermitidos = "",
            bool OrdenXTrans = false)
        {

            try
            {
                string sFiltroDeposito = string.Empty;
                // Each non-empty "+"-separated term of txtobserv becomes a FOOTER LIKE test, and
                // the tests are joined with OR. The text is only applied when filtros holds a
                // FOOTER key.
                if (FuncionesComunes.Trim(txtobserv) != string.Empty)
                {
                    sFiltroDeposito = string.Empty;
                    string[] arrFiltro = txtobserv.Split('+');
                    for (int i = 0; i < arrFiltro.Length; i++)
                    {
                        if (arrFiltro[i] != string.Empty)
                        {
                            sFiltroDeposito += "C.FOOTER like '%" + arrFiltro[i].Replace("'", "''") + "%' OR ";
                        }
                    }

                    // Cutting 4 characters removes the trailing " OR ", and the whole text is
                    // uppercased, so "piso+timbre" becomes "(C.FOOTER LIKE '%PISO%' OR C.FOOTER
                    // LIKE '%TIMBRE%')".
                    sFiltroDeposito = FuncionesComunes.Ucase("(" + FuncionesComunes.Left(sFiltroDeposito,
                        FuncionesComunes.Len(sFiltroDeposito) - 4) + ")");
                }

                string FiltroIN = string.Empty;
                // Same construction for the ";"-separated FiltroCom against ESTADO, applied
                // whenever FiltroCom is not blank.
                if (FuncionesComunes.Trim(FiltroCom) != string.Empty)
                {
                    string[] arrCom = FiltroCom.Split(';');

                    for (int i = 0; i < arrCom.Length; i++)
                    {
                        if (arrCom[i] != string.Empty)
                        {
                            FiltroIN += "UPPER(C.ESTADO) like '%" + arrCom[i].Replace("'", "''") + "%' OR ";
                        }
                    }

                    // Mid from position 1 with length minus 4 drops the trailing " OR ", just as
                    // Left does for the FOOTER filter.
                    FiltroIN = FuncionesComunes.Ucase("(" + FuncionesComunes.Mid(FiltroIN, 1, FuncionesComunes.Len(FiltroIN) - 4) + ")");
                }
                // ESTADO joins state, vendor, province, zone and locality, with each part
                // COALESCEd to '' because a NULL operand would make the whole concatenation NULL.
                // FOOTER builds the delivery address, and OVERLAY with '' at position 1 for length
                // 0 leaves it unchanged. compdt gives "from-to" hours and is NULL when either end
                // is missing; for "12:30am" the first branch gives "00" plus ":30". The inner
                // joins drop orders that have no match in any joined table, while the left joins
                // for company and payment keep them.
                var query = new SqlKata.Query("MOVNOCONCAB")
                    .Select(
                    "MOVNOCONCAB.CODCLI",
                    "MOVNOCONCAB.COMENTARIO",
                    "MOVNOCONCAB.RAZON")
                    .SelectRaw("1 AS TILDADA")        // Asigna 1 (como numérico)
                    .SelectRaw("0 AS OBSERV")        // Asigna 0 (como numérico)
                    .Select(
                    "MOVNOCONCAB.ENTREGA",
                    "MOVNOCONCAB.IMPORTE",
                    "MOVNOCONCAB.NROPED",
                    "MOVNOCONCAB.OBSOLMEDORNPICKING",
                    "MOVNOCONCAB.ALMACE",
                    "MOVNOCONCAB.ALMADY",
                    "MOVNOCONCAB.ALMDDY",
                    "MOVNOCONCAB.NPENDIENTES",
                    "MOVNOCONTIPOS.DESCRI"
                    ).SelectRaw("""
                        CAST(
                            CAST(COALESCE(MOVNOCONESTADOS.DESCRI, '') AS varchar(1000)) ||
                            CASE 
                                WHEN MOVNOCONCAB.VENDEDOR IS NOT NULL THEN ' Vend: ' 
                                ELSE '' 
                            END ||
                            CAST(COALESCE(VENDEDORES.DESCRI, '') AS varchar(1000)) ||
                            CASE 
                                WHEN MOVNOCONCAB.PROVIN IS NOT NULL THEN ' Prov: ' 
                                ELSE '' 
                            END ||
                            CAST(COALESCE(PROVINCIAS.DESCRI, '') AS varchar(1000)) ||
                            CAST(' ' AS varchar(1000))||
                            CAST(COALESCE(MOVNOCONCAB.COD_ZONA, '') AS varchar(1000)) ||
                            CAST(' - ' AS varchar(1000)) ||
                            CAST(COALESCE(ZONAS.DESCRI, '') AS varchar(1000))||
                            CAST(', ' AS varchar(1000))||
                            CAST(COALESCE(MOVNOCONCAB.LOCALI, '') AS varchar(1000))  AS varchar(1000)
                        ) AS ESTADO
                        """)


                    .SelectRaw("""
                        CAST(
                        OVERLAY(
                            COALESCE(MOVNOCONCAB.DOMENT, '') ||
                            CASE 
                                WHEN MOVNOCONCAB.PISO IS NOT NULL THEN ' Piso:' || CAST(MOVNOCONCAB.PISO AS VARCHAR(30)) || ' ' 
                                ELSE '' 
                            END ||
                            CASE 
                                WHEN MOVNOCONCAB.PUERTA IS NOT NULL THEN 'Dpto:' || CAST(MOVNOCONCAB.PUERTA AS VARCHAR(30)) || ' ' 
                                ELSE '' 
                            END ||
                            CASE 
                                WHEN MOVNOCONCAB.NUMEROPUERTA IS NOT NULL THEN 'Nro:' || CAST(MOVNOCONCAB.NUMEROPUERTA AS VARCHAR(30)) || ' ' 
                                ELSE '' 
                            END ||
                            CASE 
                                WHEN MOVNOCONCAB.CALLES IS NOT NULL THEN '(Ent: ' || CAST(MOVNOCONCAB.CALLES AS VARCHAR(30)) || ')' 
                                ELSE '' 
                            END
                            PLACING '' FROM 1 FOR 0
                        ) AS VARCHAR(32765)) AS FOOTER
                        """)
                    .SelectRaw("""
                        CASE 
                            WHEN MOVNOCONCAB.HORAS IS NULL OR MOVNOCONCAB.HORASH IS NULL THEN NULL
                            ELSE
                                CASE 
                                    WHEN LEFT(MOVNOCONCAB.HORAS, 2) = '12' AND RIGHT(MOVNOCONCAB.HORAS, 2) = 'am' THEN '00' || SUBSTRING(MOVNOCONCAB.HORAS FROM 3 FOR CHAR_LENGTH(MOVNOCONCAB.HORAS) - 4)
                                    WHEN RIGHT(MOVNOCONCAB.HORAS, 2) = 'am' THEN LEFT(MOVNOCONCAB.HORAS, CHAR_LENGTH(MOVNOCONCAB.HORAS) - 3)
                                    WHEN LEFT(MOVNOCONCAB.HORAS, 2) = '12' AND RIGHT(MOVNOCONCAB.HORAS, 2) = 'pm' THEN LEFT(MOVNOCONCAB.HORAS, CHAR_LENGTH(MOVNOCONCAB.HORAS) - 3)
                                    WHEN RIGHT(MOVNOCONCAB.HORAS, 2) = 'pm' THEN LEFT(MOVNOCONCAB.HORAS, 2) || ':' || SUBSTRING(MOVNOCONCAB.HORAS FROM CHAR_LENGTH(MOVNOCONCAB.HORAS) - 4)
                                    ELSE MOVNOCONCAB.HORAS
                                END || '-' || 
                                CASE 
                                    WHEN LEFT(MOVNOCONCAB.HORASH, 2) = '12' AND RIGHT(MOVNOCONCAB.HORASH, 2) = 'am' THEN '00' || SUBSTRING(MOVNOCONCAB.HORASH FROM 3 FOR CHAR_LENGTH(MOVNOCONCAB.HORASH) - 4)
                                    WHEN RIGHT(MOVNOCONCAB.HORASH, 2) = 'am' THEN LEFT(MOVNOCONCAB.HORASH, CHAR_LENGTH(MOVNOCONCAB.HORASH) - 3)
                                    WHEN LEFT(MOVNOCONCAB.HORASH, 2) = '12' AND RIGHT(MOVNOCONCAB.HORASH, 2) = 'pm' THEN LEFT(MOVNOCONCAB.HORASH, CHAR_LENGTH(MOVNOCONCAB.HORASH) - 3)
                                    WHEN RIGHT(MOVNOCONCAB.HORASH, 2) = 'pm' THEN LEFT(MOVNOCONCAB.HORASH, 2) || ':' || SUBSTRING(MOVNOCONCAB.HORASH FROM CHAR_LENGTH(MOVNOCONCAB.HORASH) - 4)
                                    ELSE MOVNOCONCAB.HORASH
                                END
                        END AS compdt
                        """)
                    .Select(
                        "MOVNOCONCAB.TIPO_COMP",
                        "MOVNOCONCAB.LETRA",
                        "MOVNOCONCAB.NUMERO"

                    )
                    .Join("CLIENTES", "CLIENTES.CODIGO", "MOVNOCONCAB.CODCLI")
                    .Join("MOVNOCONESTADOS", "MOVNOCONESTADOS.ID", "MOVNOCONCAB.ESTADO_")
                    .Join("TRANSP", "TRANSP.CODIGO", "MOVNOCONCAB.COD_TRANSPORTE")
                    .Join("VENDEDORES", "VENDEDORES.CODIGO", "MOVNOCONCAB.VENDEDOR")
                    .Join("PROVINCIAS", "PROVINCIAS.CODIGO", "MOVNOCONCAB.PROVIN")
                    .Join("ZONAS", "ZONAS.CODIGO", "MOVNOCONCAB.COD_ZONA")
                    .Join("MOVNOCONTIPOS", "MOVNOCONTIPOS.KOD", "MOVNOCONCAB.KOD")
                    .Join("SUCURSALES", "SUCURSALES.CODIGO", "MOVNOCONCAB.SUCURSAL")
                    .LeftJoin("TRANSPORTE_EMPRESA", "TRANSPORTE_EMPRESA.ID", "MOVNOCONCAB.TRAN_EMPRESA")
                    .LeftJoin("PAGOS", "PAGOS.COD_VTA", "MOVNOCONCAB.FORMA_PAGO");




                // An always-true condition that does not change the result.
                query.WhereRaw("1=1");
                if (FiltroIN != string.Empty)
                    query.WhereRaw(FiltroIN);
                // Limits the list to orders not yet picked or assembled, with no PICKING_EN value,
                // OPCION other than 9 and ESTADO_ 1 or 3.
                if (SoloPicking)
                {
                    query.WhereRaw(
                      "COALESCE(MOVNOCONCAB.PICKING_TERMINADO, '') = '' AND COALESCE(MOVNOCONCAB.ARMADO_EN, '') = '' AND MOVNOCONCAB.PICKING_EN IS NULL AND MOVNOCONCAB.OPCION <> 9 and (MOVNOCONCAB.ESTADO_ = 1 or MOVNOCONCAB.ESTADO_ = 3)"
                      );
                }
                // With a null filtros, none of the key filters apply, EstadosPermitidos included.
                if (filtros != null)
                {
                    if (filtros.ContainsKey("OBSOLMEDORNPICKING"))
                    {
                        // The value is pasted after UPPER(column), so the caller supplies the
                        // operator and operand, for example "LIKE '%X%'".
                        query.WhereRaw("UPPER(MOVNOCONCAB.OBSOLMEDORNPICKING) " + Convert.ToString(filtros["OBSOLMEDORNPICKING"]) + " ");
                    }
                    if (filtros.ContainsKey("FEMISI"))
                        query.Where("MOVNOCONCAB.FEMISI", filtros["FEMISI"]);
                    // Only the presence of the FOOTER key counts; the condition text comes from
                    // txtobserv.
                    if (filtros.ContainsKey("FOOTER"))
                        query.WhereRaw(sFiltroDeposito);
                    // A value that is not numeric throws here and the method returns null.
                    if (filtros.ContainsKey("NP"))
                        query.WhereRaw("MOVNOCONCAB.NROPED = " + Convert.ToInt32(filtros["NP"]).ToString());
                    if (filtros.ContainsKey("IMPORTE"))
                        query.Where("MOVNOCONCAB.IMPORTE", filtros["IMPORTE"]);
                    // An explicit ESTADO filter takes precedence; otherwise the bracketed
                    // EstadosPermitidos list limits state codes.
                    if (filtros.ContainsKey("ESTADO"))
                        query.Where("MOVNOCONCAB.ESTADO_", filtros["ESTADO"]);
                    else if (EstadosPermitidos != string.Empty)
                        query.WhereRaw("MOVNOCONESTADOS.CODIGO IN " + EstadosPermitidos + " ");
                    // TOTLINEAS and NLINEA both compare against MOVNOCONCAB.NLINEA, so if both are
                    // passed, both conditions must hold.
                    if (filtros.ContainsKey("TOTLINEAS"))
                        query.Where("MOVNOCONCAB.NLINEA", "=", filtros["TOTLINEAS"]);
                    if (filtros.ContainsKey("NLINEA"))
                        query.Where("MOVNOCONCAB.NLINEA", "=", filtros["NLINEA"]);
                    if (filtros.ContainsKey("FASIGN"))
                        query.Where("MOVNOCONCAB.FASIGN", "=", filtros["FASIGN"]);
                    if (filtros.ContainsKey("REM_C"))
                        query.Where("MOVNOCONCAB.REM_C", filtros["REM_C"]);
                    if (filtros.ContainsKey("RAZON"))
                    {
                        // The RAZON value is used as a complete raw condition, not as a value to
                        // compare.
                        query.WhereRaw(FuncionesComunes.NNString(filtros["RAZON"]) + " ");
                    }
                }
                // A sucu of 0 means all branches.
                if (sucu != 0)
                {
                    query.WhereRaw("MOVNOCONCAB.SUCURSAL = " + sucu.ToString());
                }
                // Orders without ACOMPAÑANTE come first, sorted by zone and then locality; orders
                // with one follow, sorted by ACOMPAÑANTE and then zone. NROPED breaks ties in both
                // groups.
                if (OrdenXTrans)
                {
                    query.OrderByRaw(
                        "CASE WHEN MOVNOCONCAB.ACOMPAÑANTE IS NULL THEN 0 ELSE 1 END ASC, " +
                        "CASE WHEN MOVNOCONCAB.ACOMPAÑANTE IS NULL THEN COALESCE(MOVNOCONCAB.COD_ZONA, 0) ELSE COALESCE(MOVNOCONCAB.ACOMPAÑANTE, 0) END ASC, " +
                        "CASE WHEN MOVNOCONCAB.ACOMPAÑANTE IS NULL THEN COALESCE(MOVNOCONCAB.LOCALI, '') ELSE 0 END ASC, " +
                        "CASE WHEN MOVNOCONCAB.ACOMPAÑANTE IS NOT NULL THEN COALESCE(MOVNOCONCAB.COD_ZONA, 0) ELSE 0 END ASC, " +
                        "MOVNOCONCAB.NROPED ASC"
                    );
                }
                else
                {
                    // The default sort is by state and then by order number.
                    query.OrderBy("MOVNOCONCAB.ESTADO_", "MOVNOCONCAB.NROPED");
                }


                SqlResult result = compiler.Compile(query);
                string strQuery = result.Sql;
                // This imports the bound values for FEMISI, IMPORTE, ESTADO and the other Where
                // calls, which the compiled text refers to by name.
                Environment.DB.ImportParameters(result.NamedBindings);





                return Environment.Query(strQuery);
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the caller receives null instead of an
                // exception.
                MyLogger.logger.Error("Error en consulta pedidos en BE: " + ex.Message);
                return null;
            }


        }

        /// <summary>
        /// Consulta el detalle de artículos de un pedido (con colores por stock de depósitos)
        /// </summary>
        /// <param name="idCabecera">ID del pedido</param>
        /// <param name="sArt">Código de artículo específico (vacío = todos)</param>
        /// <param name="nDep1">Depósito 1</param>
        /// <param name="nDep2">Depósito 2</param>
        /// <param name="nDep3">Depósito 3</param>
        /// <param name="SoloPicking">Si es true, solo muestra artículos sin preparar y pendientes</param>
        /// <returns>DataTable con el detalle del pedido</returns>
        public DataTable ConsultarDetallePedidos(int idCabecera, string sArt = "", int nDep1 = 0, int nDep2 = 0, int nDep3 = 0, bool SoloPicking = false)
        {
            try
            {
                // STOCKDEPOSITO1 is ARTEXI.EXIS plus the line's reservation flag for depot nDep1
                // times the pending quantity; NULLIF and COALESCE turn a 0 or null flag into
                // adding 0. With EXIS 10, flag 1, CANTID 5 and PREPAR 2, the result is 10 + 1 × 3
                // = 13. The column name is built from nDep1, so the default 0 refers to
                // RESERVARDEPOSITO0.
                var query = new SqlKata.Query("MOVNOCONART")
                    .SelectRaw("CAST(MOVNOCONART.ARTICU AS VARCHAR(7)) AS ARTICU")
                    .Select("MOVNOCONART.DESCART")
                    .Select("MOVNOCONART.PREPAR")
                    .Select("MOVNOCONART.CANTID")
                    .SelectRaw("CAST(SUBSTRING(MOVNOCONART.DETA FROM 1 FOR 200) AS VARCHAR(200)) AS DETA")
                    .SelectRaw("MOVNOCONART.STRCOM as strCom")
                    .SelectRaw("MOVNOCONART.DSCTO as descuentoart")
                    .SelectRaw("MOVNOCONART.DSCTO_PORCENTAJE AS COLOR")
                    .SelectRaw("MOVNOCONART.BDSCTO AS DESBLOQUEA")
                    .SelectRaw(@"CAST(ARTEXI.EXIS + COALESCE(NULLIF(MOVNOCONART.RESERVARDEPOSITO" + nDep1.ToString() + @",0) * (MOVNOCONART.CANTID - MOVNOCONART.PREPAR), 0) AS NUMERIC) AS STOCKDEPOSITO1")
                    .SelectRaw("CAST(MOVNOCONART.CANTID AS NUMERIC) AS CANTIDAD")
                    .SelectRaw("CAST(MOVNOCONART.PREPAR AS NUMERIC) AS PREPARADO")
                    .SelectRaw("CAST(MOVNOCONART.ALERTA AS NUMERIC) AS ALERTA")
                    .SelectRaw("CAST((MOVNOCONART.CANTID - MOVNOCONART.PREPAR) AS NUMERIC) AS PENDICION");
                    // The depot 2 and 3 columns exist only when their numbers are above 0, so the
                    // result's shape depends on the arguments and callers must check that a column
                    // exists.
                    if (nDep2 > 0)
                    {
                            query.SelectRaw(@"CAST(ARTEXI.EXIS + COALESCE(NULLIF(MOVNOCONART.RESERVARDEPOSITO" + nDep2.ToString() + @",0) * (MOVNOCONART.CANTID - MOVNOCONART.PREPAR), 0) AS NUMERIC) AS STOCKDEPOSITO2");
                    }
                    if (nDep3 > 0)
                    {
                            query.SelectRaw(@"CAST(ARTEXI.EXIS + COALESCE(NULLIF(MOVNOCONART.RESERVARDEPOSITO" + nDep3.ToString() + @",0) * (MOVNOCONART.CANTID - MOVNOCONART.PREPAR), 0) AS NUMERIC) AS STOCKDEPOSITO3");
                    }

                    query.Select("MOVNOCONART.NUMINT");
                    query.Select("MOVNOCONART.NLIN");
                    query.SelectRaw("MOVNOCONART.ESTADO as ESTADO");
                    // RESERVADO uses the plain RESERVARDEPOSITO column times the pending quantity,
                    // regardless of the depot numbers.
                    query.SelectRaw(@"CAST((MOVNOCONART.RESERVARDEPOSITO * (MOVNOCONART.CANTID - MOVNOCONART.PREPAR)) AS NUMERIC) AS RESERVADO");

                    // These are inner joins, so a line with no matching ARTIC, UNIDMED, ARTEXI or
                    // MOVNOCONCAB row is left out.
                    query.Join("ARTIC", "ARTIC.ARTICU", "MOVNOCONART.ARTICU");
                    query.Join("UNIDMED", "UNIDMED.CODIGO", "ARTIC.UNIDA");
                    query.Join("ARTEXI", "ARTEXI.ARTICU", "MOVNOCONART.ARTICU");
                    query.Join("MOVNOCONCAB", "MOVNOCONCAB.ID", "MOVNOCONART.NUMINT");


                    query.Where("MOVNOCONART.NUMINT", idCabecera);
                    // An empty sArt returns every line of the order.
                    if (sArt != string.Empty)
                    {
                        query.Where("MOVNOCONART.ARTICU", sArt);
                    }

                    // Picking mode keeps only lines not marked PICKING_LISTO that still have a
                    // pending quantity above 0.
                    if (SoloPicking)
                    {
                        query.WhereRaw("(MOVNOCONART.PICKING_LISTO is null or MOVNOCONART.PICKING_LISTO = 0)");
                        query.WhereRaw("(MOVNOCONART.CANTID - MOVNOCONART.PREPAR)  > 0 ");
                    }
                    query.OrderBy("MOVNOCONART.NLIN");

                    SqlResult r = compiler.Compile(query);
                    string strQuery = r.Sql;
                    Environment.DB.ImportParameters(r.NamedBindings);

                    // The result is also kept in the DetailOrders field, which changes only on
                    // success; after an error it still holds the previous table.
                    DetailOrders = Environment.Query(strQuery);
                    return DetailOrders;
                }
                catch (Exception ex)
                {
                    Comunes.MyLogger.logger.Error("Error en consulta DetallePedidos en BE: " + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Consulta los seriales asociados a los artículos de un pedido
            /// </summary>
            /// <param name="pedidoID">ID del pedido</param>
            /// <returns>DataTable con los seriales asignados a los artículos</returns>
            public DataTable ConsultarConSeriales(int pedidoID)
            {
                try
                {
                    // Lists the serial numbers recorded against the order. The integer ID is
                    // formatted into the SQL text, and the join keeps only rows whose NUMINT has a
                    // header.
                    var query = new SqlKata.Query("movnocondetarticuserial")
                        .Select("movnocondetarticuserial.articu",
                               "movnocondetarticuserial.descart",
                               "movnocondetarticuserial.nroser",
                               "movnocondetarticuserial.CANTID")
                        .WhereRaw(string.Format("movnocondetarticuserial.NUMINT = {0}", pedidoID))
                        .Join("MOVNOCONCAB", "MOVNOCONCAB.ID", "movnocondetarticuserial.NUMINT");

                    SqlResult r = compiler.Compile(query);
                    string strQuery = r.Sql;
                    Environment.DB.ImportParameters(r.NamedBindings);

                    var result = Environment.Query(strQuery);
                    // The success message is logged only after the query has returned.
                    Comunes.MyLogger.logger.Information("La consulta con seriales no contables se realizó exitosamente.");
                    return result;
                }
                catch (Exception ex)
                {
                    Comunes.MyLogger.logger.Error("Error en función con seriales en BE: " + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Moves an order to the NROESTADO state when every detail line's ESTADO appears in
            /// that setting's TEXTO1_. It returns false when the setting is missing, the header is
            /// not found, the update fails or an exception occurs. It also returns true when the
            /// order is not ready, and then nothing is changed.
            /// </summary>
            public bool CambiarEstadoPedido(int pedidoid)
            {
                try
                {
                    if (Environment.PH.Setear("NROESTADO"))
                    {
                        // The target state is kept in a local here because a later Setear call
                        // switches what PH's fields hold.
                        decimal nroestado = Environment.PH.NUMER1_;
                        bool estadoFinalizable = true;
                        DataTable detpedido = new DataTable();

                        // DIF is the quantity still open per line: CANTID minus PREPAR minus
                        // DESCARTE.
                        var queryDetalle = new SqlKata.Query("DETMOVNOCONART")
                            .SelectRaw("* , (CANTID - PREPAR - DESCARTE) as DIF")
                            .WhereRaw(string.Format("DETMOVNOCONART.NUMINT = {0}", pedidoid));

                        SqlResult rDetalle = compiler.Compile(queryDetalle);
                        string strQueryDetalle = rDetalle.Sql;
                        Environment.DB.ImportParameters(rDetalle.NamedBindings);

                        detpedido = Environment.Query(strQueryDetalle);

                        // Verificar si todos los artículos están completos
                        foreach (DataRow row in detpedido.Rows)
                        {
                            string ESTADOARTICULOS = Environment.PH.TEXTO1_;
                            int estado = Convert.ToInt32(row[("ESTADO")]);
                            // This is a substring test on the text: with TEXTO1_ "3,4", states 3
                            // and 4 pass and 5 fails. A detail with no lines leaves
                            // estadoFinalizable true.
                            if (!ESTADOARTICULOS.Contains(estado.ToString()))
                            {
                                estadoFinalizable = false;
                            }
                        }

                        if (estadoFinalizable)
                        {
                            // Validar loads the header by NUMINT_; a failure is logged and false
                            // is returned without any update.
                            MOVNOCONTABLES detalle = new MOVNOCONTABLES(Environment) { NUMINT_ = pedidoid };
                            if (!detalle.Validar())
                            {
                                MyLogger.logger.Error($"Error en la validación de la linea nro: {pedidoid}");
                                return false;
                            }

                            // Setear switches PH to GENERARPARCIALFINALIZA, so BOOLE1_ and the
                            // later MEMO2_ belong to that setting. The && skips BOOLE1_ when the
                            // setting is missing.
                            bool GenerarParcialFinalizaTodosItems = Environment.PH.Setear("GENERARPARCIALFINALIZA") && Environment.PH.BOOLE1_;
                            // Field<decimal> needs DIF to come back as decimal. The flag is true
                            // only when no line has DIF above 0, which includes an empty table.
                            bool NoHayResiduos = !detpedido.AsEnumerable().Any(x => x.Field<decimal>("DIF") > 0);

                            // When both flags hold, the state comes from GENERARPARCIALFINALIZA's
                            // MEMO2_; otherwise it is the NROESTADO number, so NUMER1_ 5 gives
                            // ESTADO_ 5.
                            if (GenerarParcialFinalizaTodosItems && NoHayResiduos)
                            {
                                detalle.ESTADO_ = FuncionesComunes.NNInt16(Environment.PH.MEMO2_);
                            }
                            else
                            {
                                detalle.ESTADO_ = FuncionesComunes.NNInt16(nroestado);
                            }

                            if (!detalle.Modificar())
                            {
                                MyLogger.logger.Error($"Error al modificar la linea del movimiento no contable: {pedidoid}");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        MyLogger.logger.Error($"Error en el pendiente en la preparacion de pedidos ");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error($"Ocurrio un error al cambiar el estado del pedido no contable nro: {pedidoid}" + ex.Message);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Cambia el estado de una línea de pedido y opcionalmente prepara la cantidad
            /// </summary>
            /// <param name="numLinea">Número de línea del pedido</param>
            /// <param name="estado">Nuevo estado</param>
            /// <param name="usuario">Código del usuario</param>
            /// <param name="cantidadPreparada">Cantidad preparada (opcional)</param>
            /// <param name="nrosSer">Lista de números de serie (opcional)</param>
            public bool CambiarEstadoLineasTomadas(int numLinea, short estado, short usuario, int cantidadPreparada = 0, List<int> nrosSer = null)
            {
                // Updates one detail line's state, user and, in some cases, prepared quantity, and
                // records serial numbers, all in one Environment transaction. Every failure path
                // rolls back and returns false.
                try
                {
                    Environment.InicioTransaccion();

                    // The line is found through NUMINT_ set to numLinea, and Validar loads it.
                    DETMOVNOCONART detalle = new DETMOVNOCONART(Environment) { NUMINT_ = numLinea };

                    if (!detalle.Validar())
                    {
                        MyLogger.logger.Error("No se encontró la línea del pedido");
                        Environment.RollbackTransaccion();
                        return false;
                    }

                    // State 4 always writes cantidadPreparada, so state 4 with 0 resets PREPAR to
                    // 0. Other states write it only when it is not 0, otherwise the stored value
                    // stays.
                    if (estado == 4 || cantidadPreparada != 0)
                    {
                        detalle.PREPAR_ = cantidadPreparada;
                    }

                    detalle.ESTADO_ = estado;
                    detalle.USUARI_ = usuario;

                    if (!detalle.Modificar())
                    {
                        MyLogger.logger.Error("No se puedo actualizar el estado de la línea");
                        Environment.RollbackTransaccion();
                        return false;
                    }

                    if (nrosSer != null && nrosSer.Count > 0)
                    {
                        // A single object is reused for every serial; only NROSER_ changes between
                        // iterations, and CANTID_ stays 1.
                        MOVSERIALESNOCON nuevoSerie = new MOVSERIALESNOCON(Environment)
                        {
                            NOCONT_ = numLinea,
                            CANTID_ = 1
                        };

                        foreach (int nroSerie in nrosSer)
                        {
                            nuevoSerie.NROSER_ = nroSerie;
                            // Agregar runs only when Validar returns false. A serial that
                            // validates is skipped, and rollback happens only when both calls
                            // return false.
                            if (!nuevoSerie.Validar() && !nuevoSerie.Agregar())
                            {
                                MyLogger.logger.Error("No se puedo actualizar el estado de la línea");
                                Environment.RollbackTransaccion();
                                return false;
                            }
                        }
                    }

                    // The commit comes after the line update and every serial has gone through.
                    Environment.FinTransaccion();
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions roll back the whole transaction, and the method then returns
                    // false.
                    Environment.RollbackTransaccion();
                    MyLogger.logger.Error("Ocurrio un error al cambiar el estado " + ex.Message);
                }
                return false;
            }
        }
    }
