/*
 * Central service object for one Entorno: it builds search-dialog descriptors (BuscadorHelper) for
 * many tables, assembles report datasets and their layout types, parses and validates comprobante
 * conversion rules, and runs transactional saves and deletes for talonarios, offers, transports,
 * routes, group membership and permissions. Every database access goes through EN, either as raw
 * SQL via EN.Query, EN.DB.GetNumber and EN.DB.GetString, or through table objects whose Validar,
 * Agregar, Modificar and Eliminar do the row work. Parameters are bound by name on the shared
 * EN.DB before a statement runs, so the bind-then-query order matters, and some methods call
 * ClearAllParameters first to drop bindings left by earlier calls. Write methods open a
 * transaction with InicioTransaccion, commit with FinTransaccion, and on any exception roll back
 * and rethrow. HayErrorEnReglas fills the lReglas and mNiveles fields, which its private helpers
 * then read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using BE_Queries;
using Comunes;
using Dapper;
using SqlKata;
using SqlKata.Compilers;

namespace SylaVel
{
    /// <summary>
    /// One instance is tied to one Entorno; apart from EN, the only state kept between calls is the
    /// rule data left by the last HayErrorEnReglas call, which stays readable after that call
    /// returns.
    /// </summary>
    public class Sistema
    {
        /// <summary>
        /// Environment through which every query, parameter binding, transaction, audit log write
        /// and parameter lookup (EN.PH) in this class passes. The constructor sets it once and no
        /// method checks it for null, so a null environment fails at the first database call.
        /// </summary>
        public Entorno EN;

        /// <summary>
        /// Flat list of the origin→destination rules parsed by the last HayErrorEnReglas call. It
        /// is null until that method first runs, is then created, and on later calls is cleared and
        /// refilled rather than replaced, so a caller holding a reference sees the new contents.
        /// </summary>
        public List<TRegla> lReglas;
        /// <summary>
        /// Rules grouped by chain depth: index 0 holds the rules whose origin is no other rule's
        /// destination, and index i holds the rules reached by following destinations from the
        /// rules at index i-1. HayErrorEnReglas resizes it with Array.Resize on every run, so its
        /// length reflects only the last run.
        /// </summary>
        public List<TRegla>[] mNiveles;

        /// <summary>
        /// SqlKata compiler used only by ConsultarBultos to turn the fluent query into Firebird SQL
        /// text plus a dictionary of named bindings; it holds no per-query state, so one instance
        /// serves every call.
        /// </summary>
        public FirebirdCompiler compiler = new FirebirdCompiler();

        /// <summary>
        /// Only stores the environment; no query runs and no rule data is loaded until a method is
        /// called.
        /// </summary>
        public Sistema(Entorno valEN)
        {

            EN = valEN;
        }

        /// <summary>
        ///obtiene una tabla del sistema
        /// </summary>
        /// <param name="tn">string que contiene el nombre de la tabla </param>
        /// <returns>retorna la tabla del sistema</returns>
        public static Tabla GetTabla(string tn) { return GetTabla(tn, null); }
        /// <summary>
        /// Creates a Tabla by reflection from a type name, passing ENr as the single constructor
        /// argument. Type.GetType with throwOnError true needs a name the runtime can resolve:
        /// namespace-qualified, and assembly-qualified for types outside the calling assembly and
        /// the core library. An unknown name, a missing one-argument constructor, a throwing
        /// constructor or a type that is not a Tabla all end in the catch and give null, so callers
        /// must check for null.
        /// </summary>
        public static Tabla GetTabla(string tn, Entorno ENr)
        {
            try
            {
                // The argument array has exactly one element, so the target type needs a public
                // constructor with one reference-type parameter; when the one-argument overload is
                // used, that argument is null.
                return (Tabla)Activator.CreateInstance(Type.GetType(tn, true), new object[] { ENr });
            }
            catch (Exception)
            {

                // Every exception is swallowed, so a misspelled type name and a constructor that
                // fails look the same to the caller: both return null and the cause is lost.
                return null;
            }
        }
        /// <summary>
        /// Convenience overload that builds the table without an environment by passing null to the
        /// constructor.
        /// </summary>
        public static DataTable GetDataTableTabla(string tn) { return GetDataTableTabla(tn, null); }
        /// <summary>
        /// Same reflection pattern as GetTabla, but the result is cast to DataTable, so it also
        /// accepts DataTable-derived types that are not Tabla. Resolution, construction and cast
        /// failures all return null.
        /// </summary>
        public static DataTable GetDataTableTabla(string tn, Entorno ENr)
        {
            try
            {
                return (DataTable)Activator.CreateInstance(Type.GetType(tn, true), new object[] { ENr });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Obtiene una tabla del sistema 
        /// </summary>
        /// <param name="sTabla">string del nombre de la tabla</param>
        /// <param name="sWhere">clausula where de la consulta</param>
        /// <param name="sOrder">clausula orderby</param>
        /// <param name="Campos">lista de campos a mostrar</param>
        /// <returns>DataTable</returns>
        public DataTable GetTablaDatos(string sTabla, string sWhere = "", string sOrder = "", string Campos = "*")
        {
            // The statement is built by plain concatenation of the arguments, so sTabla, sWhere,
            // sOrder and Campos are inserted as raw SQL text without quoting or parameters.
            try
            {
                // Starts with SELECT <Campos> FROM <sTabla>; with the defaults Campos is "*", so
                // every column is returned.
                string sSQL = StringRes.SQLSELECT + Campos + StringRes.SQLFROM + sTabla;
                // IIf returns object, hence the NNString around it. An empty or null sWhere
                // contributes SQLEMPTY instead of a WHERE clause. Example: sTabla "CLIENTES" and
                // sWhere "NUMERO=5" give SQLSELECT + "*" + SQLFROM + "CLIENTES" + SQLWHERE +
                // "NUMERO=5".
                sSQL += FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sWhere), StringRes.SQLWHERE + sWhere, StringRes.SQLEMPTY));
                // The ordering clause is appended after the filter, so the clauses come out in the
                // order SQL requires; an empty sOrder adds SQLEMPTY.
                sSQL += FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sOrder), StringRes.SQLORDERBY + sOrder, StringRes.SQLEMPTY));
                // Runs through EN.Query with whatever parameters the environment already holds;
                // nothing is cleared before this call.
                return EN.Query(sSQL);
            }
            catch (Exception)
            {
                // Null covers every failure, from a bad table name to a syntax error in sWhere, so
                // the caller cannot tell an error from any other null result.
                return null;
            }
        }

        /// <summary>
        /// Obtiene las tablas del sistema
        /// </summary>
        /// <param name="sTabla">cuál tabla</param>
        /// <param name="sWhere">filtro</param>
        /// <returns>DataTable</returns>
        public DataTable GetTablas(string sTabla, string sWhere = "")
        {
            // sTabla is a selector here, not a table name: it must equal one of the constants _V,
            // _G, _C or _T, each mapped to its own fixed statement.
            if (sTabla == StringRes._V)
            {
                // The _V statement takes no filter; sWhere is ignored in this branch.
                string salida = StringRes.SQL_v;
                return EN.Query(salida);
            }
            else if (sTabla == StringRes._G)
            {
                // The _G, _C and _T branches share one shape: a base statement, an optional filter
                // introduced by its own *_whr prefix, and for _G and _C a closing *_ord suffix.
                string salida = StringRes.SQL_g;
                // The filter goes between the base statement and its ordering suffix, so SQL_g_whr
                // opens the WHERE part and SQL_g_ord must stay last. An empty sWhere leaves only
                // base and suffix.
                if (!string.IsNullOrEmpty(sWhere))
                    salida += StringRes.SQL_g_whr + sWhere;
                salida += StringRes.SQL_g_ord;
                return EN.Query(salida);
            }
            else if (sTabla == StringRes._C)
            {
                // Same pattern as _G, using the SQL_c constants for the base statement, the WHERE
                // prefix and the ordering suffix.
                string salida = StringRes.SQL_c;
                if (!string.IsNullOrEmpty(sWhere))
                    salida += StringRes.SQL_c_whr + sWhere;
                salida += StringRes.SQL_c_ord;
                return EN.Query(salida);
            }
            else if (sTabla == StringRes._T)
            {
                // The _T branch appends the optional filter but has no ordering suffix, so its
                // rows come back in the database's natural order.
                string salida = StringRes.SQL_t;
                if (!string.IsNullOrEmpty(sWhere))
                    salida += StringRes.SQL_t_whr + sWhere;
                return EN.Query(salida);
            }
            else
            {
                // Any other selector returns null without touching the database.
                return null;
            }
        }

        /// <summary>
        /// obtiene los registrois  de la tabla sTabla del sistema
        /// </summary>
        /// <param name="sTabla">tabla</param>
        /// <param name="sWhere">condicion where</param>
        /// <returns>int con la cantidad de registros</returns>
        public int GetCountTabla(string sTabla, string sWhere = "")
        {
            // Reuses SQL_g_whr as the WHERE prefix for an arbitrary table, so the count query
            // depends on that constant staying a plain WHERE opener. With sWhere empty it counts
            // every row of sTabla.
            string sSQL = StringRes.SQLSELECTCOUNT + sTabla + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sWhere), StringRes.SQL_g_whr + sWhere, StringRes.SQLEMPTY));
            // The scalar from the count statement is returned as an int; there is no try/catch
            // here, so database errors reach the caller.
            return EN.GetNumber(sSQL);
        }

        /// <summary>
        /// Obtiene el dataset de un CUBO a través de filtros. Los filtros son los parámetros a setear, usando el nombre del parámetro como KEY del diccionario y su valor como items[key]
        /// </summary>
        /// <param name="filtros"></param>
        /// <returns></returns>
        public DataSet GetDataCUBO(Dictionary<string, object> filtros)
        {
            // The DataSet gets its name up front; on success it holds exactly one table, the cube
            // result.
            DataSet ds = new DataSet() { DataSetName = StringRes.CUBO };
            // filtros must contain the CUBOS_x_NOMBRE key: the dictionary indexer throws
            // KeyNotFoundException otherwise, and a null dictionary throws before any query. When
            // Setear succeeds, EN.PH exposes the MEMO1_ and DESCRI_ values used below; when it
            // fails, the method returns null.
            if (EN.PH.Setear(FuncionesComunes.NNString(filtros[StringRes.CUBOS_x_NOMBRE])))
            {
                // The cube's SQL text is stored in MEMO1_; every occurrence of CUBO_CSS is
                // rewritten to the SENTENCE_FORM placeholder before the statement runs.
                string sql = EN.PH.MEMO1_.Replace(StringRes.CUBO_CSS, StringRes.SENTENCE_FORM);
                // Only the CC_ASI and CC_FECHA keys become parameters; the cube-name key and any
                // other entry match no case and are skipped.
                foreach (string key in filtros.Keys)
                {
                    switch (key)
                    {
                        case var _ when key == StringRes.CC_ASI:
                            EN.DB.AddParameter(StringRes.SENTENCE_CC_ASI, filtros[key]);
                            break;
                        case var _ when key == StringRes.CC_FECHA:
                            EN.DB.AddParameter(StringRes.SENTENCE_CC_FECHA, filtros[key]);
                            break;
                    }
                }
                // Runs the rewritten cube SQL with whatever parameters EN.DB holds at this point,
                // including any left from earlier calls, since nothing is cleared here.
                DataTable dt = EN.Query(sql);
                // The result table is named after the cube's DESCRI_, so consumers find it by
                // description rather than by a fixed name.
                dt.TableName = EN.PH.DESCRI_;
                ds.Tables.Add(dt);
                return ds;
            }
            return null;
        }

        /// <summary>
        /// Same cube lookup and placeholder rewrite as GetDataCUBO, but the SQL runs through Dapper
        /// on EN.DB.connection with its own DynamicParameters, so bindings left on EN.DB play no
        /// part. Returns Dapper's dynamic rows as a List&lt;object&gt;, or null when the cube is
        /// not found; a missing CUBOS_x_NOMBRE key throws as in GetDataCUBO.
        /// </summary>
        public List<Object> GetDataCUBO2(Dictionary<string, object> filtros)
        {
            List<Object> result = new List<Object>();
            if (EN.PH.Setear(FuncionesComunes.NNString(filtros[StringRes.CUBOS_x_NOMBRE])))
            {
                string sql = EN.PH.MEMO1_.Replace(StringRes.CUBO_CSS, StringRes.SENTENCE_FORM);
                // A fresh parameter bag for each call; only the two recognised keys are added to
                // it, under the same names GetDataCUBO uses.
                var parameters = new DynamicParameters();
                foreach (string key in filtros.Keys)
                {
                    switch (key)
                    {
                        case var _ when key == StringRes.CC_ASI:
                            parameters.Add(StringRes.SENTENCE_CC_ASI, filtros[key]);
                            break;
                        case var _ when key == StringRes.CC_FECHA:
                            parameters.Add(StringRes.SENTENCE_CC_FECHA, filtros[key]);
                            break;
                    }
                }
                // SqlMapper.Query without a type argument returns dynamic rows, each exposing the
                // result columns by name; Dapper opens the connection itself if it is closed and
                // buffers the results by default.
                var listcubo = SqlMapper.Query(EN.DB.connection, sql, parameters);
                // ToList materialises the rows into the result, replacing the empty list created
                // at the top.
                result = listcubo.ToList();
                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns a preconfigured search descriptor for a known sTabla key and falls back to
        /// GetBuscadorHelperXTabla for any other value. Each case builds the grid columns (name,
        /// type from a type-name string, WIDTH in ExtendedProperties, caption), the SQLSelect, an
        /// optional fixed WHERE, the dialog width Ancho_, the visible field CampoAMostrar and
        /// MuestraPK_. When Filtros is given, most cases write key + SQLIGUAL + value into
        /// SQLWhereFijo, and a few keys get list or fragment handling. The cases use pattern
        /// guards, so each comparison against a StringRes value happens at run time and the first
        /// equal case wins.
        /// </summary>
        public BuscadorHelper GetBuscadorHelper(string sTabla, Dictionary<string, object> Filtros = null)
        {
            switch (sTabla)
            {
                // NOTASCRE: two columns, NUMERO as integer and LETRA as string, with LETRA as the
                // visible field and the key column hidden.
                case var _ when sTabla == StringRes.NOTASCRE:
                    BuscadorHelper ph = new BuscadorHelper(EN) // usamos como variable a ph, basados en los antiguos PROCESADORES, asi se entiende mas o menos
                    {
                        CampoPK = StringRes.NOTASCRE_PK,
                        Campos_ = new List<DataColumn>(),
                    };

                    // Columns are addressed by index right after being added, so every index in
                    // the following lines must match the order of the Add calls; inserting a
                    // column shifts all later indices.
                    ph.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.INTEGER)));
                    // WIDTH is stored in the column's ExtendedProperties hashtable; adding the
                    // same key twice to a Hashtable throws ArgumentException, so each column gets
                    // its width exactly once.
                    ph.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 20);
                    ph.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 80);
                    ph.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;
                    ph.SQLSelect = StringRes.NOTASCRE_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    // Dialog width for this case; the two column widths (20 and 80) are set
                    // separately per column.
                    ph.Ancho_ = 500;
                    ph.CampoAMostrar = StringRes.LETRA;
                    ph.MuestraPK_ = false;

                    // Filter values are pasted into the SQL text, not bound as parameters;
                    // NNString turns each object value into text before it is joined.
                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            // The key is written as-is as the left-hand column name, so callers
                            // must pass a valid column name for the select being filtered.
                            ph.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }

                    return ph;
                // FACTURA: four columns, internal key FACTURA_PK as integer, LETRA, the printed
                // NUMERO and CLIENTE, with NUMERO as the visible field and the key hidden.
                case var _ when sTabla == StringRes.FACTURA:
                    BuscadorHelper ph1 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    // The first column is the primary key FACTURA_PK but is captioned with the
                    // number header, while the third column holds the printed NUMERO.
                    ph1.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph1.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph1.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph1.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph1.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph1.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph1.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph1.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph1.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph1.Campos_.Add(new DataColumn(StringRes.CLIENTE, Type.GetType(StringRes.STRING)));
                    ph1.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph1.Campos_[3].Caption = StringRes.CLIENTE_Cabecera_Columna;

                    ph1.SQLSelect = StringRes.FACTURA_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    // Dialog width for the four-column grid whose widths are 15, 10, 30 and 45.
                    ph1.Ancho_ = 500;
                    ph1.CampoAMostrar = StringRes.NUMERO;
                    ph1.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            // The LETRA key gets list handling: its value holds several letters,
                            // pulled out one at a time with ExtractValor and turned into a quoted
                            // list.
                            if (key == StringRes.LETRA)
                            {
                                string strTemp = FuncionesComunes.NNString(Filtros[key]);
                                string escuela = StringRes.EMPTY;
                                // ExtractValor takes the next piece from strTemp by reference, so
                                // the loop ends once the string is consumed; a null or empty value
                                // skips the loop and leaves escuela empty.
                                while (!string.IsNullOrEmpty(strTemp))
                                {
                                    // Each letter is added as SQLIN + value + SQLCOMMA, with
                                    // single quotes doubled so a quote inside a value stays within
                                    // the SQL string literal.
                                    escuela += StringRes.SQLIN + FuncionesComunes.NNString(FuncionesComunes.ExtractValor(ref strTemp)).Replace("'", "''") + StringRes.SQLCOMMA;
                                }
                                // Removes the last three characters of the built list, which the
                                // loop leaves after the final value, so the list ends on a value.
                                escuela = FuncionesComunes.Left(escuela, FuncionesComunes.Len(escuela) - 3);
                                // For FACTURA the list text becomes the whole fixed WHERE, with no
                                // column name or wrapper added here.
                                ph1.SQLWhereFijo = escuela;
                            }
                            else
                            {
                                // Any other key produces a plain equality on that column with the
                                // raw value.
                                ph1.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                            }
                        }
                    }
                    return ph1;
                // REMITO uses the same four columns and widths as FACTURA, but its own select,
                // REMITO_SQLSELECT, and a different wrapper for the letter list.
                case var _ when sTabla == StringRes.REMITO:
                    BuscadorHelper ph2 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph2.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph2.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph2.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph2.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph2.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph2.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph2.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph2.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph2.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph2.Campos_.Add(new DataColumn(StringRes.CLIENTE, Type.GetType(StringRes.STRING)));
                    ph2.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph2.Campos_[3].Caption = StringRes.CLIENTE_Cabecera_Columna;

                    // No default fixed WHERE is set for REMITO; the only filter comes from
                    // Filtros.
                    ph2.SQLSelect = StringRes.REMITO_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    ph2.Ancho_ = 500;
                    ph2.CampoAMostrar = StringRes.NUMERO;
                    ph2.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            if (key == StringRes.LETRA)
                            {
                                string strTemp = FuncionesComunes.NNString(Filtros[key]);
                                string escuela = StringRes.EMPTY;
                                while (!string.IsNullOrEmpty(strTemp))
                                {
                                    // Same quoted-list construction as the FACTURA case, with
                                    // single quotes doubled in each value.
                                    escuela += StringRes.SQLIN + FuncionesComunes.NNString(FuncionesComunes.ExtractValor(ref strTemp)).Replace("'", "''") + StringRes.SQLCOMMA;
                                }
                                escuela = FuncionesComunes.Left(escuela, FuncionesComunes.Len(escuela) - 3);
                                // Unlike the FACTURA case, the letter list is wrapped between
                                // WHERE_F_TIPCOM_IN and SQLCP and then prefixed with SQLRR_SQLFT,
                                // so the fixed filter carries both the wrapper conditions and the
                                // letter list.
                                escuela = StringRes.WHERE_F_TIPCOM_IN + escuela + StringRes.SQLCP;
                                ph2.SQLWhereFijo = StringRes.SQLRR_SQLFT + escuela;
                            }
                            else
                            {
                                // Non-LETRA keys give a plain key + SQLIGUAL + value equality,
                                // exactly as in the other cases.
                                ph2.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                            }
                        }
                    }
                    return ph2;

                // PREFACTURA reuses the REMITO_SQLSELECT statement and the FACTURA column layout,
                // and starts with REMITO_SQLWHERE as its default fixed filter.
                case var _ when sTabla == StringRes.PREFACTURA:
                    BuscadorHelper ph3 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph3.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph3.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph3.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph3.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph3.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph3.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph3.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph3.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph3.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph3.Campos_.Add(new DataColumn(StringRes.CLIENTE, Type.GetType(StringRes.STRING)));
                    ph3.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph3.Campos_[3].Caption = StringRes.CLIENTE_Cabecera_Columna;

                    ph3.SQLSelect = StringRes.REMITO_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    // Default fixed filter for this case; the Filtros loop below assigns
                    // SQLWhereFijo, so when any filter key is passed this default is replaced
                    // rather than extended.
                    ph3.SQLWhereFijo = StringRes.REMITO_SQLWHERE;
                    ph3.Ancho_ = 500;
                    ph3.CampoAMostrar = StringRes.NUMERO;
                    ph3.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            // Plain equality per key, assigned to SQLWhereFijo in the same way as
                            // in the cases above.
                            ph3.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph3;
                // PRESUPUESTO shares the REMITO_SQLSELECT statement and the four-column layout; it
                // differs from PREFACTURA only in its default filter, PRESUPUESTO_SQLWHERE.
                case var _ when sTabla == StringRes.PRESUPUESTO:
                    BuscadorHelper ph4 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph4.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph4.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph4.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph4.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph4.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph4.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph4.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph4.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph4.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph4.Campos_.Add(new DataColumn(StringRes.CLIENTE, Type.GetType(StringRes.STRING)));
                    ph4.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph4.Campos_[3].Caption = StringRes.CLIENTE_Cabecera_Columna;

                    ph4.SQLSelect = StringRes.REMITO_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    // Default filter for this case; as in PREFACTURA, a filter key assigns a new
                    // SQLWhereFijo in its place.
                    ph4.SQLWhereFijo = StringRes.PRESUPUESTO_SQLWHERE;
                    ph4.Ancho_ = 500;
                    ph4.CampoAMostrar = StringRes.NUMERO;
                    ph4.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            ph4.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph4;


                // COMPRORDEN uses COMPROBAN_SQLSELECT with COMPROBAN_SQLWHERE as its default
                // filter and the same four columns as FACTURA.
                case var _ when sTabla == StringRes.COMPRORDEN:
                    BuscadorHelper ph5 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph5.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph5.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph5.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph5.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph5.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph5.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph5.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph5.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph5.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph5.Campos_.Add(new DataColumn(StringRes.CLIENTE, Type.GetType(StringRes.STRING)));
                    ph5.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph5.Campos_[3].Caption = StringRes.CLIENTE_Cabecera_Columna;

                    // COMPRORDEN, COMPROVENTA and EJERCICIOS all start from COMPROBAN_SQLSELECT;
                    // only the default filters differ.
                    ph5.SQLSelect = StringRes.COMPROBAN_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    ph5.SQLWhereFijo = StringRes.COMPROBAN_SQLWHERE;
                    ph5.Ancho_ = 500;
                    ph5.CampoAMostrar = StringRes.NUMERO;
                    ph5.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            ph5.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph5;

                // COMPROVENTA: same select and column layout as COMPRORDEN, with
                // COMPROVENTA_SQLWHERE as its default filter.
                case var _ when sTabla == StringRes.COMPROVENTA:
                    BuscadorHelper ph6 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph6.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph6.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph6.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph6.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph6.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph6.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph6.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph6.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph6.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph6.Campos_.Add(new DataColumn(StringRes.CLIENTE, Type.GetType(StringRes.STRING)));
                    ph6.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph6.Campos_[3].Caption = StringRes.CLIENTE_Cabecera_Columna;

                    ph6.SQLSelect = StringRes.COMPROBAN_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    ph6.SQLWhereFijo = StringRes.COMPROVENTA_SQLWHERE;
                    ph6.Ancho_ = 500;
                    ph6.CampoAMostrar = StringRes.NUMERO;
                    ph6.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            ph6.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph6;

                // COMPROVENT2 switches to the narrower COMPRO2 layout: FACTURA_PK (captioned with
                // the date header), LETRA, NUMERO and DETALLE, widths 10, 6, 15 and 25, and
                // COMPROVENT2_SQLWHERE as default filter.
                case var _ when sTabla == StringRes.COMPROVENT2:
                    BuscadorHelper ph7 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph7.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph7.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph7.Campos_[0].Caption = StringRes.FECHA_Cabecera_Columna;

                    ph7.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph7.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 6);
                    ph7.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph7.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph7.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph7.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph7.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph7.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 25);
                    ph7.Campos_[3].Caption = StringRes.DETALLE_Cabecera_Columna;
                    // COMPRO2_SQLSELECT feeds this layout and the next five cases, which differ
                    // only in their fixed filters.
                    ph7.SQLSelect = StringRes.COMPRO2_SQLSELECT;
                    ph7.SQLWhereFijo = StringRes.COMPROVENT2_SQLWHERE;

                    ph7.Ancho_ = 500;
                    ph7.CampoAMostrar = StringRes.NUMERO;
                    ph7.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {

                            ph7.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph7;

                // COMPROCOMPRA: COMPRO2 layout and select, with COMPRO2C_SQLWHERE as its default
                // filter.
                case var _ when sTabla == StringRes.COMPROCOMPRA:
                    BuscadorHelper ph8 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph8.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph8.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph8.Campos_[0].Caption = StringRes.FECHA_Cabecera_Columna;

                    ph8.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph8.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 6);
                    ph8.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph8.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph8.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph8.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph8.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph8.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 25);
                    ph8.Campos_[3].Caption = StringRes.DETALLE_Cabecera_Columna;
                    ph8.SQLSelect = StringRes.COMPRO2_SQLSELECT;
                    ph8.SQLWhereFijo = StringRes.COMPRO2C_SQLWHERE;

                    ph8.Ancho_ = 500;
                    ph8.CampoAMostrar = StringRes.NUMERO;
                    ph8.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {

                            ph8.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph8;

                // The CUENTAS case here builds a document-style grid with COMPRO2_SQLSELECT and no
                // default filter; the account search with account columns comes from
                // GetBusHelperCuentas instead.
                case var _ when sTabla == StringRes.CUENTAS:
                    BuscadorHelper ph9 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph9.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph9.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph9.Campos_[0].Caption = StringRes.FECHA_Cabecera_Columna;

                    ph9.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph9.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 6);
                    ph9.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph9.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph9.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph9.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph9.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph9.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 25);
                    ph9.Campos_[3].Caption = StringRes.DETALLE_Cabecera_Columna;
                    ph9.SQLSelect = StringRes.COMPRO2_SQLSELECT;

                    ph9.Ancho_ = 500;
                    ph9.CampoAMostrar = StringRes.NUMERO;
                    ph9.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {

                            ph9.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph9;

                // COMPROCONTROL: COMPRO2 layout and select, with COMPROCONTROL_SQLWHERE as its
                // default filter.
                case var _ when sTabla == StringRes.COMPROCONTROL:
                    BuscadorHelper ph10 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph10.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph10.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph10.Campos_[0].Caption = StringRes.FECHA_Cabecera_Columna;

                    ph10.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph10.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 6);
                    ph10.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph10.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph10.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph10.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph10.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph10.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 25);
                    ph10.Campos_[3].Caption = StringRes.DETALLE_Cabecera_Columna;
                    ph10.SQLSelect = StringRes.COMPRO2_SQLSELECT;
                    ph10.SQLWhereFijo = StringRes.COMPROCONTROL_SQLWHERE;

                    ph10.Ancho_ = 500;
                    ph10.CampoAMostrar = StringRes.NUMERO;
                    ph10.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            ph10.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph10;

                // COMPROCORTE gathers its filters first because they are inserted inside the fixed
                // WHERE rather than replacing it.
                case var _ when sTabla == StringRes.COMPROCORTE:

                    string strFiltros = StringRes.EMPTY;
                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            // Only BUS_CORTE_ASI and BUS_CORTE_FECHA are recognised; each appends
                            // its own AND fragment followed by the raw value, and any other key is
                            // ignored.
                            switch (key)
                            {
                                case var _ when key == StringRes.BUS_CORTE_ASI:
                                        strFiltros += StringRes.BUS_CORTE_AND_ASI + FuncionesComunes.NNString(Filtros[key]);
                                    break;
                                case var _ when key == StringRes.BUS_CORTE_FECHA:
                                    strFiltros += StringRes.BUS_CORTE_AND_FECHA + FuncionesComunes.NNString(Filtros[key]);
                                    break;
                            }
                        }
                    }

                    BuscadorHelper ph11 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph11.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph11.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph11.Campos_[0].Caption = StringRes.FECHA_Cabecera_Columna;

                    ph11.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph11.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 6);
                    ph11.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph11.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph11.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph11.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph11.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph11.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 25);
                    ph11.Campos_[3].Caption = StringRes.DETALLE_Cabecera_Columna;
                    ph11.SQLSelect = StringRes.COMPRO2_SQLSELECT;
                    // The gathered fragments sit between COMPROCORTE_SQLWHERE and BUS_CORTE_CP;
                    // with no filters strFiltros is empty and the two constants are joined
                    // directly. Example: only the ASI key with 12 gives COMPROCORTE_SQLWHERE +
                    // BUS_CORTE_AND_ASI + "12" + BUS_CORTE_CP.
                    ph11.SQLWhereFijo = StringRes.COMPROCORTE_SQLWHERE + strFiltros + StringRes.BUS_CORTE_CP;

                    ph11.Ancho_ = 500;
                    ph11.CampoAMostrar = StringRes.NUMERO;
                    ph11.MuestraPK_ = false;
                    // No Filtros loop follows, so the assembled filter is returned exactly as
                    // built.
                    return ph11;
                // BUSCADOR_NEW1: same grid and base filter as COMPROCORTE, but without the
                // inserted fragments and without the closing BUS_CORTE_CP.
                case var _ when sTabla == StringRes.BUSCADOR_NEW1:
                    BuscadorHelper ph12 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph12.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph12.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph12.Campos_[0].Caption = StringRes.FECHA_Cabecera_Columna;

                    ph12.Campos_.Add(new DataColumn(StringRes.LETRA, Type.GetType(StringRes.STRING)));
                    ph12.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 6);
                    ph12.Campos_[1].Caption = StringRes.LETRA_Cabecera_Columna;

                    ph12.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph12.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph12.Campos_[2].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph12.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph12.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 25);
                    ph12.Campos_[3].Caption = StringRes.DETALLE_Cabecera_Columna;
                    ph12.SQLSelect = StringRes.COMPRO2_SQLSELECT;
                    ph12.SQLWhereFijo = StringRes.COMPROCORTE_SQLWHERE;

                    ph12.Ancho_ = 500;
                    ph12.CampoAMostrar = StringRes.NUMERO;
                    ph12.MuestraPK_ = false;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {

                            // A filter key here assigns a plain equality and replaces
                            // COMPROCORTE_SQLWHERE set above.
                            ph12.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph12;

                // EJERCICIOS concatenates two select fragments, COMPROBAN_SQLSELECT and then
                // EJERCICIOS_SQLSELECT, and never reads Filtros.
                case var _ when sTabla == StringRes.EJERCICIOS:
                    BuscadorHelper ph13 = new BuscadorHelper(EN)
                    {
                        CampoPK = StringRes.FACTURA_PK,
                        Campos_ = new List<DataColumn>(),
                    };
                    ph13.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
                    ph13.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph13.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    // Start and end dates are declared as string columns; the type name only
                    // describes the grid column.
                    ph13.Campos_.Add(new DataColumn(StringRes.FECHA_INICIO, Type.GetType(StringRes.STRING)));
                    ph13.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph13.Campos_[1].Caption = StringRes.FECHA_INICIO_Cabecera_Columna;

                    ph13.Campos_.Add(new DataColumn(StringRes.FECHA_FIN, Type.GetType(StringRes.STRING)));
                    ph13.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph13.Campos_[2].Caption = StringRes.FECHA_FIN_Cabecera_Columna;

                    ph13.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph13.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph13.Campos_[3].Caption = StringRes.DETALLE_Cabecera_Columna;
                    ph13.SQLSelect = StringRes.COMPROBAN_SQLSELECT + StringRes.EJERCICIOS_SQLSELECT;
                    ph13.SQLWhereFijo = StringRes.EJERCICIOS_SQLWHERE;
                    ph13.Ancho_ = 500;
                    ph13.CampoAMostrar = StringRes.NUMERO;
                    ph13.MuestraPK_ = false;
                    return ph13;

                // CLIENTESXLOCAL: the key refers to NUMERO, while the first grid column is CLIENTE
                // typed as integer, followed by NOMBRE, DETALLE and FANTASIA.
                case var _ when sTabla == StringRes.CLIENTESXLOCAL:
                    BuscadorHelper ph14 = new BuscadorHelper(EN);
                    ph14.CampoPK = StringRes.NUMERO; // A donde hace referencia el campo PK (el buscador no le da valor)
                    ph14.Campos_ = new List<DataColumn>();
                    ph14.Campos_.Add(new DataColumn(StringRes.CLIENTE, Type.GetType(StringRes.INTEGER)));
                    ph14.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 15); // El ancho que utilizará
                    ph14.Campos_[0].Caption = StringRes.CLIENTE_Cabecera_Columna; // El texto a mostrar en la pantalla del buscador
                    ph14.Campos_.Add(new DataColumn(StringRes.NOMBRE, Type.GetType(StringRes.STRING)));
                    ph14.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph14.Campos_[1].Caption = StringRes.NOMBRE_Cabecera_Columna;
                    ph14.Campos_.Add(new DataColumn(StringRes.DETALLE, Type.GetType(StringRes.STRING)));
                    ph14.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph14.Campos_[2].Caption = StringRes.DETALLE_Cabecera_Columna;
                    ph14.Campos_.Add(new DataColumn(StringRes.FANTASIA, Type.GetType(StringRes.STRING)));
                    ph14.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph14.Campos_[3].Caption = StringRes.FANTASIA_Cabecera_Columna;

                    ph14.SQLSelect = StringRes.CLIENTESXLOCAL_SQLSELECT; // sentencia de armado del que va a ser el último campo del data table
                    ph14.Ancho_ = 500; // El ancho que tendrá el buscador en la pantalla - tiene que estar sumado de los anchos de campos de arriba.
                    ph14.CampoAMostrar = StringRes.CLIENTE; // cuál de todos los campos va a ser mostrado en el textbox visible
                    ph14.MuestraPK_ = false; // si muestra la PK en un textbox al lado del pk_ visible. 

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            // Plain equality filter per key, assigned to SQLWhereFijo as in the
                            // other cases.
                            ph14.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }
                    return ph14;
                // PROVXLOCAL uses literal column names and captions for the first three columns
                // instead of StringRes values, and NOMBRE as the visible field.
                case var _ when sTabla == StringRes.PROVXLOCAL:
                    BuscadorHelper ph15 = new BuscadorHelper(EN);
                    ph15.CampoPK = "NUMERO"; // A donde hace referencia el campo PK (el buscador no le da valor)
                    ph15.Campos_ = new List<DataColumn>();
                    ph15.Campos_.Add(new DataColumn("NUMERO", Type.GetType(StringRes.INTEGER)));
                    ph15.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10); // El ancho que utilizará
                    ph15.Campos_[0].Caption = "Prov."; // El texto a mostrar en la pantalla del buscador
                    ph15.Campos_.Add(new DataColumn("NOMBRE", Type.GetType(StringRes.STRING)));
                    ph15.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph15.Campos_[1].Caption = "Nombre";
                    ph15.Campos_.Add(new DataColumn("CUIT", Type.GetType(StringRes.STRING)));
                    ph15.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph15.Campos_[2].Caption = StringRes.LETRA_Cabecera_Columna;
                    ph15.Campos_.Add(new DataColumn(StringRes.FANTASIA, Type.GetType(StringRes.STRING)));
                    ph15.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 45);
                    ph15.Campos_[3].Caption = StringRes.FANTASIA_Cabecera_Columna;
                    // The select joins PROVEEDORES to PROVEXLOC on the supplier number, so only
                    // suppliers with at least one PROVEXLOC row are listed; the text ends in a
                    // semicolon and whitespace.
                    ph15.SQLSelect = "SELECT P.NUMERO,P.NOMBRE,P.CUIT,P.FANTASIA FROM PROVEEDORES P INNER JOIN PROVEXLOC PL ON  (P.NUMERO =PL.PROVEE) ;\r\n\t\t         \r\n\t\t        "; // sentencia de armado del que va a ser el último campo del data table
                    ph15.Ancho_ = 500; // El ancho que tendrá el buscador en la pantalla - tiene que estar sumado de los anchos de campos de arriba.
                    ph15.CampoAMostrar = StringRes.NOMBRE; // cuál de todos los campos va a ser mostrado en el textbox visible
                    ph15.MuestraPK_ = false; // si muestra la PK en un textbox al lado del pk_ visible.

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            switch (key)
                            {
                                // The PROVEE value may hold several supplier numbers; they become
                                // an OR list on PL.PROVEE instead of a single equality.
                                case "PROVEE":
                                    string marr = FuncionesComunes.NNString(Filtros[key]);
                                    string cp = " PL.PROVEE=";
                                    // do/while runs the body at least once, so even an empty value
                                    // produces one " PL.PROVEE=" term before the loop ends.
                                    do
                                    {
                                        // ExtractValor shortens marr by reference on each pass,
                                        // and each value is followed by the literal " OR
                                        // PL.PROVEE=".
                                        cp += FuncionesComunes.ExtractValor(ref marr) + " OR PL.PROVEE=";
                                    }
                                    while (!string.IsNullOrEmpty(marr));

                                    // Trimming 14 characters removes exactly the trailing " OR
                                    // PL.PROVEE=" literal. Example: values 5 and 7 give "
                                    // PL.PROVEE=5 OR PL.PROVEE=7 OR PL.PROVEE=", trimmed to "
                                    // PL.PROVEE=5 OR PL.PROVEE=7" and wrapped as " ( PL.PROVEE=5
                                    // OR PL.PROVEE=7)".
                                    cp = " (" + FuncionesComunes.Left(cp, FuncionesComunes.Len(cp) - 14) + ")";
                                    // Starts with " AND", so the text reads as a continuation of a
                                    // condition that precedes it rather than a standalone filter.
                                    ph15.SQLWhereFijo = " AND" + cp;
                                    break;
                                default:
                                    // Any other key gets a plain equality, assigned to
                                    // SQLWhereFijo like the PROVEE branch.
                                    ph15.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                                    break;
                            }
                        }
                    }
                    return ph15;
                case var _ when sTabla == StringRes.PROVXCOMPRA: // buscador para la regla
                    // Filters are collected into SQLW first and then placed between
                    // BUSCADOR_PROVXCOMPRA_PAR1 and BUSCADOR_PROVXCOMPRA_PAR2.
                    string SQLW = StringRes.EMPTY;

                    if (Filtros != null)
                    {

                        foreach (string key in Filtros.Keys)
                        {
                            switch (key)
                            {
                                    case var _ when key == StringRes.REGLA_FACTURA_ASI:
                                    // agregado para regla de cartas de porte, en el cual utiliza FACTURA_ASI para filtrar solo proveedores que tengan el pto de vta con clave pfx
                                        SQLW += StringRes.REGLA_FACTURA_ASI_WHERE + FuncionesComunes.NNString(Filtros[key]);
                                    break;
                                default:
                                        // Other keys append StringRes.WHERE + key = value; several
                                        // keys are chained in dictionary enumeration order.
                                        SQLW += StringRes.WHERE + key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                                    break;
                            }
                        }
                    }

                    BuscadorHelper ph16 = new BuscadorHelper(EN);
                    // Single-column grid showing NOMBRE while CampoPK refers to NUMERO, which is
                    // not a grid column here.
                    ph16.CampoPK = StringRes.NUMERO;
                    ph16.Campos_ = new List<DataColumn>();
                    ph16.Campos_.Add(new DataColumn(StringRes.NOMBRE, Type.GetType(StringRes.STRING)));
                    ph16.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 100);
                    ph16.Campos_[0].Caption = StringRes.NOMBRE;
                    ph16.SQLSelect = StringRes.BUSCADOR_PROVXCOMPRA_SELECT;
                    // With no filters SQLW is empty and the two PAR constants are joined directly.
                    ph16.SQLWhereFijo = StringRes.BUSCADOR_PROVXCOMPRA_PAR1 + SQLW + StringRes.BUSCADOR_PROVXCOMPRA_PAR2;
                    ph16.Ancho_ = 500;
                    ph16.CampoAMostrar = StringRes.NOMBRE;
                    ph16.MuestraPK_ = false;
                    return ph16;
                // REGLA_CORTESORIGEN reads only two keys; the fixed filter is the concatenation of
                // their fragments and stays empty when neither key is present.
                case var _ when sTabla == StringRes.REGLA_CORTESORIGEN:
                    string SQLW2 = StringRes.EMPTY;

                    if (Filtros != null)
                    {

                        foreach (string key in Filtros.Keys)
                        {
                            switch (key)
                            {
                                case var _ when key == StringRes.REGLA_CORTESORIGEN_EJER:
                                        // The EJER fragment is appended with the raw value; the
                                        // ASI key below appends its own fragment, and both may
                                        // apply together.
                                        SQLW2 += StringRes.REGLA_CORTESORIGEN_EJER_WHERE + FuncionesComunes.NNString(Filtros[key]);
                                    break;
                                case var _ when key == StringRes.REGLA_CORTESORIGEN_ASI:
                                        SQLW2 += StringRes.REGLA_CORTESORIGEN_EJER_ASI + FuncionesComunes.NNString(Filtros[key]);
                                    break;
                            }
                        }
                    }

                    BuscadorHelper ph17 = new BuscadorHelper(EN);
                    ph17.CampoPK = StringRes.NUMERO;
                    ph17.Campos_ = new List<DataColumn>();
                    ph17.Campos_.Add(new DataColumn(StringRes.NOMBRE, Type.GetType(StringRes.STRING)));
                    ph17.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 100);
                    ph17.Campos_[0].Caption = StringRes.NOMBRE_Cabecera_Columna;
                    // Single NOMBRE column with width 100; the select comes from
                    // REGLA_CORTESORIGEN_SELECT.
                    ph17.SQLSelect = StringRes.REGLA_CORTESORIGEN_SELECT;
                    ph17.SQLWhereFijo = SQLW2;

                    ph17.Ancho_ = 500;
                    ph17.CampoAMostrar = StringRes.NOMBRE;
                    ph17.MuestraPK_ = false;

                    return ph17;

                // ART: article code and description columns, with CODART both as key and as
                // visible field.
                case var _ when sTabla == StringRes.ART:
                    BuscadorHelper ph18 = new BuscadorHelper(EN);
                    ph18.CampoPK = StringRes.CODART;
                    ph18.Campos_ = new List<DataColumn>();
                    ph18.Campos_.Add(new DataColumn(StringRes.CODART, Type.GetType(StringRes.STRING)));
                    ph18.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    ph18.Campos_[0].Caption = StringRes.CODART_Cabecera_Columna;
                    ph18.Campos_.Add(new DataColumn(StringRes.DESCRI, Type.GetType(StringRes.STRING)));
                    ph18.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    ph18.Campos_[1].Caption = StringRes.CODART_Descri_Cabecera_Columna;
                    ph18.SQLSelect = StringRes.ART_SQLSELECT;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            // The TIPOS key is expanded into a quoted list that is used twice,
                            // once after ART_WHERE_TIPOSIN and once after ART_WHERE_BAJA_IN.
                            if (key == StringRes.TIPOS)
                            {
                                string art = FuncionesComunes.NNString(Filtros[key]);
                                string escuela = StringRes.EMPTY;
                                // do/while so a value holding a single type without separator
                                // still gives one list entry; each entry has its quotes doubled.
                                do
                                {
                                    escuela += StringRes.SQLIN + FuncionesComunes.NNString(FuncionesComunes.ExtractValor(ref art)).Replace("'", "''") + StringRes.SQLCOMMA;
                                }
                                while (!string.IsNullOrEmpty(art));
                                // Removes the trailing three characters the loop leaves after the
                                // last entry, before the list is inserted twice.
                                escuela = FuncionesComunes.Left(escuela, FuncionesComunes.Len(escuela) - 3);
                                ph18.SQLWhereFijo = StringRes.ART_WHERE_TIPOSIN + escuela + StringRes.ART_WHERE_BAJA_IN + escuela + StringRes.SQLCP;
                            }
                            else
                            {
                                // Other keys give a plain equality, assigned as in the other
                                // cases.
                                ph18.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                            }
                        }
                    }
                    ph18.Ancho_ = 500;
                    ph18.CampoAMostrar = StringRes.CODART;
                    ph18.MuestraPK_ = false;

                    return ph18;

                // ART2: four columns (description, quantity, expenses, number) with DESCRI as the
                // visible field and a wider dialog.
                case var _ when sTabla == StringRes.ART2:
                    BuscadorHelper gr1b = new BuscadorHelper(EN);
                    gr1b.CampoPK = StringRes.CODART;
                    gr1b.Campos_ = new List<DataColumn>();
                    gr1b.Campos_.Add(new DataColumn(StringRes.DESCRI, Type.GetType(StringRes.STRING)));
                    gr1b.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    gr1b.Campos_[0].Caption = StringRes.ART_Descri_Cabecera_Columna;
                    gr1b.Campos_.Add(new DataColumn(StringRes.CANTID, Type.GetType(StringRes.STRING)));
                    gr1b.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 10);
                    gr1b.Campos_[1].Caption = StringRes.VENTA_CANTID_CABECERA;
                    gr1b.Campos_.Add(new DataColumn(StringRes.GTOS, Type.GetType(StringRes.STRING)));
                    gr1b.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    gr1b.Campos_[2].Caption = StringRes.ASIENTO_Gtos_Cabecera_Columna;
                    gr1b.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.INTEGER)));
                    gr1b.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 15);
                    gr1b.Campos_[3].Caption = StringRes.PREPARADO_Numero_Cabecera_Columna;
                    gr1b.SQLSelect = StringRes.ART2_SELECT; // sentencia de armado del que va a ser el último campo del data table
                    // The condition excludes rows where BAJA is true while keeping NULLs; NULL <>
                    // TRUE is not true in SQL, which is why the explicit IS NULL alternative is
                    // needed.
                    gr1b.SQLWhereFijo = "(BAJA IS NULL OR BAJA <> TRUE)"; // filtro WHERE para la buscqueda de articulos
                    // Wider dialog (700) for the four-column grid; this case never reads Filtros.
                    gr1b.Ancho_ = 700;
                    gr1b.CampoAMostrar = StringRes.DESCRI; // cuál de todos los campos va a ser mostrado en el textbox visible
                    gr1b.MuestraPK_ = false; // si muestra la PK en un textbox al lado del pk_ visible.
                    return gr1b;

                // NOKWIKAR: the KWIKARLOW and KWIKARHIGH values are appended after their own
                // fragments; both may be present and are joined in enumeration order.
                case var _ when sTabla == StringRes.NOKWIKAR:
                    string filtroCom = StringRes.EMPTY;
                    if (Filtros != null)
                    {

                        foreach (string key in Filtros.Keys)
                        {
                            // Two independent ifs, so one key may match the first test and another
                            // key the second in the same dictionary.
                            if (key == StringRes.KWIKARLOW)
                                {
                                filtroCom = filtroCom + StringRes.NOKWIKAR_KARLOW + FuncionesComunes.NNString(Filtros[key]);
                                }
                            if (key == StringRes.KWIKARHIGH)
                                {
                                filtroCom = filtroCom + StringRes.NOKWIKAR_KARMIN + FuncionesComunes.NNString(Filtros[key]);
                            }
                        }
                    }

                    // Key and visible field are the two SISTEMA_MODELO columns, the first as key
                    // and the second as the text shown.
                    BuscadorHelper UCString = new BuscadorHelper(EN);
                    UCString.CampoPK = StringRes.SISTEMA_MODELO_CABECERA_COLUMNA1; // A donde hace referencia el campo PK (el buscador no le da valor)
                    UCString.Campos_ = new List<DataColumn>();
                    //llenamos los campos
                    UCString.Campos_.Add(new DataColumn(StringRes.SISTEMA_MODELO_CABECERA_COLUMNA1, Type.GetType(StringRes.STRING)));
                    UCString.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 20);
                    UCString.Campos_[0].Caption = StringRes.NO_KWIKAR_CABECERA_COLUMNA1;
                    UCString.Campos_.Add(new DataColumn(StringRes.SISTEMA_MODELO_CABECERA_COLUMNA2, Type.GetType(StringRes.STRING)));
                    UCString.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 80);
                    UCString.Campos_[1].Caption = StringRes.NO_KWIKAR_CABECERA_COLUMNA2;
                    UCString.SQLSelect = StringRes.NOKWIKAR_SELECT;
                   // SQLW is the variable declared in the PROVXCOMPRA section: all sections of a
                   // switch share one scope, and this assignment gives it a value before it is
                   // read here.
                   SQLW = StringRes.NOKWIKAR_WHERE + filtroCom + StringRes.NOKWIKAR_ORDER;


                    // The fixed filter already includes NOKWIKAR_ORDER, so ordering travels inside
                    // the WHERE text rather than in SQLOrden.
                    UCString.SQLWhereFijo = SQLW;
                    UCString.Ancho_ = 500;
                    UCString.CampoAMostrar = StringRes.SISTEMA_MODELO_CABECERA_COLUMNA2;
                    UCString.MuestraPK_ = false;
                    return UCString;

                // PERFILES_CONS: number and name columns, no fixed filter, Filtros ignored, and
                // MuestraPK_ not set here.
                case var _ when sTabla == StringRes.PERFILES_CONS:
                    BuscadorHelper ph20 = new BuscadorHelper(EN);
                    ph20.CampoPK = StringRes.NUMERO;

                    ph20.Campos_ = new List<DataColumn>();
                    //llenamos los campos

                    ph20.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph20.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 35);
                    ph20.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph20.Campos_.Add(new DataColumn(StringRes.NOMBRE, Type.GetType(StringRes.STRING)));
                    ph20.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph20.Campos_[1].Caption = StringRes.NOMBRE_Cabecera_Columna;
                    ph20.SQLSelect = StringRes.PERFILCONS_SELECT;
                    ph20.Ancho_ = 400;
                    ph20.CampoAMostrar = StringRes.NUMERO;

                    return ph20;

                // NO_BUSSIC: UF and NUMERO columns with UF as key and visible field; no filter and
                // no Filtros handling.
                case var _ when sTabla == StringRes.NO_BUSSIC:
                    BuscadorHelper ph21 = new BuscadorHelper(EN);
                    ph21.CampoPK = StringRes.UF;
                    ph21.Campos_ = new List<DataColumn>();
                    ph21.Campos_.Add(new DataColumn(StringRes.UF, Type.GetType(StringRes.STRING)));
                    ph21.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 35);
                    ph21.Campos_[0].Caption = StringRes.UF_Cabecera_Columna;

                    ph21.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.STRING)));
                    ph21.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 30);
                    ph21.Campos_[1].Caption = StringRes.NUMERO_Cabecera_Columna;

                    ph21.SQLSelect = StringRes.NOBUSSIC_SELECT;
                    ph21.Ancho_ = 400;
                    ph21.CampoAMostrar = StringRes.UF;

                    return ph21;

                // DEPOXART: the Filtros loop runs before SQLSelect is set; the order of these
                // assignments does not change the resulting properties.
                case var _ when sTabla == StringRes.DEPOXART:
                    BuscadorHelper ph22 = new BuscadorHelper(EN);
                    ph22.CampoPK = StringRes.NUMERO;

                    ph22.Campos_ = new List<DataColumn>();
                    //llenamos los campos

                    ph22.Campos_.Add(new DataColumn(StringRes.NUMERO, Type.GetType(StringRes.INTEGER)));
                    ph22.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 20);
                    ph22.Campos_[0].Caption = StringRes.DEPOXART_NUM;

                    ph22.Campos_.Add(new DataColumn(StringRes.DESCRI, Type.GetType(StringRes.STRING)));
                    ph22.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 80);
                    ph22.Campos_[1].Caption = StringRes.NOMBRE_Cabecera_Columna;

                    if (Filtros != null)
                    {
                        foreach (string key in Filtros.Keys)
                        {
                            ph22.SQLWhereFijo = key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                        }
                    }

                    ph22.SQLSelect = StringRes.DEPOXART_SELECT; // sentencia de armado del que va a ser el último campo del data table
                    ph22.Ancho_ = 500; // El ancho que tendrá el buscador en la pantalla - tiene que estar sumado de los anchos de campos de arriba.
                    ph22.CampoAMostrar = StringRes.DESCRI; // cuál de todos los campos va a ser mostrado en el textbox visible
                    ph22.MuestraPK_ = false; // si muestra la PK en un textbox al lado del pk_ visible.
                    return ph22;
            }

            // Fallback for every other sTabla: the table class named by sTabla drives the search.
            // Filtros passed to this method are not forwarded, so the fallback uses only its
            // default filter.
            return GetBuscadorHelperXTabla(sTabla, StringRes.EMPTY, null, StringRes.EMPTY, 500, StringRes.EMPTY, StringRes.EMPTY);

        }

         /// <summary>
         /// Builds the account search. nTipos selects the account-type filter, ConDomicilio swaps
         /// the code column for three address columns and switches to the second select,
         /// SinInhabilitados appends an extra condition, and Filtros add WHERE + key = value terms.
         /// Column positions are tracked with csCBCuentas because the optional columns shift later
         /// indices.
         /// </summary>
         public BuscadorHelper GetBusHelperCuentas(short nTipos, Dictionary<string, object> Filtros = null, bool ConDomicilio = false, bool SinInhabilitados = false)
        {
            string SQL = StringRes.CUENTAS_BUS_PRIMER_SQL;

            // Address mode uses CUENTAS_BUS_SEGUNDO_SQL instead of the first statement; the column
            // list below changes to match.
            if (ConDomicilio) SQL = StringRes.CUENTAS_BUS_SEGUNDO_SQL;

            BuscadorHelper ph9 = new BuscadorHelper(EN)
            {
                CampoPK = StringRes.FACTURA_PK,
                SQLSelect = SQL,
                Campos_ = new List<DataColumn>(),
            };

            // Index of the column being configured. Example: ConDomicilio false gives seven
            // columns (0 FACTURA_PK, 1 CUENTA_ASI, 2 CODIGO, 3 NOMBRE, 4 RAZON, 5 RESUMEN, 6
            // CUITDNI); true gives nine, with NOMBRE at 2 and CALLE, NUMDIR and WEBMA1 at 6 to 8.
            int csCBCuentas = 0;

            ph9.Campos_.Add(new DataColumn(StringRes.FACTURA_PK, Type.GetType(StringRes.INTEGER)));
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 8);
            ph9.Campos_[csCBCuentas].Caption = StringRes.CUENTAS_BUS_CMP_NUMERO;
            // checked makes an overflow throw instead of wrapping; with at most nine columns that
            // limit is never approached.
            csCBCuentas = checked(csCBCuentas + 1);

            ph9.Campos_.Add(new DataColumn(StringRes.CUENTA_ASI, Type.GetType(StringRes.INTEGER)));
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 8);
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_CODIGO);
            ph9.Campos_[csCBCuentas].Caption = StringRes.CUENTA_ASI_CMP_NUMBRO;

            // The code column exists only without address mode, which is why every later index
            // depends on ConDomicilio.
            if (!ConDomicilio)
            {
                csCBCuentas = checked(csCBCuentas + 1);
                ph9.Campos_.Add(new DataColumn(StringRes.CODIGO, Type.GetType(StringRes.STRING)));
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 12);
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_CODIGO_t);
                ph9.Campos_[csCBCuentas].Caption = StringRes.CODIGO_Cabecera_Columna;
            }

            csCBCuentas = checked(csCBCuentas + 1);
            ph9.Campos_.Add(new DataColumn(StringRes.NOMBRE, Type.GetType(StringRes.STRING)));
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 24);
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_NOMBRE_t);
            ph9.Campos_[csCBCuentas].Caption = StringRes.NOMBRE_Cabecera_Columna;

            csCBCuentas = checked(csCBCuentas + 1);
            ph9.Campos_.Add(new DataColumn(StringRes.CUENTAS_BUS_RAZON, Type.GetType(StringRes.STRING)));
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 24);
            ph9.Campos_[csCBCuentas].Caption = StringRes.CUENTAS_BUS_RAZON_HEADER;

            csCBCuentas = checked(csCBCuentas + 1);
            ph9.Campos_.Add(new DataColumn(StringRes.CUENTAS_BUS_RESUMEN, Type.GetType(StringRes.STRING)));
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 12);
            ph9.Campos_[csCBCuentas].Caption = StringRes.CUENTAS_BUS_RESUMEN_HEADER;

            csCBCuentas = checked(csCBCuentas + 1);
            ph9.Campos_.Add(new DataColumn(StringRes.CUENTAS_BUS_CUITDNI, Type.GetType(StringRes.STRING)));
            // In address mode the CUIT/DNI column shrinks from 10 to 5 to leave room for the
            // address columns added below.
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, (ConDomicilio ? 5 : 10));
            ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_CUIT);
            ph9.Campos_[csCBCuentas].Caption = StringRes.CUENTAS_BUS_CUITDNI_HEADER;
            // DataColumn.Namespace is a standard property used here as a tag; the same
            // CUENTAS_BUS_PK_NAMESPACE value is set on the address columns.
            ph9.Campos_[csCBCuentas].Namespace = StringRes.CUENTAS_BUS_PK_NAMESPACE;

            // Three address columns, each with WIDTH 10, its own T_PK value, a caption and the
            // same namespace tag.
            if (ConDomicilio) {
                csCBCuentas = checked(csCBCuentas + 1);
                ph9.Campos_.Add(new DataColumn(StringRes.CALLE, Type.GetType(StringRes.STRING)));
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 10);
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_CALLE);
                ph9.Campos_[csCBCuentas].Caption = StringRes.CALLE_Cabecera_Columna;
                ph9.Campos_[csCBCuentas].Namespace = StringRes.CUENTAS_BUS_PK_NAMESPACE;
                csCBCuentas = checked(csCBCuentas + 1);
                ph9.Campos_.Add(new DataColumn(StringRes.NUMDIR, Type.GetType(StringRes.STRING)));
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 10);
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.T_PK, StringRes.CAMPO_NUMERO);
                ph9.Campos_[csCBCuentas].Caption = StringRes.CUENTAS_BUS_NUMBER;
                ph9.Campos_[csCBCuentas].Namespace = StringRes.CUENTAS_BUS_PK_NAMESPACE;
                csCBCuentas = checked(csCBCuentas + 1);
                ph9.Campos_.Add(new DataColumn(StringRes.WEBMA1, Type.GetType(StringRes.STRING)));
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.WIDTH, 10);
                ph9.Campos_[csCBCuentas].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_MAIL);
                ph9.Campos_[csCBCuentas].Caption = StringRes.EMAIL_Cabecera_Columna;
                ph9.Campos_[csCBCuentas].Namespace = StringRes.CUENTAS_BUS_PK_NAMESPACE;
            }

            // The dialog is slightly wider in address mode: 1024 instead of 1000.
            ph9.Ancho_ = ConDomicilio ? 1024 : 1000;
            ph9.CampoAMostrar = StringRes.NOMBRE;
            ph9.MuestraPK_ = true;

            // Positive nTipos filters on that single account type. Non-positive values pick a
            // preset: -3 gives CUENTAS_BUS_TYPE3, -2 gives CUENTAS_BUS_TYPE1_OR2, and 0, -1 or any
            // other value gives CUENTAS_BUS_TYPE1_AND2.
            if (nTipos > 0)
                ph9.SQLWhereFijo = StringRes.WHERE_TIPOCUENTA + nTipos.ToString();
            else
                ph9.SQLWhereFijo = nTipos == -3 ? StringRes.CUENTAS_BUS_TYPE3 : nTipos == -2 ? StringRes.CUENTAS_BUS_TYPE1_OR2 : StringRes.CUENTAS_BUS_TYPE1_AND2;

            // Appended after the type filter, so SinInhabilitados narrows whichever preset was
            // chosen.
            if (SinInhabilitados)
                ph9.SQLWhereFijo += StringRes.CUENTAS_BUS_PLUS;

            // Unlike most cases of GetBuscadorHelper, filters here are appended with +=, each
            // preceded by StringRes.WHERE, so several keys combine.
            if (Filtros != null)
                foreach (string key in Filtros.Keys)
                    ph9.SQLWhereFijo += StringRes.WHERE + key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);

            // The use-case lookup encodes nTipos as text; for example, nTipos -2 queries with
            // CUENTAS_BUS_ABM2 + "-2".
            ph9.UseCaseABM_ = GetUseCase(StringRes.CUENTAS_BUS_ABM1, StringRes.CUENTAS_BUS_ABM2 + nTipos.ToString());

            return ph9;

        }

        /// <summary>
        /// Bank accounts with balance: presup true leaves out the CUENTAS_BUS_BANCOS_CSALDO_SALDO
        /// fragment between the two fixed parts of the select; false includes it.
        /// </summary>
        public BuscadorHelper GetBusHelperCueBancosConSaldo(bool presup)
        {
            BuscadorHelper ph7 = new BuscadorHelper(EN);
            ph7.CampoPK = StringRes.FIELD_CUENTAS_NUMERO;
            // IIf returns object, so NNString converts it before concatenation; the empty choice
            // contributes StringRes.EMPTY.
            ph7.SQLSelect = StringRes.CUENTAS_BUS_BANCOS_CSALDO + FuncionesComunes.NNString(FuncionesComunes.IIf(presup, StringRes.EMPTY, StringRes.CUENTAS_BUS_BANCOS_CSALDO_SALDO)) + StringRes.CUENTAS_BUS_BANCOS_CSALDO_SINO;
            ph7.Campos_ = new List<DataColumn>();
            ph7.Campos_.Add(new DataColumn(StringRes.FIELD_CUENTAS_NUMERO, Type.GetType(StringRes.INTEGER)));
            ph7.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 20);
            ph7.Campos_[0].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_CODIGO);
            ph7.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;
            ph7.Campos_.Add(new DataColumn(StringRes.CTAS_BANCO_NOMBRE, Type.GetType(StringRes.STRING)));
            ph7.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 50);
            ph7.Campos_[1].ExtendedProperties.Add(StringRes.T_PK, StringRes.CTAS_BANCO_NOMBRE_t);
            ph7.Campos_[1].Caption = StringRes.CTAS_BANCO_NOMBRE_Cabecera_Columna;
            // Balance column typed by the DOUBLE type name and formatted through the MASC property
            // set to FORMATO_MONEDA.
            ph7.Campos_.Add(new DataColumn(StringRes.CTAS_BANCO_SALDO, Type.GetType(StringRes.DOUBLE)));
            ph7.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 30);
            ph7.Campos_[2].ExtendedProperties.Add(StringRes.T_PK, StringRes.CTAS_BANCO_SALDO);
            ph7.Campos_[2].ExtendedProperties.Add(StringRes.MASC, StringRes.FORMATO_MONEDA);
            ph7.Campos_[2].Caption = StringRes.SALDO_Cabecera_Columna;
            ph7.Ancho_ = 500;
            ph7.CampoAMostrar = StringRes.CTAS_BANCO_NOMBRE;
            // No fixed WHERE, no Filtros and MuestraPK_ left unset; the bank name is the visible
            // field.
            return ph7;
        }

        public BuscadorHelper GetBusHelperArt(bool EsCompras, bool Todos = false, Dictionary<string, object> Filtros = null, bool ConStock = false, short ConLista = 0, bool ConRubro = false, bool ConPreFinal = false, short Moneda = 0, int Deposi = 0, bool ConListaExclusiva = false, bool MuestraPK = true, int Cliente_Dtos = 0, bool ConMarca = false, bool ConTipos = false)
        {
            BuscadorHelper ph20 = new BuscadorHelper(EN);
            ph20.CampoPK = StringRes.FIELD_ART_CODIGO;
            ph20.SQLSelect = StringRes.ART_BUS_PRIMERO + (ConRubro ? StringRes.ART_BUS_CONRUBRO : StringRes.EMPTY);
            // A non-zero ConLista reads prices from that list, with the server date formatted by
            // FORMATO_DATE_SQL inserted into the SQL; the list number appears twice in the
            // fragment.
            if (ConLista != 0)
                ph20.SQLSelect = ph20.SQLSelect + StringRes.ART_BUS_SEGUNDO + ConLista.ToString() + StringRes.ART_BUS_LISTA_FECHA + EN.FechaServer().ToString(StringRes.FORMATO_DATE_SQL) + StringRes.ART_BUS_GROUP + ConLista.ToString() + StringRes.ART_BUS_LISTA_CIERRE;
            else
            if (EsCompras)
                ph20.SQLSelect += StringRes.ART_BUS_TER;
            else
                ph20.SQLSelect += StringRes.ART_BUS_CUAR;

            // Optional final-price fragment, appended after the price source.
            if (ConPreFinal)
                ph20.SQLSelect += StringRes.ART_BUS_QUI;

            // Moneda non-zero: if the currency row exists, the ART_BUS_SIM placeholder in the
            // select built so far is replaced by its trimmed symbol wrapped in ART_BUS_SIM_SQLS
            // and ART_BUS_SIM_SQLE; the currency fragment is appended whether or not Validar
            // succeeded.
            if (Moneda != 0)
            {
                MONEDAS mone = new MONEDAS(EN);
                mone.NUMERO_ = Moneda;

                if (mone.Validar())
                {
                    ph20.SQLSelect = ph20.SQLSelect.Replace(StringRes.ART_BUS_SIM, StringRes.ART_BUS_SIM_SQLS + mone.SIMBOL_.Trim() + StringRes.ART_BUS_SIM_SQLE);
                }
                ph20.SQLSelect = ph20.SQLSelect + StringRes.ART_BUS_CINCO + Moneda.ToString() + StringRes.ART_BUS_SEIS;
            }
            // Appended unconditionally, between the price and currency parts and the optional
            // stock, discount, brand and type parts.
            ph20.SQLSelect += StringRes.ART_BUS_YWHERE;

            if (ConStock)
            {
                // swStk is built once and inserted twice, into two different stock subqueries;
                // with Deposi non-zero both are restricted to that deposit.
                string swStk = StringRes.ART_BUS_SW_STK;
                if (Deposi != 0)
                    swStk += StringRes.ART_BUS_SW_STK_WHERE + Deposi.ToString();
                swStk += StringRes.CPCYREN;

                ph20.SQLSelect = ph20.SQLSelect + StringRes.ART_BUS_STK_PRIMERO + swStk + StringRes.ART_BUS_STK_SEGUNDO + swStk + StringRes.ART_BUS_STK_TERCERO;
            }

            // A client discount adds a column fragment and a condition fragment, each containing
            // the client number.
            if (Cliente_Dtos != 0)
            {
                string strCampos = StringRes.ART_BUS_DTO1_PRIMERO + Cliente_Dtos.ToString() + StringRes.ART_BUS_DTO1_SEGUNDO;
                ph20.SQLSelect += strCampos;

                string strWhere = StringRes.ART_BUS_DTO1_WHERE_PRIMERO + Cliente_Dtos.ToString() + StringRes.ART_BUS_DTO1_WHERE_SEGUNDO;
                ph20.SQLSelect += strWhere;
            }

            if (ConMarca)
            {
                ph20.SQLSelect += StringRes.ART_BUS_MARCA;
            }

            if (ConTipos)
            {
                ph20.SQLSelect += StringRes.ART_BUS_TIPOS;
            }

            // Joins follow the order of the column fragments: two rubro pieces, two marca pieces,
            // tipos, and ART_BUS_AWHERE last.
            ph20.SQLSelect = ph20.SQLSelect + StringRes.ART_BUS_FROM + (ConRubro ? StringRes.ART_BUS_FROM_RUBROS : StringRes.EMPTY) + (ConRubro ? StringRes.ART_BUS_FROM_RUBROS1 : StringRes.EMPTY) + (ConMarca ? StringRes.ART_BUS_FROM_MARCA : StringRes.EMPTY) + (ConMarca ? StringRes.ART_BUS_FROM_MARCA1 : StringRes.EMPTY) + (ConTipos ? StringRes.ART_BUS_FROM_TIPOS : StringRes.EMPTY) + StringRes.ART_BUS_AWHERE;
            // Base columns 0 to 5 always exist; the optional blocks below append after index 5.
            ph20.Campos_ = new List<DataColumn>
            {
                new DataColumn(StringRes.FIELD_ART_CODIGO, Type.GetType(StringRes.STRING))
            };
            ph20.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
            ph20.Campos_[0].Caption = StringRes.ART_BUS_COD_CABEC;
            ph20.Campos_[0].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_ART_CODIGO_t);
            ph20.Campos_.Add(new DataColumn(StringRes.FIELD_ART_DESCRI, Type.GetType(StringRes.STRING)));
            // IIf returns object, so the widths are boxed explicitly; a stock grid narrows the
            // description from 20 to 15.
            ph20.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, Comunes.FuncionesComunes.IIf(ConStock, (object)15, (object)20));
            ph20.Campos_[1].Caption = StringRes.ART_BUS_DES_CABEC;
            ph20.Campos_.Add(new DataColumn(StringRes.FIELD_ART_PORIVA, Type.GetType(StringRes.STRING)));
            ph20.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 3);
            ph20.Campos_[2].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_ART_PORIVA_t);
            ph20.Campos_[2].Caption = StringRes.ART_BUS_SIV_CABEC;
            ph20.Campos_.Add(new DataColumn(StringRes.PRECOS, Type.GetType(StringRes.DECIMAL)));
            ph20.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 8);
            // The price column caption depends on EsCompras: ART_BUS_NETO_CABEC for purchases,
            // ART_BUS_PRE_CABEC otherwise.
            if (EsCompras)
            {
                ph20.Campos_[3].Caption = StringRes.ART_BUS_NETO_CABEC;
            }
            else
            {
                ph20.Campos_[3].Caption = StringRes.ART_BUS_PRE_CABEC;
            }
            ph20.Campos_.Add(new DataColumn(StringRes.ART_BUS_PRECONET, Type.GetType(StringRes.STRING)));
            ph20.Campos_[4].ExtendedProperties.Add(StringRes.WIDTH, 9);
            ph20.Campos_[4].Caption = StringRes.ART_BUS_PRETOTCABEC;
            // The sixth base column uses the literal name "PRECOTOT".
            ph20.Campos_.Add(new DataColumn("PRECOTOT", Type.GetType(StringRes.STRING)));
            ph20.Campos_[5].ExtendedProperties.Add(StringRes.WIDTH, 9);
            ph20.Campos_[5].Caption= StringRes.ART_BUS_LIST2;
            // count tracks the index of the last added column, so the optional blocks can be
            // switched on in any combination. Example: ConRubro false, ConStock true and ConMarca
            // true put the stock columns at 6 and 7 and the brand at 8.
            int count = 5;
            if (ConRubro)
            {
                ph20.Campos_.Add(new DataColumn(StringRes.FIELD_RUBROS_NOMBRE, Type.GetType(StringRes.STRING)));
                ph20.Campos_[6].ExtendedProperties.Add(StringRes.WIDTH, Comunes.FuncionesComunes.IIf(ConStock, (object)10, (object)15));
                ph20.Campos_[6].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_RUBROS_NOMBRE_t);
                ph20.Campos_[6].Caption = StringRes.ART_BUS_RUBRO_CABEC;
                // Setting count to 6 equals count++ here, because the base columns always end at
                // index 5.
                count = 6;
            }
            // Two stock columns, both DECIMAL and width 8, matching the two subqueries built with
            // swStk.
            if (ConStock)
            {
                ph20.Campos_.Add(new DataColumn(StringRes.ART_BUS_STOCKF, Type.GetType(StringRes.DECIMAL)));
                count++;
                ph20.Campos_[count].ExtendedProperties.Add(StringRes.WIDTH, 8);
                ph20.Campos_[count].Caption = StringRes.ART_BUS_STOCKCABEC;
                ph20.Campos_.Add(new DataColumn(StringRes.ART_BUS_STOCKC, Type.GetType(StringRes.DECIMAL)));
                count++;
                ph20.Campos_[count].ExtendedProperties.Add(StringRes.WIDTH, 8);
                ph20.Campos_[count].Caption = StringRes.ART_BUS_STOCKCABECR;
            }
            if (ConMarca)
            {
                ph20.Campos_.Add(new DataColumn(StringRes.FIELD_MARCA_NOMBRE, Type.GetType(StringRes.STRING)));
                count++;
                ph20.Campos_[count].ExtendedProperties.Add(StringRes.WIDTH, Comunes.FuncionesComunes.IIf(ConStock, (object)8, (object)12));
                ph20.Campos_[count].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_MARCA_NOMBRE_t);
                ph20.Campos_[count].Caption = StringRes.ART_BUS_MARCA_CABECE;
            }
            if (ConTipos)
            {
                ph20.Campos_.Add(new DataColumn(StringRes.FIELD_TIPO_NOMBRE, Type.GetType(StringRes.STRING)));
                count++;
                ph20.Campos_[count].ExtendedProperties.Add(StringRes.WIDTH, Comunes.FuncionesComunes.IIf(ConStock, (object)8, (object)12));
                ph20.Campos_[count].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_TIPO_NOMBRE_t);
                ph20.Campos_[count].Caption = StringRes.TIPO_DATA;
            }
            // Discount column tagged with the same namespace value used by the account search.
            if (Cliente_Dtos != 0)
            {
                ph20.Campos_.Add(new DataColumn(StringRes.ART_BUS_DESCCAMPO, Type.GetType(StringRes.STRING)));
                count++;
                ph20.Campos_[count].ExtendedProperties.Add(StringRes.WIDTH, 15);
                ph20.Campos_[count].Caption = StringRes.ART_BUS_DESCCABEC;
                ph20.Campos_[count].Namespace = StringRes.CUENTAS_BUS_PK_NAMESPACE;
            }
            // Default width 980, raised to 1024 when extra columns are present.
            ph20.Ancho_ = 980;
            // | binds tighter than ||, so this reads (ConRubro | ConMarca) || Cliente_Dtos != 0,
            // and both flags are evaluated for the | part. ConStock and ConTipos alone keep 980.
            if (ConRubro | ConMarca || Cliente_Dtos != 0)
            {
                ph20.Ancho_ = 1024;
            }
            ph20.CampoAMostrar = StringRes.FIELD_ART_DESCRI;
            // MuestraPK defaults to true, unlike most helpers, which set MuestraPK_ false.
            ph20.MuestraPK_ = MuestraPK;
            if (!Todos)
            {
                if (EsCompras)
                {
                    ph20.SQLWhereFijo = StringRes.ART_BUS_ELSE + 2.ToString() + StringRes.ART_BUS_AND + 4.ToString() + StringRes.ART_BUS_AND3;
                }
                else
                {
                    ph20.SQLWhereFijo = StringRes.ART_BUS_ELSE + 1.ToString() + StringRes.ART_BUS_AND + 4.ToString() + StringRes.ART_BUS_AND3;
                }
            }
            if (Filtros != null)
            {
                foreach (string key in Filtros.Keys)
                {
                    ph20.SQLWhereFijo = ph20.SQLWhereFijo + StringRes.WHERE + key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                }
            }

            // The exclusive-list condition needs both flags; ConListaExclusiva alone, or ConLista
            // 0, adds nothing.
            if (ConListaExclusiva && ConLista != 0)
            {
                ph20.SQLWhereFijo = ph20.SQLWhereFijo + StringRes.ART_BUS_EXCL + ConLista.ToString() + StringRes.ART_BUS_CPAR;
            }
            return ph20;
        }

        /// <summary>
        /// Chequera search: Todas switches the fixed filter from CHEQUERAS_BUS_WHEREFIJO to
        /// CHEQUERAS_BUS_WHEREFIJO2, and Filtros append further terms after it.
        /// </summary>
        public BuscadorHelper GetBusHelperChequeras(Dictionary<string, object> Filtros = null, bool Todas = false)
       {
            BuscadorHelper ph8 = new BuscadorHelper(EN);
            ph8.CampoPK = StringRes.FIELD_CUENTAS_NUMERO;
            ph8.SQLSelect = StringRes.CHEQUERAS_BUS_SELECT;
            // Sets an explicit SQLOrden, unlike most helpers built here.
            ph8.SQLOrden = StringRes.CHEQUERAS_BUS_SQLORDEN;
            if (!Todas)
               ph8.SQLWhereFijo = StringRes.CHEQUERAS_BUS_WHEREFIJO;
            else
               ph8.SQLWhereFijo = StringRes.CHEQUERAS_BUS_WHEREFIJO2;
            // Seven columns, each with WIDTH and a T_PK value; the last holds CTAS_BANCO_NOMBRE
            // captioned with the warning header.
            ph8.Campos_ = new List<DataColumn>
            {
                new DataColumn(StringRes.FIELD_CUENTAS_NUMERO, Type.GetType(StringRes.INTEGER))
            };
            ph8.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 10);
            ph8.Campos_[0].ExtendedProperties.Add(StringRes.T_PK, StringRes.CHEQUERAS_NUMERO_t);
            ph8.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;
            ph8.Campos_.Add(new DataColumn(StringRes.CHEQUERAS_BANCO, Type.GetType(StringRes.STRING)));
            ph8.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 20);
            ph8.Campos_[1].ExtendedProperties.Add(StringRes.T_PK, StringRes.CHEQUERAS_BANCO_t);
            ph8.Campos_[1].Caption = StringRes.BANCOS_Cabecera_Columna;
            ph8.Campos_.Add(new DataColumn(StringRes.CHEQUE_NRO, Type.GetType(StringRes.INTEGER)));
            ph8.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 10);
            ph8.Campos_[2].ExtendedProperties.Add(StringRes.T_PK, StringRes.CHEQUE_NRO_t);
            ph8.Campos_[2].Caption = StringRes.PREFIJO;
            ph8.Campos_.Add(new DataColumn(StringRes.CHEQUE_INI, Type.GetType(StringRes.INTEGER)));
            ph8.Campos_[3].ExtendedProperties.Add(StringRes.WIDTH, 10);
            ph8.Campos_[3].ExtendedProperties.Add(StringRes.T_PK, StringRes.CHEQUE_INI_t);
            ph8.Campos_[3].Caption = StringRes.DESDE_Cabecera_Columna;
            ph8.Campos_.Add(new DataColumn(StringRes.TOP, Type.GetType(StringRes.INTEGER)));
            ph8.Campos_[4].ExtendedProperties.Add(StringRes.WIDTH, 10);
            ph8.Campos_[4].ExtendedProperties.Add(StringRes.T_PK, StringRes.TOP_t);
            ph8.Campos_[4].Caption = StringRes.HASTA_Cabecera_Columna;
            ph8.Campos_.Add(new DataColumn(StringRes.CODIGO, Type.GetType(StringRes.STRING)));
            ph8.Campos_[5].ExtendedProperties.Add(StringRes.WIDTH, 10);
            ph8.Campos_[5].ExtendedProperties.Add(StringRes.T_PK, StringRes.PC_t);
            ph8.Campos_[5].Caption = StringRes.ACTUAL_Cabecera_Columna;
            ph8.Campos_.Add(new DataColumn(StringRes.CTAS_BANCO_NOMBRE, Type.GetType(StringRes.STRING)));
            ph8.Campos_[6].ExtendedProperties.Add(StringRes.WIDTH, 10);
            ph8.Campos_[6].ExtendedProperties.Add(StringRes.T_PK, StringRes.CHEQUE_ADV);
            ph8.Campos_[6].Caption = StringRes.ADVERTENCIA_Cabecera_Columna;
            ph8.Ancho_ = 900;
            // The visible field is the last grid column, CTAS_BANCO_NOMBRE.
            ph8.CampoAMostrar = StringRes.CTAS_BANCO_NOMBRE;
            ph8.MuestraPK_ = true;
            // Filters are appended with StringRes.WHERE after the fixed filter, so they narrow
            // either WHEREFIJO variant.
            if (Filtros != null)
            {
                foreach (string key in Filtros.Keys)
                {
                    ph8.SQLWhereFijo = ph8.SQLWhereFijo + StringRes.WHERE + key + StringRes.SQLIGUAL + FuncionesComunes.NNString(Filtros[key]);
                }
            }
            return ph8;
        }

        public BuscadorHelper GetBusHelperChoferesXTransporte(int idTran)
        {
            BuscadorHelper bu;
            // idTran 0 passes an empty custom WHERE, so GetBuscadorHelperXTabla uses its default
            // XTABLA_WHERE; APEYNOM is the visible field in both branches.
            if (idTran == 0)
            {
                bu = GetBuscadorHelperXTabla(StringRes.CHOFERES, StringRes.EMPTY, null, StringRes.EMPTY, 500, StringRes.APEYNOM, StringRes.EMPTY);
            }
            else
            {
                // A non-zero transport gives the custom WHERE BUS_CHOXTRA + id + CPAREND, which
                // replaces the default filter entirely.
                bu = GetBuscadorHelperXTabla(StringRes.CHOFERES, StringRes.EMPTY, null, StringRes.BUS_CHOXTRA + idTran.ToString() + StringRes.CPAREND, 500, StringRes.APEYNOM, StringRes.EMPTY);
            }
            return bu;
        }

        public BuscadorHelper GetBusHelperVehiculosXTransporte(int idTran)
        {
            BuscadorHelper bu;
            if (idTran == 0)
            {
                // Same pattern as the drivers search, with PATENTE as the visible field.
                bu = GetBuscadorHelperXTabla(StringRes.VEHICULOS, StringRes.EMPTY, null, StringRes.EMPTY, 500, StringRes.PATENTE, StringRes.EMPTY);
            }
            else
            {
                // A non-zero transport restricts the vehicles with BUS_VEHTRAN_WHERE + id +
                // CPAREND.
                bu = GetBuscadorHelperXTabla(StringRes.VEHICULOS, StringRes.EMPTY, null, StringRes.BUS_VEHTRAN_WHERE + idTran.ToString() + StringRes.CPAREND, 500, StringRes.PATENTE, StringRes.EMPTY);
            }
            return bu;
        }

        public BuscadorHelper GetBusHelperTransportes()
        {
            // Built from the table class with default filter and no explicit visible field, so the
            // first string column becomes visible.
            BuscadorHelper bu = GetBuscadorHelperXTabla(StringRes.TRANSPORTES, StringRes.EMPTY, null, StringRes.EMPTY, 500, StringRes.EMPTY, StringRes.EMPTY);
            // Replaces the use case GetBuscadorHelperXTabla already looked up, so two use-case
            // queries run for this helper.
            bu.UseCaseABM_ = GetUseCase(StringRes.TRANSPORTES_USECASE, StringRes.EMPTY, StringRes.EMPTY);
            return bu;
        }

        /// <summary>
        /// One-column search over system table names; ancho sets the dialog width, 300 by default.
        /// </summary>
        public BuscadorHelper GetBusHelperTablasSistema(long ancho = 300L)
        {
            BuscadorHelper ph23 = new BuscadorHelper(EN);
            string strSQLSelect = StringRes.TABLASSISTEMA_SQLSELECT;
            string strSQLWhere = StringRes.TABLASSISTEMA_SQLWHERE;
            // The column is created without a type, so DataColumn defaults it to string.
            DataColumn ds = new DataColumn(StringRes.TABLASSISTEMA_NOMBRE);
            ds.ExtendedProperties.Add(StringRes.WIDTH, 100);

            ph23.Campos_ = new List<DataColumn>
            {
                ds
            };
            ph23.SQLSelect = strSQLSelect;
            ph23.SQLWhereFijo = strSQLWhere;
            ph23.Ancho_ = ancho;
            ph23.CampoPK = StringRes.TABLASSISTEMA_NOMBRE;
            ph23.CampoAMostrar = StringRes.TABLASSISTEMA_NOMBRE;
            ph23.Campos_[0].ExtendedProperties.Add(StringRes.T_PK, StringRes.TABLASSISTEMA_NOMBRE_t);
            ph23.MuestraPK_ = false;
            return ph23;
        }
        /// <summary>
        /// Lists the column names of one table; it uses its own ordering constant and the same
        /// one-column layout as the table search.
        /// </summary>
        public BuscadorHelper GetBusHelperCamposTablaSistema(string tabla, long ancho = 300L)
        {
            BuscadorHelper ph23 = new BuscadorHelper(EN);
            string strSQLSelect = StringRes.CAMPOSTABLASSISTEMA_SQLSELECT;
            // tabla is placed between single quotes with its own quotes doubled; null becomes an
            // empty string, giving a filter that matches no named table.
            string strSQLWhere = StringRes.CAMPOSTABLASSISTEMA_SQLWHERE + (tabla ?? string.Empty).Replace("'", "''") + StringRes.CPC;
            DataColumn ds = new DataColumn(StringRes.CAMPOSTABLASSISTEMA_COLUMNNAME);
            ds.ExtendedProperties.Add(StringRes.WIDTH, 100);

            ph23.Campos_ = new List<DataColumn>
            {
                ds
            };
            ph23.SQLSelect = strSQLSelect;
            ph23.SQLWhereFijo = strSQLWhere;
            ph23.SQLOrden = StringRes.CAMPOSTABSISTEMA_ORDER;
            ph23.Ancho_ = ancho;
            ph23.CampoPK = StringRes.CAMPOSTABLASSISTEMA_COLUMNNAME;
            ph23.CampoAMostrar = StringRes.CAMPOSTABLASSISTEMA_COLUMNNAME;
            ph23.Campos_[0].ExtendedProperties.Add(StringRes.T_PK, StringRes.CAMPOS_TABSISTEMA_COLUMN_TYPENAME);
            ph23.MuestraPK_ = false;
            return ph23;
        }

        public BuscadorHelper GetBusHelperPlanCuentas(bool CuentasTitulo = true, bool SoloActivas = true)
        {
            BuscadorHelper ph12 = new BuscadorHelper(EN);
            // CampoPK is the TITULO column; it is assigned again below with the same value.
            ph12.CampoPK = StringRes.TITULO;
            ph12.SQLSelect = StringRes.PLANCTAS_SQL;
            ph12.Campos_ = new List<DataColumn>();
            ph12.Campos_.Add(new DataColumn(StringRes.FIELD_CUENTAS_CODIGO_SINT, Type.GetType(StringRes.STRING)));
            ph12.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 30);
            ph12.Campos_[0].ExtendedProperties.Add(StringRes.T_PK, StringRes.FIELD_CUENTAS_CODIGO_SINT_t);
            ph12.Campos_[0].Caption = StringRes.NUMERO_Cabecera_Columna;
            ph12.Campos_.Add(new DataColumn(StringRes.FIELD_ART_DESCRI, Type.GetType(StringRes.STRING)));
            ph12.Campos_[1].ExtendedProperties.Add(StringRes.WIDTH, 70);
            ph12.Campos_[1].Caption = StringRes.ART_BUS_DES_CABEC;
            ph12.Campos_.Add(new DataColumn(StringRes.TITULO, Type.GetType(StringRes.STRING)));
            // The TITULO column has width 1, so it is present in the grid but practically hidden.
            ph12.Campos_[2].ExtendedProperties.Add(StringRes.WIDTH, 1);
            ph12.Campos_[2].ExtendedProperties.Add(StringRes.T_PK, StringRes.TITULO_t);
            ph12.Campos_[2].Caption = StringRes.TIPO_CUENTA_Cabecera_Columna;
            // The filter always starts with CPA_NIVELCUENTA; CuentasTitulo false and SoloActivas
            // true each append a fragment. Example: the defaults (true, true) give CPA_NIVELCUENTA
            // + PLANCTAS_WHERE_SOLOACTIVAS.
            string strWhere = StringRes.CPA_NIVELCUENTA;
            if (!CuentasTitulo)
            {
                strWhere = strWhere + StringRes.PLANCTAS_WHERE_CUENTASTITULO;
            }
            if (SoloActivas)
            {
                strWhere = strWhere + StringRes.PLANCTAS_WHERE_SOLOACTIVAS;
            }
            // The visible field is NOMBRE, which is not one of the three grid columns.
            ph12.CampoAMostrar = StringRes.NOMBRE;
            ph12.CampoPK = StringRes.TITULO;
            ph12.SQLWhereFijo = strWhere;
            ph12.SQLOrden = StringRes.FIELD_CUENTAS_CODIGO_SINT_t;
            ph12.Ancho_ = 700;
            ph12.MuestraPK_ = false;
            // Maintenance use case looked up with PLANCTAS_USE_CASE_1 and no extra code.
            ph12.UseCaseABM_ = GetUseCase(StringRes.PLANCTAS_USE_CASE_1, StringRes.EMPTY);
            return ph12;
        }

        /// <summary>
        /// Obtiene el buscador de una vista, no uno como requerido.
        /// </summary>
        /// <param name="nombreVista">a que tabla o vista hace referencia el buscador</param>
        /// <param name="PrimaryKey">valor del campo pk de la tabla, vista, etc</param>
        /// <param name="CampoAMostrar">campo a mostrar</param>
        /// <param name="CamposAConsultarYMostrar">campos a mostrar separados por ','</param>
        /// <param name="NombreCamposAMostrar">nombre de campos a mostrar(campo caption)</param>
        /// <param name="AnchoCamposAMostrar">ancho de campos a mostrar</param>
        /// <param name="Where">secuencia del where</param>
        /// <param name="AnchoBuscador">ancho del buscador por defecto sera 500</param>
        /// <returns></returns>
        public BuscadorHelper GetBusHelperXVista(string nombreVista, string PrimaryKey, string CampoAMostrar, string CamposAConsultarYMostrar, string NombreCamposAMostrar = "", string AnchoCamposAMostrar = "", string Where = "", int AnchoBuscador = 500)
        {
            // All three lists are split on ','; names and widths are matched to fields by
            // position, so whenever they are non-empty they need at least as many entries as
            // CamposAConsultarYMostrar, or the indexing below throws IndexOutOfRangeException.
            string[] campos = CamposAConsultarYMostrar.Trim().Split(',');
            string[] nombreCampos = NombreCamposAMostrar.Trim().Split(',');
            string[] anchoCampos = AnchoCamposAMostrar.Trim().Split(',');

            // The field list and view name are upper-cased before being placed into the SELECT;
            // VISTA_FIN closes the statement.
            string sqlselect = StringRes.SQLSELECT + CamposAConsultarYMostrar.ToUpper() + StringRes.SQLFROM + nombreVista.ToUpper() + StringRes.VISTA_FIN;

            BuscadorHelper DialogoBuscar = new BuscadorHelper(EN)
            {
                CampoPK = PrimaryKey.ToUpper(), // A donde hace referencia el campo PK (el buscador no le da valor)
                SQLSelect = sqlselect,
                SQLWhereFijo = Where,
                Campos_ = new List<DataColumn>(),
                Ancho_ = AnchoBuscador
            };

            // One grid column per requested field, each declared with the INTEGER type name
            // whatever its content.
            for (int i = 0; i < campos.Length; i++)
            {
                DialogoBuscar.Campos_.Add(new DataColumn(campos[i].ToString().ToUpper(), Type.GetType(StringRes.INTEGER))); // esto solo es el tipo de campo

                // When widths are given, the raw text piece is stored, so WIDTH holds a string
                // here but an int in the else branch.
                if (!String.IsNullOrEmpty(AnchoCamposAMostrar))
                {
                    DialogoBuscar.Campos_[i].ExtendedProperties.Add(StringRes.WIDTH, anchoCampos[i]); // El ancho que utilizará
                }
                else
                {
                    // Even split with integer division: three fields get 100 / 3 = 33 each, seven
                    // fields get 14.
                    DialogoBuscar.Campos_[i].ExtendedProperties.Add(StringRes.WIDTH, 100 / campos.Count());
                }

                // T_PK is SQLASTERISCOB followed by the upper-cased field name.
                DialogoBuscar.Campos_[i].ExtendedProperties.Add(StringRes.T_PK, StringRes.SQLASTERISCOB + campos[i].ToString().ToUpper());

                if (!String.IsNullOrEmpty(NombreCamposAMostrar))
                {
                    // Captions come from the names list by position; without names, the
                    // upper-cased field name is the caption.
                    DialogoBuscar.Campos_[i].Caption = nombreCampos[i].ToString();
                }
                else
                {
                    DialogoBuscar.Campos_[i].Caption = campos[i].ToString().ToUpper();
                }
            }

            // MuestraPK_ is left unset, and CampoAMostrar is upper-cased to match the upper-cased
            // column names.
            DialogoBuscar.CampoAMostrar = CampoAMostrar.ToUpper(); // cuál de todos los campos va a ser mostrado en el textbox visible

            return DialogoBuscar;
        }

        /// <summary>
        ///  Configuraciones del buscador por defecto para algunas tablas, para el resto lo configura dependiendo del codigo de la tabla.
        /// </summary>
        /// <param name="sTabla">tabla o vista o procedure para el buscador</param>
        /// <param name="sCampo">campo que busca dentro del data</param>
        /// <param name="Filtros">array de filtros eg: dIAS=12, por=jhon</param>
        /// <param name="sCustomWhere">where personalizado de la busqueda</param>
        /// <param name="Ancho">el ancho del buscador en pantalla</param>
        /// <param name="CampoAMostrar">campo personalizado a mostrar</param>
        /// <param name="CampoOrderBy">campo personalizado por el que se va a ordenar</param>
        /// <returns></returns>
        public BuscadorHelper GetBuscadorHelperXTabla(string sTabla, string sCampo = "", Dictionary<string, object> Filtros = null, string sCustomWhere = "", int Ancho = 500, string CampoAMostrar = "", string CampoOrderBy = "")
        {
            BuscadorHelper ph = new BuscadorHelper(EN);
            // The type name is upper-cased before lookup, so the Tabla classes must be named in
            // upper case; an unresolved name gives a null Type, CreateInstance throws, and the
            // empty catch leaves tbl null.
            Type t = Type.GetType(sTabla.ToUpper());
            Tabla tbl = null;
            // On failure tbl stays null and the helper is returned with no columns or select, only
            // its use case set.
            try
            {
                tbl = (Tabla)Activator.CreateInstance(t, new object[] { EN });
            }
            catch (Exception) { }
            string sSQLWhere;
            // A custom WHERE replaces both XTABLA_WHERE and Filtros; filters are read only when
            // sCustomWhere is empty.
            if (string.IsNullOrEmpty(sCustomWhere))
            {
                sSQLWhere = StringRes.XTABLA_WHERE;
                if (Filtros != null)
                {
                    foreach (string key in Filtros.Keys)
                    {
                        // Uses StringRes.IGUAL here rather than SQLIGUAL; each filter is appended
                        // after StringRes.WHERE, so multiple keys accumulate.
                        sSQLWhere += StringRes.WHERE + key + StringRes.IGUAL + FuncionesComunes.NNString(Filtros[key]);
                    }
                }
            }
            else
                sSQLWhere = sCustomWhere;

            if (tbl != null)
            {
                // The table must define at least one primary-key column; PrimaryKey[0] throws
                // IndexOutOfRangeException otherwise. That column becomes both CampoPK and the
                // first grid column.
                ph.CampoPK = tbl.PrimaryKey[0].ColumnName;
                ph.Campos_ = new List<DataColumn>
                {
                    tbl.PrimaryKey[0]
                };
                ph.Campos_[0].ExtendedProperties.Add(StringRes.WIDTH, 30); // El ancho que utilizará
                // GetSelect(false) supplies the select text from the table object itself.
                ph.SQLSelect = tbl.GetSelect(false);
                ph.SQLWhereFijo = sSQLWhere;
                ph.SQLOrden = CampoOrderBy;
                ph.Ancho_ = Ancho;

                // An explicit CampoAMostrar must name a column of the table; DataColumnCollection
                // returns null for an unknown name, and the next line then fails.
                if (!string.IsNullOrEmpty(CampoAMostrar))
                {
                    ph.CampoAMostrar = CampoAMostrar;
                    tbl.Columns[CampoAMostrar].ExtendedProperties.Add(StringRes.WIDTH, 70);
                    ph.Campos_.Add(tbl.Columns[CampoAMostrar]);
                }
                else
                {
                    // Without CampoAMostrar, the first string column that is not the key, and that
                    // equals sCampo when sCampo is given, becomes the visible column; break stops
                    // at the first match. If none matches, only the key column is shown and
                    // CampoAMostrar stays unset.
                    foreach (DataColumn dc in tbl.Columns)
                    {
                        // DataType.ToString() gives the full type name, compared with
                        // StringRes.STRING, the same name passed to Type.GetType elsewhere.
                        if (dc.DataType.ToString() == StringRes.STRING && dc.ColumnName != ph.CampoPK)
                        {
                            if (string.IsNullOrEmpty(sCampo) || dc.ColumnName == sCampo)
                            {
                                ph.CampoAMostrar = dc.ColumnName; // cuál de todos los campos va a ser mostrado en el textbox visible
                                dc.ExtendedProperties.Add(StringRes.WIDTH, 70);
                                ph.Campos_.Add(dc);
                                break;
                            }
                        }
                    }
                }

                ph.MuestraPK_ = false; // si muestra la PK en un textbox al lado del pk_ visible.
            }

            // CONDIMPOSITIVA has its own use-case lookup; every other table queries
            // BUSCADORXTABLA_USECASE with BUSCADORXTABLA_USECASE2 + the upper-cased table name.
            // This runs even when tbl is null.
            ph.UseCaseABM_ = (sTabla.ToUpper() == StringRes.CONDIMPOSITIVA) ? GetUseCase(StringRes.CONDIMPOSITIVA_1, StringRes.EMPTY, StringRes.EMPTY) : GetUseCase(StringRes.BUSCADORXTABLA_USECASE, StringRes.BUSCADORXTABLA_USECASE2 + sTabla.ToUpper());
            return ph;
        }

        /// <summary>
        /// Listado de los casos de uso asignados por formularios.
        /// </summary>
        /// <param name="form">string con el nombre del formulario a buscar</param>
        /// <returns>retorna la tabla del resultado de la busqueta x formulario</returns>
        public DataTable GetUseCasesByForm(string form)
        {
            // Binds through EN.AddParameter rather than EN.DB.AddParameter as most methods here
            // do.
            string sql = StringRes.USECASEBYFORM;
            EN.AddParameter(StringRes.SENTENCE_FORM, form);
            return EN.Query(sql);
        }

        /// <summary>
        /// Listado de los casos de uso asignados por formularios.
        /// </summary>
        /// <param name="sForm">string con el nombre del formulario</param>
        /// <param name="sPar">string con el grupo por formulario</param>
        /// <param name="sCod">string con el codigo de formulario</param>
        /// <param name="todos">bool por si son todos los formularios</param>
        /// <param name="sCom">string con le codigo de comprobante por formulario </param>
        /// <returns>retorna el nombre del formulario asignado en usu_casos</returns>
        public string GetUseCase(string sForm, string sPar = "", string sCod = "", bool todos = false, string sCom = "")
        {
            // All five bindings are always added, though the SQL only uses those its appended
            // clauses refer to; sForm, sPar, sCod and sCom must not be null because ToUpper is
            // called on each.
            EN.DB.AddParameter(StringRes.SENTENCE_INT_NUMBER, EN.Usuario.NUMERO_);
            EN.DB.AddParameter(StringRes.SENTENCE_FORM, sForm.ToUpper().Trim());
            EN.DB.AddParameter(StringRes.SENTENCE_CASE_PAR, sPar.ToUpper().Trim());
            EN.DB.AddParameter(StringRes.SENTENCE_CASE_COD, sCod.ToUpper().Trim());
            EN.DB.AddParameter(StringRes.SENTENCE_CASE_COM, sCom.ToUpper().Trim());

            string sql;
            if (!todos)
                sql = StringRes.USECASE1;
            else
                sql = StringRes.USECASE2;

            if (!string.IsNullOrEmpty(sPar))
                sql += StringRes.USECASE3;
            if (!string.IsNullOrEmpty(sCod))
                sql += StringRes.USECASE4;
            if (!string.IsNullOrEmpty(sCom))
                sql += StringRes.USECASE5;
            // The first value returned by the assembled statement is the result; no try/catch, so
            // database errors reach the caller.
            return EN.DB.GetString(sql);
        }

        /// <summary>
        /// Obtiene el nombre del formulario a través del codigo de comprobante
        /// </summary>
        /// <param name="sCom">string con el nombre del comprobante</param>
        /// <returns>retorna el formulario asignado a un cod</returns>
        public string GetFormNameFromCOM(string sCom)
        {
            // Guarantees the code begins with APOST; without it the prefix is added and the rest
            // upper-cased and trimmed. A code already starting with it is normalised at the
            // binding below.
            if (!sCom.StartsWith(StringRes.APOST))
            {
                sCom = StringRes.APOST + sCom.ToUpper().Trim();
            }
            // Upper-cased and trimmed again, which leaves an already normalised code unchanged.
            EN.DB.AddParameter(StringRes.SENTENCE_CASE_COM, sCom.ToUpper().Trim());
            string sql = StringRes.FORMNAMEFROMCOM_SQL;
            return EN.DB.GetString(sql);
        }



        /// <summary>
        /// Obtiene los datos del reporte, dependiendo el id de la exportación.
        /// </summary>
        /// <param name="id">el id a buscar en el reporte base</param>
        /// <param name="NumEstilo">es el estilo que tiene el dataset, se descarta cuando es visor</param>
        /// <param name="sTabla">es el tipo de reporte que tiene el dataset, se descarta cuando es visor</param>
        /// <param name="nTipCom">numero del tipo de comprobante por si es un visor</param>
        /// <param name="sCodCom">codigo del comprobante por si es un visor</param>
        /// <returns>retorna datatable de la consulta del id y estilo.</returns>
        public DataSet GetReportData(int id, Int16 NumEstilo = 0, string sTabla = "", Int16 nTipCom = 0, string sCodCom = "")
        {
            // Collects every table a report needs into one DataSet: optional logo and signature
            // images, the company row, then one table per applicable layout type. When id is 0,
            // the document id is looked up from nTipCom, NumEstilo and sCodCom. Returns null when
            // no id is found; any exception is wrapped in GETREPORTDATA_EXC.
            DataSet ds = new DataSet();
            try
            {
                // A true Setear on STRESTIL_LUG_LOGO makes its TEXTO1_ available; that text,
                // upper-cased, trimmed and stripped of STRESTIL_IMG_PREFIJO, names the image to
                // load.
                if (EN.PH.Setear(StringRes.STRESTIL_LUG_LOGO))
                {
                    EN.DB.AddParameter(StringRes.IMG_NOMBRE, EN.PH.TEXTO1_.ToUpper().Trim().Replace(StringRes.STRESTIL_IMG_PREFIJO, StringRes.EMPTY));
                    IMAGENES img = new IMAGENES(EN);
                    // Consultar fills img.dt using the IMG_NOMBRE binding just added; the table is
                    // then renamed to SENTENCE_IMG1 so it can be found by that name.
                    img.Consultar(img.dt, StringRes.SQL_IMG_BASE64STR);
                    img.dt.TableName = StringRes.SENTENCE_IMG1;
                    ds.Tables.Add(img.dt);
                }
                if (EN.PH.Setear(StringRes.STRESTIL_PIE_FIRMA))
                {
                    // The signature image uses the same parameter name; its table goes into the
                    // DataSet as SENTENCE_IMG2.
                    EN.DB.AddParameter(StringRes.IMG_NOMBRE, EN.PH.TEXTO1_.ToUpper().Trim().Replace(StringRes.STRESTIL_IMG_PREFIJO, StringRes.EMPTY));
                    IMAGENES img2 = new IMAGENES(EN);
                    img2.Consultar(img2.dt, StringRes.SQL_IMG_BASE64STR);
                    img2.dt.TableName = StringRes.SENTENCE_IMG2;
                    ds.Tables.Add(img2.dt);
                }
                // The company row is fetched with the same IMG_NOMBRE parameter name, now holding
                // the company number; no ClearAllParameters runs before it.
                EN.DB.AddParameter(StringRes.IMG_NOMBRE, EN.Empresa.NUMERO_);
                EMPRESAS emp = new EMPRESAS(EN);
                emp.Consultar(emp.dt, StringRes.SQL_EMPRESA);
                emp.dt.TableName = StringRes.SENTENCE_EMPRESA;
                ds.Tables.Add(emp.dt);
                // Only with NumEstilo > 0 and a missing sTabla or nTipCom are both values taken
                // from the print style; Validar reads the style whose NUMERO_ is set.
                if (NumEstilo > 0)
                {
                    if (string.IsNullOrEmpty(sTabla) || nTipCom == 0)
                    {
                        ESTILOIMPRESION ei = new ESTILOIMPRESION(EN)
                        {
                            NUMERO_ = NumEstilo
                        };
                        ei.Validar();
                        sTabla = ei.TABLA_;
                        nTipCom = ei.TIPCOM_;
                    }
                }

                string sSQL = StringRes.EMPTY;
                // id 0 means the document must be found: parameters are cleared and rebound with
                // type, style and code under three names.
                if (id == 0)
                {
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter(StringRes.STRESTIL_APOST, nTipCom);
                    EN.DB.AddParameter(StringRes.STRESTIL_APOST2, NumEstilo);
                    EN.DB.AddParameter(StringRes.STRESTIL_APOST3, sCodCom);
                    switch (sTabla)
                    {
                        // For FACTURA with no style the query is SQL_DAO1, plus SQL_DAO2 when
                        // sCodCom is given, plus SQL_DAO3 for nTipCom 4 or 5, closed by SQL_aso.
                        case var _ when sTabla == StringRes.FACTURA:
                            if (NumEstilo == 0)
                            {
                                sSQL = StringRes.SQL_DAO1 + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sCodCom), StringRes.SQL_DAO2, StringRes.EMPTY));
                                if (nTipCom == 4 || nTipCom == 5)
                                {
                                    sSQL += StringRes.SQL_DAO3;
                                }
                                sSQL += StringRes.SQL_aso;
                            }
                            else
                            {
                                // With a style, SQL_DAO4 is tried first; if it yields 0, SQL_DAO1
                                // is tried with SQL_DAO5, and SQL_DAO3 is skipped when sCodCom
                                // equals SQLCOM_OSFB.
                                sSQL = StringRes.SQL_DAO4 + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sCodCom), StringRes.SQL_DAO5, StringRes.EMPTY));
                                if (nTipCom == 4 || nTipCom == 5)
                                {
                                    sSQL += StringRes.SQL_DAO3;
                                }
                                sSQL += StringRes.SQL_aso;
                                id = EN.DB.GetNumber(sSQL);
                                if (id == 0)
                                {
                                    sSQL = StringRes.SQL_DAO1 + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sCodCom), StringRes.SQL_DAO5, StringRes.EMPTY));
                                    if (nTipCom == 4 || nTipCom == 5)
                                    {
                                        if (sCodCom != StringRes.SQLCOM_OSFB)
                                            sSQL += StringRes.SQL_DAO3;
                                    }
                                    sSQL += StringRes.SQL_aso;
                                    id = EN.DB.GetNumber(sSQL);
                                }
                            }
                            id = EN.DB.GetNumber(sSQL);
                            break;
                        // NOTASCRE, NOTASDEB and REMITO each run a single lookup; any other table
                        // leaves id at 0, which makes the method return null.
                        case var _ when sTabla == StringRes.NOTASCRE:
                            sSQL = StringRes.SQL_DAO6 + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sCodCom), StringRes.SQL_DAO2, StringRes.EMPTY)) + StringRes.SQL_DAO7;
                            id = EN.DB.GetNumber(sSQL);
                            break;
                        case var _ when sTabla == StringRes.NOTASDEB:
                            sSQL = StringRes.SQL_DAO8 + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sCodCom), StringRes.SQL_DAO2, StringRes.EMPTY)) + StringRes.SQL_DAO9;
                            id = EN.DB.GetNumber(sSQL);
                            break;
                        case var _ when sTabla == StringRes.REMITO:
                            sSQL = StringRes.SQL_DAO10 + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sCodCom), StringRes.SQL_DAO5, StringRes.EMPTY)) + StringRes.SQL_DAO11;
                            id = EN.DB.GetNumber(sSQL);
                            break;
                    }
                }
                // From here id identifies the document, and the DataSet takes sTabla as its name.
                if (id > 0)
                {
                    ds.DataSetName = sTabla;

                    // Without a code it is read from the document by id, so the layout filtering
                    // below still knows the comprobante.
                    if (string.IsNullOrWhiteSpace(sCodCom))
                    {
                        EN.DB.ClearAllParameters();
                        EN.DB.AddParameter(StringRes.STRESTIL_APOST, id);
                        sCodCom = ObtenerCodigoComprobanteParaReporte(sTabla);
                    }


                    // Clears the id binding and binds the table name to read its layout types.
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter(StringRes.STRESTIL_APOST, sTabla);
                    DataTable dtGetCaseLayout = EN.Query(StringRes.SQL_DAO12); // Obtengo TiposLayout

                    // Valido que tenga todos los tipos de layout que debería
                    if (VerificarTiposLayout(sTabla, dtGetCaseLayout))
                    {
                        // En caso de que se hayan creado nuevos tipos de layout, vuelvo a consultar
                        EN.DB.ClearAllParameters();
                        EN.DB.AddParameter(StringRes.STRESTIL_APOST, sTabla);
                        // The second read uses SQL_DAO13 instead of SQL_DAO12; dtGetCaseLayout is
                        // replaced by that result.
                        dtGetCaseLayout = EN.Query(StringRes.SQL_DAO13);
                    }

                    DataTable dt = null;
                    EN.DB.ClearAllParameters();
                    // All layout queries below share this single binding of the document id under
                    // STRESTIL_APOST.
                    EN.DB.AddParameter(StringRes.STRESTIL_APOST, id);

                    foreach (DataRow dr in dtGetCaseLayout.Rows) // consulta para cada uno de los tipos de layouts
                    {
                        // Filtramos los tipos de layout de los que no son del tipo de comprobante
                        if (!TiposLayoutAplicaAlComprobante(FuncionesComunes.NNString(dr[StringRes.STRESTIL_COMPROBANTES]), sCodCom))
                        {
                            continue;
                        }

                        // A layout is queried when its INTELLI flag is 1, when nTipCom is above 2,
                        // or when its name contains STRESTIL_FCA_A or STRESTIL_FCA_B; the
                        // non-short-circuit | evaluates both Contains calls.
                        if (FuncionesComunes.NNInt16(dr[StringRes.INTELLI]) == 1 || nTipCom > 2 || ((FuncionesComunes.NNString(dr[StringRes.FIELD_TIPOSLAYOUT_NOMBRE])).ToUpper()).Contains(StringRes.STRESTIL_FCA_A) | ((FuncionesComunes.NNString(dr[StringRes.FIELD_TIPOSLAYOUT_NOMBRE])).ToUpper()).Contains(StringRes.STRESTIL_FCA_B))
                        {
                            // Each layout row carries its own SQL; its STRESTIL_SENSQL_PARAM
                            // placeholder is rewritten to STRESTIL_APOST, so it reads the bound
                            // id.
                            dt = EN.Query(FuncionesComunes.NNString(dr[StringRes.FIELD_TIPOSLAYOUT_SENSQL]).Replace(StringRes.STRESTIL_SENSQL_PARAM, StringRes.STRESTIL_APOST));
                            // Table names come from the layout name with STRESTIL_BRACKETC
                            // replaced; two layouts producing the same name make Tables.Add throw
                            // DuplicateNameException, which surfaces as GETREPORTDATA_EXC.
                            dt.TableName = FuncionesComunes.NNString(dr[StringRes.FIELD_TIPOSLAYOUT_NOMBRE]).Trim().Replace(StringRes.STRESTIL_BRACKETC, StringRes.STRESTIL_BRACKETC_REEMPLAZO);
                            // When a TOTALS column exists and TOTALSTRING does not yet, one is
                            // added and filled on the first row only with the amount in words.
                            // Example: a first-row total of 150 stores ImporteEnLetras(150.0).
                            if (dt.Rows.Count > 0 && dt.Columns.Contains(StringRes.STRESTLAYOUT_TOTALS) && !dt.Columns.Contains(StringRes.STRESTLAYOUT_TOTALSTRING))
                            {
                                dt.Columns.Add(StringRes.STRESTLAYOUT_TOTALSTRING, Type.GetType(StringRes.STRING));
                                dt.Rows[0][StringRes.STRESTLAYOUT_TOTALSTRING] = FuncionesComunes.ImporteEnLetras(FuncionesComunes.NNDouble(FuncionesComunes.NNDecimal(dt.Rows[0][StringRes.STRESTLAYOUT_TOTALS])));
                            }
                            ds.Tables.Add(dt);
                        }
                    }
                }
                else
                {
                    // No id: null, not an empty DataSet, even though the image and company tables
                    // were already loaded.
                    return null;
                }

            }
            catch (Exception ex)
            {
                // Every failure is wrapped with GETREPORTDATA_EXC and keeps the original exception
                // as inner exception.
                throw new Exception(StringRes.GETREPORTDATA_EXC, ex);
            }
            return ds;
        }

        /// <summary>
        /// Determina si el TipoLayout es aplicable al comprobante.
        /// Si el campo COMPROBANTES está vacío, el layout aplica a todos los comprobantes.
        /// Si tiene valores separados por coma, solo aplica a los comprobantes incluidos.
        /// Ej: "XRE,AUZ" → aplica solo a comprobantes XRE y AUZ.
        /// </summary>
        private static bool TiposLayoutAplicaAlComprobante(string comprobantesLayout, string codigoCom)
        {
            // Si el campo COMPROBANTES está vacío o es null, aplica a todos los comprobantes
            if (string.IsNullOrWhiteSpace(comprobantesLayout))
            {
                return true;
            }

            // Si no hay código de comprobante, no se puede filtrar, se muestra
            if (string.IsNullOrWhiteSpace(codigoCom))
            {
                return true;
            }

            // Comparar con los comprobantes separados por coma
            string codigoComTrim = codigoCom.Trim();
            // Pieces are trimmed and compared ignoring case. Example: comprobantesLayout "XRE,
            // auz" with codigoCom "AUZ " matches on the second piece.
            foreach (string comp in comprobantesLayout.Split(','))
            {
                if (string.Equals(comp.Trim(), codigoComTrim, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // A non-empty list with no match excludes the layout for this comprobante.
            return false;
        }

        /// <summary>
        /// Obtiene el código de comprobante a partir del tipo de documento.
        /// Se utiliza cuando no se proporciona el código de comprobante explícitamente.
        /// </summary>
        private string ObtenerCodigoComprobanteParaReporte(string sTabla)
        {
            // Each query reads the document id from the STRESTIL_APOST binding set by the caller
            // just before; NOTASDEB and ORDEN share SQL_DAO16. Unknown tables return empty, which
            // makes every layout apply.
            switch (sTabla)
            {
                case var _ when sTabla == StringRes.FACTURA:
                    return FuncionesComunes.NNString(EN.DB.GetString(StringRes.SQL_DAO14, true));
                case var _ when sTabla == StringRes.NOTASCRE:
                    return FuncionesComunes.NNString(EN.DB.GetString(StringRes.SQL_DAO15, true));
                case var _ when sTabla == StringRes.NOTASDEB:
                case var _ when sTabla == StringRes.ORDEN:
                    return FuncionesComunes.NNString(EN.DB.GetString(StringRes.SQL_DAO16, true));
                case var _ when sTabla == StringRes.REMITO:
                    return FuncionesComunes.NNString(EN.DB.GetString(StringRes.SQL_DAO17, true));
                default:
                    return StringRes.EMPTY;
            }
        }

        /// <summary>
        /// Grabar un talonario
        /// </summary>
        /// <param name="talo">talonario a grabar</param>
        /// <param name="sCom">codigo del comprobante</param>
        /// <param name="sLetra">string con la letra del comprobante</param>
        /// <param name="sTipCae">string con le tipo de cae global</param>
        /// <returns>retorna true si se graba correctamente, si no salta excepcíon</returns>
        public bool GrabaTalonario(TALONARIOS talo, string sCom, string sLetra, string sTipCae = "")
        {
            // sError is filled by the table methods on failure and becomes the message of the
            // exception rethrown in the catch.
            string sError = StringRes.EMPTY;
            try
            {
                // Everything below, including the log entry, runs inside one transaction; any
                // exception rolls it back.
                EN.DB.InicioTransaccion();
                string sAcc = StringRes.EMPTY;
                string sDetLog = StringRes.EMPTY;
                // NUMERO_ 0 marks a new talonario, inserted with Agregar; otherwise Modificar
                // updates it and the log detail records name, NUMTAL_ and letter.
                if (talo.NUMERO_ == 0)
                {
                    sAcc = StringRes.LOG_ACCION_A;
                    sDetLog = StringRes.GRABATALONARIO_DET1 + talo.NOMBRE_;
                    if (!talo.Agregar(false, ref sError))
                        throw new Exception(StringRes.GRABATALONARIO_EXC1);
                }
                else
                {
                    sAcc = StringRes.LOG_ACCION_M;
                    sDetLog = StringRes.GRABATALONARIO_DET2 + talo.NOMBRE_ + StringRes.GRABATALONARIO_DET3 + talo.NUMTAL_.ToString() + StringRes.GRABATALONARIO_DET4 + sLetra;
                    if (!talo.Modificar(StringRes.EMPTY, ref sError))
                        throw new Exception(StringRes.GRABATALONARIO_EXC2);
                }
                // Each talonario has its own generator named GRABATALONARIO_SGEN + its number,
                // created on first save and then set to NUMTAL_.
                string sGenerador = StringRes.GRABATALONARIO_SGEN + talo.NUMERO_.ToString();
                if (!EN.DB.ExisteGenerador(sGenerador))
                    EN.DB.CrearGenerador(sGenerador);
                EN.DB.SetGenerator(sGenerador, talo.NUMTAL_);
                COMPROXTAL comtal = new COMPROXTAL(EN);
                // With both code and letter, the comprobante–talonario link is updated if it
                // exists or inserted if not; with either one empty, the link for this talonario
                // and sCom is deleted.
                if (!string.IsNullOrEmpty(sCom) && !string.IsNullOrEmpty(sLetra))
                {
                    comtal.COMPRO_ = sCom;
                    comtal.TALONA_ = talo.NUMERO_;
                    if (comtal.Validar())
                    {
                        comtal.LETRA_ = sLetra;
                        if (!comtal.Modificar(StringRes.EMPTY, ref sError))
                            throw new Exception(StringRes.GRABATALONARIO_EXC3);
                    }
                    else
                    {
                        comtal.LETRA_ = sLetra;
                        if (!comtal.Agregar(false, ref sError))
                            throw new Exception(StringRes.GRABATALONARIO_EXC4);
                    }
                }
                else
                {
                    // Eliminar receives a raw WHERE built from the talonario number and sCom,
                    // closed by APOST.
                    comtal.Eliminar(StringRes.GRABATALONARIO_CWHERE1 + talo.NUMERO_.ToString() + StringRes.GRABATALONARIO_CWHERE2 + sCom + StringRes.APOST, false, ref sError);
                }

                // For CAE talonarios sTipCae is required; its first piece goes to TEXTO1_ and the
                // remainder to TEXTO2_ of a per-boca parameter coded GRABATALONARIO_TIPCAE + BOCA_
                // formatted with GRABATALONARIO_FORMAT.
                if (talo.CONCAE_)
                {
                    if (string.IsNullOrEmpty(sTipCae))
                        throw new Exception(StringRes.GRABATALONARIO_EXC5);
                    sDetLog += StringRes.GRABATALONARIO_DET6 + sTipCae;
                    string sCodigo = StringRes.GRABATALONARIO_TIPCAE + talo.BOCA_.ToString(StringRes.GRABATALONARIO_FORMAT);
                    PARAMETROS parEfe = new PARAMETROS(EN)
                    {
                        EMPRES_ = EN.Empresa.NUMERO_,
                        CODIGO_ = sCodigo
                    };
                    // ExtractValor shortens sTipCae by reference with GRABATALONARIO_COLON as
                    // separator, which is why TEXTO2_ gets what is left after the first piece.
                    string sPar1 = FuncionesComunes.ExtractValor(ref sTipCae, StringRes.GRABATALONARIO_COLON);
                    // The parameter row is updated if it exists for this company and code,
                    // otherwise inserted with a descriptive DESCRI_.
                    if (parEfe.Validar())
                    {
                        parEfe.TEXTO1_ = sPar1;
                        parEfe.TEXTO2_ = sTipCae;
                        parEfe.Modificar(StringRes.EMPTY, ref sError);
                    }
                    else
                    {
                        parEfe.DESCRI_ = StringRes.GRABATALONARIO_DESCRI + talo.BOCA_.ToString();
                        parEfe.TEXTO1_ = sPar1;
                        parEfe.TEXTO2_ = sTipCae;
                        parEfe.Agregar(false, ref sError);
                    }
                }
                // The log entry is written inside the transaction, before the commit.
                EN.GrabarLog(sAcc, sDetLog, 0, StringRes.EMPTY);

                EN.DB.FinTransaccion();
                return true;

            }
            catch (Exception ex)
            {

                // Rolls back, writes an error log naming code and letter, then rethrows with
                // sError as message and the original exception inside.
                EN.DB.RollbackTransaccion();
                FuncionesComunes.WriteLog(ex, StringRes.GRABATALONARIO_WRITE1 + sCom + StringRes.GRABATALONARIO_WRITE2 + sLetra);
                throw new Exception(sError, ex);
            }
        }

        /// <summary>
        /// Eliminar un talonario
        /// </summary>
        /// <param name="talo">talonario a eliminar</param>
        /// <param name="sCom">codigo del comprobante</param>
        /// <returns>retorna true si se graba correctamente, si no salta excepcíon</returns>
        public bool EliminarTalonario(TALONARIOS talo, string sCom)
        {
            // Deletes the link row first and the talonario after, inside one transaction, so a
            // failure in either leaves both in place.
            string sError = StringRes.EMPTY;
            try
            {
                EN.DB.InicioTransaccion();
                COMPROXTAL comtal = new COMPROXTAL(EN)
                {
                    COMPRO_ = sCom,
                    TALONA_ = talo.NUMERO_
                };
                // Eliminar is called with the key fields set just above and an empty WHERE string.
                if (!comtal.Eliminar(StringRes.EMPTY, false, ref sError))
                    throw new Exception(StringRes.ELIMINARTALONAR_EXC1 + sCom);
                if (!talo.Eliminar(StringRes.EMPTY, false, ref sError))
                    throw new Exception(StringRes.ELIMINARTALONAR_EXC2);
                // Logged with action LOG_ACCION_B and the talonario number before commit.
                EN.GrabarLog(StringRes.LOG_ACCION_B, StringRes.ELIMINARTALONAR_DET1 + talo.NOMBRE_, talo.NUMERO_, StringRes.EMPTY);
                EN.DB.FinTransaccion();

                return true;

            }
            catch (Exception ex)
            {

                // Same rollback, log and rethrow pattern as GrabaTalonario.
                EN.DB.RollbackTransaccion();
                FuncionesComunes.WriteLog(ex, StringRes.ELIMINARTALONAR_WRITE1 + sCom);
                throw new Exception(sError, ex);
            }
        }

        /// <summary>
        /// Obtiene el Número de convertido del intelli.
        /// </summary>
        /// <param name="NroIntelli">numero del intelli</param>
        /// <returns>retorna NUMERO de la tabla exportaciones y converidas </returns>
        public int FindExportacionConvertida(Int16 NroIntelli)
        {
            // Binds the number under STRESTIL_APOST without ClearAllParameters, so earlier
            // bindings remain on EN.DB.
            EN.DB.AddParameter(StringRes.STRESTIL_APOST, NroIntelli);
            string sql = StringRes.FINDEXPORTCONVERT;

            return EN.DB.GetNumber(sql);
        }

        /// <summary>
        /// grilla de los campos del las tablas y vistas
        /// </summary>
        /// <param name="st">INFORMATION_SCHEMA</param>
        /// <returns>retorna datatable de la consulta de un explorador</returns>
        public DataTable GetSTFields(string st)
        {
            // Binds ten fixed values before running st: two GETSTFIELDS_YES strings, four 1s, the
            // current time twice and two zeros, so a statement referring to these names finds them
            // bound.
            EN.DB.AddParameter(StringRes.STRESTIL_APOST3, StringRes.GETSTFIELDS_YES);
            EN.DB.AddParameter(StringRes.STRESTIL_APOST4, StringRes.GETSTFIELDS_YES);
            EN.DB.AddParameter(StringRes.STRESTIL_APOST5, 1);
            EN.DB.AddParameter(StringRes.STRESTIL_APOST6, 1);
            EN.DB.AddParameter(StringRes.STRESTIL_APOST7, 1);
            EN.DB.AddParameter(StringRes.STRESTIL_APOST8, 1);
            EN.DB.AddParameter(StringRes.SENTENCE_CC_ASI, FuncionesComunes.Now());
            EN.DB.AddParameter(StringRes.SENTENCE_CC_FECHA, FuncionesComunes.Now());
            EN.DB.AddParameter(StringRes.XML_EMPTY, 0);
            EN.DB.AddParameter(StringRes.XML_EMPTY2, 0);
            return EN.Query(st);

        }

        /// <summary>
        /// Filtros de una consulta, excepcion numero tabla
        /// </summary>
        /// <param name="tbl">tabla</param>
        /// <param name="cp">diccionario con los filtros</param>
        public void ConsultarConFiltros(ref Tabla tbl, Dictionary<string, object> cp)
        {
            // Each dictionary entry is imported as a parameter and referenced in the WHERE by its
            // own key. Example: {"CUENTA": 5} adds CONFILTROS_AND + "CUENTA" + SQLIGUAL_DBPARAM +
            // "CUENTA".
            string sWhere = StringRes.EMPTY;
            if (cp != null)
            {
                EN.DB.ImportParameters(cp);
                foreach (KeyValuePair<string, object> pair in cp)
                {
                    sWhere +=  StringRes.CONFILTROS_AND + pair.Key + StringRes.SQLIGUAL_DBPARAM + pair.Key;
                }
            }
            DataTable dtBusqueda = null; 
            tbl.Consultar(dtBusqueda, sWhere);
        }

        /// <summary>
        /// Obtiene la tabla de imagenes, dependiendo de los parámetros codigo de articulo o numero de cuenta
        /// </summary>
        /// <param name="codArt">codigo del articulo para la consulta</param>
        /// <param name="NumCta">número de cuenta para la consulta</param>
        /// <param name="Contable">bool, si lo necesitamos contable o no</param>
        /// <param name="Nocon">bool, si los necesitamos no contables o no</param>
        /// <returns>retorna datatable de la consulta de la logica del nocon y conta</returns>
        public DataTable ConsultarImagenes(string codArt = "", int NumCta = 0, int Contable = 0, int Nocon = 0)
        {
            DataTable dtImag = new DataTable();
            try
            {
                // Each non-default argument replaces sql rather than combining with it, so when
                // several are given the last check wins: Nocon over Contable over NumCta over
                // codArt. With all defaults the base SELECT_IMG runs.
                string sql = StringRes.SELECT_IMG;
                if (!string.IsNullOrEmpty(codArt))
                {
                    // The article code is quoted with its single quotes doubled and closed by
                    // COMILLA.
                    sql = StringRes.SELECT_IMG_WHERE_CODIGO + codArt.Replace("'", "''") + StringRes.COMILLA;
                }
                if (NumCta != 0)
                {
                    sql = StringRes.SELECT_IMG_WHERE_NUMERO + NumCta.ToString();
                }
                if (Contable != 0)
                {
                    sql = StringRes.SELECT_IMG_WHERE_CONTABLE + Contable.ToString();
                }
                if (Nocon != 0)
                {
                    sql = StringRes.SELECT_IMG_WHERE_NOCONT + Nocon.ToString();
                }
                dtImag = EN.Query(sql);
            }
            catch (Exception ex)
            {
                // Any failure is wrapped with EXC_IMAGES and the original kept as inner exception.
                throw new Exception(StringRes.EXC_IMAGES, ex);
            }

            return dtImag;
        }

        /// <summary>
        /// Obtiene los reportes del sistema, cada uno de los tipos creados inicialmente
        /// </summary>
        /// <param name="tipo">EReportesSistema con el valor del tipo de reporte a buscar</param>
        /// <returns>retorna datatable del dataset de lo consultado</returns>
        public string GetReporteSistema(FuncionesComunes.EReportesSistema tipo)
        {
            // tipo selects three strings: the report file id, the name and the description; an
            // enum value without a case leaves all three empty.
            EXPORTACIONES rep = new EXPORTACIONES(EN);
            string sIli = StringRes.EMPTY;
            string sDetalle = StringRes.EMPTY;
            string sDescri = StringRes.EMPTY;
            string sFid = StringRes.EMPTY;

            switch (tipo)
            {
                case FuncionesComunes.EReportesSistema.ElementosDetalle:
                    sIli = StringRes.ELEMENTOSDETALLE;
                    sDetalle = StringRes.ELEMENTOSDETALLENAME;
                    sDescri = StringRes.ELEMENTOSDETALLEDES;
                    break;
                case FuncionesComunes.EReportesSistema.ControlesStock:
                    sIli = StringRes.CONTROLESTOCK;
                    sDetalle = StringRes.CONTROLESTOCKNAME;
                    sDescri = StringRes.CONTROLESTOCKDES;
                    break;
                case FuncionesComunes.EReportesSistema.Stock:
                    sIli = StringRes.STOCK;
                    sDetalle = StringRes.STOCKNAME;
                    sDescri = StringRes.STOCKDES;
                    break;
                case FuncionesComunes.EReportesSistema.Acopios:
                    sIli = StringRes.ACOPIOS;
                    sDetalle = StringRes.ACOPIOSNAME;
                    sDescri = StringRes.ACOPIOSDES;
                    break;
                case FuncionesComunes.EReportesSistema.GdePortesClientes:
                    sIli = StringRes.GDEPORTESCLIENTES;
                    sDetalle = StringRes.GDEPORTESCLIENTESNAME;
                    sDescri = StringRes.GDEPORTESCLIENTESDES;
                    break;
                case FuncionesComunes.EReportesSistema.CCCompras:
                    sIli = StringRes.CCCOMPRAS;
                    sDetalle = StringRes.CCCOMPRASNAME;
                    sDescri = StringRes.CCCOMPRASDES;
                    break;
                case FuncionesComunes.EReportesSistema.GdePortesPeriodos:
                    sIli = StringRes.GDEPORTESPERIODOS;
                    sDetalle = StringRes.GDEPORTESPERIODOSNAME;
                    sDescri = StringRes.GDEPORTESPERIODOSDES;
                    break;
                case FuncionesComunes.EReportesSistema.Cortes:
                    sIli = StringRes.CORTES;
                    sDetalle = StringRes.CORTESNAME;
                    sDescri = StringRes.CORTESDES;
                    break;
            }

            try
            {
                // The integer value of tipo is spliced between SELECT_TOP and SELECT_TOP_WHERE to
                // find the report number.
                rep.NUMERO_ = FuncionesComunes.NNInt32(EN.DB.GetString(StringRes.SELECT_TOP + ((int)tipo).ToString() + StringRes.SELECT_TOP_WHERE));
                bool Existe = rep.Validar();

                // An existing report with empty FASTRE_ gets the default id written back; a
                // non-empty one is kept, so a customised value wins over sIli.
                if (Existe)
                {
                    sFid = rep.FASTRE_;
                    if (string.IsNullOrEmpty(sFid))
                    {
                        sFid = sIli;
                        rep.FASTRE_ = sFid;
                        rep.Modificar();
                    }
                }
                else if (!Existe)
                {
                    // A missing report is inserted as a system report with TIPREP_ set to the
                    // enum's integer value.
                    sFid = sIli;
                    rep.NOMBRE_ = sDetalle;
                    rep.DESCRI_ = sDescri;
                    rep.FASTRE_ = sFid;
                    rep.SISTEMA_ = true;
                    rep.TIPREP_ = (Int32)tipo;
                    rep.Agregar();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.GETREPORTESIS, ex);
            }

            // Returns the stored id of an existing report, or the default from the switch for a
            // new or empty one.
            return sFid;
        }

        /// <summary>
        /// Verifica los parametros por empresa y los tipos con el numero exportacion de reglas
        /// </summary>
        /// <returns>true si existen las reglas, false si no existen</returns>
        public bool HayReglas()
        {
            // True only when the general-rules parameter exists and its TEXTO1_ is not blank; the
            // rules themselves are not parsed here.
            return EN.PH.Setear(StringRes.PARAMETROS_REGLAS_GENERALES) && !string.IsNullOrEmpty(EN.PH.TEXTO1_.Trim());
        }

        /// <summary>
        /// Verifica si el parametro por empresa y los tipos con el numero exportacion de reglas, tiene detalle de comprobantes
        /// </summary>
        /// <returns>true si existen las reglas, false si no existen</returns>
        public bool HayErrorEnReglas()
        {
            // Overload that discards the error text and returns only whether a problem was found.
            string sErr = StringRes.EMPTY;
            return HayErrorEnReglas(ref sErr);
        }

        /// <summary>
        /// Verifica si el parametro por empresa y los tipos con el numero exportacion de reglas, tiene detalle de comprobantes
        /// </summary>
        /// <param name="sErr">referencia para que devuelva un explicacion del error si es que existe</param>
        /// <returns>true si existen las reglas, false si no existen</returns>
        public bool HayErrorEnReglas(ref string sErr)
        {
            // Parses TEXTO1_ of the general-rules parameter as ';'-separated entries, each an
            // origin and a destination code, and checks format, existence, TIPO_ of 2 or less,
            // distinct codes and no direct reversal. It then groups the rules into chains in
            // mNiveles and rejects loops. Returns true with sErr set on the first problem, false
            // when all pass.
            if (lReglas == null)
            {
                lReglas = new List<TRegla>();
            }
            else
            {
                lReglas.Clear();
            }

            if (EN.PH.Setear(StringRes.PARAMETROS_REGLAS_GENERALES) && !string.IsNullOrEmpty(EN.PH.TEXTO1_.Trim()))
            {
                int i;
                // A trailing ';' gives an empty last entry, which fails the check below and
                // reports a format error.
                foreach (string g in EN.PH.TEXTO1_.Split(';'))
                {
                    // Each entry must contain ERRORENREGLAS_COLON and be exactly 8 characters
                    // after trimming; GetReglas later reads the first and last three characters as
                    // the two codes.
                    if (!g.Contains(StringRes.ERRORENREGLAS_COLON) || g.Trim().Length != 8)
                    {
                        sErr = StringRes.ERRORENREGLAS_ERROR + g + StringRes.ERRORENREGLAS_ERROR_FORMAT;
                        return true;
                    }

                    // ExtractValor changes its argument, so a copy is consumed: the first call
                    // yields the origin code, the second the destination.
                    string tmpG = g;
                    TRegla re = new TRegla
                    {
                        Origen = new COMPROBANTES(EN)
                        {
                            CODIGO_ = FuncionesComunes.ExtractValor(ref tmpG, StringRes.ERRORENREGLAS_COLON).Trim().ToUpper()
                        },
                        Destino = new COMPROBANTES(EN)
                        {
                            CODIGO_ = FuncionesComunes.ExtractValor(ref tmpG, StringRes.ERRORENREGLAS_COLON).Trim().ToUpper()
                        }
                    };
                    // Validar loads each comprobante by code; the TIPO_ check below relies on that
                    // loaded data.
                    if (!re.Origen.Validar())
                    {
                        sErr = StringRes.ERRORENREGLAS_RULE + re.Origen.CODIGO_ + StringRes.ERRORENREGLAS_RULE_NOCONTAIN;
                        return true;
                    }
                    if (!re.Destino.Validar())
                    {
                        sErr = StringRes.ERRORENREGLAS_RULE + re.Destino.CODIGO_ + StringRes.ERRORENREGLAS_RULE_NOCONTAIN;
                        return true;
                    }
                    // controlamos que sea comprobante ya que cuentas estaria viendo la regla
                    if (re.Origen.TIPO_ > 2 || re.Destino.TIPO_ > 2)
                    {
                        sErr = StringRes.ERRORENREGLAS_ERROR + g + StringRes.ERRORENREGLAS_ERROR_ISNOCOMP;
                        return true;
                    }
                    // controlamos que sea una sola regla para un comprobante
                    if (lReglas.Contains(re))
                    {
                        sErr = StringRes.ERRORENREGLAS_ERROR + g + StringRes.ERRORENREGLAS_ERROR_SOLOUNA;
                        return true;
                    }
                    // controlamos que el origen y destino no sean lo mismo
                    if (re.Origen.CODIGO_ == re.Destino.CODIGO_)
                    {
                        sErr = StringRes.ERRORENREGLAS_ERROR_EQUAL + g;
                        return true;
                    }
                    // controlamos que no haya circularidad en las reglas
                    foreach (TRegla tR in lReglas)
                    {
                        // Only a direct reversal is caught here: AAA→BBB followed later by
                        // BBB→AAA. Longer loops are found by the level walk below.
                        if (tR.Origen.CODIGO_ == re.Destino.CODIGO_ && tR.Destino.CODIGO_ == re.Origen.CODIGO_)
                        {
                            sErr = StringRes.ERRORENREGLAS_ERROR_CIRC + g + StringRes.ERRORENREGLAS_CONTAIN;
                            return true;
                        }
                    }
                    lReglas.Add(re);
                }
                // en mNiveles[0] colocamos todas las reglas que no tengan destino, son las primeras
                Array.Resize(ref mNiveles, 1);
                // Array.Resize on a null array creates it, so mNiveles starts with exactly one
                // slot; index 0 receives the chain heads.
                mNiveles[0] = new List<TRegla>();
                foreach (TRegla tR in lReglas)
                {
                    // A rule is a chain head when no rule ends at its origin.
                    if (!TieneDestino(tR.Origen.CODIGO_))
                    {
                        mNiveles[0].Add(tR);
                    }
                }
                // debe haber al menos una para el origen
                if (mNiveles[0].Count == 0)
                {
                    // If every origin is also some destination, the rules only form closed loops,
                    // e.g. AAA→BBB, BBB→CCC, CCC→AAA, and that is reported here.
                    sErr = StringRes.ERRORENREGLAS_FIRSTMIN;
                    return true;
                }
                //buscamos el resto de los niveles
                i = 0;
                // One level per pass. Example: AAA→BBB and BBB→CCC give level 0 {AAA→BBB}, level 1
                // {BBB→CCC} and an empty level 2, which ends the loop. Otherwise it stops after
                // level 21, the pass in which i first exceeds 20.
                do
                {
                    // los niveles vendrán siendo relaciones 1->2 2->3 3->4 134->155 15->55 55->66 66->77
                    i = checked(i + 1);

                    // mNiveles grows by one slot per pass before the new level is filled.
                    Array.Resize(ref mNiveles, checked(i + 1));
                    mNiveles[i] = new List<TRegla>();
                    foreach (TRegla re in mNiveles[checked(i - 1)])
                    {
                        //buscamos siguiente
                        TRegla sig = GetSiguiente(re.Destino.CODIGO_);
                        // GetSiguiente returns the first rule whose origin matches, so at most one
                        // successor is followed from each rule.
                        if (sig != null)
                        {
                            // A successor whose destination is the origin of a rule in any earlier
                            // level closes a loop. Example: AAA→BBB, BBB→CCC, CCC→DDD, DDD→BBB; at
                            // level 3 DDD→BBB points to BBB, origin of the level-1 rule.
                            if (EstaEnNivelAnterior(sig, i))
                            {
                                sErr = StringRes.ERRORENREGLAS_INFIN + sig.Origen.CODIGO_ + StringRes.ERRORENREGLAS_ERROR_COLON + sig.Destino.CODIGO_ + StringRes.ERRORENREGLAS_INFIN_MSSG;
                                return true;
                            }
                            mNiveles[i].Add(sig);
                        }
                    }
                    // condiciones para salir
                    // 1º no hay mas siguientes
                    if (mNiveles[i].Count == 0) break;
                    //2º que no haya mas de 20 niveles
                } while (i <= 20);
            }
            else
            {
                // Missing parameter or blank TEXTO1_ counts as an error, not as an empty rule set.
                sErr = StringRes.ERRORENREGLAS_NOREGLAS;
                return true;
            }
            return false;
        }
        /// <summary>
        /// True when any parsed rule has cod as its destination; used to pick the chain heads.
        /// </summary>
        private bool TieneDestino(string cod)
        {
            foreach (TRegla tR in lReglas)
            {
                if (tR.Destino.CODIGO_ == cod) return true;
            }
            return false;
        }

        /// <summary>
        /// First rule whose origin equals cod, or null; the order of lReglas decides which one is
        /// returned.
        /// </summary>
        private TRegla GetSiguiente(string cod)
        {
            foreach (TRegla tR in lReglas)
            {
                if (tR.Origen.CODIGO_ == cod) return tR;
            }
            return null;
        }

        /// <summary>
        /// Scans levels nivel-1 down to 0 for a rule whose origin equals reg's destination; nivel
        /// must not exceed mNiveles' last index.
        /// </summary>
        private bool EstaEnNivelAnterior(TRegla reg, int nivel)
        {
            for (int i = checked(nivel - 1); i >= 0; i = checked(i - 1))
            {
                foreach (TRegla tR in mNiveles[i])
                {
                    if (reg.Destino.CODIGO_ == tR.Origen.CODIGO_)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Obtiene la tabla creada con las reglas, en base al número, codigo y estado del comprobante (si nctra=0, obtiene las reglas generales, si nCta =-1, obtiene todas las reglas 
        /// de la empresa, si nctra>0, obtiene las reglas de una cuenta)
        /// </summary>
        /// <param name="nCta">puede ser número de cuenta</param>
        /// <param name="sCom">codigo del comprobante</param>
        /// <param name="estado">estado del comprobante, F finalizado, I invalido</param>
        /// <param name="ConStk">con stock</param>
        /// <param name="DepoStk">por defecto cero, codigo de deposiito stock</param>
        /// <param name="IDComproRegla">la id del comprobante regla, donde dice si se hace manual y si no mensaje</param>
        /// <param name="SoloPreparado">si es false no filtra por preparado, true filtra por los preparados</param>
        /// <param name="Descompromete">filtro para no contar las reservas</param>
        /// <param name="PasaSoloHijos">filtro para los articulos simples</param>
        /// <returns>retorna datatable de la consulta de las reglas</returns>
        public DataTable GetReglas(int nCta, string sCom, string estado = "", bool ConStk = false, Int16 DepoStk = 0, int IDComproRegla = 0, bool SoloPreparado = false, bool Descompromete = false, bool PasaSoloHijos = false, bool SoloNoVencidos = false)
        {
            // Stays null when the parameter is missing, when no rule ends in sCom, or when every
            // matching origin fails Validar.
            DataTable tabla = null;

            if (EN.PH.Setear(StringRes.PARAMETROS_REGLAS_GENERALES))
            {
                // NUMER1_ gives the day window, 90 when zero; NUMER2_ gives a count limit,
                // int.MaxValue when zero, which effectively removes it.
                int nDiasCon = FuncionesComunes.NNInt32(EN.PH.NUMER1_);
                if (nDiasCon == 0) nDiasCon = 90;
                int nCont = FuncionesComunes.NNInt32(EN.PH.NUMER2_);
                if (nCont == 0) nCont = int.MaxValue;

                // Same ';'-separated rule list that HayErrorEnReglas validates.
                string sReglas = EN.PH.TEXTO1_;

               // The query for FACTURA origins receives nCont in its nDiasCon parameter; it is
               // built once and reused for every such origin.
               string SQLW = ArmarSqlReglasContable(nCta, nCont, DepoStk, IDComproRegla, Descompromete, SoloNoVencidos);

                // The other query embeds flags as 1 or 2: 1 when ConStk, SoloPreparado or
                // Descompromete is true, 2 otherwise. PasaSoloHijos picks between two fragments, a
                // non-empty estado adds GETREGLAS_COD_DCOMP, and SoloNoVencidos adds
                // GETREGLAS_COD_DCOMP2.
                string sWhereDcomp = StringRes.GETREGLAS_WHEREDCOMP + IDComproRegla.ToString() + StringRes.GETREGLAS_0_30 + nDiasCon.ToString() + StringRes.GETREGLAS_1_30 + DepoStk.ToString() + StringRes.GETREGLAS_D_1_30 + ((int)FuncionesComunes.IIf(ConStk, 1, 2)).ToString() + StringRes.GETREGLAS_REG_2_30 + ((int)FuncionesComunes.IIf(SoloPreparado, 1, 2)).ToString() + StringRes.GETREGLAS_REG_D_2_30 + ((int)FuncionesComunes.IIf(Descompromete, 1, 2)).ToString() + StringRes.GETREGLAS_REG_F_2_30 + FuncionesComunes.IIf(PasaSoloHijos, StringRes.GETREGLAS_2_D_WHERE_DCOMP, StringRes.GETREGLAS_2_F_WHERE_DCOMP).ToString() + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(estado), StringRes.GETREGLAS_COD_DCOMP, StringRes.EMPTY)) + FuncionesComunes.NNString(FuncionesComunes.IIf(SoloNoVencidos, StringRes.GETREGLAS_COD_DCOMP2, StringRes.EMPTY));

                // Both statements share these two bindings; the origin code is bound inside the
                // loop under STRESTIL_APOST2.
                EN.DB.AddParameter(StringRes.STRESTIL_APOST, nCta);
                EN.DB.AddParameter(StringRes.GETREGLAS_CODIGO_PENDIENTE, estado);

                List<string> lComprosProcesados = new List<string>();
                try
                {
                    // Consumes sReglas one entry at a time with ExtractValor.
                    while (!string.IsNullOrEmpty(sReglas))
                    {
                        // A background worker can cancel the loop; cancellation surfaces as an
                        // exception, which the catch wraps again.
                        if (EN.Worker != null && EN.Worker.CancellationPending)
                        {
                            throw new Exception(StringRes.GETREGLAS_EXE_EN_WORKER);
                        }

                        string sReg = FuncionesComunes.ExtractValor(ref sReglas);
                        if (EN.Worker != null && EN.Worker.IsBusy)
                            EN.Worker.ReportProgress(0, StringRes.GETREGLAS_REPORTE_PROGRESO_EN_PROCESO + sReg + StringRes.GETREGLAS_PROCESANDO);

                        // Entries whose last three characters equal sCom are rules ending in that
                        // comprobante, and the first three characters give the origin.
                        if (FuncionesComunes.Right(sReg, 3) == sCom)
                        {
                            string sComRe = FuncionesComunes.Left(sReg, 3);
                            // Each origin is queried once even if several entries name it.
                            if (!lComprosProcesados.Contains(sComRe))
                            {
                                lComprosProcesados.Add(sComRe);
                                COMPROBANTES re = new COMPROBANTES(EN)
                                {
                                    CODIGO_ = sComRe
                                };
                                if (re.Validar())
                                {
                                    EN.DB.AddParameter(StringRes.STRESTIL_APOST2, sComRe);
                                    string szW = null;
                                    // FACTURA origins use the query built by
                                    // ArmarSqlReglasContable; all others use sWhereDcomp.
                                    if (re.TABLA_ == StringRes.FACTURA)
                                        szW = SQLW;
                                    else
                                        szW = sWhereDcomp;
                                    DataTable tabla_comp = EN.Query(szW);
                                    // The first result is copied to fix the schema; later results
                                    // are imported row by row, and ImportRow fills the columns the
                                    // first table has.
                                    if (tabla == null)
                                        tabla = tabla_comp.Copy();
                                    else
                                    {
                                        foreach (DataRow r in tabla_comp.Rows)
                                        {
                                            tabla.ImportRow(r);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation and query errors alike are wrapped with
                    // GETREGLAS_EXE_ANTE_SEGUNDO_MENSAJE.
                    throw new Exception(StringRes.GETREGLAS_EXE_ANTE_SEGUNDO_MENSAJE, ex);
                }
            }
            return tabla;
        }

        /// <summary>
        /// Pure string assembly with no database access. nCta -1 adds GETREGLAS_WHERE_EMP, nCta 0
        /// adds nothing and any other value adds GETREGLAS_WHERE_CTA; sWhereDescomp is placed
        /// twice, and zero idComproRegla or depoStk add nothing.
        /// </summary>
        private static string ArmarSqlReglasContable(int nCta, int nDiasCon, Int16 depoStk, int idComproRegla, bool descompromete, bool soloNoVencidos)
        {
            string sWhereDescomp = descompromete ? StringRes.RIGHTSQLWHERE_D : StringRes.RIGHTSQLWHERE_F;
            string sWhereEmp = nCta == -1 ? StringRes.GETREGLAS_WHERE_EMP : nCta == 0 ? StringRes.EMPTY : StringRes.GETREGLAS_WHERE_CTA;
            string sWhereIdportRegla = idComproRegla != 0 ? StringRes.GETREGLAS_ID_CPROREGLA_WHERE + idComproRegla.ToString() : StringRes.EMPTY;
            string sWhereDepSkt = depoStk != 0 ? StringRes.GETREGLAS_WHERE_DEPOSTK + depoStk.ToString() : StringRes.EMPTY;
            string sWhereVenc = soloNoVencidos ? StringRes.GETREGLAS_COD_DCOMP2 : StringRes.EMPTY;
            return StringRes.GETREGLAS_MAINSQL1 + sWhereDescomp + StringRes.GETREGLAS_MAINSQL2 + sWhereDescomp + StringRes.GETREGLAS_MAINSQL3 + nDiasCon.ToString() + sWhereEmp + sWhereIdportRegla + sWhereDepSkt + StringRes.GETREGLAS_MAINSQL4 + sWhereVenc;
        }

        /// <summary>
        /// Verifica los tipos de layout de la busqueda en base a la tabla parametro.
        /// </summary>
        /// <param name="sTabla">tabla a checkear el Tipo de Layout</param>
        /// <param name="dtExistentes">Tipos de layout existentes en la tabla actual</param>
        /// <returns>true si se generó o actualizó algún tipo de layout</returns>
        public bool VerificarTiposLayout(string sTabla, DataTable dtExistentes)
        {
            bool retorno = false;
            TIPOSLAYOUT tipoLayout = new TIPOSLAYOUT(EN);

            // Despite its name, dtLayoutsFaltantes holds every base layout for sTabla, not only
            // missing ones.
            DataTable dtLayoutsFaltantes = GetTiposLayoutBase(sTabla);
            //Busco cada uno de los layouts base entre los existentes, y si no los encuentro, los genero
            foreach (DataRow drLayout in dtLayoutsFaltantes.Rows)
            {
                bool existe = false;
                bool esSistema = false;
                // Matching is by exact name in the FIELD_CUENTAS_NOMBRE column of both tables; the
                // last matching row sets NUMERO_ on the shared tipoLayout.
                foreach (DataRow dr in dtExistentes.Rows)
                {
                    if (FuncionesComunes.NNString(drLayout[StringRes.FIELD_CUENTAS_NOMBRE]) == FuncionesComunes.NNString(dr[StringRes.FIELD_CUENTAS_NOMBRE]))
                    {
                        existe = true;
                        tipoLayout.NUMERO_ = FuncionesComunes.NNInt16(dr[StringRes.NUMERO]);
                        // A non-empty SQL column marks the existing layout as already filled.
                        if (!string.IsNullOrEmpty(FuncionesComunes.NNString(dr[StringRes.ELIMINARTALONAR_SENTENCE_SQL])))
                        {
                            esSistema = true;
                        }
                    }
                }
                if (!existe)
                {
                    // Missing layouts are created, and true is returned so the caller re-reads the
                    // layout list.
                    GenerarTipoLayout(sTabla, FuncionesComunes.NNString(drLayout[StringRes.FIELD_CUENTAS_NOMBRE]));
                    retorno = true;
                }
                else
                {
                    // An existing layout with an empty SQL column is regenerated in place once
                    // Validar reloads it.
                    if (!esSistema && tipoLayout.Validar())
                    {
                        GenerarTipoLayout(sTabla, FuncionesComunes.NNString(drLayout[StringRes.FIELD_CUENTAS_NOMBRE]), tipoLayout);
                        retorno = true;
                    }
                }
            }
            return retorno; // devuelve falso cuando no tuve que crear ningun tipo nuevo
        }

        /// <summary>
        /// Crea un tipo de layout con los parámetros recibidos y sus correspondientes consultas del sistema.
        /// </summary>
        /// <param name="sTabla">tabla a agregar tipo layout</param>
        /// <param name="sNombreTipo">nombre del tipo a agregar</param>
        /// <param name="tipoLayout">estructura de la tabla de tipo layout</param>
        public void GenerarTipoLayout(string sTabla, string sNombreTipo, TIPOSLAYOUT tipoLayout = null)
        {
            string sError = StringRes.EMPTY;
            bool bCreate = false;
            try
            {
                // Without an instance a new one is created for insert; with one, its SENSQL_ is
                // overwritten and the row updated.
                if (tipoLayout == null)
                {
                    tipoLayout = new TIPOSLAYOUT(EN)
                    {
                        TABLA_ = sTabla,
                        NOMBRE_ = sNombreTipo
                    };
                    bCreate = true;
                }
                // Each table maps its layout names to SQL constants; names not listed for a table
                // leave SENSQL_ untouched.
                switch (sTabla)
                {
                    case var _ when sTabla == StringRes.FACTURA:
                        switch (sNombreTipo)
                        {
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_D:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_D_1;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_ND:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_ND_1;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_IND:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_IND_1;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_GR:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_GR_1;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_INFO:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_INFO_1;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_TOTS:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_TOTS_1;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_IBRU:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_IBRU_1;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_FECHAS:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_FECHAS_1;
                                break;
                        }
                        break;
                    case var _ when sTabla == StringRes.NOTASCRE:
                        switch (sNombreTipo)
                        {
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_D:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_D_2;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_NDC:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_ND_2;
                                break;
                        }
                        break;

                    case var _ when sTabla == StringRes.REMITO:
                        switch (sNombreTipo)
                        {
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_D:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_D_4;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_INFO:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_ND_4;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_REM:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_IND_2;
                                break;
                        }
                        break;

                    case var _ when sTabla == StringRes.NOTASDEB:
                        switch (sNombreTipo)
                        {
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_D:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_D_3;
                                break;
                            case var _ when sNombreTipo == StringRes.GENERAR_TLYT_NDD:
                                tipoLayout.SENSQL_ = StringRes.GENERAR_TLYT_ND_3;
                                break;
                        }
                        break;
                }

                // bCreate decides between insert and update; a false result from either raises
                // GENERARTIPOLAYOUT_EXC with sError.
                if (bCreate)
                {
                    if (!tipoLayout.Agregar(false, ref sError))
                        throw new Exception(StringRes.GENERARTIPOLAYOUT_EXC + sError);
                }
                else if (!tipoLayout.Modificar(StringRes.EMPTY, ref sError))
                {
                    throw new Exception(StringRes.GENERARTIPOLAYOUT_EXC + sError);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Devuelve la tabla de Tipos de Layouts que debería tener cada tabla.
        /// </summary>
        /// <param name="sTabla">tabla de la cual se quieren todos los layouts</param>
        /// <returns>devuelve un datatable de los tipos de layout con la tabla y el nombre de cada uno</returns>
        public DataTable GetTiposLayoutBase(string sTabla)
        {
            // Column names reuse TABLASSISTEMA_NOMBRE and FIELD_CUENTAS_NOMBRE;
            // VerificarTiposLayout reads only the latter.
            DataTable dtRetorno = new DataTable();
            dtRetorno.Columns.Add(StringRes.TABLASSISTEMA_NOMBRE, Type.GetType(StringRes.STRING));
            dtRetorno.Columns.Add(StringRes.FIELD_CUENTAS_NOMBRE, Type.GetType(StringRes.STRING));
            // This first NewRow is discarded; NewRow does not add a row until Rows.Add, and every
            // case creates its own rows.
            DataRow drGenerar = dtRetorno.NewRow();
            switch (sTabla)
            {
                // FACTURA expects eight layouts, NOTASCRE two, REMITO three and NOTASDEB two; any
                // other table returns an empty table, so VerificarTiposLayout changes nothing.
                case var _ when sTabla == StringRes.FACTURA:
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_D;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_ND;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_IND;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_GR;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_INFO;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_TOTS;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_IBRU;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.FACTURA;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_FECHAS;
                    dtRetorno.Rows.Add(drGenerar);
                    break;

                case var _ when sTabla == StringRes.NOTASCRE:
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.NOTASCRE;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_D;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.NOTASCRE;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_NDC;
                    dtRetorno.Rows.Add(drGenerar);
                    break;

                case var _ when sTabla == StringRes.REMITO:
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.REMITO;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_D;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.REMITO;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_INFO;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.REMITO;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_REM;
                    dtRetorno.Rows.Add(drGenerar);
                    break;

                case var _ when sTabla == StringRes.NOTASDEB:
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.NOTASDEB;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_D;
                    dtRetorno.Rows.Add(drGenerar);
                    drGenerar = dtRetorno.NewRow();
                    drGenerar[StringRes.TABLASSISTEMA_NOMBRE] = StringRes.NOTASDEB;
                    drGenerar[StringRes.FIELD_CUENTAS_NOMBRE] = StringRes.GENERAR_TLYT_NDD;
                    dtRetorno.Rows.Add(drGenerar);
                    break;
            }
            return dtRetorno;
        }

        /// <summary>
        /// Obtenemos el dataset del reporte mediante los datos obtenidos en la tabla exportaciones.
        /// </summary>
        /// <param name="dtDetExportaciones">la tabla de exportaciones con sus datos</param>
        /// <returns>Retorna el dataset obtenido del reporte por el datatable de exportaciones.</returns>
        public DataSet GetMainReportDataSet(DataTable dtDetExportaciones)
        {
            DataSet dsMainReport = new DataSet();
            try
            {
                // Each export row supplies a statement and a table name; statements run with
                // whatever EN.DB bindings exist.
                foreach (DataRow drExport in dtDetExportaciones.Rows)
                {
                    DataTable dt = EN.Query(FuncionesComunes.NNString(drExport[StringRes.STRESTIL_FIELD_SENTENCE]));
                    dt.TableName = FuncionesComunes.NNString(drExport[StringRes.FIELD_CUENTAS_NOMBRE]);
                    // Duplicate table names make Tables.Add throw, wrapped with
                    // GETMAINREPORATASET.
                    dsMainReport.Tables.Add(dt);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.GETMAINREPORATASET, ex);
            }

            return dsMainReport;
        }

        /// <summary>
        /// Obtiene la tabla con los usuarios del grupo solicitado y los otros usuarios que no pertenecen.
        /// </summary>
        /// <param name="NumGrupo">el número de Grupo para filtrar</param>
        /// <param name="ConTodos">si es true, retorna todos los usuarios, si es false lo filtra por el grupo que llegue en numero de grupo.</param>
        /// <returns>retorna el datatable consultado por grupo y todos los usuarios</returns>
        public DataTable ConsultarUsuariosGrupo(int NumGrupo, bool ConTodos = true)
        {
            DataTable dtUsuarios = new DataTable();
            try
            {
                // Clears earlier bindings before binding the group number.
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter(StringRes.STRESTIL_APOST, NumGrupo);
                string sql;
                // ConTodos picks between CONSULTAUSUGRUPO_CASE1 and CONSULTAUSUGRUPO_CASE2, both
                // using the same binding.
                if (ConTodos)
                {
                    sql = StringRes.CONSULTAUSUGRUPO_CASE1;
                }
                else
                {
                    sql = StringRes.CONSULTAUSUGRUPO_CASE2;
                }

                dtUsuarios = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSULTUSRGRUP, ex);
            }
            return dtUsuarios;
        }
        /// <summary>
        /// Obtiene la tabla de la consulta los grupos en el cual el usuario forma parte, solo trae grupos que está y que no están.
        /// </summary>
        /// <param name="NumUsu">Trae todos los grupos disponibles y donde está el parámetro de usuario.</param>
        /// <returns>retorna el datatable consultado por usuario en los grupos</returns>
        public DataTable ConsultarGruposUsuario(int NumUsu)
        {
            DataTable dtGrupos = new DataTable();
            try
            {
                // Binds the user under STRESTIL_APOST2 after clearing.
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter(StringRes.STRESTIL_APOST2, NumUsu);
                string sql = StringRes.SELECT_GR_USU;
                dtGrupos = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSULTUSRGRUP, ex);
            }
            return dtGrupos;
        }

        /// <summary>
        /// Obtiene una tabla de permisos generales de la tabla PERMISOS.
        /// </summary>
        /// <returns>DataTable con la lista de los permisos posibles</returns>
        public DataTable ConsultarArbolPermisos()
        {
            DataTable dtPermisos = new DataTable();
            try
            {
                // Fixed statement, no bindings; errors become CONSPERMISOS.
                string sql = StringRes.SQLARBOLPERMISOS;
                dtPermisos = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSPERMISOS, ex);
            }
            return dtPermisos;
        }
        /// <summary>
        /// Obtiene una tabla con los permisos de un determinado usuario o grupo de la tabla PERUSUARIOS.
        /// </summary>
        /// <param name="Numero">puede ser el número de Usuario o grupo dependiendo el bool esGrupo</param>
        /// <param name="esGrupo">el numero puede ser numero de usuario o grupo, con esta booleana se identifica</param>
        /// <returns>retorna los permisos en los datatable de la consulta</returns>
        public DataTable ConsultarPermisos(int Numero, bool esGrupo)
        {
            DataTable dtPermisos = new DataTable();
            try
            {
                int TipPer;
                // esGrupo true binds 1 and false binds 2 under STRESTIL_APOST4, next to the number
                // under STRESTIL_APOST3.
                if (esGrupo)
                {
                    TipPer = 1;
                }
                else
                {
                    TipPer = 2;
                }
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter(StringRes.STRESTIL_APOST3, Numero);
                EN.DB.AddParameter(StringRes.STRESTIL_APOST4, TipPer);
                string sql = StringRes.SQLCONSULTARPERMISOSUSU;
                dtPermisos = EN.Query(sql);

            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSULTARPERMISOS_EXC, ex);
            }
            return dtPermisos;
        }
        /// <summary>
        /// Modificar la tabla USUXGRU asignando los usuarios (de $dtUsuarios) al grupo $NumGru
        /// </summary>
        /// <param name="NumGru">número del grupo</param>
        /// <param name="dtUsuarios">datatable con el listado de usuarios del grupo</param>
        public void ModificarUsuariosGrupo(int NumGru, DataTable dtUsuarios)
        {
            try
            {
                EN.DB.InicioTransaccion();
                // One USUXGRU instance is reused; only USUARI_ changes per row.
                USUXGRU usuxgru = new USUXGRU(EN)
                {
                    GRUPO_ = FuncionesComunes.NNInt16(NumGru)
                };
                // Each row carries NUMERO and a 0/1 flag; existing plus 0 removes, missing plus 1
                // adds, and the other two combinations leave the group unchanged.
                foreach (DataRow dr in dtUsuarios.Rows)
                {
                    usuxgru.USUARI_ = FuncionesComunes.NNInt16(dr[StringRes.NUMERO]);
                    //busco la existencia en USUXGRU
                    if (usuxgru.Validar())
                    {
                        // Si ya existe el usuario en el grupo y se lo QUITAMOS --> eliminar de USUXGRU
                        if (FuncionesComunes.NNInt16(dr[StringRes.MODIFICARUSUARIOSGRUOS]) == 0)
                            usuxgru.Eliminar();
                    }
                    else
                    {
                        //sino existe el usuario en el grupo y se lo AGREGAMOS --> agregar a USUXGRU
                        if (FuncionesComunes.NNInt16(dr[StringRes.MODIFICARUSUARIOSGRUOS]) == 1)
                            usuxgru.Agregar();
                    }
                }
                // All changes commit together; any exception rolls back and rethrows as EXC_670.
                EN.DB.FinTransaccion();
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw new Exception(StringRes.EXC_670, ex);
            }
        }
        /// <summary>
        /// Eliminar los permisos de un usuario de la tabla PERUSUARIOS
        /// </summary>
        /// <param name="NumUsu">número de usuarios a quitarle permisos</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool QuitarPermisosUsuario(int NumUsu)
        {
            bool retorno;
            try
            {
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter(StringRes.STRESTIL_APOST2, NumUsu);
                string sql = StringRes.QUITARPERMISOSUSUARIO;
                // The delete runs through EN.Query and the returned table is ignored.
                EN.Query(sql);
                retorno = true;
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.QUITARPERMISOUSU, ex);
            }
            return retorno;
        }
        /// <summary>
        /// Modificar la tabla PERUSUARIOS asignando los permisos (de $dtPermisos) al usuario $NumUsu.
        /// </summary>
        /// <param name="NumUsu">el numero de usuario para la operacion</param>
        /// <param name="dtPermisos">datatable con los permisos</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool GrabarPermisosUsuario(Int16 NumUsu, DataTable dtPermisos)
        {
            bool retorno = false;
            PERUSUARIOS PerUsu = new PERUSUARIOS(EN);
            USUARIOS Usu = new USUARIOS(EN);
            string ErrMsg = StringRes.EMPTY;
            try
            {
                EN.DB.InicioTransaccion();
                Usu.NUMERO_ = NumUsu;
                if (!Usu.Validar())//busco la existencia del USUARIO
                {
                    throw new Exception(StringRes.GRABARPERMISOSUSU_EXC1);
                }
                foreach (DataRow dr in dtPermisos.Rows)
                {
                    // busco si existe el PERMISO del usuario, sino lo agrego
                    PerUsu.USUARI_ = NumUsu;
                    PerUsu.CASOUS_ = FuncionesComunes.NNString(dr[StringRes.PK]);
                    int Habili = FuncionesComunes.NNInt32(dr[StringRes.ARBOLPERMISOS]);
                    // Any non-zero flag means enabled; the row is upserted either way, so disabled
                    // permissions remain as rows with HABILI_ false.
                    PerUsu.HABILI_ = FuncionesComunes.NNBoolean(FuncionesComunes.IIf(Habili == 0, false, true));
                    // The same PERUSUARIOS instance is reused for every row.
                    if (PerUsu.YaExiste())
                    {
                        // Si ya existe el PERMISO del usuario --> modificar en PERUSUARIOS
                        if (!PerUsu.Modificar(StringRes.EMPTY, ref ErrMsg))
                        {
                            throw new Exception(StringRes.GRUVARPERMISOUSU_EXC2 + ErrMsg);
                        }
                    }
                    else
                    {
                        //sino existe el PERMISO del usuario --> agregar a PERUSUARIOS
                        if (!PerUsu.Agregar(false, ref ErrMsg))
                        {
                            throw new Exception(StringRes.GRUVARPERMISOUSU_EXC2 + ErrMsg);
                        }
                    }
                }
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw new Exception(StringRes.GRABARPERMISOSUSU_EXC3, ex);
            }
            return retorno;
        }
        /// <summary>
        /// Modificar la tabla PERGRUPO asignando los permisos (de $dtPermisos) al grupo $NumGru.
        /// </summary>
        /// <param name="NumGru">numero de grupo en la consulta</param>
        /// <param name="dtPermisos">datatable con los permisos a agregar en ese grupo.</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool GrabarPermisosGrupo(Int16 NumGru, DataTable dtPermisos)
        {
            bool retorno = false;
            PERGRUPO PerGru = new PERGRUPO(EN);
            GRUPOS Gru = new GRUPOS(EN);
            string sError = StringRes.EMPTY;
            try
            {
                EN.DB.InicioTransaccion();
                Gru.NUMERO_ = NumGru;
                if (!Gru.Validar())//busco la existencia del GRUPO
                {
                    throw new Exception(StringRes.GRABPERMISOGRUP_EXC1);
                }
                foreach (DataRow dr in dtPermisos.Rows)
                {
                    // busco si existe el PERMISO del grupo, sino lo agrego
                    PerGru.GRUPO_ = NumGru;
                    PerGru.CASOUS_ = FuncionesComunes.NNString(dr[StringRes.PK]);
                    // Group permissions are stored by presence only: 0 removes an existing row, 1
                    // adds a missing one, and other values change nothing.
                    int Habili = FuncionesComunes.NNInt32(dr[StringRes.ARBOLPERMISOS]);
                    if (PerGru.YaExiste())
                    {
                        // Si ya existe el PERMISO y al grupo le QUITAMOS el permiso --> eliminar de PERGRUPO
                        if (Habili == 0)
                        {
                            if (!PerGru.Eliminar(StringRes.EMPTY, false, ref sError))
                            {
                                throw new Exception(StringRes.GRABARPERMISOGRUPO_EXC + sError);
                            }
                        }
                    }
                    else
                    {
                        //sino existe el PERMISO y al grupo le DAMOS el permiso --> agregar a PERGRUPO
                        if (Habili == 1)
                        {
                            if (!PerGru.Agregar(false, ref sError))
                            {
                                throw new Exception(StringRes.GRABAPERMGRUP_EXC3 + sError);
                            }
                        }
                    }
                }
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                // Uses the same wrapper message as GrabarPermisosUsuario.
                throw new Exception(StringRes.GRABARPERMISOSUSU_EXC3, ex);
            }
            return retorno;
        }
        /// <summary>
        /// Obtiene los datos de las ofertas existentes.
        /// </summary>
        /// <returns>DataTable con las ofertas</returns>
        public DataTable ConsultarOfertas()
        {
            DataTable dtOfertas = new DataTable();
            try
            {
                string sql = StringRes.CONSULTAROFERTAS_SQL;
                dtOfertas = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSOFERTAS, ex);
            }
            return dtOfertas;
        }
        public DataTable ConsultarDetalleOfertas(int n)
        {
            DataTable dtDetalle = new DataTable();
            try
            {
                // n is appended as text after CONSULTARDETOFERTAS_SQL.
                string sql = StringRes.CONSULTARDETOFERTAS_SQL + n.ToString();
                dtDetalle = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSDETOFERTAS, ex);
            }
            return dtDetalle;
        }
        /// <summary>
        /// Modifica la oferta en las tablas OFERTA y DETOFERTA
        /// </summary>
        /// <param name="oferta">un objeto con los campos de OFERTA</param>
        /// <param name="detoferta">tabla con los detalles</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool ModificarOferta(OFERTA oferta, DataTable detoferta)
        {
            string sError = StringRes.EMPTY;
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                // sDet accumulates an audit description written by GrabarLog before the commit.
                string sDet = StringRes.MODIFICAROFERTA_SDET + oferta.TableName;
                if (!oferta.Modificar(StringRes.EMPTY, ref sError))
                {
                    throw new Exception(StringRes.MODIFICAROFERTA_EXC1 + sError);
                }
                DETOFERTA detoef = new DETOFERTA(EN);
                // All detail rows of the offer are deleted first and then re-added from detoferta,
                // so removed rows disappear and edited ones are recreated.
                if (!detoef.Eliminar(StringRes.MODIFICAROFERTA_DETOEFNUMOFE + oferta.NUMERO_.ToString(), false, ref sError))
                {
                    throw new Exception(StringRes.MODIFICAROFERTA_EXC2 + sError);
                }
                if (detoferta.Rows.Count > 0)
                {
                    sDet = sDet + StringRes.MODIFICAROFERTA_INTODETOEF + detoef.TableName + StringRes.MODIFICAROFERTA_SDET2;
                    foreach (DataRow dr in detoferta.Rows)
                    {
                        // NUMINT_ is reset to 0 before each insert of the reused detail object.
                        detoef.NUMINT_ = 0;
                        detoef.NUMOFE_ = oferta.NUMERO_;
                        detoef.CODART_ = FuncionesComunes.NNString(dr[StringRes.MODIFICAROFERTA_CODART]);
                        detoef.COSREP_ = FuncionesComunes.NNDecimal(dr[StringRes.MODIFICAROFERTA_COSREP]);
                        detoef.PORCEN_ = FuncionesComunes.NNDecimal(dr[StringRes.MODIFICAROFERTA_PORCEN]);
                        sDet = sDet + oferta.NUMERO_.ToString() + StringRes.MODIFICAROFERTA_COMAPAR;
                        if (!detoef.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.MODIFICAROFERTA_EXC3 + sError);
                        }
                    }
                    // Cuts the text at the last MODIFICAROFERTA_PAR, removing the trailing
                    // separator the loop leaves.
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                //Auditoria
                EN.GrabarLog(StringRes.MODIFICAROFERTA_GOG, sDet, oferta.NUMERO_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Agregar una oferta en las tablas OFERTA y DETOFERTA
        /// </summary>
        /// <param name="oferta">objeto con los campos en la tabla OFERTA</param>
        /// <param name="detoferta">datatable con los detalles de la oferta.</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool GrabarOferta(OFERTA oferta, DataTable detoferta)
        {
            string sError = StringRes.EMPTY;
            DETOFERTA dtofer = new DETOFERTA(EN);
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                string sDet = StringRes.MODIFICAROFERTA_PRIMIE_SGET + oferta.TableName;

                // The header is inserted before any detail, and each detail takes oferta.NUMERO_.
                if (!oferta.Agregar(false, ref sError))
                {
                    throw new Exception(StringRes.GRABAROFERTA_EXC1 + sError);
                }
                if (detoferta.Rows.Count > 0)
                {
                    sDet += StringRes.GRABAROFERTA_SGET_VALUES;
                    foreach (DataRow dr in detoferta.Rows)
                    {
                        dtofer.NUMINT_ = 0;
                        dtofer.NUMOFE_ = oferta.NUMERO_;
                        dtofer.CODART_ = FuncionesComunes.NNString(dr[StringRes.MODIFICAROFERTA_CODART]);
                        dtofer.COSREP_ = FuncionesComunes.NNDecimal(dr[StringRes.MODIFICAROFERTA_COSREP]);
                        dtofer.PORCEN_ = FuncionesComunes.NNDecimal(dr[StringRes.MODIFICAROFERTA_PORCEN]);
                        // Here the audit text records the article code per detail.
                        sDet = sDet + dtofer.CODART_ + StringRes.MODIFICAROFERTA_COMAPAR;
                        if (!dtofer.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.GRABAROFERTA_EXC2 + sError);
                        }
                    }
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                //Auditoria
                EN.GrabarLog(StringRes.GRABAROFERTA_AUDVALUE, sDet, oferta.NUMERO_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Eliminar una oferta y su detalle de oferta dependiendo la id de la oferta
        /// </summary>
        /// <param name="numOfe">número de la oferta</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool EliminarOferta(int numOfe)
        {
            string sErr = StringRes.EMPTY;
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                OFERTA ofe = new OFERTA(EN)
                {
                    NUMERO_ = numOfe
                };
                if (!ofe.Validar())
                {
                    throw new Exception(StringRes.ELIMOFERTA_EXC1);
                }
                //Borrar detalle
                DETOFERTA detofer = new DETOFERTA(EN);
                // Details are deleted before the header.
                if (!detofer.Eliminar(StringRes.MODIFICAROFERTA_DETOEFNUMOFE + numOfe.ToString(), false, ref sErr))
                {
                    throw new Exception(StringRes.ELIMOFERTA_EXC2 + sErr);
                }
                //Borro oferta
                if (!ofe.Eliminar(StringRes.EMPTY, false, ref sErr))
                {
                    throw new Exception(StringRes.ELIMOFERTA_EXC3 + sErr);
                }
                //Auditoria
                string sDet = StringRes.ELIMOFERTA_DET1 + ofe.TableName;

                EN.GrabarLog(StringRes.ELIMOFERTA_GOG, sDet, ofe.NUMERO_, StringRes.EMPTY);

                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// consulta los bultos
        /// </summary>
        /// <param name="filtros">filtros</param>
        /// <param name="FiltroCom">filtro de comprobantes</param>
        /// <param name="txtobserv">filtro de obsolmedornes</param>
        /// <returns></returns>
        public DataTable ConsultarBultos(Dictionary<string, object> filtros, string FiltroCom, string txtobserv)
        {
            // txtobserv pieces are split on '+' and FiltroCom pieces on ';'; empty pieces are
            // skipped. Both arguments and filtros must be non-null.
            string filtroObserv = StringRes.EMPTY;
            if (txtobserv.Trim() != StringRes.EMPTY)
            {
                filtroObserv = StringRes.EMPTY;
                string[] valorobserv = txtobserv.Split('+');
                for (int i = 0; i < valorobserv.Length; i++)
                {
                    if (valorobserv[i] != StringRes.EMPTY)
                    {
                        // Each observation becomes a quoted fragment between
                        // CONSULTAR_BULTOS_FILTRO_OBS and CONSULTAR_BULTOS_FILTRO_OBSCP.
                        filtroObserv = filtroObserv + StringRes.CONSULTAR_BULTOS_FILTRO_OBS + valorobserv[i].Replace("'", "''") + StringRes.CONSULTAR_BULTOS_FILTRO_OBSCP;
                    }
                }
                // The last four characters are dropped and the whole filter upper-cased.
                filtroObserv = FuncionesComunes.Ucase(FuncionesComunes.Left(filtroObserv, filtroObserv.Length - 4));
            }
            string filtroCom = StringRes.EMPTY;
           
            if (FiltroCom.Trim() != StringRes.EMPTY)
            {
                filtroCom = StringRes.EMPTY;
                string[] valorCom =  FiltroCom.Split(';');
                for (int i = 0; i < valorCom.Length; i++)
                {
                    if (valorCom[i] != StringRes.EMPTY)
                    {
                        filtroCom = filtroCom + StringRes.SQLIN + valorCom[i].Replace("'", "''") + StringRes.SQLCPCOMA;
                    }
                }
                // Mid from position 1 with Len - 3 characters keeps all but the last three, then
                // the list is wrapped and upper-cased.
                filtroCom = FuncionesComunes.Ucase(StringRes.WHERE_F_TIPCOM_IN + FuncionesComunes.Mid(filtroCom, 1, FuncionesComunes.Len(filtroCom) - 3) + StringRes.SQLCP);
            }
            // BULTOS is joined with inner joins to the FAC, ARTIC, USU, DEPOS and LOCALIDAD
            // constants, and with left joins to PROVINCIAS, PAISES and TRANSPORTES, so bultos
            // without those rows still appear.
            Query sQB = new Query(StringRes.BULTOS, null)
                .SelectRaw(StringRes.SQL_CONSULTAR_BULTOS, System.Array.Empty<object>())
                .Join(StringRes.JOIN_FAC, join => join.On(StringRes.FACTURA_NUMERO, StringRes.BULTOS_NUMINT))
                .Join(StringRes.JOIN_ARTIC, join => join.On(StringRes.ART_IND, StringRes.BULTOS_CODART))
                .Join(StringRes.JOIN_USU, join => join.On(StringRes.USUARIOS_NUMERO, StringRes.BULTOS_USUARI))
                .Join(StringRes.JOIN_DEPOS, join => join.On(StringRes.JOIN_DEPOS_NUMERO, StringRes.FACTURA_LDESTINO))
                .Join(StringRes.JOIN_LOCALIDAD, join => join.On(StringRes.LOCASLI_NUMERO, StringRes.JOIN_LOCALIDAD_DEST))
                .LeftJoin(StringRes.JOIN_PROVINCIAS, join => join.On(StringRes.WHERE_PROVINCIAS_NUMERO, StringRes.LOCASLI_PROVINCIA))
                .LeftJoin(StringRes.JOIN_PAISES, join => join.On(StringRes.PAIS_NUMERO, StringRes.WHERE_PROVINCIAS_PAIS))
                .LeftJoin(StringRes.JOIN_TRANSPORTES, join => join.On(StringRes.JOIN_TRANSPORTES_PARAM, StringRes.FACTURA_NUMTRAN)).WhereRaw(StringRes.FACTURA_TIPO_CMP_WHERE_1_OR_2, System.Array.Empty<object>());
            sQB.WhereRaw(StringRes.CONSULTAR_BULTOS_WHERE_BULTOS, System.Array.Empty<object>());
            sQB.WhereRaw(filtroCom, System.Array.Empty<object>());
            // The presence of LFECHAS adds CONSULTAR_FECHAS; its value is not read.
            if (filtros.ContainsKey(StringRes.LFECHAS))
            {
                sQB.WhereRaw(StringRes.CONSULTAR_FECHAS, System.Array.Empty<object>());
            }
            if (filtros.ContainsKey(StringRes.ANODESDE))
            {
                // Where with a value produces a named binding in the compiled result instead of
                // inline text.
                sQB.Where(StringRes.FACTURA_ASI, System.Convert.ToString(filtros[StringRes.ANODESDE]));
            }
            if (filtros.ContainsKey(StringRes.ENUMDESDE))
            {
                sQB.Where(StringRes.NUMERO_CAMPO, System.Convert.ToString(filtros[StringRes.ENUMDESDE]));
            }
            if (filtros.ContainsKey(StringRes.CONSULTAR_BULTOS_B_FILTROS))
            {
                sQB.WhereRaw(filtroObserv, System.Array.Empty<object>());
            }
            if (filtros.ContainsKey(StringRes.FIELD_ART_CODIGO))
            {
                sQB.Where(StringRes.JOIN_FAC_ARTICULO, System.Convert.ToString(filtros[StringRes.FIELD_ART_CODIGO]));
            }
            if (filtros.ContainsKey(StringRes.PROVEE))
            {
                sQB.Where(StringRes.WHERE_PROVEE, System.Convert.ToString(filtros[StringRes.PROVEE]));
            }
            if (filtros.ContainsKey(StringRes.TRANSP))
            {
                sQB.Where(StringRes.JOIN_BULTOS_TRANSP, System.Convert.ToString(filtros[StringRes.TRANSP]));
            }
            if (filtros.ContainsKey(StringRes.LFDESTINO))
            {
                // The three-argument Where takes the operator as its second argument.
                sQB.Where(StringRes.WHERE_LDESTINO, StringRes.CONSULTAR_BULTOS_BUSCADOR_LOCALIDAD, filtros[StringRes.LFDESTINO]);
            }
            if (filtros.ContainsKey(StringRes.DESTIN))
            {
                sQB.Where(StringRes.WHERE_DESITNO, StringRes.CONSULTAR_BULTOS_BUSCADOR_LOCALIDAD_BULTOS, filtros[StringRes.DESTIN]);
            }
            sQB.OrderBy(new string[] { StringRes.WHERE_PROVEE });
            // Compile returns SQL with named placeholders and NamedBindings holding their values.
            SqlResult sQR = compiler.Compile(sQB);
            string strsQR = sQR.Sql;
            // The bindings are imported onto EN.DB so EN.Query can resolve the placeholders.
            EN.DB.ImportParameters((Dictionary<string, object>)(sQR.NamedBindings));
            // DefaultView.ToTable returns a new copy of the result as seen through the default
            // view.
            return EN.Query(strsQR).DefaultView.ToTable();
        }
        /// <summary>
        /// Obtiene los Vehiculos de un Transporte
        /// </summary>
        /// <param name="NumTra">Numero de Transporte</param>
        /// <returns>DataTable</returns>
        public DataTable ConsultarVehiculosTransporte(int NumTra)
        {
            DataTable dtVehiculos = new DataTable();
            try
            {
                string sql = StringRes.CONSULTARDATRANSPORTE_SQL;
                EN.DB.ClearAllParameters();
                // Binds the transport under STRESTIL_APOST5 after clearing.
                EN.DB.AddParameter(StringRes.STRESTIL_APOST5, NumTra);
                dtVehiculos = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSULTARDATRANSPORTE_EXC, ex);
            }
            return dtVehiculos;
        }
        /// <summary>
        /// busca el ultimo numero de transporte que te tenes que ingresar.
        /// </summary>
        /// <param name="cp">diccionario de datos</param>
        /// <returns></returns>
        public DataTable ConsultarTransportes(Dictionary<string, object> cp)
        {
            DataTable dtVehiculos = new DataTable();
            try
            {
                string sql = StringRes.CONSULTAROBTTRANSPORTES_SQL;
                // Runs CONSULTAROBTTRANSPORTES_SQL with no bindings; failures become CONSTRANSP.
                dtVehiculos = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSTRANSP, ex);
            }
            return dtVehiculos;
        }
        /// <summary>
        /// Obtiene los Choferes de un Transporte
        /// </summary>
        /// <param name="NumTra">Numero de Transporte</param>
        /// <returns>DataTable de los choferes y sus datos</returns>
        public DataTable ConsultarChoferesTransporte(int NumTra)
        {
            DataTable dtChoferes = new DataTable();
            try
            {
                string sql = StringRes.CONSULTAR_CHOFXTRANSPORTE;
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter(StringRes.STRESTIL_APOST5, NumTra);
                dtChoferes = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSULTARCHOFERES_EXC, ex);
            }
            return dtChoferes;
        }
        /// <summary>
        /// Grabar un Transporte
        /// </summary>
        /// <param name="Transp">el campo CUENTA</param>
        /// <param name="dtVehiculos">datatable de los vehiculos</param>
        /// <param name="dtChoferes">datatable de los choferes</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool GrabarTransporte(TRANSPORTES Transp, DataTable dtVehiculos, DataTable dtChoferes)
        {
            string sError = StringRes.EMPTY;
            VEHXTRA vehxtra = new VEHXTRA(EN);
            CHOXTRA chxtra = new CHOXTRA(EN);
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                string sDet = StringRes.GRABATRANSP_SDET + Transp.TableName;
                // The header is inserted first; each link row uses Transp.CUENTA_.
                if (!Transp.Agregar(false, ref sError))
                {
                    throw new Exception(StringRes.GRABATRANSP_EXC + sError);
                }
                if (dtVehiculos.Rows.Count > 0)
                {
                    sDet += StringRes.MODIFICAROFERTA_INTODETOEF + vehxtra.TableName + StringRes.MODIFICAROFERTA_SDET2;
                    foreach (DataRow dr in dtVehiculos.Rows)
                    {
                        // A new VEHXTRA per row, linked by the transport's CUENTA_.
                        vehxtra = new VEHXTRA(EN)
                        {
                            NUMTRA_ = Transp.CUENTA_,
                            NUMVEH_ = FuncionesComunes.NNInt16(dr[StringRes.NUMERO])
                        };
                        sDet += vehxtra.NUMVEH_ + StringRes.GRABATRANSP2_SDET;
                        if (!vehxtra.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.GRABATRANSP_EXC_t + sError);
                        }
                    }
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                if (dtChoferes.Rows.Count > 0)
                {
                    sDet += StringRes.MODIFICAROFERTA_INTODETOEF + chxtra.TableName + StringRes.MODIFICAROFERTA_SDET2;
                    foreach (DataRow dr in dtChoferes.Rows)
                    {
                        // Drivers follow the same pattern as the vehicles above.
                        chxtra = new CHOXTRA(EN)
                        {
                            NUMTRA_ = Transp.CUENTA_,
                            NUMCHO_ = FuncionesComunes.NNInt16(dr[StringRes.NUMERO])
                        };
                        sDet += chxtra.NUMCHO_ + StringRes.GRABATRANSP2_SDET;
                        if (!chxtra.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.GRABATRANSP_EXC_CH + sError);
                        }
                    }
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                //Auditoria
                EN.GrabarLog(StringRes.GRABATRANSP_GOG, sDet, Transp.CUENTA_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Modificar un Transporte
        /// </summary>
        /// <param name="Transp">el campo CUENTA</param>
        /// <param name="dtVehiculos">datatable de los vehiculos</param>
        /// <param name="dtChoferes">datatable de los choferes</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool ModificarTransporte(TRANSPORTES Transp, DataTable dtVehiculos, DataTable dtChoferes)
        {
            string sError = StringRes.EMPTY;
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                string sDet = StringRes.MODIFICAROFERTA_SDET + Transp.TableName;
                if (!Transp.Modificar(StringRes.EMPTY, ref sError))
                {
                    throw new Exception(StringRes.GRABATRANSP_EXC_G + sError);
                }
                VEHXTRA veh = new VEHXTRA(EN);
                // Links are replaced wholesale: all vehicles for the transport are deleted and the
                // rows from dtVehiculos inserted; drivers below follow the same pattern.
                if (!veh.Eliminar(StringRes.ELIMINARTRANSPORT_WHERE + Transp.CUENTA_.ToString(), false, ref sError))
                {
                    throw new Exception(StringRes.ELIMINARTRANSPORT_EXC + sError);
                }
                if (dtVehiculos.Rows.Count > 0)
                {
                    sDet += StringRes.MODIFICAROFERTA_INTODETOEF + veh.TableName + StringRes.MODIFICAROFERTA_SDET2;
                    foreach (DataRow dr in dtVehiculos.Rows)
                    {
                        veh.NUMTRA_ = Transp.CUENTA_;
                        veh.NUMVEH_ = FuncionesComunes.NNInt16(dr[StringRes.NUMERO]);
                        sDet = sDet + veh.NUMVEH_ + StringRes.GRABATRANSP2_SDET;
                        if (!veh.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.GRABATRANSP_EXC_t + sError);
                        }
                    }
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                CHOXTRA cho = new CHOXTRA(EN);
                if (!cho.Eliminar(StringRes.ELIMINARTRANSPORT_WHERE + Transp.CUENTA_.ToString(), false, ref sError))
                {
                    throw new Exception(StringRes.ELIMINARTRANSPORT_EXC + sError);
                }
                if (dtChoferes.Rows.Count > 0)
                {
                    sDet += StringRes.MODIFICAROFERTA_INTODETOEF + cho.TableName + StringRes.MODIFICAROFERTA_SDET2;
                    foreach (DataRow dr in dtChoferes.Rows)
                    {
                        cho.NUMTRA_ = Transp.CUENTA_;
                        cho.NUMCHO_ = FuncionesComunes.NNInt16(dr[StringRes.NUMERO]);
                        sDet = sDet + cho.NUMCHO_ + StringRes.GRABATRANSP2_SDET;
                        if (!cho.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.GRABATRANSP_EXC_CH + sError);
                        }
                    }
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                //Auditoria
                EN.GrabarLog(StringRes.GRABATRANSP_GOGMOD, sDet, Transp.CUENTA_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Eliminar un Transporte
        /// </summary>
        /// <param name="NumTra">Numero del transporte</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool EliminarTransporte(int NumTra)
        {
            string sError = StringRes.EMPTY;
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                TRANSPORTES tr = new TRANSPORTES(EN)
                {
                    CUENTA_ = NumTra
                };
                // Existence is checked before any delete; links go before the header.
                if (!tr.Validar())
                {
                    throw new Exception(StringRes.ELIMINARTRANSPORT_EXC_T);
                }
                VEHXTRA veh = new VEHXTRA(EN);
                if (!veh.Eliminar(StringRes.ELIMINARTRANSPORT_WHERE + NumTra.ToString(), false, ref sError))
                {
                    throw new Exception(StringRes.ELIMINARTRANSPORT_EXC_V + sError);
                }
                CHOXTRA cho = new CHOXTRA(EN);
                if (!cho.Eliminar(StringRes.ELIMINARTRANSPORT_WHERE + NumTra.ToString(), false, ref sError))
                {
                    throw new Exception(StringRes.ELIMINARTRANSPORT_EXC_CH + sError);
                }
                if (!tr.Eliminar(StringRes.EMPTY, false, ref sError))
                {
                    throw new Exception(StringRes.ELIMINARTRANSPORT_EXC_G + sError);
                }
                //Auditoria
                string sDet = StringRes.ELIMINACIONFACTURABULTO_DEL_FAC1 + tr.TableName;

                EN.GrabarLog(StringRes.ELIMINATRANSPORT_AUD, sDet, tr.CUENTA_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Obtieme los valores de dependeindo del caso por numrut de la ruta
        /// </summary>
        /// <param name="NumRut">numemro de la ruta</param>
        /// <returns>retorna datatable una consulta de detalle de ruta</returns>
        public DataTable ConsultarDetalleRutas(int NumRut)
        {
            DataTable dtDetRut = new DataTable();
            try
            {
                string sql;
                // NumRut 0 selects the statement without the route filter; the parameter is bound
                // either way.
                if (NumRut != 0)
                {
                    sql = StringRes.CONSULTARDETRUTA_SQLWHERE;
                }
                else
                {
                    sql = StringRes.CONSULTARDETRUTA_SQL;
                }
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter(StringRes.STRESTIL_APOST6, NumRut);
                dtDetRut = EN.Query(sql);
            }
            catch (Exception ex)
            {
                throw new Exception(StringRes.CONSDETRUTA, ex);
            }
            return dtDetRut;
        }
        /// <summary>
        /// Grabar la Ruta y sus destinos
        /// </summary>
        /// <param name="Ruta">la tabla de RUTAS</param>
        /// <param name="dt">la tabla de RUTAS_DET</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool GrabarRuta(RUTAS Ruta, DataTable dt)
        {
            string sError = StringRes.EMPTY;
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                string sDet = StringRes.MODIFICAROFERTA_PRIMIE_SGET + Ruta.NOMBRE_;
                if (!Ruta.Agregar(false, ref sError))
                {
                    throw new Exception(StringRes.GRABARRUTA_EXC_G + sError);
                }
                if (dt.Rows.Count > 0)
                {
                    sDet += StringRes.GRABARRUTA_VALUES;
                    foreach (DataRow dr in dt.Rows)
                    {
                        // LOCALI_ comes from the FECHASFILTRO_LOCALI column and ORDEN_ from
                        // DIRECCIONX.
                        RUTAS_DET detrut = new RUTAS_DET(EN)
                        {
                            NUMRUT_ = Ruta.NUMERO_,
                            LOCALI_ = FuncionesComunes.NNInt32(dr[StringRes.FECHASFILTRO_LOCALI]),
                            ORDEN_ = FuncionesComunes.NNInt32(dr[StringRes.DIRECCIONX])
                        };
                        sDet = sDet + detrut.ORDEN_.ToString() + StringRes.DELIVERNOTE_NUMDOCS_POINT + FuncionesComunes.NNString(dr[StringRes.RUTASDET_DESCRIPCION]) + StringRes.MODIFICAROFERTA_COMAPAR;
                        if (!detrut.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.GRABARRUTA_EXC_RDT + detrut.ORDEN_.ToString() + StringRes.CPCYD + sError);
                        }
                    }
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                EN.GrabarLog(StringRes.GRABARRUTA_AUD, sDet, Ruta.NUMERO_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Modificar la Ruta y sus destinos
        /// </summary>
        /// <param name="Ruta">la tabla RUTAS</param>
        /// <param name="dt">la tabla de RUTAS_DET</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool ModificarRuta(RUTAS Ruta, DataTable dt)
        {
            string sError = StringRes.EMPTY;
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                string sDet = StringRes.MODIFYRUTA_PRIMIE_SGET + Ruta.NOMBRE_;
                if (!Ruta.Modificar(StringRes.EMPTY, ref sError))
                {
                    throw new Exception(StringRes.MODIFYRUTA_EXC_G + sError);
                }
                RUTAS_DET detRut = new RUTAS_DET(EN);
                // The existing details are deleted and re-added from dt, as in ModificarOferta.
                if (!detRut.Eliminar(StringRes.ELIMINARRUTA_EXC_DET + Ruta.NUMERO_.ToString()))
                {
                    throw new Exception(StringRes.MODIFYRUTA_EXC_RDT + sError);
                }
                if (dt.Rows.Count > 0)
                {
                    sDet += StringRes.GRABARRUTA_VALUES;
                    foreach (DataRow dr in dt.Rows)
                    {
                        detRut.NUMRUT_ = Ruta.NUMERO_;
                        detRut.LOCALI_ = FuncionesComunes.NNInt32(dr[StringRes.FECHASFILTRO_LOCALI]);
                        detRut.ORDEN_ = FuncionesComunes.NNInt32(dr[StringRes.DIRECCIONX]);
                        sDet = sDet + detRut.ORDEN_.ToString() + StringRes.DELIVERNOTE_NUMDOCS_POINT + FuncionesComunes.NNString(dr[StringRes.RUTASDET_DESCRIPCION]) + StringRes.MODIFICAROFERTA_COMAPAR;
                        if (!detRut.Agregar(false, ref sError))
                        {
                            throw new Exception(StringRes.GRABARRUTA_EXC_RDT + detRut.ORDEN_.ToString() + StringRes.CPCYD + sError);
                        }
                    }
                    sDet = sDet.Substring(0, sDet.LastIndexOf(StringRes.MODIFICAROFERTA_PAR));
                }
                EN.GrabarLog(StringRes.MODIFYRUTA_AUD, sDet, Ruta.NUMERO_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Elimina una ruta
        /// </summary>
        /// <param name="idRuta">el número de la ruta a eliminar en la tabla RUTAS</param>
        /// <returns>retorna booleano cuando se hacen las operaciones correctamente.</returns>
        public bool EliminarRuta(int idRuta)
        {
            string sError = StringRes.EMPTY;
            bool retorno;
            try
            {
                EN.DB.InicioTransaccion();
                RUTAS ruta = new RUTAS(EN)
                {
                    NUMERO_ = idRuta
                };
                if (!ruta.Validar())
                {
                    throw new Exception(StringRes.ELIMINARRUTA_EXC_T + sError);
                }
                RUTAS_DET detRuta = new RUTAS_DET(EN);
                if (!detRuta.Eliminar(StringRes.ELIMINARRUTA_EXC_DET + ruta.NUMERO_.ToString()))
                {
                    throw new Exception(StringRes.ELIMINARRUTA_EXC_RDT + sError);
                }
                string sDet = StringRes.ELIMINARRUTA_SDET + ruta.NOMBRE_;
                // The header delete passes true as second argument, unlike the false used
                // elsewhere.
                if (!ruta.Eliminar(StringRes.EMPTY, true, ref sError))
                {
                    throw new Exception(StringRes.ELIMINARRUTA_EXC_G + sError);
                }
                EN.GrabarLog(StringRes.ELIMINARRUTA_AUD, sDet, ruta.NUMERO_, StringRes.EMPTY);
                EN.DB.FinTransaccion();
                retorno = true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw ex;
            }
            return retorno;
        }
        /// <summary>
        /// Busca la info del control de guias, con un diccionario de filtros.
        /// </summary>
        /// <param name="filtros">filtros del numero asi</param>
        /// <returns>retorna datatable de filtrado de guias por diccionario</returns>
        public DataTable ConsultarGuias(Dictionary<string, object> filtros)
        {
            string strSelect = StringRes.CONSULTARGUIAS_SELECT;
            string strWhere = StringRes.EMPTY;
            if (filtros != null)
            {
                foreach (string key in filtros.Keys)
                {
                    // ENUMDESDE and ENUMHASTA get range fragments with the key name as parameter;
                    // other keys get equality against a parameter of the same name.
                    switch (key)
                    {
                        case var _ when key == StringRes.ENUMDESDE:
                            string strWhere1 = strWhere + StringRes.CGUIAS_AND_ASI + key;
                            strWhere = strWhere1;
                            break;
                        case var _ when key == StringRes.ENUMHASTA:
                            string strWhere2 = strWhere + StringRes.CGUIAS_AND_ASI2 + key;
                            strWhere = strWhere2;
                            break;
                        default:
                            string strWhere3 = strWhere + StringRes.CGUIAS_AND + key + StringRes.SQLIGUAL_DBPARAM + key;
                            strWhere = strWhere3;
                            break;
                    }
                }
            }
            // The whole dictionary becomes parameters, matching the names referenced above.
            EN.DB.ImportParameters(filtros);
            return EN.Query(strSelect + strWhere + StringRes.GRABATRANS_ORDERBY);
        }
        /// <summary>
        /// Valida que la GUIA no exceda la ruta
        /// </summary>
        /// <param name="Guia">una tabla GUIAS</param>
        /// <returns>retorna booleano de la validación</returns>
        public bool ValidarGuia(GUIAS Guia)
        {
            string error = StringRes.EMPTY;
            return ValidarGuia(Guia, ref error);
        }
        /// <summary>
        /// Validar que la guia no exceda su ruta
        /// </summary>
        /// <param name="Guia">una tabla GUIAS</param>
        /// <param name="strErr">referencia para el mensaje de error</param>
        /// <returns>retorna booleano si la GUIA excede su ruta</returns>
        public bool ValidarGuia(GUIAS Guia, ref string strErr)
        {
            strErr = StringRes.EMPTY;
            if (Guia.NUMRUT_ > 0)// si hay ruta
            {
                // First the order value of the guide's destination for its account is found, then
                // the route is checked for that order; 0 means not found.
                string strSQL = StringRes.SQL_LOCALI_1;
                EN.DB.AddParameter(StringRes.STRESTIL_APOST, Guia.CUENTA_);
                EN.DB.AddParameter(StringRes.STRESTIL_APOST2, Guia.DESTIN_);
                int DestinoOrden = EN.DB.GetNumber(strSQL);
                string strSQL2 = StringRes.SQLDETRUTA_RIGHT_FROM_WHERE;
                EN.DB.AddParameter(StringRes.STRESTIL_APOST7, Guia.NUMRUT_);
                EN.DB.AddParameter(StringRes.STRESTIL_APOST3, DestinoOrden);
                if (EN.DB.GetNumber(strSQL2) == 0)
                {
                    strErr = StringRes.LOCALIDAD_NOENCL;
                    return false;
                }
            }
            // Guides without a route (NUMRUT_ 0 or less) always pass.
            return true;
        }
        /// <summary>
        /// Obtener la clave pfx del cuit asignado
        /// </summary>
        /// <param name="CUIT">el cuit a identificar la clave</param>
        /// <returns>retorna string en base al CUIT de los parametros</returns>
        public string GetClavePFX(string CUIT)
        {
            string strSQL = StringRes.SQLCLAVEPFX;
            // Binds the CUIT under STRESTIL_APOST with no clearing beforehand.
            EN.DB.AddParameter(StringRes.STRESTIL_APOST, CUIT);

            return EN.DB.GetString(strSQL);
        }
        /// <summary>
        /// Obtiene la clave de la firma siguiente de los parámetros
        /// </summary>
        /// <returns>retorna string del parámetro</returns>
        public string GetProximaClavePFX()
        {
            string strSQL = StringRes.PROXCLAVEPFX;

            return EN.DB.GetString(strSQL);
        }
        /// <summary>
        /// Obtiene el tipo de artículo de la primería liquidación del AySI
        /// </summary>
        /// <param name="Asi">valor de la tabla factura desde el AySI</param>
        /// <returns>Retorna el tipo de producto de la liquidación</returns>
        public short GetPrimerTipoProducto(int Asi)
        {
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter(StringRes.STRESTIL_APOST, Asi);

            string sql = StringRes.GET_PRIMERTIPOPROD;
            return FuncionesComunes.NNInt16(EN.DB.GetNumber(sql));
        }
        /// <summary>
        /// Obtener los comprobantes de factura con CAE (defecto, todos los comprobantes)
        /// </summary>
        /// <param name="PtoVta">Puede filtar por punto de venta</param>
        /// <param name="Tipo">Puede filtar por tipo de comprobante</param>
        /// <param name="Letra">Puede filtar por letra</param>
        /// <returns></returns>
        public DataTable ObtenerComprobantesConCAE(int PtoVta = 0, int Tipo = 0, string Letra = "")
        {
            string sSQL = StringRes.SQLOBTCOMPROBANTESCAE;
            // Each optional filter binds its value and appends its clause; with the defaults only
            // the ORDER BY suffix follows the base query.
            if (PtoVta != 0)
            {
                EN.DB.AddParameter(StringRes.CONSULTARFACT_PTOVTA, PtoVta);
                sSQL += StringRes.WHERE_PTOVTA_CAE;
            }
            if (Tipo != 0)
            {
                EN.DB.AddParameter(StringRes.SQLCODCOM_PROQUNTTY, Tipo);
                sSQL += StringRes.WHERE_filtroTIPCOM2;
            }
            if (!string.IsNullOrEmpty(Letra))
            {
                EN.DB.AddParameter(StringRes.FACTURA_LETRA, Letra);
                sSQL += StringRes.WHERE_FILTRO_LETTERAND;
            }
            sSQL += StringRes.SQLOBTCOMPROBANTESCAE_ORDERBY;
            return EN.Query(sSQL);
        }
        /// <summary>
        /// Obtiene los productos y sus depósitos de una liquidación.
        /// </summary>
        /// <param name="Asi">AySI de la liquidación</param>
        /// <returns>DataTable con el detalle de los productos liquidados</returns>
        public DataTable GetProductosLiquidados(int Asi)
        {
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter(StringRes.STRESTIL_APOST, Asi);

            string sql = StringRes.GETPRODUCTOSLIQ_SQL;
            return EN.Query(sql);
        }
        /// <summary>
        /// Obtiene los productos y sus cortes de una liquidación.
        /// </summary>
        /// <param name="Asi">AySI de la liquidación</param>
        /// <returns>DataTable con el detalle de los productos liquidados</returns>
        public DataTable GetProductosLiquidadosXCorte(int Asi)
        {
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter(StringRes.STRESTIL_APOST, Asi);

            string sql = StringRes.GETPRODUCTOSLIQXCORTE_SQL;
            return EN.Query(sql);
        }
        /// <summary>
        /// Obtiene los productos y localidad de origen y destino de las remitos
        /// </summary>
        /// <param name="NumInt">Internos de los remitos</param>
        /// <returns>DataTable con el detalle de los productos remitidos</returns>
        public DataTable GetProductosRemitados(int NumInt)
        {
            // No ClearAllParameters before binding the internal number.
            EN.DB.AddParameter(StringRes.STRESTIL_APOST, NumInt);

            return EN.Query(StringRes.GETPRODUCTRENITED_SQL);
        }

        public DataTable ObtenerTablaPOSNET()
        {
            string sql = StringRes.OBTENERTABPOSNET_SQL;

            return EN.Query(sql);
        }

        /// <summary>
        /// Holds the origin and destination comprobantes of one rule, each loaded by Validar while
        /// the rules are parsed.
        /// </summary>
        public class TRegla
        {
            public COMPROBANTES Origen;
            public COMPROBANTES Destino;
            public int Nivel = 0;
        }

    }

}
