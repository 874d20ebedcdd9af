/*
 * Queries article data through the shared Environment: image numbers and sizes, the first image
 * record, article lists filtered by attributes, by web criteria or by free search, and the serials
 * of a sale. The search methods read a cp dictionary whose keys are compared with Param fields,
 * and they turn each recognised key into SQL text; in ConsultarArticulos, keys that are not
 * recognised become @key placeholders that Environment.DB.ImportParameters must fill. Parameters
 * live on Environment.DB between calls, so values must be added before Environment.Query runs, and
 * some methods clear the set first. A failure either yields an empty result or is rethrown as a
 * new Exception tagged with a method name.
 */
using SylaVel;
using Comunes;
using Dapper;
using SqlKata.Execution;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Obtiene las imágenes con tamaño del fichero para un artículo específico
        /// </summary>
        /// <param name="codart">Código del artículo</param>
        /// <returns>Lista de tuplas con NRO_IMAGEN y LONGITUDFICHERO</returns>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<(int NroImagen, long Longitud)>> ObtenerImagenesConTamanioFromCodArtAsync(string codart)
        {
            string strQuery = "";
            try
            {
                // Clears the parameter set shared through Environment.DB before binding
                // @COD_ARTICULO, so values added by earlier calls are not carried into this query.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>("@COD_ARTICULO", codart);
                strQuery = @"SELECT IMAGENES.NRO_IMAGEN, IMAGENES.LONGITUDFICHERO 
                               FROM IMAGENES 
                              WHERE IMAGENES.COD_ARTICULO=@COD_ARTICULO 
                              ORDER BY IMAGENES.NRO_IMAGEN ASC";

                // Environment.Query returns a DataTable synchronously; Task.Run moves it onto a
                // thread-pool thread, so the awaiting caller is not blocked, although that pool
                // thread is blocked while the query runs.
                DataTable dtImagenes = await System.Threading.Tasks.Task.Run(() => Environment.Query(strQuery));

                System.Collections.Generic.List<(int NroImagen, long Longitud)> resultado = new System.Collections.Generic.List<(int NroImagen, long Longitud)>();

                // A null table is treated like an empty one: dtImagenes?.Rows.Count yields null,
                // null > 0 is false, and the list stays empty.
                if (dtImagenes?.Rows.Count > 0)
                {
                    var rows = dtImagenes.AsEnumerable();
                    foreach (DataRow row in rows)
                    {
                        // NULL columns become 0, so an image row with no stored length comes back
                        // as (n, 0L) instead of being skipped; the list keeps the query's
                        // ascending NRO_IMAGEN order.
                        int nroImagen = row["NRO_IMAGEN"] != DBNull.Value ? Convert.ToInt32(row["NRO_IMAGEN"]) : 0;
                        long longitud = row["LONGITUDFICHERO"] != DBNull.Value ? Convert.ToInt64(row["LONGITUDFICHERO"]) : 0L;
                        resultado.Add((nroImagen, longitud));
                    }
                }

                return resultado;
            }
            catch (Exception exc)
            {
                // Any failure, including a database error, returns an empty list, which is the
                // same result as an article with no images; the exception is neither logged nor
                // rethrown here.
                return new System.Collections.Generic.List<(int, long)>();
            }
        }

        /// <summary>
        /// Returns an IMAGENES whose properties come from the lowest-numbered image row of the
        /// article, or null when the article has none; img.dt still holds every row the query
        /// returned, not just the first.
        /// </summary>
        public IMAGENES ObtenerImagenFromCodArt(string codArt)
        {
            // Asignamos los parametros necesarios para ejcutar esta sentencia
            Environment.DB.AddParameter<string>("@COD_ARTICULO", codArt);
            var img = new IMAGENES(Environment);
            img.dt = Environment.Query("SELECT * FROM IMAGENES WHERE COD_ARTICULO=@COD_ARTICULO ORDER BY NRO_IMAGEN");
            if (img.dt.Rows.Count >= 1)
            {
                img.SetProperty(img.dt.Rows[0]);
                return img;
            }
            else
                return null;
        }

        /// <summary>
        /// Devuelve un listado con los artículos según atributos
        /// </summary>
        /// <param name="cp">Parametros</param>
        /// <param name="atributos">Los Atributos</param>
        /// <returns></returns>
        public DataTable ConsultarArticulosXAtributos(Dictionary<string, object> cp = null, Dictionary<string, object> atributos = null)
        {
            // When cp lacks a key, the defaults apply: Orden starts as
            // Comunes.Orden.OrdenDescripcion, Anulado as "0", Activo as "1" and Web as "1". No key
            // in cp ever changes Web.
            DataTable Resultado = new DataTable();
            string Marca = "", Modelo = "", CodFamilia = "", A01 = "", A02 = "";
            string A03 = "", A04 = "", Orden = Comunes.Orden.OrdenDescripcion, Anulado = "0", Activo = "1";
            string Web = "1";
            int NroMarca = 0, NroModelo = 0;

            string SQL;

            try
            {
                if (cp != null)
                {
                    foreach (string key in cp.Keys)
                    {
                        // Keys are matched with when guards against Param fields instead of
                        // constant case labels, so the Param values need not be compile-time
                        // constants; a key that matches no guard is ignored.
                        switch (key)
                        {
                            case var _ when key == Param.at1:
                                // The at1 value has its apostrophes turned into ´ and is split on
                                // '+'. Split always returns at least one element, so p[0] exists
                                // even for an empty value. For a+b+c+d, A01 becomes 'a' and A02
                                // becomes 'b', and A03 joins 'c' and 'd' with '+', each piece in
                                // single quotes.
                                string[] p = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "´").Split('+');

                                A01 = "'" + p[0] + "'";
                                if (p.Length > 1)
                                    A02 = "'" + p[1] + "'";
                                if (p.Length > 2)
                                {
                                    foreach (string p1 in p.Skip(2))
                                    {
                                        A03 = A03 + (string.IsNullOrEmpty(A03) ? Comunes.FuncionesComunes.NNString("") : "+") + "'" + p1 + "'";
                                    }
                                }

                                break;

                            case var _ when key == Param.marca:
                                // Each apostrophe is doubled because the value is later
                                // concatenated inside a single-quoted SQL literal; without the
                                // Replace, a value such as it's would end the literal early and
                                // break the query.
                                Marca = Comunes.FuncionesComunes.NNString(cp[Param.marca]).Replace("'", "''");
                                break;

                            case var _ when key == Param.modelo:
                                Modelo = Comunes.FuncionesComunes.NNString(cp[Param.modelo]).Replace("'", "''");
                                break;

                            case var _ when key == Param.Familia:
                                CodFamilia = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''");
                                break;

                            case var _ when key == Param.orden:
                                Orden = Comunes.FuncionesComunes.NNString(cp[Param.orden]).Replace("'", "''");
                                break;

                            case var _ when key == Param.idnromarca:
                                // NroMarca and NroModelo are integers; if either is above zero,
                                // the method takes the application search below instead of the
                                // universal query.
                                NroMarca = Comunes.FuncionesComunes.NNInt32(cp[key]);
                                break;

                            case var _ when key == Param.idnromodelo:
                                NroModelo = Comunes.FuncionesComunes.NNInt32(cp[key]);
                                break;

                            case var _ when key == Param.Descripcion:
                                // The description is wrapped in % wildcards, so disco becomes
                                // %disco%.
                                A04 = "%" + Comunes.FuncionesComunes.NNString(cp[Param.Descripcion]).Replace("'", "''") + "%";
                                break;

                            case var _ when key == Param.anulado:
                                Anulado = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''");
                                break;

                            case var _ when key == Param.activo:
                                Activo = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''");
                                break;
                        }
                    }
                }

                // SQLTexto is applied only to pieces that are not empty, so when at1 is absent,
                // A01, A02 and A03 stay empty strings.
                if (A01 != "")
                    A01 = Comunes.FuncionesComunes.SQLTexto(A01);
                if (A02 != "")
                    A02 = Comunes.FuncionesComunes.SQLTexto(A02);
                if (A03 != "")
                    A03 = Comunes.FuncionesComunes.SQLTexto(A03);

                // If either ID is above zero, the application query is used and returned at once.
                // codFamilia receives the description pattern A04 and becomes a filter. rub
                // through tdesc receive CodFamilia, Modelo, Marca, Orden, A01 to A03, Anulado,
                // Activo and Web, in the same order the plain query below passes them after A04.
                if (NroMarca > 0 || NroModelo > 0)
                {
                    Resultado = Environment.Query(SqlBusquedaPorAplicacion(nroMarca: NroMarca, nroModelo: NroModelo, codFamilia: A04, rub: CodFamilia, subrub: Modelo, marca: Marca, depo: Orden, lk1: A01,
                        lk2: A02, lk3: A03, numcli: Anulado, tprod: Activo, tdesc: Web));// LLama a un nuevo método que ejecuta el StoreProcedure para devolver articulos de una aplicación
                    return Resultado;
                }

                // Without a marca or modelo ID, the eleven values are spliced as quoted literals
                // into CONSULTUNIVERSAL_DEVOLSTOR(...). It is queried with FROM name(args), as for
                // a table-valued function, and the rows are sorted by D ascending.
                SQL = "SELECT * FROM CONSULTUNIVERSAL_DEVOLSTOR ";

                SQL = SQL + "('" + A04 + "','" + CodFamilia + "','" + Modelo + "','" + Marca + "','" + Orden
                    + "','" + A01 + "','" + A02 + "','" + A03 + "','" + Anulado + "','" + Activo + "','" + Web + "') ORDER BY D ASC";

                Resultado = Environment.Query(SQL);
            }
            catch (Exception exc)
            {
                // Errors are rethrown as a new Exception whose message is a fixed tag, an HTML
                // line break and the original message; the original exception is not attached as
                // InnerException.
                throw new Exception("ERROR [BEStock.ConsultarArticulosXAttrNombre] </br>" + exc.Message);
            }

            return Resultado;
        }

        // SP que filtra articulos segun busqueda por aplicación
        private static string SqlBusquedaPorAplicacion(int nroMarca, int nroModelo, string codFamilia,
            string rub, string subrub, string marca, string depo, string lk1, string lk2, string lk3,
            string numcli, string tprod, string tdesc)
        {
            // Conditions are collected as " AND (...)" fragments starting from vacio().
            // Substring(5) then drops the first five characters, which is the length of " AND ",
            // and puts WHERE in front. With nroMarca 12, the other filters unset, and vacio()
            // adding nothing, the result is " WHERE (NRO_MARCA = 12)".
            string vehiculo = Comunes.FuncionesComunes.vacio();
            if (nroMarca > 0)
                vehiculo = vehiculo + " AND (NRO_MARCA = " + nroMarca.ToString() + ")";
            if (nroModelo > 0)
                vehiculo = vehiculo + " AND (NRO_MODELO= " + nroModelo.ToString() + ")";
            // Any codFamilia different from vacio() adds an equality test on CODFAMILIA.
            if (codFamilia != Comunes.FuncionesComunes.vacio())
                vehiculo = vehiculo + " AND (CODFAMILIA = '" + codFamilia + "')";
            if (vehiculo != Comunes.FuncionesComunes.vacio())
                vehiculo = " WHERE " + vehiculo.Substring(5);

            // The ten values are placed in order as single-quoted literals inside the argument
            // list, so callers must already have escaped any apostrophes in them.
            string parametros = "('" + rub + "' ,'" + subrub + "' , '" + marca + "', '" + depo + "' , '" + lk1 + "' , '" + lk2 + "' , '" + lk3 +
                "', '" + numcli + "' , '" + tprod + "' , '" + tdesc + "')";

            // The vehicle filter sits outside the call, e.g. select * from
            // CONSULTUNIVERSAL_DEVOLSTOR_APLICACIONES('r' ,'s' , ...) WHERE (NRO_MARCA = 12).
            return @"select * from " +
                $"CONSULTUNIVERSAL_DEVOLSTOR_APLICACIONES{parametros} {vehiculo}";
        }

        /// <summary>
        /// Devuelve un listado con los artículos según atributos
        /// </summary>
        /// <param name="cp">Parametros</param>
        /// <returns></returns>
        public DataTable ConsultarArticulosWeb(Dictionary<string, object> cp = null)
        {
            DataTable Resultado = new DataTable();
            string Marca = "", Modelo = "", Codigo = "", CodBar = "", CodGen = "";
            // With no cp, these defaults give SELECT TOP 1 ... WHERE WEB=0 AND (ANULADO='0') AND
            // (ACTIVO=1), along with empty text patterns.
            string Anulado = "0", Activo = "1", Orden = "0";

            string SQL;

            string tecdoc = "";
            Int32 TakeRegistros = 1;

            try
            {
                if (cp != null)
                {
                    // The local names do not match the columns their values reach. The
                    // Param.Descripcion value goes to Marca, Param.marca to Modelo, Param.modelo
                    // to Anulado, Param.Familia to Activo, and Param.orden to Orden, which fills
                    // WEB={0}. Follow the string.Format indexes rather than the variable names.
                    foreach (string key in cp.Keys)
                    {
                        switch (key)
                        {
                            case var _ when key == Param.Codigo:
                                // Codigo passes through SQLTexto and is matched against
                                // COD_ARTICULO with LIKE, with no wildcards added.
                                Codigo = Comunes.FuncionesComunes.SQLTexto(Comunes.FuncionesComunes.NNString(cp[key]));
                                break;

                            case var _ when key == Param.Descripcion:
                                Marca = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''");
                                break;

                            case var _ when key == Param.paramrefoe:
                                // The paramrefoe and paramgenuino values are upper-cased and
                                // wrapped in % before SQLTexto, so ab1 searches IDENTIFICACION or
                                // COD_GENERICO for %AB1%.
                                CodBar = Comunes.FuncionesComunes.SQLTexto("%" + Comunes.FuncionesComunes.NNString(cp[key]).ToUpper() + "%");
                                break;

                            case var _ when key == Param.paramgenuino:
                                CodGen = Comunes.FuncionesComunes.SQLTexto("%" + Comunes.FuncionesComunes.NNString(cp[key]).ToUpper() + "%");
                                break;

                            case var _ when key == Param.marca:
                                Modelo = Comunes.FuncionesComunes.NNString(cp[Param.marca]).Replace("'", "''");
                                break;

                            case var _ when key == Param.modelo:
                                Anulado = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''");
                                break;

                            case var _ when key == Param.Familia:
                                Activo = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''");
                                break;

                            case var _ when key == Param.orden:
                                Orden = Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''");
                                break;

                            case var _ when key == Param.take:
                                // take sets the TOP count; without the key, TakeRegistros stays at
                                // 1.
                                TakeRegistros = Comunes.FuncionesComunes.NNInt32(cp[Param.take]);
                                break;

                            case var _ when key == Param.tecdoc:
                                // When the tecdoc flag is true, an extra OR alternative accepts
                                // articles that have any TECDOC_APLICACIONES row for
                                // M.COD_ARTICULO.
                                if (Comunes.FuncionesComunes.NNBoolean(cp[key]))
                                    tecdoc = tecdoc + " or ( exists ( Select 1 from  TECDOC_APLICACIONES A where A.COD_ARTICULO= M.COD_ARTICULO) ) ";
                                break;
                        }
                    }
                }

                // Placeholders: {0} WEB, {1} ANULADO, {2} ACTIVO, {3} TOP, {4} D (contained) and
                // TITULO (as given), {5} COD_ARTICULO, {6} DESCRIPCION, {7} IDENTIFICACION and {8}
                // COD_GENERICO. The OR group of text tests is opened here and left unclosed.
                SQL = @"SELECT TOP {3}  M.COD_ARTICULO, M.DESCRIPCION, M.PRECIO, M.STOCKMIN, M.STOCKMAX, M.STOCK_MINIMO, M.STOCK_MANAGE, M.COD_GENERICO, 
                    M.COD_FAMILIA, M.RUBRO, M.SUBRUBRO, M.COSTO_ARS, M.MODELO, M.MARCA, M.ULTCOST$, M.PERFIL, 
                    M.NETO, M.PPP_IVA, M.PPP_CIVA, M.PLU, M.COD_BARRA, M.KITPACK, M.WEB, M.ANULADO, M.COD_TASAIVA, 
                    M.DTOALL, M.FF, M.COMENTARIO, M.TITULO, M.FECALTA, M.Peso, 
                    M.RECARGO, M.TIPO, M.Alto, M.ANCHO, M.LARGO, M.PROVEEDOR, M.CODIGO_CORTO, M.PPPIVAS, M.CPANEL, M.PESO2, M.TDESC, 
                    M.REENVIO, M.BONIF, M.listavtas, M.PreciosListaLib_C_Iva, M.DESC1, M.DESC2, M.DESC3, M.PORC_IBR, 
                    M.PROD_CABECERA, M.IMPORTACION, M.DESCXCANT, M.NOARTNET, M.MERCADOLIBRE, M.LEADTIME, M.PRECIOPROD, M.WEB_FECALTA, 
                    M.Ecommerce_Activo, M.REENVIO_TORTATO, M.UNION_RL_PROY, M.TRADUCCIONXART, M.Q_MARCAS, M.recargo_moto, M.AFECT_COSTEO, M.COST_ESP, M.COD_BARRA2, 
                    M.MULTIPLO_VENTA, M.Q_APLICACIONES, M.Codigo_pais_origen, M.TIPO_PROD_CGI, M.DESTACADO, M.Q_REQREM, M.Q_RANKI, M.INCREMENTO_IMPORTACION, M.Q_OFERTAS, M.NO_AFECTA_DESCUENTO_FACTURACION, M.ICBRMECONS,
                    M.NUM_DIB, M.FDH  FROM MAEART M " +
                        "WHERE WEB={0} AND (ANULADO='{1}') AND (ACTIVO={2}) AND (D LIKE '%{4}%' OR COD_ARTICULO LIKE '{5}' OR TITULO LIKE '{4}' OR DESCRIPCION LIKE '{6}' OR IDENTIFICACION LIKE '{7}' OR COD_GENERICO LIKE '{8}'";

                // The closing parenthesis is appended after tecdoc, so the optional EXISTS
                // alternative stays inside the OR group; upper-casing tecdoc leaves its SQL
                // keywords valid.
                SQL = string.Format(SQL, Orden, Anulado, Activo, TakeRegistros, Marca, Codigo, Modelo, CodBar, CodGen) + tecdoc.ToUpper() + ")";

                if (cp != null)
                    Environment.DB.ImportParameters(cp);

                Resultado = Environment.Query(SQL);
            }
            catch (Exception exc)
            {
                // Wrapped like the other searches: only the message of the original exception
                // survives, with no InnerException.
                throw new Exception("ERROR [BEStock.ConsultarArticulosWeb] </br>" + exc.Message);
            }

            return Resultado;
        }

        /// <summary>
        /// Devuelve un listado con los artículos
        /// </summary>
        /// <param name="cp">Parametros</param>
        /// <param name="LosPrimeros">Filtra la consulta x los primeros n registros</param>
        /// <returns></returns>
        public DataTable ConsultarArticulos(Dictionary<string, object> cp = null, int LosPrimeros = 0, Boolean SoloCantidadTotal = false, Boolean AmpliarBusqueda = false)
        {
            // Builds the WHERE tail in CondicSQL key by key, then either counts the matches or
            // selects the long fixed column list, optionally limited to the first LosPrimeros
            // rows.
            DataTable Resultado = new DataTable();
            string CondicSQL = ""; string SQL = null;

            try
            {
                if (cp != null)
                {
                    // op is fixed at AND, so the decoff, autogen and unmatched-key clauses always
                    // narrow the result, as the other filters do.
                    string op = "AND";
                    foreach (string key in cp.Keys)
                    {
                        switch (key)
                        {
                            case var _ when key == Param.decoff:
                                // Each '+'-separated term is upper-cased, with apostrophes
                                // doubled, and tested against D, COD_ARTICULO, COD_GENERICO,
                                // IDENTIFICACION and COD_ARTICULO_PROV. The five tests are joined
                                // by OR when deccasi is true and by AND otherwise, and the terms
                                // themselves are joined by OR.
                                string xdesc = (from d in (cp[Param.decoff] == null ? null : Comunes.FuncionesComunes.NNString(cp[Param.decoff])).Split('+') select d).Aggregate("",
                                    (current, c) => current +
                                        string.Format(
                                            @"((D LIKE '%{1}%' {0}
                                                COD_ARTICULO LIKE '%{1}%' {0} COD_GENERICO LIKE '%{1}%' {0}
                                                IDENTIFICACION LIKE '%{1}%' {0} COD_ARTICULO_PROV LIKE '%{1}%')) OR", (cp.Keys.Contains(Param.deccasi) && Comunes.FuncionesComunes.NNBoolean(cp[Param.deccasi]) ? "OR" : "AND"), c.ToUpper().Replace("'", "''")));

                                // Each term ends with " OR", so the last three characters are cut
                                // before wrapping. For example, filtro+aceite with deccasi true
                                // gives AND ( ((D LIKE '%FILTRO%' OR ...)) OR ((D LIKE '%ACEITE%'
                                // OR ...)) ).
                                CondicSQL = CondicSQL + string.Format(@" {0} (", op) + xdesc.Substring(0, (xdesc.Length - 3)) + " ) ";
                                break;

                            case var _ when key == Param.autogen:
                                // For each term, autogen matches an exact COD_ARTICULO, a
                                // contained value in the other five code columns, or the term used
                                // as a LIKE pattern in all six. The term keeps its case; only its
                                // apostrophes are doubled.
                                string codg = (from d in (cp[Param.autogen] == null ? null : Comunes.FuncionesComunes.NNString(cp[Param.autogen])).Split('+') select d).Aggregate("",
                                       (current, c) => current + string.Format(
                                               @" ((COD_ARTICULO = '{1}') OR (COD_GENERICO LIKE '%{1}%') OR (COD_BARRA LIKE '%{1}%') OR
                                                (COD_BARRA2 LIKE '%{1}%') OR (COD_ARTICULO_PROV LIKE '%{1}%') OR
                                                (IDENTIFICACION LIKE '%{1}%') OR (COD_ARTICULO LIKE '{1}') OR
                                                (COD_GENERICO LIKE '{1}') OR (COD_BARRA LIKE '{1}') OR 
                                                (COD_BARRA2 LIKE '{1}') OR (COD_ARTICULO_PROV LIKE '{1}') OR 
                                                (IDENTIFICACION LIKE '{1}')) OR", (cp.Keys.Contains(Param.deccasi) && Comunes.FuncionesComunes.NNBoolean(cp[Param.deccasi]) ? "OR" : "AND"), c.Replace("'", "''")));
                                // AmpliarBusqueda adds three more groups in turn, starts-with,
                                // ends-with and contains, across the six code columns. Before each
                                // group, the trailing " OR" of the text so far is cut and " OR "
                                // is appended, so all the groups chain into one OR list.
                                if (AmpliarBusqueda)
                                {
                                    codg = codg.Substring(0, checked((codg.Length) - 3));
                                    codg = codg + " OR " + (from d in (cp[Param.autogen] == null ? null : Comunes.FuncionesComunes.NNString(cp[Param.autogen])).Split('+') select d).Aggregate("",
                                    (current, c) => current + string.Format(
                                            @" ((COD_ARTICULO LIKE '{1}%') OR (COD_GENERICO LIKE '{1}%') OR 
                                             (COD_BARRA LIKE '{1}%') OR (COD_BARRA2 LIKE '{1}%') OR 
                                             (COD_ARTICULO_PROV LIKE '{1}%') OR (IDENTIFICACION LIKE '{1}%')) OR", (cp.Keys.Contains(Param.deccasi) && Comunes.FuncionesComunes.NNBoolean(cp[Param.deccasi]) ? "OR" : "AND"), c.Replace("'", "''")));
                                    codg = codg.Substring(0, checked((codg.Length) - 3));
                                    codg = codg + " OR " + (from d in (cp[Param.autogen] == null ? null : Comunes.FuncionesComunes.NNString(cp[Param.autogen])).Split('+') select d).Aggregate("",
                                    (current, c) => current + string.Format(
                                            @" ((COD_ARTICULO LIKE '%{1}') OR (COD_GENERICO LIKE '%{1}') OR 
                                             (COD_BARRA LIKE '%{1}') OR (COD_BARRA2 LIKE '%{1}') OR 
                                             (COD_ARTICULO_PROV LIKE '%{1}') OR (IDENTIFICACION LIKE '%{1}')) OR", (cp.Keys.Contains(Param.deccasi) && Comunes.FuncionesComunes.NNBoolean(cp[Param.deccasi]) ? "OR" : "AND"), c.Replace("'", "''")));
                                    codg = codg.Substring(0, checked((codg.Length) - 3));
                                    codg = codg + " OR " + (from d in (cp[Param.autogen] == null ? null : Comunes.FuncionesComunes.NNString(cp[Param.autogen])).Split('+') select d).Aggregate("",
                                    (current, c) => current + string.Format(
                                            @" ((COD_ARTICULO LIKE '%{1}%') OR (COD_GENERICO LIKE '%{1}%') OR 
                                             (COD_BARRA LIKE '%{1}%') OR (COD_BARRA2 LIKE '%{1}%') OR 
                                             (COD_ARTICULO_PROV LIKE '%{1}%') OR (IDENTIFICACION LIKE '%{1}%')) OR", (cp.Keys.Contains(Param.deccasi) && Comunes.FuncionesComunes.NNBoolean(cp[Param.deccasi]) ? "OR" : "AND"), c.Replace("'", "''")));
                                }
                                // The final trim removes the " OR" left by the last group, whether
                                // or not AmpliarBusqueda ran, and the list is then wrapped in "
                                // AND ( ... ) ".
                                CondicSQL = CondicSQL + string.Format(@" {0} (", op) + codg.Substring(0, (codg.Length - 3)) + " ) ";
                                break;

                            // deccasi only modifies decoff and autogen above. This empty case
                            // keeps it out of the default branch, which would otherwise add a
                            // condition on a column named after the key.
                            case var _ when key == Param.deccasi:
                                break;

                            case var _ when key == Param.codpropx:
                                // codpropx, codpropg and codpropz filter CODPROP1, CODPROP2 and
                                // CODPROP3 by exact text.
                                CondicSQL = CondicSQL + string.Format(@" AND (CODPROP1 = '{0}') ", Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''"));
                                break;

                            case var _ when key == Param.codpropg:
                                CondicSQL = CondicSQL + string.Format(@" AND (CODPROP2 = '{0}') ", Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''"));
                                break;

                            case var _ when key == Param.codpropz:
                                CondicSQL = CondicSQL + string.Format(@" AND (CODPROP3 = '{0}') ", Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''"));
                                break;

                            case var _ when key == Param.decclie:
                                // COD_ARTICULO is searched with the upper-cased value and
                                // COD_GENERICO with the value as given, both as contained text.
                                CondicSQL = CondicSQL + string.Format(@" AND (COD_ARTICULO LIKE '%{0}%' OR COD_GENERICO LIKE '%{1}%') ", Comunes.FuncionesComunes.NNString(cp[key]).ToUpper().Replace("'", "''"),
                                    Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''"));
                                break;

                            case var _ when key == Param.numcli:
                                // For numcli, tprod and tdesc, a value of 2 adds no condition, and
                                // any other number filters by equality; for example, 1 under
                                // numcli adds AND (MAYORISTA = 1 ).
                                if (Comunes.FuncionesComunes.NNInt16(cp[key]) == 2)
                                    break;
                                else
                                    CondicSQL = CondicSQL + string.Format(@" AND (MAYORISTA = {0} )", Comunes.FuncionesComunes.NNInt16(cp[key]).ToString());
                                break;

                            case var _ when key == Param.tprod:
                                if (Comunes.FuncionesComunes.NNInt16(cp[key]) == 2)
                                    break;
                                else
                                    CondicSQL = CondicSQL + string.Format(@" AND (TPROD = {0} )", Comunes.FuncionesComunes.NNInt16(cp[key]).ToString());
                                break;

                            case var _ when key == Param.tdesc:
                                if (Comunes.FuncionesComunes.NNInt16(cp[key]) == 2)
                                    break;
                                else
                                    CondicSQL = CondicSQL + string.Format(@" AND (TDESC = {0} )", Comunes.FuncionesComunes.NNInt16(cp[key]).ToString());
                                break;

                            case var _ when key == Param.orden:
                                // The Param.orden value is read as an integer and filters
                                // PROVEEDOR; the sort order stays fixed at M.D descending.
                                CondicSQL = CondicSQL + string.Format(@" AND (PROVEEDOR = {0} )", Comunes.FuncionesComunes.NNInt32(cp[key]).ToString());
                                break;

                            case var _ when key == Param.codmarca:
                                CondicSQL = CondicSQL + string.Format(@" AND (CODMARCA = '{0}' )", Comunes.FuncionesComunes.NNString(cp[key]).Replace("'", "''"));
                                break;

                            case var _ when key == Param.codfam:
                                // codfam is parsed as an integer and left unquoted, while codmarca
                                // is compared as quoted text.
                                CondicSQL = CondicSQL + string.Format(@" AND (COD_FAMILIA = {0} )", Comunes.FuncionesComunes.NNInt32(cp[key]).ToString());
                                break;

                            default:
                                // Any other key becomes (M.key = @key), with the key itself used
                                // as both column and parameter name. Its value reaches the query
                                // only through ImportParameters(cp) below, so such keys must be
                                // real MAEART column names.
                                CondicSQL = CondicSQL + string.Format(@" {0} (M.{1} = @{1}) ", op, key);
                                break;
                        }
                    }
                }

                // The count uses the same FROM and WHERE text but no ORDER BY, because SQL Server
                // rejects ordering by M.D in an ungrouped aggregate query; LosPrimeros has no
                // effect on counts.
                if (SoloCantidadTotal)
                    SQL = "SELECT COUNT(*) as Total";
                else
                {
                    SQL = @"SELECT ";
                    // A positive LosPrimeros replaces the plain SELECT with SELECT TOP n; 0 or a
                    // negative value returns all rows.
                    if (LosPrimeros > 0)
                        SQL = (string.Format(@" SELECT TOP {0}", LosPrimeros.ToString()));
                    SQL += @"
                            M.COD_ARTICULO, 
                            M.COD_GENERICO, 
							M.PLU, 
							M.LOCALIZADO, 
							M.PRECIOPROD, 
							M.DESCRIPCION, 
							M.SUMATRUCHA, 
							M.STOCK, 
							M.COMENTARIO, 
							M.PPP$, 
							M.PPP_IVA, 
							M.PPP_CIVA, 
							M.COST_ESP, 
							M.NETO, 
							M.RECARGO, 
							M.ULTCOST$, 
							M.STOCKMIN, 
							M.STOCKMAX, 
							M.STOCK_MINIMO, 
							M.STOCK_MANAGE, 
							M.FAMILIA, 
							M.MODELO, 
							M.MARCA,  
							M.RUBRO, 
							M.SUBRUBRO,
							M.TRUBRO, 
							M.TSUBRU, 
							M.IMPORTACION, 
							M.DESTACADO,  
							M.DTODIST, 
							M.ENOFERTA, 
							M.DTOOFERTA, 
							M.WEB, 
							M.TLISTA,
							M.TIVA, 
							M.CODTIPOPRECIO, 
							M.COD_BARRA, 
							M.COD_BARRA2, 
							M.COSTO_ARS, 
							M.COD_FAMILIA, 
							M.FOTO, 
							M.CPANEL, 
							M.CODMARCA,
							M.COSTO_USD, 
							M.MULTIPLO_VENTA, 
							M.Ecommerce_Activo, 
							M.DESC1, M.DESC2, M.DESC3, 
							M.REENVIO, 
							M.BONIF, M.WBROUP, 
							M.DESCRIPCIONWEB, 
							M.REPOSICION,
							M.TITULO, 
							M.PORC_IBR, 
							M.PROD_CABECERA, 
							M.CODIGO_CORTO, 
							M.KITPACK, 
							M.DESCXCANT, 
							M.DIGITO, 
							M.TDESC, 
							M.NOARTNET, 
							M.ALTOPOAY, 
							M.LEADTIME,
							M.PESO2, M.PESO3, 
							M.PESO, 
							M.WIDTH, 
							M.HEIGHT, 
							M.LENGHT, 
							M.COD_TASAIVA, 
							M.DTOALL, 
							M.WEB_FECALTA, 
							M.PROVEEDOR, 
							M.FDH, 
							M.NUM_DIB, 
							M.MERCADOLIBRE, 
							M.COD_JUR, 
							M.COD_CTA, 
							M.PERFIL, 
							M.IDENTIFICACION, 
							M.REPERTORIO, 
							M.HAYDIBUJO, 
							M.AREA, 
							M.PERIODO, 
							M.CONSTRUCTORA, 
							M.ES_GENERICO, 
							M.GUID,
							M.ULTSALIDA, 
							M.ULTENTRADA, 
							M.BRASIL, 
							M.IPX, 
							M.ANULADO, 
							M.OUTVIS, 
							M.OUTPUB, 
							M.OUTEMP, 
							M.CALIDAD, 
							M.AGREGAR, 
							M.MP_BROT_FM, 
							M.DEPOSITO, 
							M.BUQUE, 
							M.CLAVE, 
							M.BULTOS, 
							M.UNIDADV, 
							M.SERIAL, 
							M.TELEFONIA, 
							M.MCAD, 
							M.GARANTIA, 
							M.CEROSTOCK, 
							M.DESCRIPCIONMCAD, 
							M.RESERVA, 
							M.DESPISE, 
							M.MODEL, 
							M.TIPO, 
							M.COEF1, M.COEF2, 
							M.COEF3, 
							M.COEF4, 
							M.PDIST1, M.PDIST2, 
							M.PDIST3, 
							M.PDIST4, 
							M.PDIST5, 
							M.PDIST6, 
							M.PDISTOF1, M.PDISTOF2, 
							M.PDISTOF3, 
							M.PDISTOF4, 
							M.PDISTOF5, 
							M.PDISTOF6, 
							M.FOTOS, 
							M.ANCHOCM, 
							M.ALTOCM, 
							M.LARGOCM, 
							M.PESOGR, 
							M.PESOUNIT, 
							M.TIPOIMPOS_CONSUMO, 
							M.VALIMPOS_CONSUMO, 
							M.VTO, 
							M.RUBROLOCAL,
							M.SUBRUBROLOCAL, 
							M.LOGISTICA, 
							M.KIT, 
							M.RETENCION, 
							M.TRADUCCIONXART, 
							M.Q_MARCAS, 
							M.recargo_moto, 
							M.COMISION1, M.COMISION2,
							M.COMISION3, 
							M.COMISION4, 
							M.COMISION5, M.EVENTO, 
							M.COD_BARRA3, 
							M.IMP_INT, 
							M.CODIGO_PAIS_ORIGEN, 
							M.CODIGO_NCM,
							M.CODIGO_ANVISA, 
							M.DECSA, 
							M.QUITAPRECIODEV, 
							M.IMMUTABLE, 
							M.TIPO_PROD_CGI, 
							M.BONIFSTOCK, 
							M.NOACT_COTIZACION, 
							M.ACTIVO, 
							M.KETCHUP, 
							M.RETMULTA,
							M.Q_RANKI, 
							M.USAR_RETIVA, 
							M.INCREMENTO_IMPORTACION, 
							M.Q_SERIEABIERTA, 
							M.IIBBM2, 
							M.Q_OFERTAS,
							M.NO_AFECTA_DESCUENTO_FACTURACION, 
							M.DESG_IMP_INT_PREF,
                            M.Q_REQREM, 
							M.BROKER, 
							M.TRADUC, 
							M.ICBRMECONS, 
							M.OBLIGA_TITULO_AUTOMATICO  ";
                }

                // WHERE 1= 1 lets every fragment in CondicSQL begin with AND.
                SQL = SQL + " FROM MAEART as M WHERE 1= 1 " + CondicSQL;
                if (!SoloCantidadTotal)
                    SQL += " order by M.D desc";

                // ImportParameters is called with the whole cp dictionary after the SQL text is
                // complete and before Query runs; that is how the @key placeholders from the
                // default branch get their values.
                if (cp != null)
                    Environment.DB.ImportParameters(cp);

                Resultado = Environment.Query(SQL);
            }
            catch (Exception exc)
            {
                // Wrapped like the other searches, keeping only the original message.
                throw new Exception("ERROR [BEStock.ConsultarArticulos] </br>" + exc.Message);
            }

            return Resultado;
        }



        /// <summary>
        /// Retorna los seriales vendidos por venta y articulo
        /// </summary>
        /// <param name="asi"></param>
        /// <returns></returns>
        public DataTable ConsultarSerialesVenta(int asi)
        {
            DataTable retorno;
            try
            {
                string SQL =
                    @"SELECT MOVSER.SERIAL FROM MOVSER WHERE MOVSER.ASI = @idmovstock";
                // asi is bound as @idmovstock after the shared set is cleared; the result has one
                // SERIAL column, with one row per matching MOVSER entry.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<int>("@idmovstock", asi);
                retorno = Environment.Query(SQL);
            }
            catch (Exception exc)
            {
                // Unlike the other search methods, this wrapper keeps the original exception as
                // InnerException.
                throw new Exception("Ocurrio un error en ConsultarSerialesVenta: ", exc);
            }

            return retorno;
        }
    }
}
