/*
 * Serves the sales layer of a larger program: it looks up automatic discounts for an account and
 * article, builds sales statistics, consigned and non-consigned sales listings, negotiations and
 * perception totals as SQL text, manages a visit queue (reasons, visits, state changes, turns) and
 * saves monthly plan items. Every query runs through the shared SylaVel.Entorno, and parameters
 * are added to Context.DB just before the statement that uses them. GetDtos_Clientes stores the
 * discount rows it accepts, and the id, type, name and colour methods read that stored table
 * afterwards. For visits, SetMotivo clears any loaded turns, so GetTurnos must come after it and
 * before GrabarNuevaVisita for the turns to be linked. Statistics text is built from a key/value
 * dictionary in which unknown keys are ignored, and several listing methods also bind the whole
 * dictionary as query parameters.
 */
namespace BE_Ventas
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using SqlKata;
    using SqlKata.Compilers;
    using Comunes;
    using SylaVel;
    using StringTable = Strings.StringTable;
    /// <summary>
    /// Keeps per-instance state (last discount rows, loaded turns, the cached visit reason), so one
    /// instance follows one flow of calls; two interleaved flows on the same instance would
    /// overwrite each other's state.
    /// </summary>
    public class BEVentas
    {
        /// <summary>
        /// Set only by the constructor; every query, parameter, transaction, server date and ID
        /// generator used below goes through this object.
        /// </summary>
        public SylaVel.Entorno Context;
        /// <summary>
        /// Null until GetDtos_Clientes runs, and reset to null at the start of every such call. It
        /// has the discount query's columns and holds only the rows that passed the quantity
        /// checks, in query order, up to the row that stopped the loop.
        /// </summary>
        public DataTable dtDescuentosObtenidos;
        /// <summary>
        /// Backing field for Motivo_Visita, created on first access and then reused, so SetMotivo
        /// and the visit methods all work on the same reason object.
        /// </summary>
        MOTIVOS_VISITAS mv_;
        /// <summary>
        /// Turns SqlKata Query objects into Firebird SQL text plus named bindings; every
        /// query-builder method below compiles with this one instance and then imports
        /// R.NamedBindings into Context.DB before running R.Sql.
        /// </summary>
        public FirebirdCompiler compiler = new FirebirdCompiler();
        /// <summary>
        /// Turns loaded by GetTurnos (null when that lookup fails), cleared by SetMotivo;
        /// GrabarNuevaVisita reads it to decide whether to create one visit per turn.
        /// </summary>
        DataTable Turnos_ = null;
        /// <summary>
        /// Visit states stored as integers in VISITAS_MOV.ESTADO_ through an int cast; the numbers
        /// are what gets persisted and queried (ContarVisitas defaults to 2, which is
        /// LLAMADO_POR_SECRETARIA), so values must not be renumbered.
        /// </summary>
        public enum EEstados_Visitas
        {
            INICIAL_POR_TOTEM = 1,
            LLAMADO_POR_SECRETARIA = 2,
            ADMITIDO_POR_SECRETARIA = 3,
            LLAMADO_POR_MEDICO = 4,
            ASISTIDO_POR_MEDICO = 5,
            POSPUESTO_POR_MEDICO = 6,
            CANCELADO_POR_SECRETARIA = 7,
            FINALIZADO_POR_OTROS = 8,
        }
        public BEVentas(SylaVel.Entorno valEN)
        {
            Context = valEN;
        }
        /// <summary>
        /// Runs one fixed query with no parameters; any failure is replaced by a new exception
        /// carrying only the string-table message, with no inner exception attached.
        /// </summary>
        public DataTable ConsultarDescuentosParaImpresion()
        {
            DataTable DT = new DataTable();
            try
            {
                string StrConsulta = StringTable.꾉();
                DT = Context.Query(StrConsulta);
            }
            catch (Exception)
            {
                throw new Exception(StringTable.꽼());
            }
            return DT;
        }
        /// <summary>
        /// Same shape as the discount print query and throws the same message on failure, so a
        /// caller cannot tell from the message which of the two queries failed.
        /// </summary>
        public DataTable ConsultarValoresParaImpresion()
        {
            DataTable DT = new DataTable();
            try
            {
                string StrConsulta = StringTable.꽭();
                DT = Context.Query(StrConsulta);
            }
            catch (Exception)
            {
                throw new Exception(StringTable.꽼());
            }
            return DT;
        }
        /// <summary>Obtener los descuentos que corresponden la Cuenta, artículo y cant. recibidos</summary>
        /// <param name="Client">Numero de Interno de la Cuenta</param>
        /// <param name="Articu">Codigo de artículo</param>
        /// <param name="Cantid">Cantidad, los descuentos calculados en esta búsqueda estarán dentro del rango de cantidades</param>
        /// <returns>Soporte para ofertas múltiples, el formato es muy especial dependiendo del tipo de oferta</returns>
        public string GetDtos_Clientes(int Client, string Articu, decimal Cantid = -1)
        {
            // Cleared before any early return, so after a call that finds no article the id, type,
            // name and colour methods all return their default results instead of data from an
            // earlier call.
            dtDescuentosObtenidos = null;
            // The account number is bound right before the price-type lookup that uses it; the
            // account is bound again under another name for the discount query further down.
            Context.DB.AddParameter(StringTable.꾢(), Client);
            // GetNumber returns a single number, the price type that is later passed to the
            // discount query.
            int TipoPrecio = Context.DB.GetNumber(StringTable.꽲());
            Context.DB.AddParameter(StringTable.꾊(), Articu);
            // Article lookup with the code bound just above; the discount query needs several of
            // its columns.
            DataTable dtArt = Context.Query(StringTable.꿏());
            // Zero rows or more than one row both end the method with the default result string,
            // the same value Rslt starts from, so an ambiguous code gives no discount at all.
            if (dtArt == null || dtArt.Rows.Count != 1) return StringTable.꾔();
            // The account, the article's attribute columns from its only row, the article code and
            // the price type all become parameters of the discount query; the first query's table
            // is reused as dtArt only after these values are copied.
            Context.DB.AddParameter(StringTable.꽫(), Client);
            Context.DB.AddParameter(StringTable.꾒(), dtArt.Rows[0][StringTable.꽻()]);
            Context.DB.AddParameter(StringTable.꾋(), dtArt.Rows[0][StringTable.꿑()]);
            Context.DB.AddParameter(StringTable.꾆(), dtArt.Rows[0][StringTable.꿔()]);
            // This attribute goes through NNInt16 before binding, unlike the others, which are
            // passed as the raw column objects.
            Context.DB.AddParameter(StringTable.꾹(), dtArt.Rows[0][StringTable.꿃()].NNInt16());
            Context.DB.AddParameter(StringTable.꾊(), Articu);
            Context.DB.AddParameter(StringTable.꽳(), TipoPrecio);
            // The validity date sent to the discount query comes from Context.FechaServer(), not
            // from the local clock.
            DateTime Ahora = Context.FechaServer();
            Context.DB.AddParameter(StringTable.꿄(), Ahora);
            string StrConsulta = StringTable.꾐();
            string Rslt = StringTable.꾔();
            decimal Total = 0;
            // dtArt now holds the candidate discount rows; each row carries its quantity range,
            // step, multiple, value and the two flags read in the loop.
            dtArt = Context.Query(StrConsulta);
            if (dtArt != null)
            {
                //Crear tBODY del output usando copia tipada del set de datos de la consulta, para que los pasos siguientes sean independientes del resultado.
                dtDescuentosObtenidos = dtArt.Clone();
                foreach (DataRow R in dtArt.Rows)
                {
                    string Item;
                    decimal Valor;
                    // Cantid defaults to -1, so when no quantity is given (or it is 0 or negative)
                    // every row is accepted and the range, step and multiple columns are ignored.
                    if (Cantid > 0)
                    {
                        decimal Desde = R[StringTable.꾀()].NNDecimal();
                        decimal Hasta = R[StringTable.꿀()].NNDecimal();
                        decimal Leap = R[StringTable.꿈()].NNDecimal();
                        decimal ModDe = R[StringTable.꾘()].NNDecimal();
                        // A bound of 0 disables its check. Example with Desde 10, Hasta 100, Leap
                        // 5, ModDe 6: Cantid 12 passes (12 ≥ 10, 12 ≤ 95, 12 mod 6 is 0); 96 fails
                        // because 96 > 100 − 5; 14 fails because 14 mod 6 is 2. Rounding the
                        // remainder to two decimals lets Cantid 1.5 with ModDe 0.5 pass. A skipped
                        // row never reaches the break check below.
                        if (((Desde > 0) && (Cantid < Desde)) || ((Hasta > 0) && (Cantid > Hasta - Leap)) || ((ModDe > 0) && Math.Round(Cantid % ModDe, 2) != 0)) continue;
                    }
                    //Nota: Se usa este método para poder usar tipado.
                    dtDescuentosObtenidos.Rows.Add(R.ItemArray);
                    Item = R[StringTable.꾏()].NNString();
                    Valor = R[StringTable.꾏()].NNDecimal();
                    // Total sums the value of every accepted row so far, not only the current one.
                    Total = Total + Valor;
                    // When this row's flag is set, Rslt becomes the running total as text and
                    // everything concatenated before is dropped; otherwise the item is appended.
                    // Example: accepted rows A and B without the flag give A, separator, B; if a
                    // third flagged row follows, Rslt becomes the sum of all three values.
                    if (R[StringTable.꿍()].NNBoolean())
                        Rslt = Total.ToString();
                    else
                        Rslt = Rslt + FuncionesComunes.IIf(Rslt.Length > 0, StringTable.꾂(), StringTable.꾔()).ToString() + Item;
                    // When the second flag is false the loop stops after this row, so later rows
                    // are neither summed nor stored in dtDescuentosObtenidos; keeping a row's flag
                    // true lets the next offer stack on it.
                    if (!R[StringTable.꿜()].NNBoolean()) break;
                }
            }
            return Rslt;
        }
        /// <summary>Obtener indicador único de quetipo de descuento tiene</summary>
        /// <param name="Client">Número de cuenta</param>
        /// <returns>Idéntico formato al anterior, PERO calcula UN SOLO tipo de oferta</returns>
        public string GetDto_x_Cliente(int Client)
        {
            // Account-level variant: no article lookup and no quantity filter, and it does not
            // touch dtDescuentosObtenidos, so the id, type and name methods still describe the
            // last GetDtos_Clientes call.
            Context.DB.AddParameter(StringTable.꽫(), Client);
            // Price type comes from a different lookup than the one in GetDtos_Clientes, although
            // it is bound under the same parameter name afterwards.
            int TipoPrecio = Context.DB.GetNumber(StringTable.꾭());
            Context.DB.AddParameter(StringTable.꽳(), TipoPrecio);
            DateTime Ahora = Context.FechaServer();
            Context.DB.AddParameter(StringTable.꿄(), Ahora);
            string StrConsulta = StringTable.꿛();
            string Rslt = StringTable.꾔();
            decimal Total = 0;
            DataTable dtArt = Context.Query(StrConsulta);
            if (dtArt != null)
            {
                // Same accumulation, flag and break rules as in GetDtos_Clientes, applied to every
                // row the query returns.
                foreach (DataRow R in dtArt.Rows)
                {
                    string Item = R[StringTable.꾏()].NNString();
                    decimal Valor = R[StringTable.꾏()].NNDecimal();
                    Total = Total + Valor;
                    if (R[StringTable.꿍()].NNBoolean())
                        Rslt = Total.ToString();
                    else
                        Rslt = Rslt + FuncionesComunes.IIf(Rslt.Length > 0, StringTable.꾂(), StringTable.꾔()).ToString() + Item;
                    if (!R[StringTable.꿜()].NNBoolean()) break;
                }
            }
            return Rslt;
        }
        ///<summary>Obtener los identificadores de los descuentos automáticos obtenidos</summary>
        /// <returns>String con los descuentos sólo</returns>         
        public string idDescuentosObtenidos()
        {
            // Joins one column of every stored discount row with a separator after each value;
            // with no stored rows it returns the starting string unchanged.
            string Rslt = StringTable.꾔();
            if (dtDescuentosObtenidos != null && dtDescuentosObtenidos.Rows.Count > 0)
            {
                foreach (DataRow R in dtDescuentosObtenidos.Rows)
                {
                    Rslt = Rslt + R[StringTable.꾦()].NNString() + StringTable.꿝();
                }
                // Drops the final character of the joined text, the end of the separator appended
                // after the last row.
                Rslt = Rslt.Substring(0, Rslt.Length - 1);
            }
            return Rslt;
        }
        ///<summary>Obtener los tipos de los descuentos automáticos obtenidos</summary>
        /// <returns>String con los tipos de descuentos sólo</returns>         
        public string idTiposDescuentosObtenidos()
        {
            // Same joining as the id list, taken from the type column, so both strings list rows
            // in the same order and can be paired by position.
            string Rslt = StringTable.꾔();
            if (dtDescuentosObtenidos != null && dtDescuentosObtenidos.Rows.Count > 0)
            {
                foreach (DataRow R in dtDescuentosObtenidos.Rows)
                {
                    Rslt = Rslt + R[StringTable.꾣()].NNString() + StringTable.꿝();
                }
                Rslt = Rslt.Substring(0, Rslt.Length - 1);
            }
            return Rslt;
        }
        ///<summary>Obtener los nombres de las ofertas obtenidas con sus condiciones</summary>
        /// <returns>String con las ofertas</returns>         
        public string ObtenerNombresOfertas()
        {
            // Builds one text block per stored row: two descriptive columns first, then the
            // quantity range and multiple only when they are above 0, then the two dates only when
            // they differ from default(DateTime). A row with all limits at 0 and no dates yields
            // just its name part and the closing string.
            string Rslt = StringTable.꾔();
            if (dtDescuentosObtenidos != null && dtDescuentosObtenidos.Rows.Count > 0)
            {
                foreach (DataRow R in dtDescuentosObtenidos.Rows)
                {
                    Rslt = Rslt + R[StringTable.꾪()].NNString() + StringTable.꿗()
                               + R[StringTable.꿌()].NNString() + StringTable.꽿();
                    if (R[StringTable.꾀()].NNDecimal() > 0) Rslt = Rslt + StringTable.꾌() + R[StringTable.꾀()].NNString();
                    if (R[StringTable.꿀()].NNDecimal() > 0) Rslt = Rslt + StringTable.꿕() + R[StringTable.꿀()].NNString();
                    if (R[StringTable.꾘()].NNDecimal() > 0) Rslt = Rslt + StringTable.꽵() + R[StringTable.꾘()].NNString() + StringTable.꽿();
                    // ToShortDateString uses the current culture, so the date text in this
                    // description follows the machine's regional settings.
                    if (R[StringTable.꾱()].NNDate() != default(DateTime)) Rslt = Rslt + StringTable.꾫() + R[StringTable.꾱()].NNDate().ToShortDateString();
                    if (R[StringTable.꿙()].NNDate() != default(DateTime)) Rslt = Rslt + StringTable.꾗() + R[StringTable.꿙()].NNDate().ToShortDateString();
                    Rslt += StringTable.꽿();
                }
            }
            return Rslt;
        }
        /// <summary>
        /// Takes the colour from the first stored row only, that is the first accepted offer in
        /// query order; with no stored rows it returns the default string.
        /// </summary>
        public string ObtenerColorOferta()
        {
            if (dtDescuentosObtenidos != null && dtDescuentosObtenidos.Rows.Count > 0)
            {
                return dtDescuentosObtenidos.Rows[0][StringTable.꽱()].NNString();
            }
            return StringTable.꾔();
        }

        /// <summary>
        /// Same pattern as the other print queries but with its own error message.
        /// </summary>
        public DataTable ConsultarPlanesParaImpresion()
        {
            DataTable DT = new DataTable();
            try
            {
                string StrConsulta = StringTable.꽺();
                DT = Context.Query(StrConsulta);
            }
            catch (Exception)
            {
                throw new Exception(StringTable.꾝());
            }
            return DT;
        }
        /// <summary>Listado de ventas por diversos criterios y agrupamientos, delega a método que informa el contenido del WHERE por si es necesario</summary>
        /// <param name="cp">Diccionario de parámetros de selección</param>
        /// <param name="SubTit">Subtítulo que describe la selección</param>
        /// <param name="M_Renta">Indicador de renta que se calcula en la consulta</param>
        public DataTable ConsultarEstadisticasMov(Dictionary<string, object> cp, ref string SubTit, ref bool M_Renta)
        {
            string strWhere = StringTable.꾔();
            return ConsultarEstadisticasMov(cp, ref SubTit, ref M_Renta, ref strWhere);
        }
        /// <summary>
        /// Overload for callers that need no income flag; M_Renta is still computed by the main
        /// method and then discarded.
        /// </summary>
        public DataTable ConsultarEstadisticasMov(Dictionary<string, object> cp, ref string SubTit)
        {
            bool M_Renta = false;
            string strWhere = StringTable.꾔();
            return ConsultarEstadisticasMov(cp, ref SubTit, ref M_Renta, ref strWhere);
        }
        /// <summary>
        /// Overload returning only the table; subtitle, income flag and WHERE text are computed and
        /// discarded.
        /// </summary>
        public DataTable ConsultarEstadisticasMov(Dictionary<string, object> cp)
        {
            string SubTit = StringTable.꾔();
            bool M_Renta = false;
            string strWhere = StringTable.꾔();
            return ConsultarEstadisticasMov(cp, ref SubTit, ref M_Renta, ref strWhere);
        }
        /// <summary>Listado de ventas por diversos criterios y agrupamientos, informa también el contenido del WHERE por si es necesario</summary> 
        /// <param name="cp">Diccionario de parámetros de selección</param>
        /// <param name="SubTit">Subtítulo que describe la selección</param>
        /// <param name="M_Renta">Indicador de renta que se calcula en la consulta</param>
        /// <param name="strWhere">El contenido de esta zona de la consulta</param>
        public DataTable ConsultarEstadisticasMov(Dictionary<string, object> cp, ref string SubTit, ref bool M_Renta, ref string strWhere)
        {
            // Reads the dictionary into grouping flags, filter ids and mode strings, builds the
            // SELECT from the flags, builds the WHERE and the subtitle together by validating each
            // filter, then runs the assembled text. Every failure, including the level check, is
            // rethrown with the string-table message and the original as inner exception.
            try
            {
                // Grouping flags default to false, so a key missing from the dictionary means no
                // grouping by that column.
                bool M_Agre_XDocID = false, M_Agre_XCliente = false, M_Agre_XVendedor = false, M_Agre_XTipoDoc = false;
                bool M_Agre_XFecha = false, M_Agre_XTC = false, M_Agre_XLoc = false, M_Agre_XDep = false;
                bool M_Agre_XSubRubro = false, M_Agre_XArticulo = false, M_Agre_XParticularidad = false, M_Agre_XTipoPersona = false;
                bool M_Agre_XTipoIVA = false, M_Agre_XCateCli = false, M_Agre_XCC = false, M_Agre_XMarca = false;
                bool M_Agre_XModelo = false, M_Agre_XZona = false, M_Agre_XNroTipoProd = false, M_Agre_XProvincia = false;
                string TIPOCOM_ = StringTable.꾔();
                // Numeric filters use -1 for "not given" and string filters their starting value
                // or null; the WHERE section tests exactly these markers.
                int RUBROX_ = -1, CLIENTE_ = -1;
                string ARTICU_ = StringTable.꾔(), CODDOC_ = StringTable.꾔();
                int SUBRUB_ = -1, CATEGO_ = -1, INTMARC_ = -1, COSTO_ = -1, UNINEG_ = -1, LOCALI_ = -1,
                    INTMODELO_ = -1, TIPOOP_ = -1, DEPOSI_ = -1, ACTIVI_ = -1, VENDED_ = -1, JEFEVE_ = -1;
                string FECHADESDE = StringTable.꾔();
                string FECHAHASTA = StringTable.꾔();
                int ZONA_ = -1, TIPOPROD_ = -1;
                bool VentasComLocal = false, CobranzaFactura = false;
                int PROVIX_ = -1, CAJA_ = -1;
                bool CobranzaPAGOCTACTE = false, Pendiente = false;
                int NUMINTMOV_ = -1, NRODOCUMENTO = -1;
                bool CobranzaNC = false, CobranzaND = false;
                int NROTIPOPROD_ = -1;
                string ModoConsulta = StringTable.꾔(), TipoLista = StringTable.꾔(), OpcionExtra = StringTable.꾔(), TipoNivel = StringTable.꾔();
                int NroNivel = -1;
                string SqlSelect = StringTable.꾔(), SqlAgrupa = StringTable.꾔(), OrdenMan = StringTable.꾔(), SqlFin = StringTable.꾔(), SqlAutoGen = StringTable.꾔();
                bool ConFiltroCobranza = false;
                // All lookup entities are created up front, even when their filter is not given;
                // each is used only through Validar, and its NOMBRE_ or DESCRI_ is read only after
                // Validar returns true.
                TIPOCOM tipoCom = new TIPOCOM(Context);
                COMPROBANTES comprobante = new COMPROBANTES(Context);
                CUENTAS cuenta = new CUENTAS(Context);
                CATEGORIAS categoria = new CATEGORIAS(Context);
                LOCALIDADES localidad = new LOCALIDADES(Context);
                DEPOSITOS deposito = new DEPOSITOS(Context);
                SUBRUBROS_ART subRubro = new SUBRUBROS_ART(Context);
                ARTICULOS articulo = new ARTICULOS(Context);
                ACTIVIDADES actividad = new ACTIVIDADES(Context);
                CENTROS_COSTO centroCosto = new CENTROS_COSTO(Context);
                RUBROS_ART rubro = new RUBROS_ART(Context);
                MARCA marca = new MARCA(Context);
                MODELO modelo = new MODELO(Context);
                ZONAS zona = new ZONAS(Context);
                TIPO_PRODUCTO tipoProducto = new TIPO_PRODUCTO(Context);
                PROVINCIAS provincia = new PROVINCIAS(Context);
                TIPOMOV tipoMov = new TIPOMOV(Context);
                VENDEDORES vendedor = new VENDEDORES(Context);
                UNIDADNEGOCIO unidadNegocio = new UNIDADNEGOCIO(Context);
                CAJAS caja = new CAJAS(Context);
                MOVCAJAS movCaja = new MOVCAJAS(Context);
                // Keys are matched by exact string equality and each key sets at most one
                // variable; unknown keys are ignored, and a string key with a null value stores
                // null, which the later IsNullOrEmpty checks treat as not given.
                foreach (string k in cp.Keys)
                {
                    if (k == StringTable.꾍()) M_Agre_XDocID = cp[k].NNBoolean();
                    else if (k == StringTable.꽯()) M_Agre_XCliente = cp[k].NNBoolean();
                    else if (k == StringTable.꽩()) M_Agre_XVendedor = cp[k].NNBoolean();
                    else if (k == StringTable.꽧()) M_Agre_XTipoDoc = cp[k].NNBoolean();
                    else if (k == StringTable.꽥()) M_Agre_XFecha = cp[k].NNBoolean();
                    else if (k == StringTable.꿎()) M_Agre_XTC = cp[k].NNBoolean();
                    else if (k == StringTable.꾅()) M_Agre_XLoc = cp[k].NNBoolean();
                    else if (k == StringTable.꾴()) M_Agre_XDep = cp[k].NNBoolean();
                    else if (k == StringTable.꿚()) M_Agre_XSubRubro = cp[k].NNBoolean();
                    else if (k == StringTable.꾺()) M_Agre_XArticulo = cp[k].NNBoolean();
                    else if (k == StringTable.꾙()) M_Agre_XParticularidad = cp[k].NNBoolean();
                    else if (k == StringTable.꿡()) M_Agre_XTipoPersona = cp[k].NNBoolean();
                    else if (k == StringTable.꿠()) M_Agre_XTipoIVA = cp[k].NNBoolean();
                    else if (k == StringTable.꿁()) M_Agre_XCateCli = cp[k].NNBoolean();
                    else if (k == StringTable.꾁()) M_Agre_XCC = cp[k].NNBoolean();
                    else if (k == StringTable.꾕()) M_Agre_XMarca = cp[k].NNBoolean();
                    else if (k == StringTable.꾥()) M_Agre_XModelo = cp[k].NNBoolean();
                    else if (k == StringTable.꾿()) M_Agre_XZona = cp[k].NNBoolean();
                    else if (k == StringTable.꿊()) M_Agre_XNroTipoProd = cp[k].NNBoolean();
                    else if (k == StringTable.꿟()) M_Agre_XProvincia = cp[k].NNBoolean();
                    else if (k == StringTable.꿋()) TIPOCOM_ = cp[k] != null ? cp[k].NNString() : null;
                    else if (k == StringTable.꾓()) RUBROX_ = cp[k].NNInt32();
                    else if (k == StringTable.꾳()) CLIENTE_ = cp[k].NNInt32();
                    else if (k == StringTable.꽣()) ARTICU_ = cp[k].NNString();
                    else if (k == StringTable.꾃()) CODDOC_ = cp[k] != null ? cp[k].NNString() : null;
                    else if (k == StringTable.꾸()) SUBRUB_ = cp[k].NNInt32();
                    else if (k == StringTable.꾛()) CATEGO_ = cp[k].NNInt32();
                    else if (k == StringTable.꾰()) INTMARC_ = cp[k].NNInt32();
                    else if (k == StringTable.꾞()) COSTO_ = cp[k].NNInt32();
                    else if (k == StringTable.꽾()) UNINEG_ = cp[k].NNInt32();
                    else if (k == StringTable.꾼()) LOCALI_ = cp[k].NNInt32();
                    else if (k == StringTable.꾡()) INTMODELO_ = cp[k].NNInt32();
                    else if (k == StringTable.꾇()) TIPOOP_ = cp[k].NNInt32();
                    else if (k == StringTable.꽷()) DEPOSI_ = cp[k].NNInt32();
                    else if (k == StringTable.꽨()) ACTIVI_ = cp[k].NNInt32();
                    else if (k == StringTable.꾲()) VENDED_ = cp[k].NNInt32();
                    else if (k == StringTable.꾟()) JEFEVE_ = cp[k].NNInt32();
                    else if (k == StringTable.꾻()) FECHADESDE = StringTable.꾾() + cp[k].NNDateTime().Date.ToString(StringTable.꿆()) + StringTable.꾾();
                    else if (k == StringTable.꽢()) FECHAHASTA = StringTable.꾾() + cp[k].NNDateTime().Date.ToString(StringTable.꿆()) + StringTable.꾾();
                    else if (k == StringTable.꿞()) ZONA_ = cp[k].NNInt32();
                    else if (k == StringTable.꽬()) TIPOPROD_ = cp[k].NNInt32();
                    else if (k == StringTable.꾩()) VentasComLocal = cp[k].NNBoolean();
                    else if (k == StringTable.꽽()) CobranzaFactura = cp[k].NNBoolean();
                    else if (k == StringTable.꾜()) PROVIX_ = cp[k].NNInt32();
                    else if (k == StringTable.꾬()) CAJA_ = cp[k].NNInt32();
                    else if (k == StringTable.꿉()) CobranzaPAGOCTACTE = cp[k].NNBoolean();
                    else if (k == StringTable.꽤()) Pendiente = cp[k].NNBoolean();
                    else if (k == StringTable.꽸()) NUMINTMOV_ = cp[k].NNInt32();
                    else if (k == StringTable.꾑()) NRODOCUMENTO = cp[k].NNInt32();
                    else if (k == StringTable.꾮()) CobranzaNC = cp[k].NNBoolean();
                    else if (k == StringTable.꾯()) CobranzaND = cp[k].NNBoolean();
                    else if (k == StringTable.꾎()) NROTIPOPROD_ = cp[k].NNInt32();
                    else if (k == StringTable.꽮()) ModoConsulta = cp[k] != null ? cp[k].NNString() : null;
                    else if (k == StringTable.꿐()) TipoLista = cp[k] != null ? cp[k].NNString() : null;
                    else if (k == StringTable.꾄()) OpcionExtra = cp[k] != null ? cp[k].NNString() : null;
                    else if (k == StringTable.꿅()) TipoNivel = cp[k] != null ? cp[k].NNString() : null;
                    else if (k == StringTable.꽹()) NroNivel = cp[k].NNInt32();
                }
                // The income flag is true only when grouping by VAT type or by brand and TipoLista
                // matches one string-table value; the same TipoLista test also picks the value
                // columns below, so both depend on that one setting.
                M_Renta = (M_Agre_XTipoIVA || M_Agre_XMarca) && TipoLista == StringTable.꽪();
                SqlSelect = StringTable.꽦();
                SqlAgrupa = StringTable.꾶();
                // The incoming strWhere is overwritten here, so the ref parameter only returns the
                // built text; the caller cannot pre-seed it. OrdenMan starts from the same value.
                strWhere = StringTable.꿇();
                OrdenMan = StringTable.꿇();
                // Both level types need a positive NroNivel; since it defaults to -1, omitting the
                // level number with either type throws, and the catch rewraps that error.
                if (TipoNivel == StringTable.꾠() || TipoNivel == StringTable.꾽())
                {
                    if (NroNivel <= 0) throw new Exception(StringTable.꾷());
                }
                // The level column is added to the select only in this query mode; in the other
                // mode the level settings have no effect on the SQL.
                if (ModoConsulta == StringTable.꾈())
                {
                    if (TipoNivel == StringTable.꾠() || TipoNivel == StringTable.꾽())
                        SqlSelect = SqlSelect + StringTable.꿓() + NroNivel.ToString() + StringTable.꾨();
                }
                // Each active grouping appends its column in this fixed order, whatever the order
                // of the dictionary keys, so the result's column layout depends only on which
                // flags are set.
                SqlSelect = SqlSelect + (M_Agre_XDocID ? StringTable.꿖() : StringTable.꾔())
                                      + (M_Agre_XTC ? StringTable.꾧() : StringTable.꾔())
                                      + (M_Agre_XSubRubro ? StringTable.꽴() : StringTable.꾔())
                                      + (M_Agre_XTipoPersona ? StringTable.꽰() : StringTable.꾔())
                                      + (M_Agre_XCC ? StringTable.꾚() : StringTable.꾔())
                                      + (M_Agre_XZona ? StringTable.꿘() : StringTable.꾔())
                                      + (M_Agre_XCliente ? StringTable.꽶() : StringTable.꾔())
                                      + (M_Agre_XArticulo ? StringTable.꾵() : StringTable.꾔())
                                      + (M_Agre_XModelo ? StringTable.꾤() : StringTable.꾔())
                                      + (M_Agre_XTipoIVA ? StringTable.꿒() : StringTable.꾔())
                                      + (M_Agre_XMarca ? StringTable.꾖() : StringTable.꾔())
                                      + (M_Agre_XNroTipoProd ? StringTable.꾉꿂() : StringTable.꾔())
                                      + (M_Agre_XVendedor ? StringTable.꾉꾉() : StringTable.꾔())
                                      + (M_Agre_XDep ? StringTable.꾉꽼() : StringTable.꾔())
                                      + (M_Agre_XParticularidad ? StringTable.꾉꽭() : StringTable.꾔())
                                      + (M_Agre_XProvincia ? StringTable.꾉꾢() : StringTable.꾔())
                                      + (M_Agre_XLoc ? StringTable.꾉꽲() : StringTable.꾔())
                                      + (M_Agre_XCateCli ? StringTable.꾉꾊() : StringTable.꾔())
                                      + (M_Agre_XTipoDoc ? StringTable.꾉꿏() : StringTable.꾔())
                                      + (M_Agre_XFecha ? StringTable.꾉꾔() : StringTable.꾔());
                // In this mode the closing clause depends on the level type; in any other mode
                // extra select columns, a replacement GROUP BY and a different closing clause are
                // used.
                if (ModoConsulta == StringTable.꾈())
                {
                    SqlFin = TipoNivel == StringTable.꾽() ? StringTable.꾉꽫() : StringTable.꾉꾒();
                }
                else
                {
                    SqlSelect += StringTable.꾉꽻();
                    SqlAgrupa = StringTable.꾉꾋();
                    SqlFin = StringTable.꾉꿑();
                }
                SqlSelect += StringTable.꾉꾆();
                // Value columns: TipoLista chooses between two column sets and adds one more
                // piece; M_Renta adds the income columns; OpcionExtra adds its piece only together
                // with the specific ModoConsulta value.
                SqlSelect = SqlSelect + (TipoLista == StringTable.꽪() ? StringTable.꾉꿔() : StringTable.꾉꾹()) + StringTable.꾉꿃()
                                      + (TipoLista == StringTable.꽪() ? StringTable.꾉꽳() : StringTable.꾔())
                                      + (M_Renta ? StringTable.꾉꿄() : StringTable.꾔())
                                      + (OpcionExtra == StringTable.꾉꾐() && ModoConsulta == StringTable.꾈() ? StringTable.꾉꾀() : StringTable.꾔())
                                      + StringTable.꾉꿀();
                // Each validated filter appends its name and a separator to SubTit; the final
                // separator is trimmed once all filters are done.
                SubTit = StringTable.꾔();
                // Pattern for every entity filter: set its key, call Validar, and only on success
                // append both the WHERE fragment and the name; an unknown id is silently left out
                // of both, so the query then runs without that filter.
                if (!string.IsNullOrEmpty(TIPOCOM_))
                {
                    // The type arrives as a string in the dictionary and is converted with NNInt16
                    // before lookup.
                    tipoCom.NUMERO_ = TIPOCOM_.NNInt16();
                    if (tipoCom.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꿈() + tipoCom.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + tipoCom.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (!string.IsNullOrEmpty(CODDOC_))
                {
                    comprobante.CODIGO_ = CODDOC_;
                    if (comprobante.Validar())
                    {
                        // Document codes are text, so this fragment closes with a different string
                        // than the numeric filters.
                        strWhere = strWhere + StringTable.꾉꾏() + comprobante.CODIGO_ + StringTable.꾉꿍();
                        SubTit = SubTit + comprobante.DESCRI_ + StringTable.꾉꾘();
                    }
                }
                if (CLIENTE_ != -1)
                {
                    cuenta.NUMINT_ = CLIENTE_;
                    if (cuenta.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾂() + cuenta.NUMINT_.ToString() + StringTable.꾨();
                        SubTit = SubTit + cuenta.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (CATEGO_ != -1)
                {
                    categoria.NUMERO_ = CATEGO_.NNInt16();
                    if (categoria.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꿜() + categoria.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + categoria.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (LOCALI_ != -1)
                {
                    localidad.NUMERO_ = LOCALI_;
                    if (localidad.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾭() + localidad.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + localidad.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (DEPOSI_ != -1)
                {
                    deposito.NUMERO_ = DEPOSI_.NNInt16();
                    if (deposito.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꿛() + deposito.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + deposito.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                // The product type number is used as given, with no entity validation; its number,
                // not a name, goes into the subtitle.
                if (NROTIPOPROD_ != -1)
                {
                    strWhere = strWhere + StringTable.꾉꾦() + NROTIPOPROD_.ToString() + StringTable.꾨();
                    SubTit = SubTit + NROTIPOPROD_.NNString().Trim() + StringTable.꾉꾘();
                }
                if (SUBRUB_ != -1)
                {
                    subRubro.NUMERO_ = SUBRUB_.NNInt16();
                    if (subRubro.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꿝() + subRubro.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + subRubro.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (!string.IsNullOrEmpty(ARTICU_))
                {
                    articulo.CODIGO_ = ARTICU_.NNString();
                    if (articulo.Validar())
                    {
                        // Two WHERE forms chosen by comparing the validated code with a
                        // string-table value: one filters by the code as a literal, the other
                        // builds a condition from DESCRI_, used twice.
                        strWhere = strWhere + StringTable.꾉꾣() + (articulo.CODIGO_ != StringTable.꾉꾪() ? StringTable.꾉꿗() + articulo.CODIGO_ + StringTable.꾾() : StringTable.꾉꿌() + articulo.DESCRI_ + StringTable.꾉꽿() + articulo.DESCRI_ + StringTable.꾉꾌()) + StringTable.꾨();
                        SubTit = SubTit + articulo.DESCRI_ + StringTable.꾉꾘();
                    }
                }
                if (ACTIVI_ != -1)
                {
                    actividad.NUMERO_ = ACTIVI_.NNInt16();
                    if (actividad.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꿕() + actividad.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + actividad.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (COSTO_ != -1)
                {
                    centroCosto.NUMERO_ = COSTO_.NNInt16();
                    if (centroCosto.Validar())
                    {
                        // The cost centre number is inserted twice into one fragment.
                        strWhere = strWhere + StringTable.꾉꽵() + centroCosto.NUMERO_.ToString() + StringTable.꾉꾱() + centroCosto.NUMERO_.ToString() + StringTable.꾉꾫();
                        SubTit = SubTit + centroCosto.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                // Date bounds need no validation; the same delimited literal goes into the WHERE
                // and, with label strings, into the subtitle.
                if (!string.IsNullOrEmpty(FECHADESDE)) { strWhere = strWhere + StringTable.꾉꿙() + FECHADESDE + StringTable.꾨(); SubTit = SubTit + StringTable.꾉꾗() + FECHADESDE + StringTable.꾉꽱(); }
                if (!string.IsNullOrEmpty(FECHAHASTA)) { strWhere = strWhere + StringTable.꾉꽺() + FECHAHASTA + StringTable.꾨(); SubTit = SubTit + StringTable.꾉꾝() + FECHAHASTA + StringTable.꾉꽱(); }
                if (RUBROX_ != -1)
                {
                    rubro.NUMERO_ = RUBROX_.NNInt16();
                    if (rubro.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾍() + rubro.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + rubro.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (INTMARC_ != -1)
                {
                    marca.NUMERO_ = INTMARC_;
                    if (marca.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꽯() + marca.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + marca.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (INTMODELO_ != -1)
                {
                    modelo.NUMERO_ = INTMODELO_;
                    if (modelo.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꽩() + modelo.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + modelo.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (ZONA_ != -1)
                {
                    zona.NUMERO_ = ZONA_.NNInt16();
                    if (zona.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꽧() + zona.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + zona.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (TIPOPROD_ != -1)
                {
                    tipoProducto.NUMERO_ = TIPOPROD_.NNInt16();
                    if (tipoProducto.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꽥() + tipoProducto.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + tipoProducto.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (PROVIX_ != -1)
                {
                    provincia.NUMERO_ = PROVIX_.NNInt16();
                    if (provincia.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꿎() + provincia.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + provincia.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (TIPOOP_ != -1)
                {
                    tipoMov.NUMERO_ = TIPOOP_.NNInt16();
                    if (tipoMov.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾅() + tipoMov.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + tipoMov.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                // Seller and sales-head filters share one VENDEDORES object; the seller's fragment
                // and name are consumed before the head's validation overwrites it, so these two
                // blocks must stay in this order.
                if (VENDED_ != -1)
                {
                    vendedor.NUMERO_ = VENDED_.NNInt16();
                    if (vendedor.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾣() + (vendedor.NUMERO_ != -1 ? StringTable.꾉꾴() + vendedor.NUMERO_.ToString() : StringTable.꾔()) + StringTable.꾨();
                        SubTit = SubTit + vendedor.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (JEFEVE_ != -1)
                {
                    vendedor.NUMERO_ = JEFEVE_.NNInt16();
                    if (vendedor.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾣() + (vendedor.NUMERO_ != -1 ? StringTable.꾉꿚() + vendedor.NUMERO_.ToString() : StringTable.꾔()) + StringTable.꾨();
                        SubTit = SubTit + vendedor.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (UNINEG_ != -1)
                {
                    unidadNegocio.NUMERO_ = UNINEG_.NNInt16();
                    if (unidadNegocio.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾺() + unidadNegocio.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + unidadNegocio.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                if (CAJA_ != -1)
                {
                    caja.NUMERO_ = CAJA_.NNInt16();
                    if (caja.Validar())
                    {
                        strWhere = strWhere + StringTable.꾉꾙() + caja.NUMERO_.ToString() + StringTable.꾨();
                        SubTit = SubTit + caja.NOMBRE_ + StringTable.꾉꾘();
                    }
                }
                // A cash movement filter; its subtitle shows the movement's opening date and time
                // instead of a name.
                if (NUMINTMOV_ != -1) { movCaja.NROMOV_ = NUMINTMOV_; if (movCaja.Validar()) { strWhere = strWhere + StringTable.꾉꿡() + movCaja.NROMOV_.ToString() + StringTable.꾨(); SubTit = SubTit + StringTable.꾉꿠() + movCaja.FECAPE_.NNString() + StringTable.꾉꽱() + movCaja.HORAPE_.ToString().NNString() + StringTable.꾉꾘(); } }
                // The collection options form one grouped clause: the first selected option uses
                // one connector and later ones another, tracked by ConFiltroCobranza, and a single
                // closing fragment is added when any was selected. Example: with VentasComLocal
                // false and both CobranzaFactura and CobranzaPAGOCTACTE true, the factura fragment
                // takes the first connector, the payment fragment the second, then the group is
                // closed.
                if (VentasComLocal) { strWhere = strWhere + StringTable.꾉꿁(); SubTit = SubTit + StringTable.꾉꾁(); ConFiltroCobranza = true; }
                if (CobranzaFactura) { strWhere = strWhere + (ConFiltroCobranza ? StringTable.꾉꾕() : StringTable.꾉꾥()) + StringTable.꾉꾿(); SubTit = SubTit + StringTable.꾉꾁(); ConFiltroCobranza = true; }
                if (CobranzaPAGOCTACTE) { strWhere = strWhere + (ConFiltroCobranza ? StringTable.꾉꾕() : StringTable.꾉꾥()) + StringTable.꾉꿊(); SubTit = SubTit + StringTable.꾉꿟(); ConFiltroCobranza = true; }
                if (ConFiltroCobranza) strWhere = strWhere + StringTable.꾉꿋();
                // Credit-note and debit-note restrictions apply only with VentasComLocal and only
                // when exactly one of the two is requested; asking for both or neither adds
                // nothing.
                if (CobranzaNC && VentasComLocal && !CobranzaND) { strWhere = strWhere + StringTable.꾉꾓(); SubTit = SubTit + StringTable.꾉꾳(); }
                if (CobranzaND && VentasComLocal && !CobranzaNC) { strWhere = strWhere + StringTable.꾉꽣(); SubTit = SubTit + StringTable.꾉꾃(); }
                // The document number filter adds no subtitle text and has its own closing string.
                if (NRODOCUMENTO != -1) { strWhere = strWhere + StringTable.꾉꾸() + NRODOCUMENTO.ToString() + StringTable.꾉꾛(); }
                if (Pendiente) { strWhere = strWhere + StringTable.꾉꾰(); }
                // The ORDER BY columns follow the grouping flags in this order, independent of the
                // SELECT order built above.
                OrdenMan = OrdenMan + (M_Agre_XArticulo ? StringTable.꾉꾞() : StringTable.꾔()) + (M_Agre_XModelo ? StringTable.꾉꽾() : StringTable.꾔())
                                    + (M_Agre_XTipoIVA ? StringTable.꾉꾼() : StringTable.꾔()) + (M_Agre_XMarca ? StringTable.꾉꾡() : StringTable.꾔())
                                    + (M_Agre_XLoc ? StringTable.꾉꾇() : StringTable.꾔()) + (M_Agre_XNroTipoProd ? StringTable.꾉꽷() : StringTable.꾔());
                // Final text is select, WHERE, group, order and closing pieces joined with fixed
                // string-table separators; empty groups or filters still leave those separators in
                // place.
                SqlAutoGen = SqlSelect + StringTable.꾨() + strWhere + StringTable.꾉꽨() + SqlAgrupa + StringTable.꾉꾲() + OrdenMan + StringTable.꾉꾟() + SqlFin;
                // Left with Len minus one removes the trailing separator of the last subtitle
                // entry; an empty subtitle is left as it is.
                if (!string.IsNullOrEmpty(SubTit))
                    SubTit = Comunes.FuncionesComunes.Left(SubTit, SubTit.Len() - 1);
                return Context.Query(SqlAutoGen);
            }
            catch (Exception ex)
            {
                throw new Exception(StringTable.꾉꾻(), ex);
            }
        }

        /// <summary>Informa detalle de movimiento seleccionada, delega al método principal</summary>
        /// <param name="cp">Diccionario de parámetros de selección</param>
        /// <param name="id">El id del agrupador de la selección</param>
        /// <param name="nom">El nombre del agrupador de la selección</param>
        /// <param name="strWhere">El where a usar, surge del método/consulta anterior</param>
        /// <param name="mes">El mes de la consulta</param>
        /// <param name="año">El año de la consulta</param>
        public DataTable ConsultarDetalleEstadisticasMov(Dictionary<string, object> cp, string id, string nom, string strWhere, int mes, int año)
        {
            // Overloads with no month or year pass 0, which both skips the month filter and keeps
            // the period suffix off the title; the title itself is discarded.
            string Titulo = StringTable.꾔();
            return ConsultarDetalleEstadisticasMov(cp, id, nom, strWhere, mes, año, ref Titulo);
        }
        public DataTable ConsultarDetalleEstadisticasMov(Dictionary<string, object> cp, string id, string nom, string strWhere, int mes)
        {
            string Titulo = StringTable.꾔();
            return ConsultarDetalleEstadisticasMov(cp, id, nom, strWhere, mes, 0, ref Titulo);
        }
        public DataTable ConsultarDetalleEstadisticasMov(Dictionary<string, object> cp, string id, string nom, string strWhere)
        {
            string Titulo = StringTable.꾔();
            return ConsultarDetalleEstadisticasMov(cp, id, nom, strWhere, 0, 0, ref Titulo);
        }
        /// <summary>Informa detalle de movimiento seleccionada</summary> 
        /// <param name="cp">Diccionario de parámetros de selección</param>
        /// <param name="id">El id del agrupador de la selección</param>
        /// <param name="nom">El nombre del agrupador de la selección</param>
        /// <param name="strWhere">El where a usar, surge del método/consulta anterior</param>
        /// <param name="mes">El mes de la consulta</param>
        /// <param name="año">El año de la consulta</param>
        /// <param name="Titulo">El título de la consulta</param>
        public DataTable ConsultarDetalleEstadisticasMov(Dictionary<string, object> cp, string id, string nom, string strWhere, int mes, int año, ref string Titulo)
        {
            // Shows the rows behind one cell of an earlier statistics result: the grouping flags
            // pick columns and id conditions, the caller's strWhere (usually returned by
            // ConsultarEstadisticasMov) is reused, and an optional month and year narrow the
            // period.
            bool M_Agre_XDocID = false, M_Agre_XCliente = false, M_Agre_XVendedor = false, M_Agre_XTipoDoc = false;
            bool M_Agre_XFecha = false, M_Agre_XTC = false, M_Agre_XLoc = false, M_Agre_XDep = false;
            bool M_Agre_XSubRubro = false, M_Agre_XArticulo = false, M_Agre_XParticularidad = false, M_Agre_XTipoPersona = false;
            bool M_Agre_XTipoIVA = false, M_Agre_XCateCli = false, M_Agre_XCC = false, M_Agre_XMarca = false;
            bool M_Agre_XModelo = false, M_Agre_XZona = false, M_Agre_XNroTipoProd = false, M_Agre_XProvincia = false;
            string TipoPeriodo = StringTable.꾔();
            string TipoValor = StringTable.꾔();
            try
            {
                string CampoValor, SqlConsulta, SqlWhereId;
                // Apostrophes in the id are doubled before it is placed in SQL text; a null id
                // stays null, and C# string concatenation then inserts nothing for it.
                string IdTexto = id == null ? null : id.Replace("'", "''");
                // Only grouping flags and two strings are read; TipoPeriodo and TipoValor use the
                // same keys as ModoConsulta and TipoLista in the summary method, so one dictionary
                // drives both queries.
                foreach (string k in cp.Keys)
                {
                    if (k == StringTable.꾍()) M_Agre_XDocID = cp[k].NNBoolean();
                    else if (k == StringTable.꽯()) M_Agre_XCliente = cp[k].NNBoolean();
                    else if (k == StringTable.꽩()) M_Agre_XVendedor = cp[k].NNBoolean();
                    else if (k == StringTable.꽧()) M_Agre_XTipoDoc = cp[k].NNBoolean();
                    else if (k == StringTable.꽥()) M_Agre_XFecha = cp[k].NNBoolean();
                    else if (k == StringTable.꿎()) M_Agre_XTC = cp[k].NNBoolean();
                    else if (k == StringTable.꾅()) M_Agre_XLoc = cp[k].NNBoolean();
                    else if (k == StringTable.꾴()) M_Agre_XDep = cp[k].NNBoolean();
                    else if (k == StringTable.꿚()) M_Agre_XSubRubro = cp[k].NNBoolean();
                    else if (k == StringTable.꾺()) M_Agre_XArticulo = cp[k].NNBoolean();
                    else if (k == StringTable.꾙()) M_Agre_XParticularidad = cp[k].NNBoolean();
                    else if (k == StringTable.꿡()) M_Agre_XTipoPersona = cp[k].NNBoolean();
                    else if (k == StringTable.꿠()) M_Agre_XTipoIVA = cp[k].NNBoolean();
                    else if (k == StringTable.꿁()) M_Agre_XCateCli = cp[k].NNBoolean();
                    else if (k == StringTable.꾁()) M_Agre_XCC = cp[k].NNBoolean();
                    else if (k == StringTable.꾕()) M_Agre_XMarca = cp[k].NNBoolean();
                    else if (k == StringTable.꾥()) M_Agre_XModelo = cp[k].NNBoolean();
                    else if (k == StringTable.꾿()) M_Agre_XZona = cp[k].NNBoolean();
                    else if (k == StringTable.꿊()) M_Agre_XNroTipoProd = cp[k].NNBoolean();
                    else if (k == StringTable.꿟()) M_Agre_XProvincia = cp[k].NNBoolean();
                    else if (k == StringTable.꽮()) TipoPeriodo = cp[k] != null ? cp[k].NNString() : null;
                    else if (k == StringTable.꿐()) TipoValor = cp[k] != null ? cp[k].NNString() : null;
                }
                // CampoValor starts from a default column and is replaced by one of two
                // alternatives when TipoValor matches; any other value keeps the default.
                CampoValor = StringTable.꾉꽢();
                if (TipoValor == StringTable.꾉꿞()) CampoValor = StringTable.꾉꽬();
                if (TipoValor == StringTable.꾉꾩()) CampoValor = StringTable.꾉꽽();
                // Each active grouping adds its column piece followed by the value column; the
                // flags must match those used for the summary query, or the detail will not line
                // up with the chosen cell.
                SqlConsulta = StringTable.꾉꾜()
                            + (M_Agre_XDocID ? StringTable.꾉꾬() + CampoValor : StringTable.꾔())
                            + (M_Agre_XTC ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XSubRubro ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XCateCli ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XTipoPersona ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XCC ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XZona ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XCliente ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XVendedor ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XDep ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XParticularidad ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XProvincia ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XArticulo ? StringTable.꾉꾬() + CampoValor : StringTable.꾔())
                            + (M_Agre_XModelo ? StringTable.꾉꾬() + CampoValor : StringTable.꾔())
                            + (M_Agre_XTipoIVA ? StringTable.꾉꿉() + CampoValor : StringTable.꾔())
                            + (M_Agre_XMarca ? StringTable.꾉꾬() + CampoValor : StringTable.꾔())
                            + (M_Agre_XLoc ? StringTable.꾉꾬() + CampoValor : StringTable.꾔())
                            + (M_Agre_XNroTipoProd ? StringTable.꾉꾬() + CampoValor : StringTable.꾔())
                            + (M_Agre_XTipoDoc ? StringTable.꾉꾬() + CampoValor : StringTable.꾔())
                            + (M_Agre_XFecha ? StringTable.꾉꾬() + CampoValor : StringTable.꾔());
                // Each active grouping compares its column with the same id; VAT type and depósito
                // wrap the id in delimiter strings, the others insert it bare. With several
                // groupings active, the single id is tested against every one of those columns.
                SqlWhereId = StringTable.꾨()
                           + (M_Agre_XDocID ? StringTable.꾉꽤() + IdTexto : StringTable.꾔())
                           + (M_Agre_XTC ? StringTable.꾉꽸() + IdTexto : StringTable.꾔())
                           + (M_Agre_XSubRubro ? StringTable.꾉꾑() + IdTexto : StringTable.꾔())
                           + (M_Agre_XCateCli ? StringTable.꾉꾮() + IdTexto : StringTable.꾔())
                           + (M_Agre_XTipoPersona ? StringTable.꾉꾯() + IdTexto : StringTable.꾔())
                           + (M_Agre_XCC ? StringTable.꾉꾎() + IdTexto : StringTable.꾔())
                           + (M_Agre_XZona ? StringTable.꾉꽮() + IdTexto : StringTable.꾔())
                           + (M_Agre_XCliente ? StringTable.꾉꿐() + IdTexto : StringTable.꾔())
                           + (M_Agre_XArticulo ? StringTable.꾉꾄() + IdTexto : StringTable.꾔())
                           + (M_Agre_XModelo ? StringTable.꾉꿅() + IdTexto : StringTable.꾔())
                           + (M_Agre_XTipoIVA ? StringTable.꾉꽹() + IdTexto + StringTable.꾾() : StringTable.꾔())
                           + (M_Agre_XMarca ? StringTable.꾉꾾() + IdTexto : StringTable.꾔())
                           + (M_Agre_XNroTipoProd ? StringTable.꾉꿆() + IdTexto : StringTable.꾔())
                           + (M_Agre_XVendedor ? StringTable.꾉꽪() + IdTexto : StringTable.꾔())
                           + (M_Agre_XDep ? StringTable.꾉꽦() + IdTexto + StringTable.꾾() : StringTable.꾔())
                           + (M_Agre_XLoc ? StringTable.꾉꾶() + IdTexto : StringTable.꾔())
                           + (M_Agre_XParticularidad ? StringTable.꾉꿇() + IdTexto : StringTable.꾔())
                           + (M_Agre_XProvincia ? StringTable.꾉꾠() + IdTexto : StringTable.꾔())
                           + (M_Agre_XTipoDoc ? StringTable.꾉꾽() + IdTexto : StringTable.꾔())
                           + (M_Agre_XFecha ? StringTable.꾉꾷() + IdTexto : StringTable.꾔());
                // The month filter is added only for one period type and only when both mes and
                // año are non-zero; it extends this method's copy of strWhere, not the caller's.
                if (TipoPeriodo == StringTable.꾉꾈() && mes != 0 && año != 0)
                    strWhere = strWhere + StringTable.꾉꿓() + año.ToString() + StringTable.꾉꾨() + mes.ToString();
                SqlConsulta = SqlConsulta + StringTable.꾉꿖() + SqlWhereId + StringTable.꾉꾧() + strWhere + StringTable.꾉꽴();
                // The title uses the raw id, not the escaped one. The period suffix is left out
                // only when both mes and año are 0; mes 3 with año 0 still shows the suffix with a
                // 0 year.
                Titulo = StringTable.꾉꽰() + id + StringTable.꾉꾚() + nom + (mes == 0 && año == 0 ? StringTable.꾔() : StringTable.꾉꿘() + mes.ToString() + StringTable.꾉꽶() + año.ToString());
                return Context.Query(SqlConsulta);
            }
            catch (Exception ex)
            {
                // Failures are rethrown with the string-table message and the original error as
                // inner exception.
                throw new Exception(StringTable.꾉꾵(), ex);
            }
        }
        /// <summary>
        /// Determina si en el diccionario de parámetros figura el numerador 100.
        /// </summary>
        /// <param name="cp">Diccionario de parámetros.</param>
        /// <returns>Bool.</returns>
        private static bool EsNegocioRalmevan(
                    Dictionary<string, object> cp)
        {
            // Missing key or null value returns false. Otherwise values are taken one at a time
            // from the front of the string through ExtractValor's ref parameter, and the first
            // that converts to 100 returns true; the loop relies on ExtractValor shortening the
            // string until it is empty.
            if (!cp.ContainsKey(StringTable.꾉꾤()) || cp[StringTable.꾉꾤()] == null) return false;
            string CadenaNumeradores = cp[StringTable.꾉꾤()].ToString();
            while (!string.IsNullOrEmpty(CadenaNumeradores))
            {
                if (FuncionesComunes.ExtractValor(ref CadenaNumeradores).NNInt32() == 100)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Filtro de origen para consignados según el tipo de negocio.
        /// </summary>
        /// <param name="esRalmevan">Bool.</param>
        /// <returns>String.</returns>
        private static string FiltroOrigenConsignados(
                            bool esRalmevan)
        {
            // Chooses one of two fixed origin filters; it is appended after all other conditions
            // of the consigned query.
            if (esRalmevan)
                return StringTable.꾉꿒();
            else
                return StringTable.꾉꾖();
        }
        /// <summary>
        /// When a particular key is present, the key walk is skipped and a different base query
        /// with a fixed condition runs; otherwise each known key adds a fragment. In both cases
        /// ImportParameters binds every dictionary entry, so fragments that end with the key name
        /// refer to parameters named after the dictionary keys.
        /// </summary>
        public DataTable ConsultarVentasConsignadas(Dictionary<string, object> cp)
        {
            string WhereArmado = StringTable.꾔();
            string SqlConsulta;
            var iterator = 0;
            int ValorCondEntero;
            if (!cp.ContainsKey(StringTable.꽼꿂()))
            {
                // Keys are visited by position through ElementAt; only the keys tested below
                // contribute, others are ignored for the text but still imported as parameters.
                while (iterator < cp.Count())
                {
                    string k = cp.ElementAt(iterator).Key;
                    if (k == StringTable.꽼꾉())
                    {
                        WhereArmado = WhereArmado + StringTable.꽼꿏() + k;
                    }
                    else if (k == StringTable.꽼꽼())
                    {
                        WhereArmado = WhereArmado + StringTable.꽼꾔() + k;
                    }
                    else if (k == StringTable.꾉꾤())
                    {
                        // The numerator list is expanded into one fragment per extracted value;
                        // the last three characters (the tail of the joiner added after the final
                        // value) are cut off before the closing string.
                        var valorCondicion = cp[k].ToString();
                        if (!String.IsNullOrEmpty(valorCondicion))
                        {
                            WhereArmado += StringTable.꽼꽫();
                            while (!String.IsNullOrEmpty(valorCondicion))
                            {
                                WhereArmado = WhereArmado + StringTable.꽼꾒() + FuncionesComunes.ExtractValor(ref valorCondicion) + StringTable.꽼꽻();
                            }
                            WhereArmado = FuncionesComunes.Left(WhereArmado, WhereArmado.Len() - 3) + StringTable.꽼꾋();
                        }
                    }
                    else if (k == StringTable.꽼꽭())
                    {
                        WhereArmado = WhereArmado + StringTable.꽼꿑() + k;
                    }
                    else if (k == StringTable.꽼꾢())
                    {
                        string PalabraList = StringTable.꾔();
                        // Comma-separated codes: blank entries are skipped, each other entry goes
                        // through SQLTexto plus a separator, and Remove at the last separator
                        // drops the trailing one before the list is wrapped.
                        string[] ListAcod = cp[k].ToString().Split(',');
                        foreach (string RemToReemp in ListAcod)
                        {
                            if (String.IsNullOrEmpty(RemToReemp.Trim())) continue;
                            PalabraList += RemToReemp.SQLTexto() + StringTable.꿝();
                        }
                        if (!String.IsNullOrEmpty(PalabraList))
                            PalabraList = StringTable.꽼꾆() + PalabraList.Remove(PalabraList.LastIndexOf(StringTable.꿝())) + StringTable.꾉꿋();
                        WhereArmado = WhereArmado + StringTable.꽼꿔() + PalabraList;
                    }
                    else if (k == StringTable.꽼꾊())
                    {
                        var valorCondicionAcodigo = cp[k].ToString().Trim();
                        if (!String.IsNullOrEmpty(valorCondicionAcodigo))
                        {
                            var WhereArmado2 = StringTable.꾔();
                            WhereArmado2 += StringTable.꽼꾹();
                            while (!String.IsNullOrEmpty(valorCondicionAcodigo))
                            {
                                // Each extracted value becomes an integer formatted with a
                                // string-table pattern; Left with Len minus two removes the
                                // trailing joiner before closing the list.
                                ValorCondEntero = FuncionesComunes.ExtractValor(ref valorCondicionAcodigo).NNInt32();
                                WhereArmado2 = WhereArmado2 + ValorCondEntero.ToString(StringTable.꽼꿃()) + StringTable.꽼꽳();
                            }
                            WhereArmado = WhereArmado + FuncionesComunes.Left(WhereArmado2, WhereArmado2.Len() - 2) + StringTable.꾉꿋();
                        }
                    }
                    else if (k == StringTable.꽼꽲())
                    {
                        var idncfelista = cp[k].ToString().Trim();
                        if (!String.IsNullOrEmpty(idncfelista))
                        {
                            var WhereArmado3 = StringTable.꾔();
                            WhereArmado3 += StringTable.꽼꿄();
                            while (!String.IsNullOrEmpty(idncfelista))
                            {
                                // Same list building as above but the integers are written with
                                // plain ToString, without the format pattern.
                                ValorCondEntero = FuncionesComunes.ExtractValor(ref idncfelista).NNInt32();
                                WhereArmado3 = WhereArmado3 + ValorCondEntero.ToString() + StringTable.꽼꽳();
                            }
                            WhereArmado = WhereArmado + FuncionesComunes.Left(WhereArmado3, WhereArmado3.Len() - 2) + StringTable.꾉꿋();
                        }
                    }
                    iterator++;
                }
                // The origin filter goes last, so it applies whatever other keys were given.
                WhereArmado = WhereArmado + FiltroOrigenConsignados(EsNegocioRalmevan(cp));
                SqlConsulta = StringTable.꽼꾐() + WhereArmado + StringTable.꽼꾀();
            }
            else
            {
                WhereArmado = WhereArmado + StringTable.꽼꿀();
                SqlConsulta = StringTable.꽼꿈() + WhereArmado + StringTable.꽼꾀();
            }

            Context.DB.ImportParameters(cp);
            return Context.Query(SqlConsulta);
        }
        /// <summary>
        /// Same key walk as the consigned query, but the presence of one key changes three things:
        /// two date fragments are skipped, that key adds its own condition and sets the ordering,
        /// and the default prefix condition is not used. agrupado picks the grouped or detailed
        /// query shape.
        /// </summary>
        public DataTable ConsultarVentasNOConsignadas(Dictionary<string, object> cp, bool agrupado = false)
        {
            string WhereArmado = StringTable.꾔();
            string SqlOrden = StringTable.꾔();
            // Sentencia principal
            string SqlConsulta;
            var iterator = 0;
            while (iterator < cp.Count())
            {
                string k = cp.ElementAt(iterator).Key;
                if (k == StringTable.꽼꾉())
                {
                    if (!cp.ContainsKey(StringTable.꽼꿂()))
                        WhereArmado = WhereArmado + StringTable.꽼꿏() + k;
                }
                else if (k == StringTable.꽼꽼())
                {
                    if (!cp.ContainsKey(StringTable.꽼꿂()))
                        WhereArmado = WhereArmado + StringTable.꽼꾔() + k;
                }
                else if (k == StringTable.꾉꾤())
                {
                    var valorCondicion = cp[k].ToString();
                    if (!String.IsNullOrEmpty(valorCondicion))
                    {
                        WhereArmado += StringTable.꽼꽫();
                        while (!String.IsNullOrEmpty(valorCondicion))
                        {
                            WhereArmado = WhereArmado + StringTable.꽼꾂() + FuncionesComunes.ExtractValor(ref valorCondicion) + StringTable.꽼꽻();
                        }
                        WhereArmado = FuncionesComunes.Left(WhereArmado, WhereArmado.Len() - 3) + StringTable.꽼꾋();
                    }
                }
                else if (k == StringTable.꽼꽭())
                {
                    WhereArmado = WhereArmado + StringTable.꽼꿑() + k;
                }
                else if (k == StringTable.꽼꿂())
                {
                    WhereArmado = WhereArmado + StringTable.꽼꿜() + k;
                    SqlOrden = StringTable.꽼꾭();
                }
                else if (k == StringTable.꽼꽲())
                {
                    WhereArmado = WhereArmado + StringTable.꽼꿛() + k;
                }
                else if (k == StringTable.꽼꾘())
                {
                    // A key whose value picks one of two fixed fragments: exactly one string-table
                    // value selects the first, anything else the second.
                    if (cp[k].NNString() == StringTable.꽼꾦())
                        WhereArmado += StringTable.꽼꿝();
                    else
                        WhereArmado += StringTable.꽼꾣();
                }
                else if (k == StringTable.꽼꾏())
                {
                    // Codes are taken one by one with ExtractValor and the string-table separator,
                    // trimmed, and apostrophes doubled; processing stops at the first extracted
                    // code that trims to empty, so later codes after such an entry are not added.
                    string ListaCodigos = cp[k].NNString().Trim();
                    string Codigo = FuncionesComunes.ExtractValor(ref ListaCodigos, StringTable.꿝()).Trim();
                    while (!String.IsNullOrEmpty(Codigo))
                    {
                        WhereArmado = WhereArmado + StringTable.꽼꾪() + Codigo.Replace("'", "''") + StringTable.꾉꿍();
                        Codigo = FuncionesComunes.ExtractValor(ref ListaCodigos, StringTable.꿝()).Trim();
                    }
                }
                else if (k == StringTable.꽼꿍())
                {
                    string ListaCodigos = cp[k].NNString().Trim();
                    string Codigo = FuncionesComunes.ExtractValor(ref ListaCodigos, StringTable.꿝()).Trim();
                    while (!String.IsNullOrEmpty(Codigo))
                    {
                        WhereArmado = WhereArmado + StringTable.꽼꿗() + Codigo.Replace("'", "''") + StringTable.꾉꿍();
                        Codigo = FuncionesComunes.ExtractValor(ref ListaCodigos, StringTable.꿝()).Trim();
                    }
                }
                iterator++;
            }
            string sdotodc;
            // sdotodc is the default condition piece, replaced by another one whenever the special
            // key is absent.
            sdotodc = StringTable.꿇();
            if (!cp.ContainsKey(StringTable.꽼꿂()))
                sdotodc = StringTable.꽼꿌();

            // SqlOrden is used only in the detailed form; in the grouped form the ordering set by
            // the special key has no effect.
            if (agrupado)
                SqlConsulta = StringTable.꽼꽿() + sdotodc + WhereArmado + StringTable.꽼꾌();
            else
                SqlConsulta = StringTable.꽼꿕() + SqlOrden + StringTable.꽼꽵() + sdotodc + WhereArmado + StringTable.꽼꾱();

            Context.DB.ImportParameters(cp);
            return Context.Query(SqlConsulta);
        }
        /// <summary>
        /// Same key-to-fragment scheme as the other listings; the special key adds a fragment with
        /// a closing string and also suppresses the default condition piece.
        /// </summary>
        public DataTable ConsultarVentasALiquidar(Dictionary<string, object> cp)
        {
            string WhereArmado = StringTable.꾔();
            // Sentencia principal
            string SqlConsulta;
            var iterator = 0;
            while (iterator < cp.Count())
            {
                string k = cp.ElementAt(iterator).Key;
                if (k == StringTable.꽼꾉())
                    WhereArmado = WhereArmado + StringTable.꽼꿏() + k;
                else if (k == StringTable.꽼꽼())
                    WhereArmado = WhereArmado + StringTable.꽼꾔() + k;
                else if (k == StringTable.꽼꽲())
                    WhereArmado = WhereArmado + StringTable.꽼꾫() + k;
                else if (k == StringTable.꽼꽭())
                    WhereArmado = WhereArmado + StringTable.꽼꿑() + k;
                else if (k == StringTable.꽼꿂())
                    WhereArmado = WhereArmado + StringTable.꽼꿙() + k + StringTable.꽼꾗();
                iterator++;
            }
            string sdotodc;
            sdotodc = StringTable.꿇();
            if (!cp.ContainsKey(StringTable.꽼꿂()))
                sdotodc = StringTable.꽼꽱();

            SqlConsulta = StringTable.꽼꽺() + sdotodc + WhereArmado + StringTable.꽼꾀();

            Context.DB.ImportParameters(cp);
            return Context.Query(SqlConsulta);
        }
        /// <summary>
        /// Collects optional filters, adds a WHERE fragment only for those that were given, clears
        /// all earlier parameters and binds all four values whether used or not, then runs the
        /// query. Dates are passed as formatted strings, not as DateTime values.
        /// </summary>
        public DataTable ConsultarNegociaciones(Dictionary<string, object> cp)
        {
            DataTable Rslt = new DataTable();
            string Where = StringTable.꾔();
            string cli = StringTable.꾔();
            int motivo = 0;
            string fecdesde = StringTable.꾔();
            string fechasta = StringTable.꾔();
            bool primaria, conf;
            primaria = false;
            conf = false;
            foreach (string k in cp.Keys)
            {
                if (k == StringTable.꽼꾝()) cli = cp[k].NNString();
                else if (k == StringTable.꽼꾍()) motivo = cp[k].NNInt32();
                else if (k == StringTable.꽼꽯()) fecdesde = cp[k].NNDateTime().Date.ToString(StringTable.꿆());
                else if (k == StringTable.꽼꽩()) fechasta = cp[k].NNDateTime().Date.ToString(StringTable.꿆());
                else if (k == StringTable.꽼꽧()) primaria = cp[k].NNBoolean();
                else if (k == StringTable.꽼꽥()) conf = cp[k].NNBoolean();
            }
            try
            {
                string SqlConsulta = StringTable.꽼꿎();
                // Where starts with a fixed prefix so every later fragment can be appended with
                // its own connector.
                Where = StringTable.꽼꾅() + Where;
                Where = Where + (!string.IsNullOrEmpty(cli) ? StringTable.꽼꾴() : StringTable.꾔())
                              + (motivo != 0 ? StringTable.꽼꿚() : StringTable.꾔())
                              + (!string.IsNullOrEmpty(fecdesde) ? StringTable.꽼꾺() : StringTable.꾔())
                              + (!string.IsNullOrEmpty(fechasta) ? StringTable.꽼꾙() : StringTable.꾔())
                              + (primaria && !conf ? StringTable.꽼꿡() : StringTable.꾔())
                              + (!primaria & conf ? StringTable.꽼꿠() : StringTable.꾔());
                // Clearing first means parameters left behind by earlier calls on Context.DB
                // cannot mix into this query.
                Context.DB.ClearAllParameters();
                Context.DB.AddParameter(StringTable.꽼꿁(), cli);
                Context.DB.AddParameter(StringTable.꽼꾁(), motivo);
                Context.DB.AddParameter(StringTable.꽼꾕(), fecdesde);
                Context.DB.AddParameter(StringTable.꽼꾥(), fechasta);
                Rslt = Context.Query(SqlConsulta + Where + StringTable.꽼꾿());
            }
            catch (Exception ex)
            {
                throw new Exception(StringTable.꽼꿊(), ex);
            }
            return Rslt;
        }
        /// <summary>
        /// Clears parameters, binds the date range and reads two totals. Both outputs are set to 0
        /// first, so no row or several rows give 0 and 0. Math.Round on decimal rounds to even by
        /// default: 12.345 becomes 12.34 and 12.355 becomes 12.36.
        /// </summary>
        public void ConsultarPerIIBB(DateTime desde, DateTime hasta, ref decimal PerIIBB, ref decimal NetIIBB)
        {
            string SqlC = StringTable.꽼꿟();
            Context.DB.ClearAllParameters();
            Context.DB.AddParameter(StringTable.꽼꿋(), desde);
            Context.DB.AddParameter(StringTable.꽼꾓(), hasta);
            DataTable temp = Context.Query(SqlC);
            PerIIBB = 0;
            NetIIBB = 0;
            if (temp != null && temp.Rows.Count == 1)
            {
                PerIIBB = Math.Round(temp.Rows[0][StringTable.꽼꾳()].NNDecimal(), 2);
                NetIIBB = Math.Round(temp.Rows[0][StringTable.꽼꽣()].NNDecimal(), 2);
            }
        }
        /// <summary>
        /// Does not clear parameters before binding. tipo 0 means no type filter, so the type
        /// fragment and its parameter are added only for a non-zero tipo; SinLiq appends one more
        /// fixed condition.
        /// </summary>
        public DataTable ObtenerPercepciones(DateTime desde, DateTime hasta, int tipo = 0, bool SinLiq = false)
        {
            Context.DB.AddParameter(StringTable.꽼꾃(), desde);
            Context.DB.AddParameter(StringTable.꽼꾸(), hasta);
            string SqlC = StringTable.꽼꾛();
            if (tipo != 0) { SqlC += StringTable.꽼꾰(); Context.DB.AddParameter(StringTable.꽼꾞(), tipo); }
            if (SinLiq) SqlC += StringTable.꽼꽾();
            return Context.Query(SqlC);
        }
        public int ObtenerIDforCUIT(string pszCuit, int tipoCta)
        {
            try
            {
                // The tax id is embedded in the SQL text with apostrophes doubled, and a null id
                // is treated as an empty string.
                string Consulta = StringTable.꽼꾼() + (pszCuit ?? string.Empty).Replace("'", "''") + StringTable.꽼꾡() + tipoCta.ToString();
                // Any exception, including a failed query, is turned into 0, so the caller sees 0
                // both for a failure and for whatever GetNumber returns when nothing matches.
                return Context.GetNumber(Consulta);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        public DataTable ObtenerMotivos()
        {
            try
            {
                // SqlKata query on one table, filtered on a column equal to 1 and ordered; the
                // compiled bindings are imported before running the SQL, and any failure returns
                // null instead of throwing.
                var C = new Query(StringTable.꽼꾇());
                C.Where(StringTable.꽼꽷(), 1).OrderBy(StringTable.꽼꽨());
                SqlResult R = compiler.Compile(C);
                string Sql = R.Sql;
                Context.DB.ImportParameters(R.NamedBindings);
                return Context.Query(Sql);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Created on first access with the current Context; all later calls share this instance
        /// and its loaded fields.
        /// </summary>
        public MOTIVOS_VISITAS Motivo_Visita
        {
            get
            {
                if (mv_ == null) mv_ = new MOTIVOS_VISITAS(Context);

                return mv_;
            }
        }

        /// <summary>
        /// Turns loaded for a previous reason are cleared first so they are not attached to a visit
        /// for the new one; the reason is then loaded by number through Validar.
        /// </summary>
        public void SetMotivo(int nro)
        {
            Turnos_ = null;
            Motivo_Visita.NUMERO_ = nro;
            Motivo_Visita.Validar();
        }

        /// <summary>
        /// A visit needs a document number when the reason's COMPOR_ text contains a given
        /// string-table marker.
        /// </summary>
        public bool EsConDNI()
        {
            return Motivo_Visita.COMPOR_.Contains(StringTable.꽼꾲());
        }
        /// <summary>
        /// Counts rows matching the server date and the current reason, adds 1 and prefixes the
        /// reason's trimmed LETRAS_. Example: with 4 matching rows, Nro is 5 and the code is the
        /// letters followed by 5 formatted with the string-table pattern. Failures become an
        /// exception with a fixed message.
        /// </summary>
        private string GenCodigo()
        {
            try
            {
                var C = new Query(StringTable.꽼꾟());
                C.SelectRaw(StringTable.꽼꾻());
                C.Where(StringTable.꽼꽢(), Context.FechaServer()).Where(StringTable.꽼꿞(), Motivo_Visita.NUMERO_);
                SqlResult R = compiler.Compile(C);
                Context.DB.ImportParameters(R.NamedBindings);
                int Nro = Context.GetNumber(R.Sql) + 1;
                return Motivo_Visita.LETRAS_.Trim() + Nro.ToString(StringTable.꽼꽬());
            }
            catch (Exception)
            {
                throw new Exception(StringTable.꽼꾩());
            }
        }
        /// <summary>
        /// Everything runs inside one transaction: the code is generated once, then either one
        /// visit plus movement per loaded turn or a single visit plus movement is inserted. On any
        /// exception the transaction is rolled back, the error is logged and false is returned.
        /// </summary>
        public bool GrabarNuevaVisita(BEVentas.EEstados_Visitas nroEstadoInicial = BEVentas.EEstados_Visitas.INICIAL_POR_TOTEM, int nroZona = 1)
        {
            try
            {
                Context.InicioTransaccion();
                VISITAS v = new VISITAS(Context)
                {
                    MOTIVO_ = Motivo_Visita.NUMERO_,
                    CODIGO_ = GenCodigo()
                };
                // The first movement records the initial state, the zone, the current user and box
                // 1; this object is reused for every visit created below.
                VISITAS_MOV vm = new VISITAS_MOV(Context)
                {
                    FECHA_ = Context.FechaServer(),
                    HORA_ = Context.HoraServer(),
                    ESTADO_ = (int)nroEstadoInicial,
                    ZONATV_ = nroZona,
                    USUARI_ = Context.Usuario.NUMERO_,
                    NROBOX_ = 1
                };
                // The per-turn path needs both a reason that requires a document number and at
                // least one loaded turn; a reason that requires one but has no turns falls back to
                // a single visit.
                if (EsConDNI() && Turnos_ != null && Turnos_.Rows.Count > 0)
                {
                    foreach (DataRow x in Turnos_.Rows)
                    {
                        // Each turn gets its own visit id and movement id while reusing the same
                        // objects and generated code, so all visits from one call share that code.
                        v.NUMINT_ = Context.Gen_ID(StringTable.꽼꽽());
                        v.Agregar();

                        vm.VISITA_ = v.NUMINT_;
                        vm.NUMINT_ = Context.Gen_ID(StringTable.꽼꾜());
                        vm.Agregar();

                        // The turn is linked to the movement id, not to the visit id.
                        var vxt = new VISITA_X_TURNOS(Context)
                        {
                            VISITA_ = vm.NUMINT_,
                            TURNO_ = x[StringTable.꽼꾬()].NNInt32()
                        };
                        vxt.Agregar();
                    }
                }
                else
                {
                    v.NUMINT_ = Context.Gen_ID(StringTable.꽼꽽());
                    v.Agregar();

                    vm.VISITA_ = v.NUMINT_;
                    vm.NUMINT_ = Context.Gen_ID(StringTable.꽼꾜());
                    vm.Agregar();
                }

                Context.FinTransaccion();
                // Set only after commit; in the per-turn path it holds the visit created for the
                // last turn.
                pUltimaVisita = v.NUMINT_;
                return true;
            }
            catch (Exception ex)
            {
                Context.RollbackTransaccion();
                FuncionesComunes.WriteLog(ex, StringTable.꽼꿉());
                return false;
            }
        }
        public int pUltimaVisita { get; set; }
        public int pIDTurno { get; set; }
        public int pNroBox { get; set; }
        /// <summary>
        /// Inside one transaction: checks the visit does not already have the new state, inserts a
        /// movement, optionally links a turn and sets its consultorio, then writes a log entry. Any
        /// failure rolls back, is logged and returns false.
        /// </summary>
        public bool CambiarEstadoVisita(int idVisita, int nrobox, int nroZona
                                      , BEVentas.EEstados_Visitas NuevoEstado = BEVentas.EEstados_Visitas.LLAMADO_POR_SECRETARIA
                                      , int idTurno = 0, int nroConsultorio = 0)
        {
            bool Rslt = false;
            try
            {
                Context.InicioTransaccion();
                // Uses ContarVisitas with only state and visit filters, so the same state cannot
                // be recorded twice for a visit, whatever box or doctor.
                if (ContarVisitas(0, (int)NuevoEstado, idVisita) > 0) throw new Exception(StringTable.꽼꽤());

                VISITAS_MOV vm = new VISITAS_MOV(Context)
                {
                    VISITA_ = idVisita,
                    FECHA_ = Context.FechaServer(),
                    HORA_ = Context.HoraServer(),
                    ESTADO_ = (int)NuevoEstado,
                    ZONATV_ = nroZona,
                    USUARI_ = Context.Usuario.NUMERO_,
                    NROBOX_ = nrobox
                };
                vm.NUMINT_ = Context.Gen_ID(StringTable.꽼꾜());
                // A false result from Agregar becomes an exception so the catch rolls back; the
                // turn link below is checked the same way.
                if (!vm.Agregar()) throw new Exception(StringTable.꽼꽸());

                if (idTurno != 0)
                {

                    var vxt = new VISITA_X_TURNOS(Context)
                    {
                        VISITA_ = vm.NUMINT_,
                        TURNO_ = idTurno
                    };
                    if (!vxt.Agregar()) throw new Exception(StringTable.꽼꾑());

                    if (nroConsultorio > 0)
                    {
                        // SqlKata AsUpdate sets MedicoGP on the turn's row identified by id; this
                        // happens only when a turn is given and the consultorio number is
                        // positive.
                        var C = new Query(StringTable.꽼꾮()).Where(StringTable.꾦(), idTurno).AsUpdate(new { MedicoGP = nroConsultorio });
                        SqlResult R = compiler.Compile(C);
                        Context.DB.ImportParameters(R.NamedBindings);
                        Context.Execute(R.Sql);
                    }
                }

                // The log text carries the new state number formatted with a string-table pattern;
                // it is written before commit, so it is rolled back with the rest if committing
                // fails.
                Context.GrabarLog(StringTable.꽼꾯() + ((int)NuevoEstado).ToString(StringTable.꽼꽬()), StringTable.꽼꾎());
                Context.FinTransaccion();
                Rslt = true;
            }
            catch (Exception ex)
            {
                Rslt = false;
                Context.RollbackTransaccion();
                FuncionesComunes.WriteLog(ex, StringTable.꽼꽮());
            }
            return Rslt;
        }

        /// <summary>
        /// Counts visits through a chain of left joins, so visits without related rows still count.
        /// Each non-zero argument adds an equality filter and 0 means no filter; note that
        /// nroestado defaults to 2, so a call with no arguments counts only that state.
        /// </summary>
        public int ContarVisitas(int nrobox = 0, int nroestado = 2, int idVisita = 0, int nroMedico = 0)
        {
            var C = new Query(StringTable.꽼꾟());
            C.SelectRaw(StringTable.꽼꾻());
            C.LeftJoin(StringTable.꽼꿐(), StringTable.꽼꾄(), StringTable.꽼꿅(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꾾(), StringTable.꽼꿆(), StringTable.꽼꽪(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꽦(), StringTable.꽼꾶(), StringTable.꽼꿇(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꾠(), StringTable.꽼꿇(), StringTable.꽼꾽(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꾷(), StringTable.꽼꾈(), StringTable.꽼꿓(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꾨(), StringTable.꽼꿖(), StringTable.꽼꾧(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꽴(), StringTable.꽼꾧(), StringTable.꽼꽰(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꾚(), StringTable.꽼꿘(), StringTable.꽼꽶(), StringTable.꽼꽹());
            C.LeftJoin(StringTable.꽼꾵(), StringTable.꽼꾤(), StringTable.꽼꿒(), StringTable.꽼꽹());
            if (nrobox != 0) C.Where(StringTable.꽼꾖(), nrobox);
            if (nroestado != 0) C.Where(StringTable.꽭꿂(), nroestado);
            if (idVisita != 0) C.Where(StringTable.꽭꾉(), idVisita);
            if (nroMedico != 0) C.Where(StringTable.꽼꾧(), nroMedico);
            SqlResult R = compiler.Compile(C);
            string Sql = R.Sql;
            Context.DB.ImportParameters(R.NamedBindings);
            return Context.GetNumber(Sql);
        }

        public DataTable GetTurnos(string nroDNI)
        {
            try
            {
                // Cleared first so that any failure leaves no stale turns for GrabarNuevaVisita;
                // the catch then returns null.
                Turnos_ = null;
                var C = new Query(StringTable.꽼꾾());
                C.Select(StringTable.꽭꽼(), StringTable.꽭꽭(), StringTable.꽭꾢(), StringTable.꽭꽲(), StringTable.꽭꾊(), StringTable.꽭꿏(), StringTable.꽭꾔(), StringTable.꽭꽫(), StringTable.꽭꾒());
                // Inner joins, unlike the left joins used for counting, so only turns with every
                // related row are returned.
                C.Join(StringTable.꽭꽻(), StringTable.꽭꾋(), StringTable.꽭꿑(), StringTable.꽼꽹(), StringTable.꽭꾆());
                C.Join(StringTable.꽼꽦(), StringTable.꽼꾶(), StringTable.꽼꿇(), StringTable.꽼꽹(), StringTable.꽭꾆());
                C.Join(StringTable.꽼꾠(), StringTable.꽼꿇(), StringTable.꽼꾽(), StringTable.꽼꽹(), StringTable.꽭꾆());
                C.Join(StringTable.꽼꾷(), StringTable.꽼꾈(), StringTable.꽼꿓(), StringTable.꽼꽹(), StringTable.꽭꾆());
                C.Join(StringTable.꽼꾨(), StringTable.꽼꿖(), StringTable.꽼꾧(), StringTable.꽼꽹(), StringTable.꽭꾆());
                C.Join(StringTable.꽼꽴(), StringTable.꽼꾧(), StringTable.꽼꽰(), StringTable.꽼꽹(), StringTable.꽭꾆());
                C.Join(StringTable.꽼꾚(), StringTable.꽼꿘(), StringTable.꽼꽶(), StringTable.꽼꽹(), StringTable.꽭꾆());
                C.Join(StringTable.꽼꾵(), StringTable.꽼꾤(), StringTable.꽼꿒(), StringTable.꽼꽹(), StringTable.꽭꾆());
                // Restricted to the server date and two columns equal to 1; the trimmed document
                // number is embedded in a raw condition with apostrophes doubled, and a null
                // nroDNI raises an exception that ends in the null return.
                C.Where(StringTable.꽭꿔(), Context.FechaServer()).Where(StringTable.꽭꾹(), 1).Where(StringTable.꽭꿃(), 1).WhereRaw(StringTable.꽭꽳() + nroDNI.Trim().Replace("'", "''") + StringTable.꾾());
                C.OrderBy(StringTable.꽭꿄());
                SqlResult R = compiler.Compile(C);
                string Sql = R.Sql;
                Context.DB.ImportParameters(R.NamedBindings);
                Turnos_ = Context.Query(Sql);
                return Turnos_;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Two columns from one table with no filter; no error handling, so failures reach the
        /// caller.
        /// </summary>
        public DataTable ObtenerConsultorios()
        {
            var C = new Query(StringTable.꽼꾵());
            C.Select(StringTable.꽭꾐(), StringTable.꽼꿒());
            SqlResult R = compiler.Compile(C);
            string Sql = R.Sql;
            Context.DB.ImportParameters(R.NamedBindings);
            return Context.Query(Sql);
        }
        /// <summary>
        /// Loads the movement by id and, only if it exists, sets SHOWTV_ and saves; an unknown id
        /// does nothing.
        /// </summary>
        public void MarcarVistoEnTV(int numint)
        {
            VISITAS_MOV v = new VISITAS_MOV(Context)
            {
                NUMINT_ = numint
            };
            if (v.Validar()) { v.SHOWTV_ = true; v.Modificar(); }

        }
        /// <summary>
        /// Builds a visit query with left joins and optional filters; with ConTurnos it adds a
        /// UNION with turn rows, then sorts the result in memory with a DataView and returns a
        /// sorted copy. Any failure, including a null query result, returns null.
        /// </summary>
        public DataTable ObtenerVisitas(Dictionary<string, object> filtros, bool ConTurnos = false)
        {
            try
            {
                var C = new Query(StringTable.꽼꾟());
                C.Select(StringTable.꽭꾉(), StringTable.꽭꾀(), StringTable.꽼꽢(), StringTable.꽭꿀(), StringTable.꽭꿈())
                    .SelectRaw(StringTable.꽭꾘())
                    .SelectRaw(StringTable.꽭꾏())
                    .SelectRaw(StringTable.꽭꿍())
                    .Select(StringTable.꽭꾂(), StringTable.꽭꽲(), StringTable.꽭꿜(), StringTable.꽼꿞())
                    .Select(StringTable.꽭꾭(), StringTable.꽭꿛(), StringTable.꽭꾦())
                    .Select(StringTable.꽭꾔(), StringTable.꽭꽫(), StringTable.꽭꾒())
                    .Select(StringTable.꽼꾄())
                    .SelectRaw(StringTable.꽭꿝());
                C.LeftJoin(StringTable.꽼꿐(), StringTable.꽼꾄(), StringTable.꽼꿅(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꾾(), StringTable.꽼꿆(), StringTable.꽼꽪(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꽦(), StringTable.꽼꾶(), StringTable.꽼꿇(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꾠(), StringTable.꽼꿇(), StringTable.꽼꾽(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꾷(), StringTable.꽼꾈(), StringTable.꽼꿓(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꾨(), StringTable.꽼꿖(), StringTable.꽼꾧(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꽴(), StringTable.꽼꾧(), StringTable.꽼꽰(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꾚(), StringTable.꽼꿘(), StringTable.꽼꽶(), StringTable.꽼꽹());
                C.LeftJoin(StringTable.꽼꾵(), StringTable.꽼꾤(), StringTable.꽼꿒(), StringTable.꽼꽹());
                // Date range: each bound is a separate comparison using a string-table operator,
                // so either bound can be given alone.
                if (filtros.ContainsKey(StringTable.꽼꽯())) C.Where(StringTable.꽼꽢(), StringTable.꽭꾣(), filtros[StringTable.꽼꽯()]);
                if (filtros.ContainsKey(StringTable.꽼꽩())) C.Where(StringTable.꽼꽢(), StringTable.꽭꾪(), filtros[StringTable.꽼꽩()]);
                if (filtros.ContainsKey(StringTable.꽭꿗())) C.Where(StringTable.꽭꿌(), filtros[StringTable.꽭꿗()]);
                if (filtros.ContainsKey(StringTable.꽭꽿())) C.Where(StringTable.꽼꿞(), filtros[StringTable.꽭꽿()]);
                if (filtros.ContainsKey(StringTable.꽭꾌())) C.Where(StringTable.꽭꿂(), filtros[StringTable.꽭꾌()]);
                if (filtros.ContainsKey(StringTable.꽭꿕())) C.Where(StringTable.꽭꾉(), filtros[StringTable.꽭꿕()]);
                if (filtros.ContainsKey(StringTable.꽭꽵()) && filtros[StringTable.꽭꽵()].NNBoolean()) C.WhereRaw(StringTable.꽭꾱());
                if (filtros.ContainsKey(StringTable.꽭꾫()) && filtros[StringTable.꽭꾫()].NNBoolean()) C.WhereRaw(StringTable.꽭꿙());
                // When this flag is true the value is read from a different key, which must then
                // also be present; the condition accepts that box or the state value 1.
                if (filtros.ContainsKey(StringTable.꽭꾗()) && filtros[StringTable.꽭꾗()].NNBoolean()) C.Where(q => q.Where(StringTable.꽼꾖(), filtros[StringTable.꽭꾛()].NNInt32()).OrWhere(StringTable.꽭꿂(), 1));
                if (filtros.ContainsKey(StringTable.꽭꽱())) C.Where(StringTable.꽼꽰(), filtros[StringTable.꽭꽱()]);
                SqlResult R;
                string Sql;
                if (ConTurnos)
                {
                    // Second half of the UNION: rows from the turn table with inner joins; its
                    // select list mirrors the visit query position by position, because a UNION
                    // pairs columns by position.
                    var C2 = new Query(StringTable.꽼꾾());
                    C2.Select(StringTable.꽭꾉(), StringTable.꽭꾀(), StringTable.꽭꿔(), StringTable.꽭꿄(), StringTable.꽭꿈())
                      .SelectRaw(StringTable.꽭꾘())
                      .SelectRaw(StringTable.꽭꾏())
                      .SelectRaw(StringTable.꽭꿍())
                      .Select(StringTable.꽭꾂(), StringTable.꽭꽲(), StringTable.꽭꿜(), StringTable.꽼꿞())
                      .Select(StringTable.꽭꾭(), StringTable.꽭꿛(), StringTable.꽭꾦())
                      .Select(StringTable.꽭꾔(), StringTable.꽭꽫(), StringTable.꽭꾒())
                      .Select(StringTable.꽼꾄())
                      .SelectRaw(StringTable.꽭꿝());
                    C2.Join(StringTable.꽼꽦(), StringTable.꽼꾶(), StringTable.꽼꿇(), StringTable.꽼꽹(), StringTable.꽭꾆())
                      .Join(StringTable.꽼꾠(), StringTable.꽼꿇(), StringTable.꽼꾽(), StringTable.꽼꽹(), StringTable.꽭꾆())
                      .Join(StringTable.꽼꾷(), StringTable.꽼꾈(), StringTable.꽼꿓(), StringTable.꽼꽹(), StringTable.꽭꾆())
                      .Join(StringTable.꽼꾨(), StringTable.꽼꿖(), StringTable.꽼꾧(), StringTable.꽼꽹(), StringTable.꽭꾆())
                      .Join(StringTable.꽼꽴(), StringTable.꽼꾧(), StringTable.꽼꽰(), StringTable.꽼꽹(), StringTable.꽭꾆())
                      .Join(StringTable.꽼꾚(), StringTable.꽼꿘(), StringTable.꽼꽶(), StringTable.꽼꽹(), StringTable.꽭꾆())
                      .Join(StringTable.꽼꾵(), StringTable.꽼꾤(), StringTable.꽼꿒(), StringTable.꽼꽹(), StringTable.꽭꾆())
                      .LeftJoin(StringTable.꽼꿐(), StringTable.꽼꽪(), StringTable.꽼꿆(), StringTable.꽼꽹())
                      .LeftJoin(StringTable.꽼꾟(), StringTable.꽼꾄(), StringTable.꽼꿅(), StringTable.꽼꽹());
                    // A fixed raw condition always applies to the turn side, before the optional
                    // filters.
                    C2.WhereRaw(StringTable.꽭꽺());
                    if (filtros.ContainsKey(StringTable.꽼꽯())) C2.Where(StringTable.꽭꿔(), StringTable.꽭꾣(), filtros[StringTable.꽼꽯()]);
                    if (filtros.ContainsKey(StringTable.꽼꽩())) C2.Where(StringTable.꽭꿔(), StringTable.꽭꾪(), filtros[StringTable.꽼꽩()]);
                    // On the turn side each of these filters also accepts rows matching a raw
                    // alternative condition, so turn rows not yet matching the filtered value are
                    // not dropped.
                    if (filtros.ContainsKey(StringTable.꽭꿗())) C2.Where(q => q.Where(StringTable.꽭꿌(), filtros[StringTable.꽭꿗()]).OrWhereRaw(StringTable.꽭꾰()));
                    if (filtros.ContainsKey(StringTable.꽭꽿())) C2.Where(q => q.Where(StringTable.꽼꿞(), filtros[StringTable.꽭꽿()]).OrWhereRaw(StringTable.꽭꾞()));
                    if (filtros.ContainsKey(StringTable.꽭꾌())) C2.Where(q => q.Where(StringTable.꽭꿂(), filtros[StringTable.꽭꾌()]).OrWhereRaw(StringTable.꽭꽾()));
                    if (filtros.ContainsKey(StringTable.꽭꿕())) C2.Where(q => q.Where(StringTable.꽭꾉(), filtros[StringTable.꽭꿕()]).OrWhereRaw(StringTable.꽭꾼()));
                    if (filtros.ContainsKey(StringTable.꽭꽵()) && filtros[StringTable.꽭꽵()].NNBoolean()) C2.WhereRaw(StringTable.꽭꾱());
                    if (filtros.ContainsKey(StringTable.꽭꾫()) && filtros[StringTable.꽭꾫()].NNBoolean()) C2.WhereRaw(StringTable.꽭꿙());
                    if (filtros.ContainsKey(StringTable.꽭꾗()) && filtros[StringTable.꽭꾗()].NNBoolean()) C2.Where(q => q.Where(StringTable.꽼꾖(), filtros[StringTable.꽭꾛()].NNInt32()).OrWhere(StringTable.꽭꿂(), 1));
                    if (filtros.ContainsKey(StringTable.꽭꽱())) C2.Where(StringTable.꽼꽰(), filtros[StringTable.꽭꽱()]);
                    Query Q = C.Union(C2);
                    R = compiler.Compile(Q);
                }
                else
                    R = compiler.Compile(C);
                Sql = R.Sql;
                Context.DB.ImportParameters(R.NamedBindings);
                // Ordering is applied after the query with DataView.Sort, so the combined rows of
                // both UNION halves are sorted together.
                System.Data.DataView DV = Context.Query(Sql).DefaultView;
                DV.Sort = StringTable.꽭꾝();
                return DV.ToTable();
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Consultar los Clientes Mensuales.
        /// </summary>
        /// <param name="cp">Diccionario de parámetros.</param>
        /// <param name="SinIVA">Bool.</param>
        /// <returns>Data Table.</returns>
        public DataTable ConsultarClientesMensuales(
                            Dictionary<string, object> cp,
                            bool SinIVA = false)
        {
            // Known keys add a fragment that refers to a parameter named after the key; the flag
            // key only sets SinCond. Unless SinCond is true a default condition is appended.
            // SinIVA picks one of two column sets, and the whole dictionary is then bound as
            // parameters.
            string WhereArmado = StringTable.꾔();
            bool SinCond = false;
            string SqlConsulta;
            foreach (string k in cp.Keys)
            {
                if (k == StringTable.꽭꾍())
                    WhereArmado = WhereArmado + StringTable.꽭꿎() + k;
                else if (k == StringTable.꽭꽯())
                    WhereArmado = WhereArmado + StringTable.꽭꾅() + k;
                else if (k == StringTable.꽭꽩())
                    WhereArmado = WhereArmado + StringTable.꽭꾴() + k;
                else if (k == StringTable.꽭꽧())
                    WhereArmado = WhereArmado + StringTable.꽭꿚() + k;
                else if (k == StringTable.꽭꽥())
                    SinCond = cp[k].NNBoolean();
            }
            if (!SinCond)
            {
                WhereArmado += StringTable.꽭꾺();
            }
            SqlConsulta = StringTable.꽭꾙();
            if (!SinIVA)
                SqlConsulta += StringTable.꽭꿡();
            else
                SqlConsulta += StringTable.꽭꿠();
            SqlConsulta = SqlConsulta + StringTable.꽭꿁() + WhereArmado + StringTable.꽭꾁();
            Context.DB.ImportParameters(cp);
            return Context.Query(SqlConsulta);
        }
        /// <summary>
        /// Consultar los Artículos Mensuales.
        /// </summary>
        /// <param name="nCli">Int.</param>
        /// <param name="SinIVA">Bool.</param>
        /// <returns>Data Table.</returns>
        public DataTable ConsultarArticulosMensuales(int nCli, bool SinIVA = false)
        {
            // SinIVA picks one of two queries; both take the account bound under the same
            // parameter name as in GetDtos_Clientes.
            string SqlConsulta;
            if (!SinIVA)
                SqlConsulta = StringTable.꽭꾕();
            else
                SqlConsulta = StringTable.꽭꾥();
            Context.DB.AddParameter(StringTable.꾢(), nCli);
            return Context.Query(SqlConsulta);
        }

        /// <summary>
        /// Grabar Artículos Mensuales.
        /// </summary>
        /// <param name="cli">Int.</param>
        /// <param name="dtArt">Data Table.</param>
        /// <returns>String.</returns>
        public string GrabarArticulosMensuales(int cli, DataTable dtArt)
        {
            // Runs a statement for the account and then inserts one row per DataTable row, all in
            // one transaction on Context.DB. Success returns a fixed string-table value; any
            // failure rolls back and returns the exception message, so callers must compare the
            // result with that value.
            string TextoSql = StringTable.꾔();
            try
            {
                Context.DB.InicioTransaccion();

                Context.DB.AddParameter(StringTable.꾢(), cli);
                // Runs before the inserts inside the same transaction, so a failed insert also
                // rolls this statement back.
                Context.DB.Execute(StringTable.꽭꾿());
                // One DETPLANESFAC object is reused for every row, with the account, a default due
                // date and 0 in FACSOL_ fixed; only the fields set in the loop change per row.
                var dp = new DETPLANESFAC(Context)
                {
                    CTACTE_ = cli,
                    FECVEN_ = default(DateTime),
                    FACSOL_ = 0
                };
                foreach (DataRow X in dtArt.Rows)
                {
                    dp.CANTID_ = X[StringTable.꽭꿊()].NNDecimal();
                    dp.CODART_ = X[StringTable.꽭꿟()].NNString();
                    dp.CONCEP_ = X[StringTable.꽭꿋()].NNString();
                    dp.MONTO_ = X[StringTable.꽭꾓()].NNDecimal();
                    dp.PARADO_ = X[StringTable.꽭꾳()].NNInt16();
                    // Agregar fills TextoSql with the statement it ran, and that text goes into
                    // the error message together with the failing concept.
                    if (!dp.Agregar(false, ref TextoSql))
                        throw new Exception(StringTable.꽭꽣() + dp.CONCEP_ + StringTable.꽭꾃() + TextoSql);
                }
                Context.DB.FinTransaccion();
                return StringTable.꽭꾸();
            }
            catch (Exception ex)
            {
                Context.DB.RollbackTransaccion();
                return ex.Message;
            }
        }
    }
}
