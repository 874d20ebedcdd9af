/*
 * Rebuilds a database's schema in a destination environment from rows of a schema DataSet read
 * from a source environment, and optionally copies table data. Each row becomes a DDL statement
 * run through ENDes.EjecutarQuery, in a fixed order: domains, tables with column comments and
 * primary keys, data, optional cut cleanup, foreign keys, unique constraints, indices, generators,
 * function stubs, views, full function bodies, procedures, exceptions and triggers. Data for seven
 * named tables is copied on background tasks with their own connections while the rest is copied
 * inline, and all tasks are awaited before any constraint is added. Failures in domains, tables,
 * primary keys or data abort the run, while later failures are only logged through
 * EstructuraOutput. The CancelarHilo flag on the source database is checked before most objects
 * and cleared at start and end, and the method returns a success text or "ERROR_" plus the
 * exception message.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SylaVel;
using Comunes;
using static Comunes.FuncionesComunes;


namespace BE_Cuentas
{
    public partial class MigracionHelper
    {

        /// <summary>
        /// Reports errors through its return value instead of throwing. SinDatos creates the
        /// structure without copying any rows. HaceCorte, esHistorico and FechaCorte are only
        /// handed to PasaTablaAFB4XExcecuteBloq; HaceCorte also enables
        /// LimpiarSatelitesHuerfanosCorte on the destination. FechaCorte defaults to
        /// DateTime.MinValue. DesdeOriginal picks ENOri.DB.GetSchema over GetSchemaXML as the
        /// source of the schema DataSet.
        /// </summary>
        public string MigrarBasePorBloque(Entorno ENOri, Entorno ENDes, bool SinDatos = false, Boolean HaceCorte = false,
            Boolean esHistorico = false, DateTime FechaCorte = new DateTime(), Boolean DesdeOriginal = false)
        {

            // qry holds the statement being built and res receives the error text of each
            // EjecutarQuery call; res is then overwritten with the final result, so its value is
            // only meaningful right after a call.
            String qry = "", res = "";
            // i is the 1-based progress position reused by every loop; j counts started background
            // copies and is the next free slot in tareas.
            int i = 0, j = 0;
            DataSet dsOri;
            DataRow[] renglones;
            List<DataRow> tablas;
            Task<String>[] tareas;

            try
            {
                // The DataSet must hold the named tables read below (Dominios, Tablas, Columnas,
                // Referencias, Unique, Indices, Generadores, Funciones, ParametrosFunciones,
                // Views, ColumnasVistas, Procedimientos, Parametros, Excepciones, Triggers); a
                // missing one raises an exception that the catch turns into an ERROR_ result.
                if (DesdeOriginal)
                    dsOri = ENOri.DB.GetSchema();
                else dsOri = ENOri.DB.GetSchemaXML();

                // A null or empty schema stops the run before the destination is connected, so
                // nothing is created there.
                if (dsOri == null || dsOri.Tables.Count == 0)
                {
                    throw new Exception("No se recupero la estructura de la base de datos origen.");
                }
                // Clearing the flag first keeps a cancellation left from an earlier run from
                // aborting this one at its first check.
                ENOri.DB.CancelarHilo = false;

                // All DDL and the inline data copies go through this single destination
                // connection; the parallel copies open their own below.
                ENDes.Conectar();

                i = 0;
                j = 0;

                // EstructuraOutput takes a message, a total and a position; plain status lines
                // pass 0, 0, while loop items pass the row count and i.
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Dominios...", 0, 0);

                #region "Dominios"

                i = 0;
                foreach (DataRow dr in dsOri.Tables["Dominios"].Rows)
                {
                    i++;
                    var dominio = dr["domain_name"].ToString().ToUpper();

                    // Domains whose name contains RDB$ are skipped. Every other domain must be
                    // created, because columns are declared with their domain_name below; one
                    // failure aborts the whole migration.
                    if (!dominio.Contains("RDB$"))
                    {
                        var tipo = NNString(dr["domain_type"]).ToUpper();
                        var longitud = NNString(dr["data_length"]);
                        var escala = NNString(dr["data_scale"]);
                        var precision = NNString(dr["domain_precision"]);

                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Trabajando Dominio " + dominio,
                            dsOri.Tables["Dominios"].Rows.Count, i);

                        // TypeDDLFB4 gets the literal DOMINIO in the slot that carries the table
                        // or routine name in the other calls.
                        qry = "CREATE DOMAIN " + dominio + " AS " + TypeDDLFB4("DOMINIO", dominio, tipo, precision, longitud, escala) + ";";

                        if (ENDes.EjecutarQuery(qry, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Dominio " + dominio + " Ok...", 0, 0);
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Dominio " + dominio + " Error= " + res, 0, 0);
                            throw new Exception("No se genero la estructura en el destino");
                        }
                    }
                }

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Tablas...", 0, 0);

                // Rows whose table_name is the literal '*' are left out. renglones.Length stays
                // the progress total for the table loop even though tablas can hold fewer rows.
                renglones = dsOri.Tables["Tablas"].Select("table_name <> '*'");
                tablas = new List<DataRow>();

                //Primero las tablas grandes, que se copian en paralelo
                foreach (DataRow r in renglones)
                {
                    // The first pass takes only the seven names in the switch, in the order they
                    // appear in renglones, so their background copies are started before any
                    // inline copy.
                    var nombreSp = r["table_name"].ToString().ToUpper();
                    switch (nombreSp)
                    {
                        case "LIBROIVA":
                        case "MM_PROCESOS":
                        case "BASES_MENSUAL":
                        case "FACTURAS_LIBROFISCAL":
                        case "TEMP":
                        case "MM_MOVIMIENTOS":
                        case "DETALLE_VENTAS":
                            tablas.Add(r);
                            break;
                    }
                }
                // The second pass adds every other table; the continue skips the seven already
                // queued, and GEN_ELEMENTOS gets no CREATE TABLE, primary key or data copy at all.
                foreach (DataRow r in renglones)
                {
                    var nombreSp = r["table_name"].ToString().ToUpper();
                    switch (nombreSp)
                    {
                        case "LIBROIVA":
                        case "MM_PROCESOS":
                        case "BASES_MENSUAL":
                        case "FACTURAS_LIBROFISCAL":
                        case "TEMP":
                        case "MM_MOVIMIENTOS":
                        case "DETALLE_VENTAS":
                            continue;
                    }
                    if (nombreSp != "GEN_ELEMENTOS")
                        tablas.Add(r);
                }

                i = 0;
                // Seven slots, one per name in the large-table switch; j grows only when a
                // background copy starts, and unused slots stay null.
                tareas = new Task<string>[7];
                foreach (DataRow dr in tablas)
                {
                    // Declared inside the loop body, like tname_Ori, so each lambda started below
                    // captures its own pair of environments and its own table name.
                    Entorno EntOrigen;
                    Entorno EntNuevo;

                    i++;

                    var tname_Ori = dr["table_name"].ToString().ToUpper();

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                             " Reconstruyendo Tabla " + tname_Ori + "...", renglones.Length, i);

                    // Cancellation is checked before each table; the throw lands in the catch as
                    // an ERROR_ result, and tasks already started are not awaited on that path.
                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Proceso cancelado por el usuario");

                    // Collects the COMMENT statements from SqlCommentOnColumn; they can only run
                    // after the CREATE TABLE succeeds.
                    var index_columnas = new List<string>();

                    qry = "CREATE TABLE " + tname_Ori + " (";
                    foreach (DataRow dr2 in dsOri.Tables["Columnas"].Select("table_name = '" + tname_Ori + "'"))
                    {
                        var col_name = dr2["column_name"].ToString().ToUpper();
                        // CLASS is written as a double-quoted identifier; the view columns below
                        // apply the same rule.
                        if (col_name == "CLASS")
                            col_name = "\"" + col_name + "\"";
                        // When domain_name is set it is passed to TypeDDLFB4 as the column type,
                        // and data_type is used only for columns with no recorded domain.
                        var tipo = dr2["domain_name"].ToString().ToUpper();
                        var tipo_dsOri = NNString(dr2["data_type"]).ToUpper();
                        var comentario_columna = NNString(dr2["column_comment"]);
                        if (comentario_columna != "")
                            index_columnas.Add(SqlCommentOnColumn(tname_Ori, col_name, comentario_columna));
                        if (tipo_dsOri.StartsWith("VARCHAR"))
                        {
                            if (tipo_dsOri.Contains("CHAR"))
                                tipo_dsOri = "VARCHAR2";
                            else
                                tipo_dsOri = "CHAR2";
                        }
                        var longitud = NNString(dr2["data_length"]);
                        var escala = NNString(dr2["data_scale"]);
                        var precision = NNString(dr2["data_precision"]);
                        // The upper-cased default goes through ENOri.LimpiarDefaultSql and is
                        // appended verbatim after the type, so an empty result adds nothing.
                        var data_default = ENOri.LimpiarDefaultSql(NNString(dr2["data_default"]).ToUpper());
                        // Only YES, in any case, leaves the column nullable; any other value,
                        // empty included, appends NOT NULL.
                        var nullable = NNString(dr2["nullable"]).ToUpper();

                        qry += " " + col_name + " " + TypeDDLFB4(tname_Ori, col_name, String.IsNullOrEmpty(tipo) ? tipo_dsOri : tipo, precision, longitud, escala) + " "
                                    + data_default + ((nullable == "YES") ? " " : " NOT NULL") + ",";
                    }

                    // Every column ends with a comma, so trimming and dropping the last character
                    // removes the final one before closing. Example: "CREATE TABLE T ( A INTEGER
                    // NOT NULL," becomes "CREATE TABLE T ( A INTEGER  NOT NULL)".
                    qry = Left(qry.Trim(), Len(qry.Trim()) - 1) + ")";

                    // A failed CREATE TABLE logs the full statement with the error text and
                    // aborts, since every later step for this table needs it.
                    if (ENDes.EjecutarQuery(qry, true, ref res))
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Tabla " + tname_Ori + " Ok...", 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Tabla " + tname_Ori + " Error= " + qry + "\r\n" + res, 0, 0);
                        throw new Exception("No se genero la estructura en el destino");
                    }

                    //Agrega los comentarios en las columnas
                    foreach (var sql in index_columnas)
                    {
                        // A failed column comment is logged between two lines of 80 E characters
                        // and does not stop the migration.
                        if (!ENDes.EjecutarQuery(sql, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     qry + "\r\n Comentario: " + sql + " Error= " + res, 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + "\r\n" +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        }
                    }

                    //genera la PK
                    var PKName = "";
                    // MakePK returns the column list that follows PRIMARY KEY and can set PKName
                    // through ref; an empty result means the table gets no primary key.
                    var PK = ENOri.MakePK(dsOri, tname_Ori, ref PKName);
                    if (!String.IsNullOrEmpty(PK))
                    {
                        // Any name not starting with PK_ is replaced by PK_ plus the table, so a
                        // name INTEG_12 on LIBROIVA becomes PK_LIBROIVA.
                        if (!PKName.StartsWith("PK_"))
                            PKName = "PK_" + tname_Ori;

                        qry = "ALTER TABLE " + tname_Ori + " ADD CONSTRAINT " + PKName + " PRIMARY KEY " + PK + ";";
                        if (ENDes.EjecutarQuery(qry, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " PK " + tname_Ori + " Ok...", 0, 0);
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " PK " + tname_Ori + " Error= " + res, 0, 0);
                            // Primary key failures abort like table failures, before any data is
                            // copied into the table.
                            throw new Exception("No se genero la estructura en el destino");
                        }
                    }

                    // With SinDatos the loop only creates tables and keys; no rows are copied and
                    // no task is started, so tareas stays all null.
                    if (!SinDatos)
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Capturando datos de " + tname_Ori, 0, 0);
                        switch (tname_Ori)
                        {
                            case "LIBROIVA":
                            case "MM_PROCESOS":
                            case "BASES_MENSUAL":
                            case "FACTURAS_LIBROFISCAL":
                            case "TEMP":
                            case "MM_MOVIMIENTOS":
                            case "DETALLE_VENTAS":
                                // Each large table gets two new Firebird environments built from
                                // the connection properties of ENOri and ENDes and connected here,
                                // on the calling thread, before the task starts, so the background
                                // copy does not receive ENOri or ENDes.
                                EntOrigen = new Entorno(EMotores.Firebird)
                                {
                                    EntornoUnico = true,
                                    Server = ENOri.Server,
                                    Base = ENOri.Base,
                                    User = ENOri.User,
                                    Pass = ENOri.Pass,
                                    Port = ENOri.Port
                                };
                                EntOrigen.Conectar();
                                EntNuevo = new Entorno(EMotores.Firebird)
                                {
                                    EntornoUnico = true,
                                    Server = ENDes.Server,
                                    Base = ENDes.Base,
                                    User = ENDes.User,
                                    Pass = ENDes.Pass,
                                    Port = ENDes.Port
                                };
                                EntNuevo.Conectar();
                                // The task's string result is only read after Task.WaitAll below,
                                // so an error inside a background copy surfaces only after every
                                // other table has been created and copied.
                                tareas[j] = Task.Run(() => PasaTablaAFB4XExcecuteBloq(dsOri, tname_Ori, EntOrigen, EntNuevo,
                                    HaceCorte, esHistorico, FechaCorte));
                                j++;
                                break;
                            default:

                                // Inline copies reuse ENOri and ENDes; a result containing ERROR_
                                // anywhere aborts the run at once, before the next table is
                                // created.
                                res = PasaTablaAFB4XExcecuteBloq(dsOri, tname_Ori, ENOri, ENDes, HaceCorte, esHistorico, FechaCorte);
                                if (res.Contains("ERROR_"))
                                {
                                    EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                             " Error en registro. " + res, 0, 0);
                                    throw new Exception("Proceso concluido con Error");
                                }
                                break;
                        }
                    }
                }

                if (!SinDatos)
                {
                    // Null slots are dropped because fewer than seven large tables may exist and
                    // Task.WaitAll rejects null entries. If any task faults, WaitAll throws and
                    // the catch reports it as an ERROR_ result.
                    var tareasIniciadas = tareas.Where(t => t != null).ToArray();
                    Task.WaitAll(tareasIniciadas);
                    // Results are checked in slot order; the first one containing ERROR_ aborts,
                    // so results after it are not logged.
                    foreach (Task<string> t in tareasIniciadas)
                    {
                        res = t.Result;
                        if (res.Contains("ERROR_"))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Error en registro. " + res, 0, 0);
                            throw new Exception("Proceso concluido con Error");
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Resultado: " + res, 0, 0);
                        }
                    }
                }

                // Runs on the destination only after every inline and background copy has
                // finished, and before any foreign key is created.
                if (HaceCorte)
                    LimpiarSatelitesHuerfanosCorte(ENDes);

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Referencias...", 0, 0);


                #region "Haciendo FK"
                // Select with an empty filter returns every row as an array, which gives the loop
                // a length for progress.
                renglones = dsOri.Tables["Referencias"].Select("");
                i = 0;
                foreach (DataRow dr in renglones)
                {
                    i++;

                    var Table_Name_Ref = dr["table_name"].ToString().ToUpper();
                    var Constraint_Name = dr["constraint_name"].ToString();
                    var Generated = dr["GENERATED"].ToString();
                    var Name = dr["Name"].ToString();

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Trabajando FK " + Constraint_Name + "...", renglones.Length, i);

                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Proceso cancelado por el usuario");

                    // MakeFK builds the text placed after FOREIGN KEY; the renaming below takes
                    // its column list from that text.
                    var FK = ENOri.MakeFK(dsOri, Table_Name_Ref, Constraint_Name);

                    // FK names not starting with "FK_" are rebuilt from the table and the column
                    // list before the first ")". Example: table T and FK "(A,B) REFERENCES X (C)"
                    // give FK_T_A_B.
                    if (!Constraint_Name.StartsWith("FK_"))
                        Constraint_Name = "FK_" + Table_Name_Ref + "_" + FK.Split(Convert.ToChar(")"))[0].Replace("\"", "_").Replace("(", "").Replace(")", "").Trim().Replace(",", "_");

                    qry = "ALTER TABLE " + Table_Name_Ref + " ADD CONSTRAINT " + Constraint_Name + " FOREIGN KEY " + FK + " ";

                    // The GENERATED column feeds ON DELETE and the Name column feeds ON UPDATE;
                    // the literal GENERATED NAME omits the clause. Example: GENERATED holding
                    // CASCADE and Name holding GENERATED NAME give "... ON DELETE CASCADE;".
                    if (Generated != "GENERATED NAME")
                        qry += " ON DELETE " + Generated;

                    if (Name != "GENERATED NAME")
                        qry += " ON UPDATE " + Name;

                    qry += ";";

                    // FK failures are logged and the loop continues, so the run can still end with
                    // the success message while some constraints are absent.
                    if (ENDes.EjecutarQuery(qry, true, ref res))
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " FK " + Table_Name_Ref + " " + Constraint_Name + " Ok...", 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + qry + "\r\n Error al generar FK " + Table_Name_Ref + " " + Constraint_Name + " Error= " + res, 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + "\r\n" +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                    }

                }

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Referencias Unicas...", 0, 0);

                #region "haciendo UK"

                // ToTable with distinct set keeps one row per constraint_name and table_name pair,
                // so each unique constraint is issued once however many rows the Unique table
                // holds for it.
                var unicas = dsOri.Tables["Unique"].DefaultView.ToTable(true, "constraint_name", "table_name");

                if (unicas.Rows.Count > 0)
                {
                    i = 0;
                    foreach (DataRow dr in unicas.Rows)
                    {
                        i++;

                        var constraint_name = NNString(dr["constraint_name"]);
                        var Table_Name_Ref = NNString(dr["table_name"]);

                        // Constraints on tables whose name starts with RDB$ are skipped.
                        if (!Table_Name_Ref.StartsWith("RDB$"))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Trabajando UK " + constraint_name + "...",
                                unicas.Rows.Count, i);

                            if (ENOri.DB.CancelarHilo)
                                throw new Exception("Proceso cancelado por el usuario");

                            // MakeUK returns the column list and can rewrite constraint_name
                            // through ref; the rewritten name is the one used in the statement.
                            var uk = ENOri.MakeUK(dsOri, Table_Name_Ref, ref constraint_name);

                            qry = "ALTER TABLE " + Table_Name_Ref + " ADD CONSTRAINT " + constraint_name + " UNIQUE " + uk + ";";

                            if (ENDes.EjecutarQuery(qry, true, ref res))
                            {
                                EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                         " UK " + Table_Name_Ref + " " + constraint_name
                                                         + " Ok...", 0, 0);
                            }
                            else
                            {
                                EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                    Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " UK " + Table_Name_Ref + " " + constraint_name + " Error= " + res, 0, 0);
                                EstructuraOutput?.Invoke(Now().ToShortTimeString() + "\r\n" +
                                    Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                            }

                        }
                    }
                }
                #endregion

                #region "Haciendo indices"

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Indices...", 0, 0);

                renglones = dsOri.Tables["Indices"].Select("");

                i = 0;
                foreach (DataRow dr in renglones)
                {
                    i++;
                    var Index_Name = dr["index_name"].ToString();
                    var Table_Name_IDX = dr["table_name"].ToString();

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                             " Trabajando IDX " + Index_Name + "...",
                        renglones.Length, i);

                    // Only index rows whose name starts with * are created. MakeIDX receives the
                    // name by ref, the value it leaves is used in CREATE INDEX, and its returned
                    // text is appended straight after the table name.
                    if (Index_Name.StartsWith("*"))
                    {
                        if (ENOri.DB.CancelarHilo)
                            throw new Exception("Proceso cancelado por el usuario");

                        var Index = ENOri.MakeIDX(dsOri, Table_Name_IDX, ref Index_Name);

                        qry = "CREATE INDEX " + Index_Name + " ON " + Table_Name_IDX + Index + ";";

                        if (ENDes.EjecutarQuery(qry, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " IDX " + Table_Name_IDX + " " + Index_Name + " Ok...", 0, 0);
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " IDX " + Table_Name_IDX + " " + Index_Name + " Error= " + res, 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + "\r\n" +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        }
                    }
                }

                #endregion

                #region "Generadores"

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Generadores...", 0, 0);

                renglones = dsOri.Tables["Generadores"].Select("");

                i = 0;
                foreach (DataRow dr in renglones)
                {
                    i++;
                    var generador = dr["generator_name"].ToString().ToUpper();

                    // The first generator pass creates every generator in the schema except those
                    // whose name starts with XXXXXAPROBCG_GEN; failures are only logged.
                    if (!generador.StartsWith("XXXXXAPROBCG_GEN"))
                    {

                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Trabajando Generador " + generador + "...",
                            renglones.Length, i);

                        if (ENOri.DB.CancelarHilo)
                            throw new Exception("Proceso cancelado por el usuario");

                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Creando Generador " + generador + "...", 0, 0);

                        qry = "CREATE GENERATOR " + generador.ToUpper() + ";";

                        if (ENDes.EjecutarQuery(qry, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Generador " + generador + " Ok...", 0, 0);
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Error en Generador " + generador + " Error= " + res, 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        }
                    }
                }

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Sembrando Generadores...", 0, 0);

                // The second pass reads generators straight from the source catalog, keeping those
                // with a system flag of 0 or null; TRIM strips surrounding spaces from the stored
                // names before they are used in statements.
                var generadores = ENOri.Query("SELECT TRIM(RDB$GENERATOR_NAME) AS NOMBRE FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0");

                i = 0;
                foreach (DataRow dr in generadores.Rows)
                {
                    i++;
                    var generador = NNString(dr["NOMBRE"]).ToUpper();

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                             " Trabajando Generador " + generador + "...",
                        generadores.Rows.Count, i);

                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Proceso cancelado por el usuario");

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Creando Generador " + generador + "...", 0, 0);

                    // Creation is skipped when ExisteGenerador finds the generator, which covers
                    // those already made by the first pass.
                    if (!ENDes.DB.ExisteGenerador(generador))
                    {
                        qry = "CREATE GENERATOR " + generador.ToUpper() + ";";

                        if (ENDes.EjecutarQuery(qry, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Generador " + generador + " Ok...", 0, 0);
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Error en Generador " + generador + " Error= " + res, 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        }
                    }

                    // The destination generator is set to the value ENOri.Gen_ID returns for this
                    // name with 0 as second argument, so it starts from whatever that call reports
                    // for the source.
                    var IdGenerador = ENOri.Gen_ID(generador, 0);

                    qry = "SET GENERATOR " + generador.ToUpper() + " TO " + IdGenerador.ToString() + ";";

                    if (ENDes.EjecutarQuery(qry, true, ref res))
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Generador " + generador + " Ok...", 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Error en Generador " + generador + " Error= " + res, 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                    }
                }

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Funciones...", 0, 0);

                #region "Funciones (declaracion)"

                //Primero se crean con un cuerpo vacio para resolver dependencias
                renglones = dsOri.Tables["Funciones"].Select("");

                // Declarations run before views so that views, and later function bodies, can
                // refer to any function regardless of order.
                i = 0;
                foreach (DataRow dr in renglones)
                {
                    i++;
                    var FName = dr["function_name"].ToString();

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Trabajando Funcion " + FName + "...", renglones.Length, i);

                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Proceso cancelado por el usuario");

                    // CREATE OR ALTER lets the second function pass replace this stub with the
                    // stored body without dropping it first.
                    qry = "CREATE OR ALTER FUNCTION " + FName + " ";

                    // Inputs are argument_type 0 rows in position order. A field_source starting
                    // with TYPE OF is written as given; otherwise the TypeDDLFB4 result is
                    // followed by the field_source text.
                    var parametros = dsOri.Tables["ParametrosFunciones"].Select("function_name = '" + FName + "' AND argument_type = 0", "position");
                    if (parametros.Count() > 0)
                    {
                        qry += "(";
                        foreach (DataRow par in parametros)
                        {
                            var nombre = NNString(par["argument_name"]).ToUpper();
                            var tipo = NNString(par["field_type"]).ToUpper();
                            var longitud = NNString(par["data_length"]);
                            var escala = NNString(par["data_scale"]);
                            var precision = NNString(par["field_precision"]);
                            var origen = NNString(par["field_source"]);

                            if (origen.StartsWith("TYPE OF "))
                                qry += nombre + " " + origen + ",";
                            else
                                qry += nombre + " " + TypeDDLFB4(FName, nombre, tipo, precision, longitud, escala) + " " + origen + ",";
                        }
                        // Drops the trailing comma before closing the list, as with table columns;
                        // a function with no inputs gets no parentheses.
                        qry = Left(qry.Trim(), Len(qry.Trim()) - 1);
                        qry += ")";
                    }

                    var tipo_retorno = "";
                    // argument_type 1 is the return value and only its first row is used. A
                    // field_source that is set and does not contain RDB$ is written after RETURNS;
                    // otherwise the TypeDDLFB4 result is.
                    parametros = dsOri.Tables["ParametrosFunciones"].Select("function_name = '" + FName + "' AND argument_type = 1", "position");
                    if (parametros.Count() > 0)
                    {
                        var par = parametros[0];
                        var nombre = NNString(par["argument_name"]).ToUpper();
                        var tipo = NNString(par["field_type"]).ToUpper();
                        var longitud = NNString(par["data_length"]);
                        var escala = NNString(par["data_scale"]);
                        var precision = NNString(par["field_precision"]);
                        var origen = NNString(par["field_source"]);

                        tipo_retorno = TypeDDLFB4(FName, nombre, tipo, precision, longitud, escala);
                        if (!String.IsNullOrEmpty(origen) && !origen.ToUpper().Contains("RDB$"))
                            qry += " RETURNS " + origen + "\r\n";
                        else
                            qry += " RETURNS " + tipo_retorno + "\r\n";
                    }

                    // The stub returns NULL cast to the computed return type, so the function
                    // already has its final signature when views and other routines that use it
                    // are created.
                    var cuerpo = "BEGIN RETURN CAST(NULL AS " + tipo_retorno + "); END";
                    qry += "\r\nAS\r\n" + cuerpo + ";";

                    if (ENDes.EjecutarQuery(qry, true, ref res))
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Funcion " + FName + " Ok...", 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Funcion " + FName + " Error= " + res, 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                    }
                }

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Vistas...", 0, 0);

                #region "Generando Vistas"

                // Views come after the function stubs and before the real function bodies, so
                // views can call functions and function bodies can read views.
                renglones = dsOri.Tables["Views"].Select("");

                bool repetir = false;
                int veces = 0;
                do
                {
                    veces++;
                    // Each pass reruns every view, including those already created, which CREATE
                    // OR ALTER accepts. An "is in use" error on pass 1 or 2 sets repetir and is
                    // retried without logging; on pass 3 veces < 3 fails and the error is logged.
                    // Example: failing on passes 1 and 2 and succeeding on 3 logs only Ok.
                    repetir = false;
                    i = 0;
                    foreach (DataRow dr in renglones)
                    {
                        i++;
                        var Vname = dr["view_name"].ToString();
                        var SQLview = NNString(dr["view_source"]);

                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Trabajando Vista " + Vname + "...", renglones.Length, i);

                        if (ENOri.DB.CancelarHilo)
                            throw new Exception("Proceso cancelado por el usuario");

                        qry = "CREATE OR ALTER VIEW " + Vname + "(";
                        // Column names come from ColumnasVistas rows for this view in the order
                        // Select returns them, and the stored source follows AS unchanged except
                        // for a semicolon added when missing.
                        foreach (DataRow dr2 in dsOri.Tables["ColumnasVistas"].Select("view_name = '" + Vname + "'"))
                        {
                            var col_name = NNString(dr2["column_name"]).ToUpper();
                            if (col_name == "CLASS")
                                col_name = "\"" + col_name + "\"";
                            qry += col_name + ",";
                        }
                        qry = Left(qry.Trim(), Len(qry.Trim()) - 1);
                        qry += ") AS " + SQLview;

                        if (!qry.Trim().EndsWith(";"))
                            qry += ";";

                        qry += "\r\n";

                        if (ENDes.EjecutarQuery(qry, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Vista " + Vname + " Ok...", 0, 0);
                        }
                        else if (res.Contains("is in use") && veces < 3)
                        {
                            repetir = true;
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                     " Vista " + Vname + " Error= " + res, 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        }
                    }
                } while (repetir && veces < 3);

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Funciones...", 0, 0);

                #region "Funciones (cuerpo)"

                // The second function pass rebuilds the same signature as the stub pass and
                // replaces the stub body with the stored source.
                renglones = dsOri.Tables["Funciones"].Select("");

                i = 0;
                foreach (DataRow dr in renglones)
                {
                    i++;
                    var FName = dr["function_name"].ToString();
                    var source = NNString(dr["source"]);

                    // The trailing semicolon is removed because one is appended after the body.
                    // Example: "BEGIN RETURN 1; END;" becomes "BEGIN RETURN 1; END" and then gets
                    // a single closing ";".
                    if (source.Trim().EndsWith(";"))
                        source = Left(source.Trim(), Len(source.Trim()) - 1);

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Trabajando Funcion " + FName + "...", renglones.Length, i);

                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Proceso cancelado por el usuario");

                    qry = "CREATE OR ALTER FUNCTION " + FName + " ";

                    var parametros = dsOri.Tables["ParametrosFunciones"].Select("function_name = '" + FName + "' AND argument_type = 0", "position");
                    if (parametros.Count() > 0)
                    {
                        qry += "(";
                        foreach (DataRow par in parametros)
                        {
                            var nombre = NNString(par["argument_name"]).ToUpper();
                            var tipo = NNString(par["field_type"]).ToUpper();
                            var longitud = NNString(par["data_length"]);
                            var escala = NNString(par["data_scale"]);
                            var precision = NNString(par["field_precision"]);
                            var origen = NNString(par["field_source"]);

                            if (origen.StartsWith("TYPE OF "))
                                qry += nombre + " " + origen + ",";
                            else
                                qry += nombre + " " + TypeDDLFB4(FName, nombre, tipo, precision, longitud, escala) + " " + origen + ",";
                        }
                        qry = Left(qry.Trim(), Len(qry.Trim()) - 1);
                        qry += ")";
                    }

                    parametros = dsOri.Tables["ParametrosFunciones"].Select("function_name = '" + FName + "' AND argument_type = 1", "position");
                    if (parametros.Count() > 0)
                    {
                        var par = parametros[0];
                        var nombre = NNString(par["argument_name"]).ToUpper();
                        var tipo = NNString(par["field_type"]).ToUpper();
                        var longitud = NNString(par["data_length"]);
                        var escala = NNString(par["data_scale"]);
                        var precision = NNString(par["field_precision"]);
                        var origen = NNString(par["field_source"]);

                        var tipo_retorno = TypeDDLFB4(FName, nombre, tipo, precision, longitud, escala);
                        if (!String.IsNullOrEmpty(origen) && !origen.ToUpper().Contains("RDB$"))
                            qry += " RETURNS " + origen + "\r\n";
                        else
                            qry += " RETURNS " + tipo_retorno + "\r\n";
                    }

                    qry += "\r\nAS\r\n" + source + ";";

                    if (ENDes.EjecutarQuery(qry, true, ref res))
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Funcion " + FName + " Ok...", 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Funcion " + FName + " Error= " + res, 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                    }
                }

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Procedimientos...", 0, 0);

                #region "Haciendo Procedimientos"

                renglones = dsOri.Tables["Procedimientos"].Select("");

                // Procedures use the same retry scheme as views, also retrying on errors
                // containing "current batch"; veces is reset so they get their own three passes.
                veces = 0;
                do
                {
                    veces++;
                    repetir = false;
                    i = 0;
                    foreach (DataRow dr in renglones)
                    {
                        i++;
                        var PName = dr["procedure_name"].ToString();
                        var source = NNString(dr["source"]);

                        if (source.Trim().EndsWith(";"))
                            source = Left(source.Trim(), Len(source.Trim()) - 1);

                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Trabajando Procedimiento " + PName + "...", renglones.Length, i);

                        if (ENOri.DB.CancelarHilo)
                            throw new Exception("Proceso cancelado por el usuario");

                        qry = "CREATE OR ALTER PROCEDURE " + PName + " ";

                        // Inputs are parameter_type 0 rows in position order. With an empty
                        // field_source the type comes from ENOri.TypeDDL; with one set, a TYPE OF
                        // reference is copied, INTEGER, SMALLINT and DATE are written by name, and
                        // BLOB types become BLOB SUB_TYPE with field_precision, each followed by
                        // the field_source text.
                        var parametros = dsOri.Tables["Parametros"].Select("procedure_name = '" + PName + "' AND parameter_type = 0", "position");
                        if (parametros.Count() > 0)
                        {
                            qry += "(";
                            foreach (DataRow par in parametros)
                            {
                                var nombre = NNString(par["parameter_name"]).ToUpper();
                                var tipo = NNString(par["field_type"]).ToUpper();
                                var longitud = NNString(par["data_length"]);
                                var escala = NNString(par["data_scale"]);
                                var precision = NNString(par["field_precision"]);
                                var origen = NNString(par["field_source"]);

                                if (origen.StartsWith("TYPE OF "))
                                    qry += nombre + " " + origen + ",";
                                else if (origen == "")
                                    qry += nombre + " " + ENOri.TypeDDL(tipo, precision, longitud, escala) + " " + origen + ",";
                                else if (origen != "" && tipo == "INTEGER")
                                    qry += nombre + " INTEGER " + origen + ",";
                                else if (origen != "" && tipo == "SMALLINT")
                                    qry += nombre + " SMALLINT " + origen + ",";
                                else if (origen != "" && tipo == "DATE")
                                    qry += nombre + " DATE " + origen + ",";
                                else if (origen != "" && tipo.Contains("BLOB"))
                                    qry += nombre + " BLOB SUB_TYPE " + precision + " " + origen + ",";
                            }
                            qry = Left(qry.Trim(), Len(qry.Trim()) - 1);
                            qry += ")";
                        }

                        // Outputs are parameter_type 1 rows, all placed in one RETURNS list and
                        // typed only by ENOri.TypeDDL; field_source is not read here.
                        parametros = dsOri.Tables["Parametros"].Select("procedure_name = '" + PName + "' AND parameter_type = 1", "position");
                        if (parametros.Count() > 0)
                        {
                            qry += " RETURNS (";
                            foreach (DataRow par in parametros)
                            {
                                var nombre = NNString(par["parameter_name"]).ToUpper();
                                var tipo = NNString(par["field_type"]).ToUpper();
                                var longitud = NNString(par["data_length"]);
                                var escala = NNString(par["data_scale"]);
                                var precision = NNString(par["field_precision"]);

                                qry += nombre + " " + ENOri.TypeDDL(tipo, precision, longitud, escala) + ",";
                            }
                            qry = Left(qry.Trim(), Len(qry.Trim()) - 1);
                            qry += ")";
                        }

                        // The stored source follows AS; its trailing semicolon was removed above,
                        // so the statement ends with exactly one.
                        qry += "\r\nAS\r\n" + source + ";";

                        if (ENDes.EjecutarQuery(qry, true, ref res))
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Procedimiento " + PName + " Ok...", 0, 0);
                        }
                        else if ((res.Contains("current batch") || res.Contains("is in use")) && veces < 3)
                        {
                            repetir = true;
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Procedimiento " + PName + " Error= " + res, 0, 0);
                            EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        }
                    }
                } while (repetir && veces < 3);

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Excepciones...", 0, 0);

                #region "generando Excepciones"

                i = 0;
                // Exceptions are created after procedures and before triggers; each failure is
                // logged and the loop continues.
                foreach (DataRow dr in dsOri.Tables["Excepciones"].Rows)
                {
                    i++;
                    var exception_name = dr["exception_name"].ToString();
                    var exception_message = dr["exception_message"].ToString();

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                             " Excepc. " + exception_name + "...", renglones.Length, i);

                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Proceso cancelado por el usuario");

                    // The message is wrapped in single quotes with embedded quotes doubled, so
                    // it's becomes 'it''s'.
                    qry = "CREATE OR ALTER EXCEPTION " + exception_name.ToUpper() + " '" + exception_message.Replace("'", "''") + "';";

                    if (ENDes.EjecutarQuery(qry, true, ref res))
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Excepcion " + exception_name + " Ok...", 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Excepcion " + exception_name + " Error= " + res, 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                    }
                }

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Haciendo Triggers...", 0, 0);

                #region "generando Triggers"

                renglones = dsOri.Tables["Triggers"].Select("");

                i = 0;
                foreach (DataRow dr in renglones)
                {
                    i++;
                    var TName = dr["trigger_name"].ToString();
                    var tabla = dr["table_name"].ToString();
                    var posicion = dr["trigger_sequence"].ToString();
                    var tipo = dr["trigger_type"].ToString();
                    var inactivo = dr["trigger_inactive"].ToString();
                    var source = NNString(dr["source"]);

                    // As with functions and procedures, the source loses its trailing semicolon
                    // because the statement appends its own.
                    if (source.Trim().EndsWith(";"))
                        source = Left(source.Trim(), Len(source.Trim()) - 1);

                    EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Trabajando Trigger " + TName + "...", renglones.Length, i);

                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Proceso cancelado por el usuario");

                    qry = "CREATE OR ALTER TRIGGER " + TName + " FOR " + tabla + "\r\n";

                    // A trigger_inactive value of 1 gives INACTIVE; any other value, empty
                    // included, gives ACTIVE.
                    if (inactivo == "1")
                        qry += "INACTIVE ";
                    else
                        qry += "ACTIVE ";

                    // trigger_type values 1 to 6 map to BEFORE and AFTER for INSERT, UPDATE and
                    // DELETE; any other value adds no event text.
                    if (tipo == "1")
                        qry += "BEFORE INSERT";
                    else if (tipo == "2")
                        qry += "AFTER INSERT";
                    else if (tipo == "3")
                        qry += "BEFORE UPDATE";
                    else if (tipo == "4")
                        qry += "AFTER UPDATE";
                    else if (tipo == "5")
                        qry += "BEFORE DELETE";
                    else if (tipo == "6")
                        qry += "AFTER DELETE";

                    // trigger_sequence becomes the POSITION, and the stored source closes the
                    // statement after it.
                    qry += " POSITION " + posicion + "\r\n";
                    qry += " " + source + ";";

                    if (ENDes.EjecutarQuery(qry, true, ref res))
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Trigger " + TName + " Ok...", 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                                                 " Trigger " + TName + " Error= " + res, 0, 0);
                        EstructuraOutput?.Invoke(Now().ToShortTimeString() +
                            Space(80).Replace(" ", "E") + "\r\n", 0, 0);
                    }
                }

                #endregion

                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " Proceso Concluido Con Exito...", 0, 0);
                // Reached only when no step threw; logged failures of constraints, indices,
                // generators, views, routines, exceptions or triggers still end with this message.
                res = "Base de datos Migrada Exitosamente";
            }
            catch (Exception ex)
            {
                // Any exception, whether cancellation, a failed domain, table, primary key or data
                // copy, or a fault raised by WaitAll, becomes the return value with the same
                // ERROR_ prefix this method tests for in PasaTablaAFB4XExcecuteBloq results.
                EstructuraOutput?.Invoke(Now().ToShortTimeString() + " ERROR:" + ex.Message, 0, 0);
                res = "ERROR_" + ex.Message;
            }
            finally
            {
                // Clears the cancellation flag on every exit, so a cancel that ended this run does
                // not carry into the next one.
                ENOri.DB.CancelarHilo = false;
            }

            return res;
        }

    }
}
