/*
 * Runs the article queries of the stock business object and returns them as DataTables, decimals,
 * strings or typed lists: price-list article searches, an article's composition, history,
 * applications, families and attributes, offers and bonuses, stock by warehouse, position and
 * serial, supplier prices and the inputs of a composite article. Most methods work on the shared
 * parameter collection of Environment.DB in the same order: clear it, add named parameters, then
 * run SQL text that is built here or taken from PostGreHelper through Environment.Query,
 * GetDecimal or GetString. Several methods add parameters without clearing first, so they run with
 * whatever parameters the caller left in the collection. On failure some methods return null, one
 * returns an empty table and others rethrow wrapped. GrabarInsumos runs its delete and inserts
 * inside one transaction and reports failure as a returned message.
 */
using System;

using System.Collections.Generic;

using System.Data;

using SylaVel;

using Comunes;


using System.Linq;

using BE_Queries;

using Dapper;

using System.Threading.Tasks;

using Comunes.Models.Stock;



namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Devuelve un DataTable con los articulos
        /// </summary>
        /// <param name="cp">Dictionary de parametros, par mayor información revisar los métodos del QUERIES de [Artículos]</param>
        /// <returns></returns>
        public DataTable ConsultarArticulosListaPrecios(Dictionary<string, object> cp)
        {
            // Only reached on success, because every failure below is rethrown, so a caller never
            // gets this empty table back.
            DataTable DtConsulta = new DataTable();
            String Wheres = string.Empty;
            // Holds the LIKE parameters generated for the barcode and description terms. Its Count
            // is the numeric suffix of each new name, so names stay unique across both keys: terms
            // "A+B" for barcodes then "C" for descriptions become CodBar0, CodBar1 and Descrip2.
            var ParametrosBusqueda = new Dictionary<string, string>();

            // Loaded only when the list number key appears, to find out whether that price list is
            // exclusive.
            var li = new LISTAPRECIOS(Environment);
            try
            {
                // Each recognised key of cp appends one AND condition to Wheres; unknown keys
                // reach the default branch and add nothing. The values themselves are bound later
                // through ImportParameters, so each key name doubles as the name of its parameter.
                foreach (var key in cp.Keys)
                {
                    switch (key)
                    {
                        // The list is read through Validar, and EXCLUS_ is then checked on the
                        // loaded object. An exclusive list narrows the search to articles whose
                        // LINEA_ and CATEGOR_ match the VariableNUMERO and VariableLISTAPRECIOS
                        // values, so those two keys must also be in cp for their parameters to
                        // exist.
                        case nameof(LISTAPRECIOS.NUMERO_): // Numero
                            li.NUMERO_ = cp[key].NNInt16();
                            li.Validar();
                            if (li.EXCLUS_)
                                Wheres += " AND ART.`LINEA_`=" + CustomMySqlHelper.ParameterName + nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableNUMERO) + " AND ART.`CATEGOR_`=" + CustomMySqlHelper.ParameterName + nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableLISTAPRECIOS);
                            break;

                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.TipoBusqueda): // @TipBus,
                            {

                                // Splits the value on '+' into alternative terms and uppercases
                                // each one. A '%' is put in front only when Serv is present and
                                // true, which makes the match "ends with". For "ab+cd" with Serv
                                // true this gives CodBar0="%AB" and CodBar1="%CD", joined by OR.
                                // An empty value still yields one empty term.
                                var CodigosDeBarra = cp[key]?.NNString().Split('+')
                               .Aggregate(string.Empty, (current, c) =>
                               {
                                   var nombre = "CodBar" + ParametrosBusqueda.Count;
                                   ParametrosBusqueda[nombre] = (cp.Keys.Contains(nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.Serv)) && Comunes.FuncionesComunes.NNBoolean(cp[nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.Serv)]) ? "%" : string.Empty)
                                   + c.ToUpper();
                                   return current + "CODIGO_BARRA_ LIKE " + CustomMySqlHelper.ParameterName + nombre + " OR ";
                               });
                                // Substring cuts the last three characters, the trailing "OR "
                                // added by the final term, so the OR list closes cleanly inside
                                // the parentheses.
                                Wheres += " AND (" + CodigosDeBarra.Substring(0, CodigosDeBarra.Length - 3) + ")";

                                break;
                            }
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.TipoBusquedaDesc): // @TipBus,
                            {

                                // Same term splitting as the barcode key, but matched against
                                // DESCRIPCION and named Descrip plus the running count.
                                var Descripciones = cp[key]?.NNString().Split('+')
                               .Aggregate(string.Empty, (current, c) =>
                               {
                                   var nombre = "Descrip" + ParametrosBusqueda.Count;
                                   ParametrosBusqueda[nombre] = (cp.Keys.Contains(nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.Serv)) && Comunes.FuncionesComunes.NNBoolean(cp[nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.Serv)]) ? "%" : string.Empty)
                                   + c.ToUpper();
                                   return current + "DESCRIPCION LIKE " + CustomMySqlHelper.ParameterName + nombre + " OR ";
                               });
                                Wheres += " AND (" + Descripciones.Substring(0, Descripciones.Length - 3) + ")";
                                break;
                            }

                        // The article code is matched exactly; its value comes from cp under this
                        // same key name.
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableCodArt):
                            Wheres += " AND ART.`CODIGO_`=" + CustomMySqlHelper.ParameterName + nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableCodArt);
                            break;

                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableDESCRI):
                            // Two parameters, one uppercased and one as typed, both wrapped in
                            // '%'. Either one matching as a substring of DESCRI accepts the row,
                            // so the search works on both uppercase and mixed-case data. Inserting
                            // these also raises the count used for later generated names.
                            ParametrosBusqueda["DescriMayus"] = "%" + Comunes.FuncionesComunes.NNString(cp[key]).ToUpper() + "%";
                            ParametrosBusqueda["DescriTexto"] = "%" + Comunes.FuncionesComunes.NNString(cp[key]) + "%";
                            Wheres += " AND (DESCRI LIKE " + CustomMySqlHelper.ParameterName + "DescriMayus OR DESCRI LIKE "
                                + CustomMySqlHelper.ParameterName + "DescriTexto)";
                            break;
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableLISTAPRECIOS):
                            Wheres += " AND ART.`CATEGOR_`=" + CustomMySqlHelper.ParameterName + nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableLISTAPRECIOS);
                            break;
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableNUMERO):
                            Wheres += " AND ART.`LINEA_`=" + CustomMySqlHelper.ParameterName + nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableNUMERO);
                            break;
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.AplicacionXArticulo):
                            // Any value of this key adds a condition that is never true, so the
                            // search returns no rows.
                            Wheres += " AND 1 = 2";
                            break;
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.Rubro):
                            // A value of 2 means no rubro filter, and continue moves on to the
                            // next key. Any other value is put in the text as a number, which
                            // NNInt16 guarantees.
                            if (Comunes.FuncionesComunes.NNInt16(cp[key]) == 2)
                                continue;
                            Wheres += " and art.Rubro=" + Comunes.FuncionesComunes.NNInt16(cp[key]);
                            break;
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.SubRubro):
                            // As with Rubro, 2 leaves SubRubro1 unfiltered.
                            if (Comunes.FuncionesComunes.NNInt16(cp[key]) == 2)
                                continue;
                            Wheres += " and art.SubRubro1=" + Comunes.FuncionesComunes.NNInt16(cp[key]);
                            break;
                        case nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.TipArt):
                            // The condition is added only for values other than 2, and the article
                            // type is compared as a quoted string.
                            if (Comunes.FuncionesComunes.NNInt16(cp[key]) != 2)

                                Wheres += " and art.TIPART='" + Comunes.FuncionesComunes.NNInt16(cp[key]) + "'";
                            break;

                        default:
                            break;
                    }
                }

                // The price column depends on whether a price list was given: prec.precio from
                // that list's row when VariableLISTAPRECIOS is present and not empty, otherwise
                // the supplier price from the articulos_X_Proveedor row marked marca_ = 1. The
                // price-list join always refers to the VariableLISTAPRECIOS parameter, whichever
                // price column is chosen.
                var Query = "select art.codigo_, descripcion, desprovee,  ART.Fecha_Act, LINEA_, "
              + (cp.Keys.Contains(nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableLISTAPRECIOS)) && !string.IsNullOrEmpty(Comunes.FuncionesComunes.NNString(cp[nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableLISTAPRECIOS)])) ?
                              "prec.precio," : "prov.precio,")
              + " Stock_ F_Stock"
              + " from `dranodor`.articulos art left join `dranodor`.articulos_X_Proveedor prov on(art.codigo_ = prov.articu_ "
              + " and marca_ = 1) left join `dranodor`.proveedor_ prove on prove.CODIGO_ = prov.PROVEE_"
              + " left join `dranodor`.articulos_X_ListasPrecio prec on(art.codigo_ = prec.articu_ "
              + "and prec.lispre_  = " + CustomMySqlHelper.ParameterName + nameof(Comunes.Models.Stock.ConsultarArticulosListaPrecio.VariableLISTAPRECIOS)
              + ") " + Wheres + " ORDER BY descripcion";

                // Binds every entry of cp as a parameter, then adds the generated LIKE parameters,
                // so each name used in Wheres has a value when the query runs.
                Environment.DB.ImportParameters(cp);
                foreach (var parametro in ParametrosBusqueda)
                    Environment.DB.AddParameter<string>(parametro.Key, parametro.Value);
                DtConsulta = Environment.Query(Query);
            }
            catch (Exception ex)
            {
                // Only the message of the caught exception is carried over; the original exception
                // is not attached as inner.
                throw new Exception("Error al consultar lista de articulos: " + ex.Message);
            }

            return DtConsulta;

        }
        /// <summary>
        /// Consulta XML de STOM9 | STOMA9 | STOMT9(Composicion)
        /// </summary>
        /// <param name="codArt"></param>
        /// <returns></returns>
        public DataTable ConsultarComposicion(string codArt, int listaPrecios = 0, string strWhere = "", decimal can = 1, int? idComposicion = null)
        {
            // Any exception ends in the null returned by the catch, so callers have to test the
            // result for null.
            try
            {
                // Lists the sub-articles (reactxml rows) of the article in @CodArt. For price,
                // utility and tax values it takes the row of the @listaPrecios price list when the
                // article has one there, and the article's own fields otherwise. UMSTOCK
                // multiplies the summed umcan by @Can, so a can of 3 triples it.
                var Query = "SELECT reactxml, article.codigo_, article.descri AS descri, article.rasgo_ AS rasgo_"
                    + ", (case when not lisart.articu_ is null then lisart.precio else precio1_ end) AS precio_, ubicac, con_comision, fecha_act=(appvtociva+appvtotasas)/(1+((appvtociva+appvtotasas)/100)), massiv, stock_, unmini_, unmaxi_"
                    + ", detur_, detpv_, index_, appvtoiva, appvtotasas, recocant, recocada, preniv1, preniv2, tipart, codaplica, oferta, pordto=0, rubro, subrubro1, subrubro2, subrubro3, tipconiva, lisart.unimed_"
                    + ", contmarg, SUM(umcan)*@Can AS UMSTOCK, article.codigo AS CODIGO ,"
                    + "utilidax_=(case when not lisart.articu_ is null then lisart.utilidadx else utilid_ end), imp1ivax=(case when not lisart.articu_ is null then lisart.imp1ivax else article.iva1por end), imp2ivax=(case when not lisart.articu_ is null then lisart.imp2ivax else article.iva2por end),  "
                    + "imp3ivax=(case when not lisart.articu_ is null then 0 else article.iva3por end), cedula, contribu,   "
                    + "imp4ivax=(case when not lisart.articu_ is null then lisart.inttot else article.inttot end), description1, caja, lisart.lispre_ AS lispre_ "
                    + "FROM `dranodor`.reactxml "
                    + "JOIN `dranodor`.article on(reactxml.subart = article.codigo_) "
                    + "LEFT JOIN `dranodor`.articucard on article.codigo_ = articucard.codigo_ "
                    + " left join(SELECT lispre_, articu_, precio, utilidadx, imp1ivax, imp2ivax, imp3ivax, imp4ivax, unimed_, not_dto FROM `dranodor`.articulos_X_ListasPrecio WHERE lispre_ = @listaPrecios) AS lisart ON article.codigo_ = lisart.articu_ "
                    + "WHERE REACT = @CodArt";
                // strWhere is appended as raw SQL after an AND. The overload below passes
                // "reactxml = @idComposicion" and fills in that parameter.
                if (!string.IsNullOrEmpty(strWhere))
                    Query += " AND " + strWhere;

                // Grouping is needed because UMSTOCK is an aggregate, and every other selected
                // column has to be listed here.
                Query += " GROUP BY reactxml, article.codigo_, descri, rasgo_, precio_, ubicac, con_comision, fecha_act, massiv, stock_, unmini_, unmaxi_, "
                    + "detur_, detpv_, index_, appvtoiva, appvtotasas, recocant, recocada, preniv1, preniv2, tipart, kitart, codaplica, oferta, pordto,  "
                    + "rubro, subrubro1, subrubro2, subrubro3, tipconiva, article.unimed_, contmarg, CODIGO, articucard.UTILIDADX, lisart.imp1ivax, article.iva2por, article.iva3por, cedula, contribu,   "
                    + "lisart.imp2ivax, inttot, description1, caja, lispre_ ";

                // Clearing first keeps parameters left by earlier calls out of this query.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(codArt), codArt);
                Environment.DB.AddParameter(nameof(listaPrecios), listaPrecios);
                Environment.DB.AddParameter<decimal>(nameof(can), can);
                // Added only when an id is given, since only the id overload's filter refers to
                // it.
                if (idComposicion.HasValue) Environment.DB.AddParameter<int>(nameof(idComposicion), idComposicion.Value);
                return Environment.Query(Query);
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Composition read by its id (a line's IDComposicion) rather than by the article: the same
        /// query, narrowed to that reactxml.
        /// </summary>
        public DataTable ConsultarComposicion(string codArt, int listaPrecios, int idComposicion, decimal can = 1)
        {
            // Uses the general method with a filter on the reactxml id, so at most the lines of
            // that one composition come back.
            return ConsultarComposicion(codArt, listaPrecios, "reactxml = @idComposicion", can, idComposicion);
        }

        /// <summary>
        /// Trae el historico del articulo en venta o compra.
        /// </summary>
        /// <param name="codArt"></param>
        /// <param name="proveeNumint"></param>
        /// <param name="nTipo"></param>
        /// <param name="FirstRows"></param>
        /// <param name="signo"></param>
        /// <returns></returns>
        public DataTable ConsultarHistoricoArticulo(string codArt, int proveeNumint = 0, int nTipo = 1, int FirstRows = 50, string signo = "")
        {
            // Also the result on failure: the empty catch below swallows any exception, so callers
            // get an empty table, not null.
            DataTable dt = new DataTable();
            try
            {
                // The whole statement is concatenated from helper fragments with FirstRows and
                // codArt written straight into the text. nTipo selects the value fragment, and a
                // non-zero proveeNumint adds a filter on COMPRAS.PROVEE_. No parameters are set or
                // cleared here, so any parameters still in the collection go along with the query.
                var query = PostGreComunes.PostGreHelper.BuscarFirstRows()
                    + FirstRows.ToString()
                    + Comunes.PostGreComunes.PostGreHelper.BuscarFirstRows(FirstRows)
                    + codArt
                    + Comunes.PostGreComunes.PostGreHelper.BuscarValores(nTipo)
                    + Comunes.FuncionesComunes.NNString(Comunes.FuncionesComunes.IIf(proveeNumint != 0, " AND COMPRAS.PROVEE_ =" + proveeNumint.ToString(), string.Empty))
                    + Comunes.PostGreComunes.PostGreHelper.BuscarConsulta();
                dt = Environment.Query(query);
            }
            catch (Exception)
            {
            }
            return dt;
        }

        /// <summary>
        /// Consulta de aplicaciones por articulo
        /// </summary>
        /// <param name="codArt"></param>
        /// <returns></returns>
        public DataTable ConsultarAplicacionesArticulo(string codArt)
        {
            try
            {
                // The helper query reads the article code from the CODIGO_ parameter; null comes
                // back on failure.
                var query = Comunes.PostGreComunes.PostGreHelper.ReconvertImageToByteaBuscarAplicacion();
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), codArt);
                return Environment.Query(query);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Consulta de aplicaciones por articulo
        /// </summary>
        /// <param name="CodArt"></param>
        /// <returns></returns>
        public async Task<List<AplicacionXArticulo>> ConsultarAplicacionesArticuloAsync(string CodArt)
        {
            try
            {
                // The async variant takes its SQL text and parameter object from
                // Environment.Queries.Familias and runs them with Dapper on the open connection.
                // It does not use the shared parameter collection, and it rethrows failures with
                // their message.
                var p = Environment.Queries.Familias.SConsultarAplicacionesArticulo(CodArt);
                var res = await Environment.DB.connection.QueryAsync<AplicacionXArticulo>(p.Query, p.Parametros);
                return res.ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar aplicaciones por artículo: "+ex.Message);
            }

        }

        /// <summary>
        /// Consulta las familias por artículo
        /// </summary>
        /// <returns></returns>
        public DataTable ConsultarFamilias()
        {
            try
            {
                // Runs with no parameters at all, so it is cleared first to keep leftover ones
                // out; null on failure.
                var query = Comunes.PostGreComunes.PostGreHelper.reconvertImageToByteaFamiliaSelect();
                Environment.DB.ClearAllParameters();
                return Environment.Query(query);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Consulta las familias por artículo
        /// </summary>
        /// <returns></returns>
        public async Task<List<Tipo_Familia>> ConsultarTipoFamiliasAsync()
        {
            try
            {
                // Dapper call with no parameter object, mapping each row to Tipo_Familia.
                var p = Environment.Queries.Familias.SConsultarFamilias();
                var res = await Environment.DB.connection.QueryAsync<Tipo_Familia>(p.Query);
                return res.ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar tipo de familia por artículo: "+ex.Message);
            }
        }

        /// <summary>
        /// Consulta las familias por artículo
        /// </summary>
        /// <returns></returns>
        public DataTable ConsultarFamiliasXTipoXArticulo(string codArt, string tipoFamilia, string numcli = "0", string depo = "0")
        {
            try
            {
                // Three helper fragments are each followed by the same "@depo, @numcli" argument
                // list, and the statement ends in a select of the article. Both numcli and depo
                // default to "0".
                var query = Comunes.PostGreComunes.PostGreHelper.values()
                    + "@depo, @numcli"
                    + ") AS 'StockArticulo', " + Comunes.PostGreComunes.PostGreHelper.SPAtributosArticulo()
                    + "@depo, @numcli"
                    + Comunes.PostGreComunes.PostGreHelper.PrecioFinalDelArticulo()
                    + "@depo, @numcli"
                    + ") SELECT * FROM `dranodor`.articulos ART where ART.CODIGO_ = @CodArt";
                Environment.DB.ClearAllParameters();
                // The code is bound twice, as CODIGO_ and as codArt, because the fragments and the
                // final WHERE use different names for it.
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), codArt);
                Environment.DB.AddParameter<string>(nameof(codArt), codArt);
                Environment.DB.AddParameter<string>(nameof(tipoFamilia), tipoFamilia);
                Environment.DB.AddParameter<string>(nameof(depo), depo);
                Environment.DB.AddParameter<string>(nameof(numcli), numcli);
                return Environment.Query(query);
            }
            catch (Exception ex)
            {
                // Unlike the DataTable readers that return null, this method keeps the original
                // exception as inner.
                throw new Exception("Error al consultar las familias de un artículo", ex);
            }
        }

        /// <summary>
        /// Consulta las familias por artículo
        /// </summary>
        /// <returns></returns>
        public async Task<List<FamiliaXTipoXArticulo>> ConsultarFamiliasXTipoXArticuloAsync(string codArt, string tipoFamilia, string numcli = "0", string depo = "0")
        {
            try
            {
                // Typed, async version of the same lookup: the query and its parameters come from
                // Queries.Familias, and no shared parameters are involved.
                var p = Environment.Queries.Familias.PConsultarFamiliasXTipoXArticulo(codArt, tipoFamilia, numcli, depo);
                var res = await Environment.DB.connection.QueryAsync<FamiliaXTipoXArticulo>(p.Query, p.Parametros);
                return res.ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar las familias del artículo: "+ex.Message);
            }
        }

        public DataTable ConsultarFamiliasArticulosTienda()
        {
            try
            {
                // Reads the whole table with no filter.
                var query = "SELECT * FROM `dranodor`.ventasarticulosxfamilia ";
                Environment.DB.ClearAllParameters();
                return Environment.Query(query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar ConsultarFamiliasArticulosTienda: "+ex.Message);
            }
        }

        /// <summary>
        /// Devuelve todos los atributos de los artículos por rubro y tipo de producto
        /// </summary>
        /// <returns></returns>
        public DataTable GetAllAtributosArticulo(string rubro, string tipoProducto, string codArt)
        {
            try
            {
                // Combines three helper fragments that read rubro, tipoProducto and the article
                // code from the parameters bound below.
                var query = Comunes.PostGreComunes.PostGreHelper.rel_atributo()
                    + Comunes.PostGreComunes.PostGreHelper.rel_artatr()
                    + Comunes.PostGreComunes.PostGreHelper.BuscarAtributosArticulo0();
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(rubro), rubro);
                Environment.DB.AddParameter<string>(nameof(tipoProducto), tipoProducto);
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), codArt);
                return Environment.Query(query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar los atributos por rubro, tipo de producto y artículo", ex);
            }
        }

        /// <summary>
        /// Consultar los atributos que se van a cargar en el CD
        /// </summary>
        /// <param name="rubro"></param>
        /// <param name="tipoProducto"></param>
        /// <param name="subrubro"></param>
        /// <returns></returns>
        public DataTable ConsultarAtributosXRubYTipo(string rubro, string tipoProducto, string subrubro)
        {
            try
            {
                // Lists the attributes related to one rubro, product type and subrubro. They are
                // ordered by the label from CHANGE_LABEL, which receives the relation's rubro and
                // type along with the attribute name.
                var query = Comunes.PostGreComunes.PostGreHelper.rel_atributo()
                    + "select CHANGE_LABEL(ATT.NOMBRE_,REL.RUBROREL,REL.TIPOREL) DESCATR,ATT.NOMBRE_, ATT.CODATR_ from `dranodor`.REL_ATRIBUTO REL "
                    + "left join `dranodor`.ATRIBUTO ATT ON REL.CODATR_=ATT.CODATR_ "
                    + "WHERE REL.RUBROREL=@rubro AND REL.TIPOREL=@tipoProducto AND REL.SUBRUBRO=@subrubro ORDER BY DESCATR";
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(rubro), rubro);
                Environment.DB.AddParameter<string>(nameof(tipoProducto), tipoProducto);
                Environment.DB.AddParameter<string>(nameof(subrubro), subrubro);
                return Environment.Query(query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar los atributos por rubro y tipo de producto", ex);
            }
        }

        /// <summary>
        /// Consulta Atributos por Artículo
        /// </summary>
        /// <param name="codArt"></param>
        /// <returns></returns>
        public DataTable ConsultarAtributosXArticulo(string codArt)
        {
            try
            {
                // Attributes of a single article, found by the CODIGO_ parameter.
                var query = Comunes.PostGreComunes.PostGreHelper.rel_atributo()
                    + Comunes.PostGreComunes.PostGreHelper.BuscarRelAtributo();
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), codArt);
                return Environment.Query(query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar los atributos por artículo", ex);
            }
        }

        /// <summary>
        /// Carga el precio de un articulo, el % de comision e IVA para la facturacion masiva
        /// </summary>
        /// <param name="CodArt"></param>
        public DataTable ConsultarArticuloFacMasiva(string CodArt)
        {
            try
            {
                // Clears, binds the code and runs the helper query. The catch replaces any failure
                // with a fixed message and drops the original exception.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), CodArt);
                var query = Comunes.PostGreComunes.PostGreHelper.ArticulosDataByID();
                return Environment.Query(query);
            }
            catch (Exception)
            {
                throw new Exception("Error al cargar datos en facturación");
            }
        }

        #region OFERTAS

        /// <summary>
        /// Consulta las ofertas de articulos dependiendo de la fecha que se le pase, si no se le manda nada por default es fecha del servidor
        /// </summary>
        /// <param name="CodArt"></param>
        /// <param name="Fecha"></param>
        public DataTable ConsultarOferta(string CodArt, DateTime Fecha = default(DateTime))
        {
            var DtConsulta = new DataTable();
            try
            {
                // With no date given, the offer is checked against DateTime.Now, the current local
                // time of this process.
                if (Fecha.Equals(default(DateTime)))
                    Fecha = DateTime.Now;

                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), CodArt);
                Environment.DB.AddParameter<DateTime>(nameof(Fecha), Fecha);
                var Query = Comunes.PostGreComunes.PostGreHelper.ConsultarOferta();
                return Environment.Query(Query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al cargar datos de oferta", ex);
            }
        }

        /// <summary>
        /// Consulta la cantidad de porciento de bonificación que se le hará a un articulo en base a su lista
        /// de precios, en caso de que el articulo este en oferta vigente, no devolverá nada.
        /// </summary>
        /// <param name="CodArt">Codigo de articulos que se consultará</param>
        /// <param name="NumLis">Número de lista correspondiente al cliente, de este parametro es que depende lo que devolverá la función</param>
        /// <returns></returns>
        public decimal ConsultarBonificacion(string CodArt = "", int NumLis = 0, int Negoci = 0)
        {
            string Query = string.Empty;
            try
            {
                // Only the parameters of the branch that runs are bound, after the clear.
                Environment.DB.ClearAllParameters();
                // A non-zero Negoci takes priority and ignores CodArt and NumLis. The
                // article-and-list query runs only when a code is given and Negoci is 0. With an
                // empty code and Negoci 0 neither branch runs, and Query stays empty.
                if (!string.IsNullOrEmpty(CodArt) && Negoci == 0)
                {
                    Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), CodArt);
                    Environment.DB.AddParameter<int>(nameof(NumLis), NumLis);
                    Query = Comunes.PostGreComunes.PostGreHelper.ConsultarBonificacion();
                }
                else if (Negoci != 0)
                {
                    Environment.DB.AddParameter<int>(nameof(Negoci), Negoci);
                    Query = Comunes.PostGreComunes.PostGreHelper.ConsultarBonificacionDesdeNegocio();
                }
                return Environment.DB.GetDecimal(Query);
            }
            catch (Exception)
            {
                // The original exception is dropped and only a fixed message is raised.
                throw new Exception("Error al cargar datos de bonificaciones");
            }
        }
        /// <summary>
        /// Consulta sobre el stock que tiene un/todos el/los artículo/s
        /// </summary>
        /// <param name="codart"></param>
        /// <returns></returns>
        public DataTable ConsultarStockPorDeposito(string codart)
        {
            var query = string.Empty;
            try
            {
                // Builds one statement in three parts. Each part uses the single-article fragment
                // when codart is given and the all-articles fragment when it is not.
                query += Comunes.PostGreComunes.PostGreHelper.ArticulosSELECT();
                if (!string.IsNullOrEmpty(codart))
                {
                    query += " WHERE " + Comunes.PostGreComunes.PostGreHelper.CodigoArticulosTSELECT();
                    // The code goes into the SQL text as a literal, escaped by EscaparLiteral and
                    // followed by a closing quote.
                    query += EscaparLiteral(codart)
                    + "'";
                }
                else
                {
                    query += Comunes.PostGreComunes.PostGreHelper.ArticulosTSELECT();
                }
                query += " ORDER BY ART.CODIGO_";
                query += Comunes.PostGreComunes.PostGreHelper.ArticulosStockSELECT();
                if (!string.IsNullOrEmpty(codart))
                {
                    query += Comunes.PostGreComunes.PostGreHelper.CodigoArticulosSELECT();
                    query += EscaparLiteral(codart)
                    + "'";
                }
                else
                {
                    query += Comunes.PostGreComunes.PostGreHelper.ArticulosSELECT();
                }
                query += ")";
                if (!string.IsNullOrEmpty(codart))
                {
                    query += Comunes.PostGreComunes.PostGreHelper.CodigoArticulosDepositoSELECT();
                    query += EscaparLiteral(codart)
                    + "'";
                }
                else
                {
                    query += Comunes.PostGreComunes.PostGreHelper.ArticulosDepositoSELECT();
                }
                return Environment.Query(query);
            }
            catch (Exception)
            {
                // Any failure gives null to the caller.
                return null;
            }
        }
        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a quoted literal:
        /// O'Ne\x becomes O''Ne\\x. A null value would throw, but the callers above only pass
        /// non-empty codes.
        /// </summary>
        private static string EscaparLiteral(string valor)
        {
            return valor.Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion
        public decimal ConsultarStockFisico(string codart, int deposi = 0, DateTime fecha = default(DateTime), int pos = 0)
        {
            // With no date given, the date of the server comes from Environment.FechaServer, not
            // from this process's clock.
            if (fecha == default(DateTime))
                fecha = Environment.FechaServer();

            var Query = Comunes.PostGreComunes.PostGreHelper.invfunctions();
            // Parameters are added on Environment with no clear before them, so the query shares
            // the collection with anything already in it.
            Environment.AddParameter(nameof(codart), codart);
            Environment.AddParameter(nameof(deposi), deposi);
            Environment.AddParameter(nameof(fecha), fecha);
            Environment.AddParameter(nameof(pos), pos);
            return Environment.GetDecimal(Query);
        }
        public decimal ConsultarStockDisponible(string codart, int deposi = 0, DateTime fecha = default(DateTime))
        {
            // Same default date as the physical-stock method. Position is not a parameter here.
            if (fecha == default(DateTime))
                fecha = Environment.FechaServer();
            var Query = Comunes.PostGreComunes.PostGreHelper.OptieneStockActual();
            Environment.AddParameter(nameof(codart), codart);
            Environment.AddParameter(nameof(deposi), deposi);
            Environment.AddParameter(nameof(fecha), fecha);
            return Environment.GetDecimal(Query);
        }
        public DataTable ConsultarStockArticulo(string codart)
        {
            // The query text is taken before the try, so only binding and running it are wrapped.
            var Query = Comunes.PostGreComunes.PostGreHelper.StockArticulo();
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), codart);
                return Environment.Query(Query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al cargar el stock fisico por artículo", ex);
            }
        }

        /// <summary>
        /// Obtiene Posición y Stock de un Artículo en un Depósito. Ordenados por Cantidad - De mayor a menor
        /// </summary>
        /// <param name="codart"></param>
        /// <param name="deposi"></param>
        /// <returns></returns>
        public List<(int,decimal)> ConsultarStockArticuloPosiciones(string codart, int deposi = 0)
        {
            // Sums the units per position of one article in one warehouse, counting only movements
            // dated up to now. Type 5 adds its units and types 4, 7 and 8 subtract them, so a
            // position with a type 5 of 10 and a type 7 of 4 holds 6. Only types 4, 5, 7 and 8
            // pass the IN filter, so the type 6 branch adds nothing. A deposi of 0 is compared
            // literally: it means warehouse 0, not every warehouse.
            var Query = @"select posic_, sum(case when tipmov_=5 then unimov_

                                      when tipmov_ =6 then 0
                                      else unimov_ *-1 end) as unimov_
                            from `dranodor`.depomos
                            where articu_ = @codart and fecmov_ <= current_datetime() 
                             and deposi_=@deposi and tipmov_ IN (4,5,7,8)
                            group by posic_";
            
            // Dapper maps the two columns in order onto the tuple, posic_ to Item1 and the sum to
            // Item2. The query runs inside the command's current transaction, so movements not yet
            // committed in that transaction are counted too.
            return Environment.DB.connection.Query<(int,decimal)>(Query, new
            {
                codart = codart,
                deposi = deposi,
            }, Environment.DB.command.Transaction).ToList();
        }
        /// <summary>
        /// Obtiene una posición alternativa de un articulo en un deposito, con la cantidad suficiente para el pedido (no vencido)
        /// </summary>
        /// <param name="codart"></param>
        /// <param name="deposi"></param>
        /// <param name="pedido"></param>
        /// <returns></returns>
        public (int,decimal) PosicionAlternativaConStock(string codart, int deposi, decimal pedido)
        {
                // Returns the first position, in the order the query gives them, whose stock
                // covers the order. If none covers it, the position with the most stock is
                // returned even though it falls short. For positions (1,3), (2,8), (4,12): an
                // order of 5 gets (2,8), and an order of 20 gets (4,12).
                var posiciones = ConsultarStockArticuloPosiciones(codart, deposi);
                if (posiciones != null && posiciones.Count>0)
                {
                    foreach (var pos in posiciones) 
                    {
                        if (pos.Item2 >= pedido)
                            return pos;
                    }
                    return posiciones.OrderByDescending(t => t.Item2).FirstOrDefault();
                }
                    

            // (0, 0) signals that the article has no position with movements in that warehouse.
            return (0, 0);
        }

        public decimal ObtenerStockFisico(string codart, int deposi = 0, int ExceptoYo = 0)
        {
            var Query = Comunes.PostGreComunes.PostGreHelper.DepoSum();
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), codart);
                // 0 means all warehouses: the warehouse condition and its parameter are added only
                // for a non-zero deposi.
                if (deposi != 0)
                {
                    Query += " AND DEPOSI_=@Deposi";
                    Environment.DB.AddParameter<int>(nameof(deposi), deposi);
                }
                // A non-zero ExceptoYo leaves the movement with that NUMMOV_ out of the sum.
                if (ExceptoYo != 0)
                {
                    Query += " AND NUMMOV_ <> @ExceptoYo";
                    Environment.DB.AddParameter<int>(nameof(ExceptoYo), ExceptoYo);
                }
                return Environment.DB.GetDecimal(Query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al obtener stock fisico del artículo", ex);
            }
        }

        /// <summary>
        /// Devuelve "true" si el Stock de un Pedido de Venta está comprometido con movimientos.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="PorDetalle"></param>
        /// <returns></returns>
        public bool ComprometeStkNoCon(int id, bool PorDetalle = false)
        {
            // An id of 0 answers false without running a query.
            if(id==0) return false;

            string Query;
            // PorDetalle selects which helper query checks for committed stock. In both cases the
            // id is bound without a clear, and any count above zero means true.
            if (PorDetalle)
                Query = Comunes.PostGreComunes.PostGreHelper.exists_Comprometido();
            else
                Query = Comunes.PostGreComunes.PostGreHelper.ExisteComprometido();

            Environment.DB.AddParameter<int>(nameof(id), id);
            return Environment.DB.GetNumber(Query) > 0;
        }

        public decimal ObtenerStockComprometido(string codart, int deposi = 0, int ExceptoYo = 0)
        {
            // ConsultarStockComprometido writes its result into this accumulator by ref, and the
            // value after the call is what gets returned.
            decimal ACanal = 0;
            if (deposi != 0)
            {
                ConsultarStockComprometido(codart, ref ACanal, false, deposi, ExceptoYo, true);
            }
            else
            {
                ConsultarStockComprometido(codart, ref ACanal, false, 0, ExceptoYo, true);
            }

            return ACanal;
        }

        public decimal ObtenerStockFisicoPorSerial(int nroser)
        {
            // The serial number is bound on Environment with no clear, and the helper query sums
            // that serial's movements.
            var Query = Comunes.PostGreComunes.PostGreHelper.DepoSumJoinSerial();
            try
            {
                Environment.AddParameter(nameof(nroser), nroser);
                return Environment.DB.GetDecimal(Query);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al obtener stock fisico por serial", ex);
            }
        }

        /// <summary>
        /// Physical stock (units) of one serial (SERIALES NUMINT_) in one warehouse: the sum of its SEGMOVSE
        /// movements there, as ObtenerStockFisicoPorSerial over all warehouses.
        /// </summary>
        public int ObtenerStkFisPorIDSerial(int nroser, int deposi)
        {
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<int>("@nroser", nroser);
                Environment.DB.AddParameter<int>("@deposi", deposi);
                // COALESCE turns "no movements" into 0. The cast to int truncates any fraction, so
                // a sum of 2.7 is returned as 2.
                return (int)Environment.DB.GetDecimal("SELECT COALESCE(SUM(CANSER_), 0) FROM SEGMOVSE WHERE NROSER_ = @nroser AND DEPOSI_ = @deposi");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al obtener stock fisico por serial y deposito", ex);
            }
        }

        /// <summary>
        /// Serials recorded on one non-accounting voucher line (MOVSERIALESNOCON NOCONT_), with
        /// their quantity: columns NROSER_ and CANTID_.
        /// </summary>
        public DataTable ConsultarIDSerialesPorLineaNoCon(int nocont)
        {
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<int>("@nocont", nocont);
                // Returns one row per serial line recorded under that NOCONT_, with its quantity.
                return Environment.Query("SELECT NROSER_, CANTID_ FROM MOVSERIALESNOCON WHERE NOCONT_ = @nocont");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar los seriales de la linea", ex);
            }
        }

        /// <summary>
        /// A serial of an article (SERIALES by article, serial and supplier) with its physical stock
        /// in one warehouse (FISICO, the sum of its SEGMOVSE movements there); no row when the serial
        /// has never moved in that warehouse.
        /// </summary>
        public DataTable ConsultarStockSerialArticulo(string codart, string serial, int provee, int deposi)
        {
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter<string>("@codart", codart);
                Environment.DB.AddParameter<string>("@serial", serial);
                Environment.DB.AddParameter<int>("@provee", provee);
                Environment.DB.AddParameter<int>("@deposi", deposi);
                // The inner join keeps only movements in the requested warehouse. A serial that
                // never moved there has no joined row, so nothing comes back for it. Grouping by
                // NUMINT_ gives one FISICO total per matching serial.
                return Environment.Query("SELECT S.NUMINT_, COALESCE(SUM(M.CANSER_), 0) AS FISICO FROM SERIALES S JOIN SEGMOVSE M ON M.NROSER_ = S.NUMINT_ AND M.DEPOSI_ = @deposi"
                    + " WHERE S.CODART_ = @codart AND S.SERIAL_ = @serial AND S.PROVEE_ = @provee GROUP BY S.NUMINT_");
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar el stock del serial en el deposito", ex);
            }
        }

        public decimal GetPrecioProveedor(int prov)
        {
            // Reads the code from the Article loaded on this object, so that article must be set
            // before calling. The parameters are added without a clear.
            Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), Article.CODIGO_);
            Environment.DB.AddParameter<int>(nameof(prov), prov);
            return Environment.DB.GetDecimal(Comunes.PostGreComunes.PostGreHelper.GetPrecioProveedor());
        }

        public string GetDtoProveedor(int prov)
        {
            // Same binding as the supplier price: the loaded Article's code and the supplier, with
            // the discount text read as a string.
            Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), Article.CODIGO_);
            Environment.DB.AddParameter<int>(nameof(prov), prov);
            return Environment.DB.GetString(Comunes.PostGreComunes.PostGreHelper.GetDtoProveedor());
        }

        public void ActualizaPrecioProveedor(int prov, decimal precio, string dto)
        {
            // Makes sure process number 1 exists, creating it as "ACTUALIZA ARTICULO" when Validar
            // does not find it. The supplier price row below is keyed on that process.
            var PRO = new PROCESOS_ART(Environment) { NUMERO_ = 1 };
            if (!PRO.Validar())
            {
                PRO.NOMBRE_ = "ACTUALIZA ARTICULO";
                string ErrProceso = string.Empty;
                PRO.Agregar(false, ref ErrProceso, null);
            }

            // Updates the row for this article, process 1 and supplier if it exists, and adds it
            // otherwise. Both paths write the same discount text and price.
            var PRE = new ARTICULOS_X_PROVEEDOR(Environment) { ARTICU_ = Article.CODIGO_, PROCES_ = 1, PROVEE_ = prov };
            if (!PRE.Validar())
            {
                PRE.STRDES_ = dto;
                PRE.PRECIO_ = precio;
                string ErrAlta = string.Empty;
                PRE.Agregar(false, ref ErrAlta, null);
            }
            else
            {
                PRE.STRDES_ = dto;
                PRE.PRECIO_ = precio;
                string ErrModificacion = string.Empty;
                PRE.Modificar(string.Empty, ref ErrModificacion, null);
            }
        }

        #region ELEMENTO COMPUESTO

        public string GetCodigoRemitoCarnico(string cod)
        {
            // The article code goes into the CODIGO_ parameter, and the query's single string
            // result is returned.
            var Query = Comunes.PostGreComunes.PostGreHelper.GetCodigoRemitoCarnico();
            Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), cod);
            return Environment.DB.GetString(Query);
        }

        public DataTable ConsultarInsumos(string codart)
        {
            try
            {
                // The code is bound before the query is taken and without a clear; failures report
                // the article code in the message.
                Environment.DB.AddParameter<string>(nameof(Article.CODIGO_), codart);
                var Query = Comunes.PostGreComunes.PostGreHelper.ConsultarInsumos();
                return Environment.Query(Query);
            }
            catch (Exception e)
            {
                throw new Exception("Error al consultar insumos del artículo: "+codart+ ". Error: " + e.Message);
            }
        }

        public string GrabarInsumos(DataTable dtIns, string codart)
        {
            string Err = string.Empty;
            try
            {
                // The delete and every insert run in one transaction, so a failure part way leaves
                // the earlier inputs of the article untouched.
                Environment.DB.InicioTransaccion();
                Environment.DB.AddParameter<string>(nameof(ARTICULOS.CODIGO_), codart);
                var Query = Comunes.PostGreComunes.PostGreHelper.EliminarInsumos();
                // All current inputs of the article are deleted first, so the table replaces them
                // completely. An empty table leaves the article with no inputs.
                Environment.DB.Execute(Query);
                foreach (DataRow fila in dtIns.Rows)
                {
                    // Each row has to bring CODINS_, NUMPRO_ and CANTID_. An insert that fails
                    // throws, which sends control to the rollback with the error text built here.
                    if (!new COMPOSICION_ART(Environment)
                    {
                        CODART_ = codart,
                        CODINS_ = fila["CODINS_"].NNString(),
                        NUMPRO_ = fila["NUMPRO_"].NNInt16(),
                        CANTID_ = fila["CANTID_"].NNDecimal()
                    }.Agregar(false, ref Err))
                        throw new Exception("Error al insertar insumos en la base base de datos(Código Insumo: " + fila["CODINS_"].NNString() + "; Error: " + Err);
                }
                // Commits only after every row has been inserted, and an empty string then means
                // success.
                Environment.DB.FinTransaccion();
                return "";
            }
            catch (Exception Mensaje)
            {
                // After the rollback the error is returned as text instead of thrown, so callers
                // treat any non-empty result as failure.
                Environment.DB.RollbackTransaccion();
                return Mensaje.Message;

            }
        }
        #endregion
    }
}
