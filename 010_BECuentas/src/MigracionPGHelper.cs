/*
 * Copies a source database's schema and data into a destination database, reporting every step as
 * text through events. MigrarBase and MigrarBasePorBloque run the same fixed sequence against a
 * schema DataSet read from the source: generators, then tables with defaults and primary keys,
 * then row data, foreign keys, unique keys, indexes, views and procedures. Only the second method
 * creates views and procedure bodies. Row data goes through PasaTablaAPostgreSQL, either inline or
 * on background tasks that own their connections, and column types come from TypeDDLFB4. Both
 * methods share ENOri.DB.CancelarHilo as a cancel flag, clear it on entry and on exit, and return
 * text starting with "ERROR: " when they stop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static Comunes.FuncionesComunes;

namespace BE_Cuentas
{
    /// <summary>
    /// The only state is the set of event subscriptions. Each call receives its source and
    /// destination Entorno objects as arguments. Copies queued on tasks raise their events from
    /// thread-pool threads, while every other message is raised on the caller's thread.
    /// </summary>
    public class MigracionPGHelper
    {
        /// <summary>
        /// Progress callback. msg is the log text, tot is the item count of the current phase and
        /// avance is the 1-based position within it. Plain log lines pass 0 for both numbers, so
        /// tot 0 marks a line that carries no progress values.
        /// </summary>
        public delegate void EstructuraOutputEventHandler(string msg, int tot, int avance);

        /// <summary>
        /// General log channel. It receives every phase message of both migration methods, plus the
        /// copy messages for any table that has no dedicated event below.
        /// </summary>
        public event EstructuraOutputEventHandler EstructuraOutput;
        /// <summary>
        /// Per-table channels, chosen by exact uppercase table name inside the copy routines.
        /// ASIENTOS, DETASIENTOS, MOVCONTABLES, DETMOVCONTABLES, LOGS, MOVNOCONTABLES and
        /// DETMOVNOCONART each raise their own event, so a handler can follow one table's copy
        /// apart from the general log.
        /// </summary>
        public event EstructuraOutputEventHandler EstructuraOutput_ASIENTOS;
        public event EstructuraOutputEventHandler EstructuraOutput_DETASIENTOS;
        public event EstructuraOutputEventHandler EstructuraOutput_MOVCONTABLES;
        public event EstructuraOutputEventHandler EstructuraOutput_DETMOVCONTABLES;
        public event EstructuraOutputEventHandler EstructuraOutput_LOGS;
        public event EstructuraOutputEventHandler EstructuraOutput_MOVNOCONTABLES;
        public event EstructuraOutputEventHandler EstructuraOutput_DETMOVNOCONART;

         /// <summary>
         /// Runs the whole migration from the DataSet returned by ENOri.DB.GetSchemaXML and sends
         /// each DDL statement to ENDes through EjecutarQuery, whose false result means failure. A
         /// failure in a generator, table, primary key or data copy throws and ends the run. A
         /// failure in a default, foreign key, unique key, index or procedure step is only logged.
         /// Passing SinDatos true skips every data copy and builds the structure only.
         /// </summary>
         public string MigrarBase(SylaVel.Entorno ENOri, SylaVel.Entorno ENDes, bool SinDatos = false)
        {
            try
            {
                // txt is passed by ref to every EjecutarQuery call. The text logged after a
                // failure is whatever that call left in it, and its final value is what the method
                // returns on success.
                string txt = "";
                // Holds the result text of PasaTablaAPostgreSQL. It is inspected only for the
                // substring ERROR.
                string r = "";

                // The code reads tables named TableNames, Tabledata, Tablefk and Tablekey from
                // this DataSet, and TableIDX for indexes. A null or empty result throws before the
                // destination is even connected, so nothing is written.
                DataSet dsOri = ENOri.DB.GetSchemaXML();
                if (dsOri == null || dsOri.Tables.Count == 0)
                {
                    throw new Exception("No se pudo obtener la estructura origen");
                }

                // Limpiar el flag al comienzo
                ENOri.DB.CancelarHilo = false;
                // The cancel flag was cleared just above, after the schema read, so a request made
                // before that point does not carry into this run. This destination connection
                // serves every DDL statement and every inline data copy.
                ENDes.Conectar();
                // j is the progress position shared by all phases. Each phase resets it to 0
                // before its loop.
                int j = 0;
                string SQL = null;

                // GENERADORES

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE GENERADORES", 0, 0);

                j = 0;
                // Creates one generator per TableNames row. j advances before the TESTGEN skip, so
                // after the loop it equals the row count that each progress event passes as total.
                foreach (DataRow row in dsOri.Tables["TableNames"].Rows)
                {
                    j++;
                    string viejoNombre = row["name"].ToString().ToUpper();
                    // Any name containing TESTGEN anywhere is skipped, not only names that start
                    // with it. Example: MYTESTGEN_X is not created.
                    if (viejoNombre.Contains("TESTGEN"))
                        continue;

                    string trigger_name = NNString(row["trigger_name"]).ToUpper();
                    string trigger_source = NNString(row["trigger_source"]).ToUpper();
                    string trigger_sequence = NNString(row["trigger_sequence"]);
                    string trigger_incremento = NNString(row["trigger_incremento"]);
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando generador de " + viejoNombre, dsOri.Tables["TableNames"].Rows.Count, j);

                    // PRESUPUESTOS_2_GENID_SEQ is the one name left out of this loop. For every
                    // other name, a failed CREATE GENERATOR throws and ends the whole migration.
                    if (viejoNombre != "PRESUPUESTOS_2_GENID_SEQ") // Genero desde generic gen
                    {
                        // TypeDDLFB4 receives TABLENAMES as the table, the generator name as the
                        // column, trigger_source as the type, trigger_incremento as the size,
                        // trigger_name as the precision and trigger_sequence as the scale. A
                        // trigger_source other than BINARY, CHAR, VARCHAR, SMALLINT, INTEGER or
                        // DECIMAL comes back unchanged and follows the name after one space.
                        SQL = "CREATE GENERATOR " + viejoNombre + " " + TypeDDLFB4("TABLENAMES", viejoNombre, trigger_source, trigger_incremento, trigger_name, trigger_sequence);
                        if (ENDes.EjecutarQuery(SQL, true, ref txt))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Genrador " + viejoNombre + " creado correctamente", 0, 0);

                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Genrador " + viejoNombre + " con errores " + txt, 0, 0);
                            // The generator's error text was logged on the line above, and this
                            // exception carries only a generic message. The catch therefore
                            // returns ERROR: No se pudo crear la estructura.
                            throw new Exception("No se pudo crear la estructura");
                        }
                    }
                }

                // RESTERO ESTRUCTURA
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE ESTRUCTURA", 0, 0);



                // Select("1=1") returns every TableNames row as an array. Both passes below walk
                // it in the same order.
                DataRow[] listaTablas = dsOri.Tables["TableNames"].Select("1=1");
                // Creation order: first the named special tables and every table whose uppercase
                // name starts with D, then all the rest. Example: DETFACTURAS and MOVCONTABLES
                // land in the first group, and CLIENTES lands in the second.
                var listaOrdenada = new List<DataRow>();

                // First pass. Names are uppercased before the switch, so the first StartsWith("D")
                // test already matches every D name.
                foreach (DataRow row in listaTablas)
                {
                    string tmp = row["NAME"].ToString().ToUpper();
                    switch (tmp)
                    {
                        case "ASIENTOS":
                        case "USUARIOSLOG":
                        case "TRXCOMPROBANTESLET":
                        case "INTCOMPROBANTESLET":
                        case "MOVCONTABLES":
                        case "DETMOVCONTABLES":
                        case "ARTICULOS_X_OPERSTOCK":
                        case "REGSTOCKS":
                        case "CONTROLLOG":
                        case "COMPPEND_IDGENERATOR":
                        case "RCVCMP_IDGENERATOR":
                        case "CUOTAS_FAC_IDGENERATOR":
                        case "COMPROBANTES_ECHEQ":
                                // The second pass excludes every table queued here and the
                                // DETASIENTOS_ tables, which are queued here because they start
                                // with "D", so no table is queued twice.
                                listaOrdenada.Add(row);
                            break;
                        default:
                            if (tmp.StartsWith("D") || tmp.StartsWith("d",StringComparison.OrdinalIgnoreCase))
                                listaOrdenada.Add(row);
                            break;
                    }
                }

                // A continuación agrego las demás tablas
                foreach (DataRow row in listaTablas)
                {
                    // Second pass. It keeps the source order within this group. The special names
                    // must stay in step across both switches: a non-D name added only to the first
                    // list would also pass this default branch and be queued twice.
                    string tmp = row["NAME"].ToString().ToUpper();
                    switch (tmp)
                    {
                        case "ASIENTOS":
                        case "DETASIENTOS_DEPARTAMENTOS":
                        case "DETASIENTOS_IMPARTIC":
                        case "DETASIENTOS_PROYECTOS":
                        case "USUARIOSLOG":
                        case "TRXCOMPROBANTESLET":
                        case "INTCOMPROBANTESLET":
                        case "MOVCONTABLES":
                        case "DETMOVCONTABLES":
                        case "ARTICULOS_X_OPERSTOCK":
                        case "REGSTOCKS":
                        case "CONTROLLOG":
                        case "COMPPEND_IDGENERATOR":
                        case "RCVCMP_IDGENERATOR":
                        case "CUOTAS_FAC_IDGENERATOR":
                        case "COMPROBANTES_ECHEQ":
                            break;
                        default:
                            if (!tmp.StartsWith("D",StringComparison.OrdinalIgnoreCase))
                                listaOrdenada.Add(row);
                            break;
                    }
                }

                // The table phase reuses j as its progress position. The total passed is the
                // TableNames row count, which equals listaOrdenada's length because each row is
                // queued once.
                j = 0;

                // Collects the background copies started in the data switch. Each task yields
                // PasaTablaAPostgreSQL's text, and all of them are awaited only after every table
                // has been created.
                List<System.Threading.Tasks.Task<string>> tasks = new List<System.Threading.Tasks.Task<string>>();


                // For each table in creation order, the loop runs CREATE TABLE, applies the column
                // defaults, adds the primary key, and then copies or queues the data. Foreign keys
                // are added only after this loop, so no table's data load runs against a foreign
                // key.
                foreach (DataRow row in listaOrdenada)
                {
                    j++;
                    string tname_Ori = row["name"].ToString().ToUpper();
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando estructura de " + tname_Ori, dsOri.Tables["TableNames"].Rows.Count, j);
                    // Cancellation is checked once per table, before its DDL. A request made
                    // during a long inline copy is seen at the next table, and the catch then
                    // returns ERROR: Cancelado por el usuario.
                    if (ENOri.DB.CancelarHilo)
                    {
                        // Salgo con error y una leyenda disinta
                        throw new Exception("Cancelado por el usuario");
                    }
                    // PROCESO ESTRUCTURA_________________________________________________________________
                    List<string> defaults = new List<string>();
                    // CREATE TABLE is built from the Tabledata rows whose TABLE_NAME matches this
                    // table, sorted by NUM_COLUMN so that columns keep their source order. Each
                    // column adds a fragment of the form NAME TYPE [NOT NULL], followed by a
                    // comma.
                    SQL = "CREATE TABLE " + tname_Ori + " (";
                    foreach (DataRow row1 in dsOri.Tables["Tabledata"].Select("TABLE_NAME ='" + tname_Ori + "'", "NUM_COLUMN"))
                    {
                        string cname_ori = row1["column_name"].ToString().ToUpper();
                        string ctype_ori = row1["column_type"].ToString().ToUpper();
                        // cdef_ori is the uppercased default used by the checks below.
                        // column_default keeps the source's case and is pasted verbatim after SET
                        // DEFAULT. Example: a default 'A' on ESTADO yields ALTER TABLE T ALTER
                        // ESTADO SET DEFAULT 'A'.
                        string cdef_ori = NNString(row1["default_val"]).ToUpper();
                        string column_default = NNString(row1["default_val"]);
                        // Default statements are only collected here. They run after CREATE TABLE
                        // succeeds, one ALTER per column that has a non-empty default.
                        if (column_default != "")
                        {
                            defaults.Add("ALTER TABLE " + tname_Ori + " ALTER " + cname_ori + " SET DEFAULT " + column_default + "");
                        }
                        // A default starting with MASK_ sets SinDatos for the rest of this run.
                        // The current table and every later table get no data, and the code after
                        // the loop also sees SinDatos as true.
                        if (cdef_ori.StartsWith("MASK_"))
                        {
                            SinDatos = true;
                            if (cdef_ori.Contains("DATE"))
                            { 
                                cdef_ori = "TIMESTAMP";
                            }
                            else {
                                cdef_ori = "VARCHAR";
                            }

                        }
                        // Both listed spellings are reduced to VARCHAR in cdef_ori.
                        if (cdef_ori == "VARCHAR_IGNORECASE" || cdef_ori == "VARCHAR_INGNORCASE")
                            cdef_ori = "VARCHAR";
                        
                        string numprec = NNString(row1["NUMER_PREC"]);
                        string numscal = NNString(row1["NUMER_SCALE"]);
                        // The column type is TypeDDLFB4's type argument and NUMER_PREC its size;
                        // the default goes only into the SET DEFAULT statements above.
                        // Nullability comes from IS_NULLED: only "YES" leaves the column nullable.
                        SQL += cname_ori + " " + TypeDDLFB4(tname_Ori, cname_ori, ctype_ori, numprec, numprec, numscal) + " " + (Comunes.FuncionesComunes.IIf(NNString(row1["IS_NULLED"]).ToUpper() == "YES", " ", " NOT NULL")).ToString() + ", ";
                    }
                    // Trims the text, then drops its last character, which is the trailing comma,
                    // and closes the list. Example: ID INTEGER not nullable and NOMBRE VARCHAR(40)
                    // nullable give CREATE TABLE T (ID INTEGER  NOT NULL, NOMBRE VARCHAR(40)  ).
                    SQL = Left(SQL.Trim(), (Len(SQL.Trim()) - 1));
                    SQL += ")";

                    // A failed CREATE TABLE throws and ends the run. A failed default only logs
                    // the table statement and the default statement between dashed rules, then
                    // moves on to the next default.
                    if (ENDes.EjecutarQuery(SQL, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Creación de tabla " + tname_Ori + " Exitosa", 0, 0);
                        // Verificar y crear los defaults
                        foreach (string default_sql in defaults)
                        {
                            if (!ENDes.EjecutarQuery(default_sql, true, ref txt))
                            {
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                                EstructuraOutput?.Invoke( Comunes.FuncionesComunes.Now().ToShortTimeString() + ": " + SQL + " Falla: " + default_sql + " - " + txt, 0, 0);
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                            }
                        }
                    }
                    else
                    {
                        // The destination's error text is logged here because the thrown message
                        // below is generic.
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Creación de tabla " + tname_Ori + " " + txt, 0, 0);
                        throw new Exception("Error en la creación de tablas"); 
                    }

                    string pk_ori = "";
                    string pk_name_ori = NNString("");
                    // MakePK fills pk_name_ori by ref and returns the key's column clause, which
                    // is pasted after PRIMARY KEY. An empty clause means the table gets no primary
                    // key and this step is skipped.
                    pk_ori = ENOri.MakePK(dsOri, tname_Ori, ref pk_name_ori);

                    if (!string.IsNullOrEmpty(pk_ori))
                    {
                        // A key name that does not start with PK_ is replaced by PK_ plus the
                        // table name. Example: CLIENTES_KEY on CLIENTES becomes PK_CLIENTES, while
                        // PK_CLI is kept as it is.
                        if (!pk_name_ori.StartsWith("PK_"))
                        {
                            pk_name_ori = "PK_" + tname_Ori;
                        }
                        // A failed primary key throws and ends the run. Foreign keys, unique keys
                        // and indexes later only log their failures.
                        SQL = "ALTER TABLE " + tname_Ori + " ADD CONSTRAINT " + pk_name_ori + " PRIMARY KEY " + pk_ori + ";";
                        if (ENDes.EjecutarQuery(SQL, true, ref txt))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Primary Key de " + tname_Ori + " Exitosa", 0, 0);

                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Primary Key de " + tname_Ori + " " + txt, 0, 0);
                            throw new Exception("Error en la creación de PK");
                        }
                    }


                    // SinDatos is read once per table after the column loop. A MASK_ default found
                    // in this table therefore already stops this table's own data copy.
                    if (!SinDatos)
                    {
                        // DATOS
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE DATOS DE " + tname_Ori, 0, 0);

                        

                        // Tables in this list get a dedicated pair of connections and are copied
                        // on a Task. Every other table is copied inline on the shared ENOri and
                        // ENDes connections, and an ERROR in its result stops the run at once.
                        switch (tname_Ori)
                        {
                            case "ASIENTOS":
                            case "DETASIENTOS_DEPARTAMENTOS":
                            case "DETASIENTOS_IMPARTIC":
                            case "DETASIENTOS_PROYECTOS":
                            case "MOVCONTABLES":
                            case "DETMOVCONTABLES":
                            case "ARTICULOS_X_OPERSTOCK":
                            case "REGSTOCKS":
                            case "CONTROLLOG":
                            case "COMPPEND_IDGENERATOR":
                            case "RCVCMP_IDGENERATOR":
                            case "CUOTAS_FAC_IDGENERATOR":
                            case "COMPROBANTES_ECHEQ":
                                // The private source connection is opened with engine SQL_SERVER
                                // and ENOri's credentials, and the destination connection below
                                // with POSTGRE_SQL and ENDes's credentials. Both have EntornoUnico
                                // set, and each queued task is the only user of its pair.
                                var EntOrigen = new SylaVel.Entorno(Comunes.FuncionesComunes.EMotores.SQL_SERVER)
                                {
                                    EntornoUnico = true,
                                    Server = ENOri.Server,
                                    Base = ENOri.Base,
                                    User = ENOri.User,
                                    Pass = ENOri.Pass,
                                    Port = ENOri.Port
                                };
                                EntOrigen.Conectar();

                                var EntNuevo = new SylaVel.Entorno(Comunes.FuncionesComunes.EMotores.POSTGRE_SQL)
                                {
                                    EntornoUnico = true,
                                    Server = ENDes.Server,
                                    Base = ENDes.Base,
                                    User = ENDes.User,
                                    Pass = ENDes.Pass,
                                    Port = ENDes.Port
                                };
                                EntNuevo.Conectar();
                                // tname_Ori, EntOrigen and EntNuevo are declared inside the loop
                                // body, so each lambda captures its own values and not the last
                                // table's.
                                tasks.Add(System.Threading.Tasks.Task.Run(() => PasaTablaAPostgreSQL(dsOri, tname_Ori, EntOrigen, EntNuevo)));
                                break;
                            default:
                                // The ERROR test is an ordinal, case-sensitive Contains, so the
                                // Error = text of a normal summary does not match. Only an
                                // uppercase ERROR inside the returned text, such as one carried in
                                // a batch's error text or in an exception message, ends the run.
                                r = PasaTablaAPostgreSQL(dsOri, tname_Ori, ENOri, ENDes);
                                if (r.Contains("ERROR"))
                                {
                                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Finalización por error --> " + r, 0, 0);
                                    throw new Exception("Finaliza Estructura");
                                }
                                break;
                        }
                    }
                }

                // After every table exists, this waits for all queued copies and then logs each
                // result in queue order. PasaTablaAPostgreSQL catches its own exceptions, so a
                // failure shows up as result text rather than as an exception from WaitAll.
                if (!SinDatos)
                {
                    Task[] tareas = tasks.ToArray();
                    Task.WaitAll(tareas);

                    // The first result containing ERROR throws. Results queued after it are left
                    // unlogged.
                    foreach (var tarea in tasks)
                    {
                        r = tarea.Result;

                        if (r.Contains("ERROR"))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Finalización por error --> " + r, 0, 0);
                            throw new Exception("Finaliza Estructura");
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Finalización Ok --> " + r, 0, 0);
                        }
                    }
                }

                // Logged even when SinDatos skipped every copy.
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE DATOS", 0, 0);



                 // FK

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE FK", 0, 0);
                // Adds one ALTER TABLE per Tablefk row, built from that row's columns. These table
                // names keep the schema's case, unlike table creation, which uppercased them.
                DataRow[] listafk = dsOri.Tables["Tablefk"].Select();
                j = 0;
                foreach (DataRow row in listafk)
                {
                    j++;
                    string tname_Ori = row["table_name_fk"].ToString();
                    string fk_name_Ori = row["key_name"].ToString();
                    string fk_field_from = row["colum_from"].ToString();
                    string pktable_name = row["pktable_name"].ToString();
                    string pkcolumn_name = row["pkcolumn_name"].ToString();
                    string delete_rule = row["deleterule"].ToString();
                    string update_rule = row["updaterule"].ToString();

                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando FK " + fk_name_Ori, listafk.Length, j);
                    if (ENOri.DB.CancelarHilo)
                    {
                        throw new Exception("Cancelado por el usuario");
                    }
                    // The definition from MakeFK serves only to derive a fallback constraint name.
                    // The statement itself is built from the row's own columns.
                    string foreigndef_ori = ENOri.MakeFK(dsOri, tname_Ori, fk_name_Ori);

                    // Example of the fallback name: the definition FOREIGN KEY (IDCLIENTE)
                    // REFERENCES CLIENTES (ID) on FACTURAS splits to FOREIGN KEY (IDCLIENTE, which
                    // strips down to IDCLIENTE and gives FK_FACTURAS_IDCLIENTE.
                    if (!fk_name_Ori.StartsWith("FK_"))
                    {
                        // The fallback name uses the text before the first comma or ")", that
                        // is the first column, appended to "FK_table_".
                        fk_name_Ori = "FK_" + tname_Ori + "_" + foreigndef_ori.Split(',', ')')[0].Replace("FOREIGN KEY", "").Replace("REFERENCES", "").Replace("(", "").Trim();
                    }

                    // Example: a row with FACTURAS, IDCLIENTE, CLIENTES, ID, deleterule CASCADE
                    // and updaterule NO_ACTION gives ALTER TABLE FACTURAS ADD CONSTRAINT name
                    // FOREIGN KEY (IDCLIENTE) REFERENCES CLIENTES (ID) ON DELETE CASCADE.
                    SQL = "ALTER TABLE " + tname_Ori + " ADD CONSTRAINT " + fk_name_Ori + "  FOREIGN KEY (" + fk_field_from + ") REFERENCES " + pktable_name + " (" + pkcolumn_name + ")";
                    // Only the exact text NO_ACTION suppresses a clause. Any other rule text is
                    // pasted after ON DELETE or ON UPDATE as given.
                    if (delete_rule != "NO_ACTION")
                    {
                        SQL += " ON DELETE " + delete_rule;
                    }
                    if (update_rule != "NO_ACTION")
                    {
                        SQL += " ON UPDATE " + update_rule;
                    }

                    // A failed foreign key is logged between dashed rules and the loop continues,
                    // so the run can finish while some constraints are missing.
                    if (ENDes.EjecutarQuery(SQL, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FK de " + fk_name_Ori + " de tabla " + tname_Ori + " Exitosa", 0, 0);

                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de FK " + fk_name_Ori + " de tabla " + tname_Ori + " (" + txt + ")", 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                    }
                }
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE FK", 0, 0);



                // UNIQUE

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE UNIQUE", 0, 0);
                // DefaultView.ToTable(true, ...) keeps one row per distinct key_name and
                // TABLE_NAME pair, so repeated rows for the same key collapse into one.
                DataTable pkuk = dsOri.Tables["Tablekey"].DefaultView.ToTable(true, "key_name", "TABLE_NAME");
                if (pkuk.Rows.Count > 0)
                {
                    j = 0;
                    foreach (DataRow row in pkuk.Rows)
                    {
                        j++;
                        string key_name = NNString(row["key_name"]);
                        string tname_Ori = NNString(row["TABLE_NAME"]);
                        // Names starting with PK are treated as primary keys and skipped. The test
                        // is a plain prefix, and j still counts the skipped rows, so the progress
                        // position jumps over them.
                        if (!key_name.StartsWith("PK"))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando UK en " + key_name, pkuk.Rows.Count, j);
                            if (ENOri.DB.CancelarHilo)
                            {
                                throw new Exception("Cancelado por el usuario");
                            }
                            // MakeUK returns the column clause and may rewrite key_name by ref.
                            // The constraint uses whatever name it leaves behind.
                            string columns_ori = ENOri.MakeUK(dsOri, tname_Ori, ref key_name);
                            SQL = "ALTER TABLE " + tname_Ori + " ADD CONSTRAINT " + key_name + "  UNIQUE " + columns_ori;

                            if (ENDes.EjecutarQuery(SQL, true, ref txt))
                            {
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": UK de " + tname_Ori + " Exitosa", 0, 0);

                            }
                            else
                            {
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla de UK en " + tname_Ori + " (" + txt + ")", 0, 0);
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de UK " + key_name + " de tabla " + tname_Ori + " " + txt, 0, 0);

                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                            }
                        }
                    }
                }

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE UNIQUE", 0, 0);



                // INDICES

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE INDEX", 0, 0);
                // Creates one index per TableIDX row. MakeIDX returns the text placed inside the
                // parentheses and may change index_name by ref, and failures are logged and
                // skipped.
                DataRow[] listaidx = dsOri.Tables["TableIDX"].Select();
                j = 0;
                foreach (DataRow row in listaidx)
                {
                    j++;
                    string index_name = row["index_name"].ToString();
                    string tname_Ori = row["table_name"].ToString();

                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando Index en" + index_name, listaidx.Length, j);
                    if (ENOri.DB.CancelarHilo)
                    {
                        throw new Exception("Cancelado por el usuario");
                    }
                    // The table name comes from the row as stored, not uppercased.
                    string indexdef_ori = ENOri.MakeIDX(dsOri, tname_Ori, ref index_name);
                    SQL = "CREATE INDEX " + index_name + " ON " + tname_Ori + "(" + indexdef_ori + ")";

                    if (ENDes.EjecutarQuery(SQL, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Index de " + tname_Ori + " Exitosa", 0, 0);

                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de INDEX " + index_name + " de tabla " + tname_Ori + " (" + txt + ")", 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                    }
                }

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE INDEX", 0, 0);



                // VISTAS

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE VIEWS", 0, 0);

                // This method emits only the start and end messages for views; no view is created
                // here.
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE VIEWS", 0, 0);

                //Procedimientos
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE SP", 0, 0);
                // Procedure names come from the source query SQLUtils.GetSPs. For each name, the
                // destination is first asked through ExisteGenerador whether something with that
                // name already exists.
                DataTable listasps = ENOri.Query(SQLUtils.GetSPs);
                j = 0;
                foreach (DataRow row in listasps.Rows)
                {
                    j++;
                    string procedure_name = Comunes.FuncionesComunes.NNString(row["PROCEDURE_NAME"]).ToUpper();

                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando SP " + procedure_name, listasps.Rows.Count, j);
                    if (ENOri.DB.CancelarHilo)
                    {
                        throw new Exception("Cancelado por el usuario");
                    }

                    // txt is cleared for each procedure, so the text the method returns comes from
                    // the last procedure's statements.
                    txt = "";
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procedimiento " + procedure_name, 0, 0);

                    // CREATE OR ALTER PROCEDURE NAME, with no parameters or body, is sent only
                    // when ExisteGenerador reports the name as missing. A failure here is logged
                    // and is not thrown.
                    if (!ENDes.DB.ExisteGenerador(procedure_name))
                    {
                        SQL = "CREATE OR ALTER PROCEDURE " + procedure_name.ToUpper();

                        if (ENDes.EjecutarQuery(SQL, true, ref txt))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procedimiento " + procedure_name + " Exitoso", 0, 0);

                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla en crear "+ procedure_name + " (" + txt + ")", 0, 0);
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de SP " + procedure_name + " " + txt, 0, 0);
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                        }
                    }
                    // Gen_ID(name, 0) reads a value from the source for this name, and ALTER
                    // SEQUENCE restarts the destination sequence of the same name at that value.
                    // This step runs whether or not the create step ran or succeeded.
                    int id = ENOri.Gen_ID(procedure_name, 0); // Numero inicial
                    SQL = "ALTER SEQUENCE " + procedure_name.ToUpper().Trim() + " RESTART WITH " + id.ToString() + "";

                    if (ENDes.EjecutarQuery(SQL, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procedimiento " + procedure_name + " Exitoso", 0, 0);

                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla Procedimiento Setear Sp " + procedure_name + " (" + txt + ")", 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de SP " + procedure_name + " " + txt, 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                    }
                }

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE SP", 0, 0);

                // On success the method returns txt as the last procedure statement left it. Every
                // abort returns the ERROR: prefix instead.
                return txt; 
            }
            catch (Exception ex)
            {
                // Every throw inside lands here, including cancellation and data errors. The
                // message is logged and returned as ERROR: message. Example: a cancel yields
                // ERROR: Cancelado por el usuario.
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": ERROR " + ex.Message, 0, 0);
                return "ERROR: " + ex.Message;
            }
            finally
            {
                // IMPORTANTE: Limpiar el flag al (1) Finalizar
                ENOri.DB.CancelarHilo = false;
            }
        }

        /// <summary>
        /// Same phase sequence and failure rules as MigrarBase, with these differences: the schema
        /// comes from GetSchema, the MASK_ check has an extra TIME case, and a failed CREATE TABLE
        /// also logs its pending defaults. Views are recreated here, and procedures are built from
        /// their source definitions with a stub as fallback and no sequence restart. Data still
        /// flows through PasaTablaAPostgreSQL with the same split between tasks and inline copies.
        /// </summary>
        public string MigrarBasePorBloque(SylaVel.Entorno ENOri, SylaVel.Entorno ENDes, bool SinDatos = false)
        {
            try
            {
                string txt = "";
                string r = "";

                // GetSchema supplies the DataSet here instead of GetSchemaXML. The same named
                // tables are read from it, so both schema methods must produce the same layout.
                DataSet dsOri = ENOri.DB.GetSchema();
                if (dsOri == null || dsOri.Tables.Count == 0)
                {
                    throw new Exception("No se pudo obtener la estructura origen");
                }

                // Limpiar el flag al comienzo
                ENOri.DB.CancelarHilo = false;
                ENDes.Conectar();
                int j = 0;
                string SQL = null;

                // GENERADORES

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE GENERADORES", 0, 0);

                j = 0;
                // Generators follow the same rules as MigrarBase: TESTGEN names are skipped,
                // PRESUPUESTOS_2_GENID_SEQ is left out, and any other failure ends the run.
                foreach (DataRow row in dsOri.Tables["TableNames"].Rows)
                {
                    j++;
                    string viejoNombre = row["name"].ToString().ToUpper();
                    if (viejoNombre.Contains("TESTGEN"))
                        continue;

                    string trigger_name = NNString(row["trigger_name"]).ToUpper();
                    string trigger_source = NNString(row["trigger_source"]).ToUpper();
                    string trigger_sequence = NNString(row["trigger_sequence"]);
                    string trigger_incremento = NNString(row["trigger_incremento"]);
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando generador de " + viejoNombre, dsOri.Tables["TableNames"].Rows.Count, j);

                    if (viejoNombre != "PRESUPUESTOS_2_GENID_SEQ") // Genero desde generic gen
                    {
                        SQL = "CREATE GENERATOR " + viejoNombre + " " + TypeDDLFB4("TABLENAMES", viejoNombre, trigger_source, trigger_incremento, trigger_name, trigger_sequence);
                        if (ENDes.EjecutarQuery(SQL, true, ref txt))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Genrador " + viejoNombre + " creado correctamente", 0, 0);

                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Genrador " + viejoNombre + " con errores " + txt, 0, 0);
                            throw new Exception("No se pudo crear la estructura");
                        }
                    }
                }

                // RESTERO ESTRUCTURA
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE ESTRUCTURA", 0, 0);



                // The table order is built exactly as in MigrarBase, and the special-name lists
                // must stay in step across both switches so that each table is queued once.
                DataRow[] listaTablas = dsOri.Tables["TableNames"].Select("1=1");
                var listaOrdenada = new List<DataRow>();

                foreach (DataRow row in listaTablas)
                {
                    string tmp = row["NAME"].ToString().ToUpper();
                    switch (tmp)
                    {
                        case "ASIENTOS":
                        case "USUARIOSLOG":
                        case "TRXCOMPROBANTESLET":
                        case "INTCOMPROBANTESLET":
                        case "MOVCONTABLES":
                        case "DETMOVCONTABLES":
                        case "ARTICULOS_X_OPERSTOCK":
                        case "REGSTOCKS":
                        case "CONTROLLOG":
                        case "COMPPEND_IDGENERATOR":
                        case "RCVCMP_IDGENERATOR":
                        case "CUOTAS_FAC_IDGENERATOR":
                        case "COMPROBANTES_ECHEQ":
                                listaOrdenada.Add(row);
                            break;
                        default:
                            if (tmp.StartsWith("D") || tmp.StartsWith("d",StringComparison.OrdinalIgnoreCase))
                                listaOrdenada.Add(row);
                            break;
                    }
                }

                // A continuación agrego las demás tablas
                foreach (DataRow row in listaTablas)
                {
                    string tmp = row["NAME"].ToString().ToUpper();
                    switch (tmp)
                    {
                        case "ASIENTOS":
                        case "DETASIENTOS_DEPARTAMENTOS":
                        case "DETASIENTOS_IMPARTIC":
                        case "DETASIENTOS_PROYECTOS":
                        case "USUARIOSLOG":
                        case "TRXCOMPROBANTESLET":
                        case "INTCOMPROBANTESLET":
                        case "MOVCONTABLES":
                        case "DETMOVCONTABLES":
                        case "ARTICULOS_X_OPERSTOCK":
                        case "REGSTOCKS":
                        case "CONTROLLOG":
                        case "COMPPEND_IDGENERATOR":
                        case "RCVCMP_IDGENERATOR":
                        case "CUOTAS_FAC_IDGENERATOR":
                        case "COMPROBANTES_ECHEQ":
                            break;
                        default:
                            if (!tmp.StartsWith("D",StringComparison.OrdinalIgnoreCase))
                                listaOrdenada.Add(row);
                            break;
                    }
                }

                j = 0;

                List<System.Threading.Tasks.Task<string>> tasks = new List<System.Threading.Tasks.Task<string>>();


                // Per-table loop: create the table, add defaults and the primary key, then copy or
                // queue the data. Cancellation is checked before each table.
                foreach (DataRow row in listaOrdenada)
                {
                    j++;
                    string tname_Ori = row["name"].ToString().ToUpper();
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando estructura de " + tname_Ori, dsOri.Tables["TableNames"].Rows.Count, j);
                    if (ENOri.DB.CancelarHilo)
                    {
                        // Salgo con error y una leyenda disinta
                        throw new Exception("Cancelado por el usuario");
                    }
                    // PROCESO ESTRUCTURA_________________________________________________________________
                    List<string> defaults = new List<string>();
                    SQL = "CREATE TABLE " + tname_Ori + " (";
                    // Columns are read in NUM_COLUMN order from the Tabledata rows that match this
                    // table's uppercased name.
                    foreach (DataRow row1 in dsOri.Tables["Tabledata"].Select("TABLE_NAME ='" + tname_Ori + "'", "NUM_COLUMN"))
                    {
                        string cname_ori = row1["column_name"].ToString().ToUpper();
                        string ctype_ori = row1["column_type"].ToString().ToUpper();
                        string cdef_ori = NNString(row1["default_val"]).ToUpper();
                        string column_default = NNString(row1["default_val"]);
                        if (column_default != "")
                        {
                            defaults.Add("ALTER TABLE " + tname_Ori + " ALTER " + cname_ori + " SET DEFAULT " + column_default + "");
                        }
                        // As above, a MASK_ default turns SinDatos on for this table and every
                        // later one in the run.
                        if (cdef_ori.StartsWith("MASK_"))
                        {
                            SinDatos = true;
                            if (cdef_ori.Contains("DATE"))
                            {
                                cdef_ori = "TIMESTAMP";
                            }
                            else {
                                // DATE is tested before TIME, so MASK_DATETIME takes the TIMESTAMP
                                // branch. Only a mask containing TIME without DATE reaches
                                // CHAR(8).
                                if (cdef_ori.Contains("TIME"))
                                {
                                    cdef_ori = "CHAR(8)";
                                }
                                else
                                {
                                    cdef_ori = "VARCHAR";
                                }
                            }

                        }
                        if (cdef_ori == "VARCHAR_IGNORECASE" || cdef_ori == "VARCHAR_INGNORCASE")
                            cdef_ori = "VARCHAR";




                        string numprec = NNString(row1["NUMER_PREC"]);
                        string numscal = NNString(row1["NUMER_SCALE"]);
                        // The column type comes from TypeDDLFB4 with NUMER_PREC as both size and
                        // precision. IS_NULLED YES leaves the column nullable, and any other value
                        // adds NOT NULL.
                        SQL += cname_ori + " " + TypeDDLFB4(tname_Ori, cname_ori, ctype_ori, numprec, numprec, numscal) + " " + (Comunes.FuncionesComunes.IIf(NNString(row1["IS_NULLED"]).ToUpper() == "YES", " ", " NOT NULL")).ToString() + ", ";
                    }
                    // Removes the final comma after trimming, then closes the column list.
                    SQL = Left(SQL.Trim(), (Len(SQL.Trim()) - 1));
                    SQL += ")";
                    // Defaults run only after the table exists. Their failures are logged between
                    // dashed rules and never stop the run.
                    if (ENDes.EjecutarQuery(SQL, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Creación de tabla " + tname_Ori + " Exitosa", 0, 0);
                        // Verificar y crear los defaults
                        foreach (string default_sql in defaults)
                        {
                            if (!ENDes.EjecutarQuery(default_sql, true, ref txt))
                            {
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": " + SQL + " Falla: " + default_sql + " - " + txt, 0, 0);
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                            }
                        }
                    }
                    else
                    {
                        // When CREATE TABLE fails, each collected default statement is logged on
                        // its own line before the failure text, and then the run aborts.
                        foreach (string tmpdefaults in defaults)
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Default en tabla " + tname_Ori + ": " + tmpdefaults, 0, 0);
                        }
                        
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Creación de tabla " + tname_Ori + " " + txt, 0, 0);
                        throw new Exception("Error en la creación de tablas"); 
                    }

                    string pk_ori = "";
                    string pk_name_ori = NNString("");
                    // MakePK supplies the column clause and the name. A name without the PK_
                    // prefix becomes PK_ plus the table name, and a failure throws.
                    pk_ori = ENOri.MakePK(dsOri, tname_Ori, ref pk_name_ori);

                    if (!string.IsNullOrEmpty(pk_ori))
                    {
                        if (!pk_name_ori.StartsWith("PK_"))
                        {
                            pk_name_ori = "PK_" + tname_Ori;
                        }
                        SQL = "ALTER TABLE " + tname_Ori + " ADD CONSTRAINT " + pk_name_ori + " PRIMARY KEY " + pk_ori + ";";
                        if (ENDes.EjecutarQuery(SQL, true, ref txt))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Primary Key de " + tname_Ori + " Exitosa", 0, 0);

                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Primary Key de " + tname_Ori + " " + txt, 0, 0);
                            throw new Exception("Error en la creación de PK");
                        }
                    }


                    // Data copy uses the same switch as MigrarBase: the listed tables go to tasks
                    // with their own connection pair, and the rest are copied inline.
                    if (!SinDatos)
                    {
                        // DATOS
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE DATOS DE " + tname_Ori, 0, 0);

                        

                        switch (tname_Ori)
                        {
                            case "ASIENTOS":
                            case "DETASIENTOS_DEPARTAMENTOS":
                            case "DETASIENTOS_IMPARTIC":
                            case "DETASIENTOS_PROYECTOS":
                            case "MOVCONTABLES":
                            case "DETMOVCONTABLES":
                            case "ARTICULOS_X_OPERSTOCK":
                            case "REGSTOCKS":
                            case "CONTROLLOG":
                            case "COMPPEND_IDGENERATOR":
                            case "RCVCMP_IDGENERATOR":
                            case "CUOTAS_FAC_IDGENERATOR":
                            case "COMPROBANTES_ECHEQ":
                                var EntOrigen = new SylaVel.Entorno(Comunes.FuncionesComunes.EMotores.SQL_SERVER)
                                {
                                    EntornoUnico = true,
                                    Server = ENOri.Server,
                                    Base = ENOri.Base,
                                    User = ENOri.User,
                                    Pass = ENOri.Pass,
                                    Port = ENOri.Port
                                };
                                EntOrigen.Conectar();

                                var EntNuevo = new SylaVel.Entorno(Comunes.FuncionesComunes.EMotores.POSTGRE_SQL)
                                {
                                    EntornoUnico = true,
                                    Server = ENDes.Server,
                                    Base = ENDes.Base,
                                    User = ENDes.User,
                                    Pass = ENDes.Pass,
                                    Port = ENDes.Port
                                };
                                EntNuevo.Conectar();

                                // Each lambda captures this iteration's table name and connection
                                // pair.
                                tasks.Add(System.Threading.Tasks.Task.Run(() => PasaTablaAPostgreSQL(dsOri, tname_Ori, EntOrigen, EntNuevo)));
                                break;
                            default:
                                r = PasaTablaAPostgreSQL(dsOri, tname_Ori, ENOri, ENDes);
                                if (r.Contains("ERROR"))
                                {
                                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Finalización por error --> " + r, 0, 0);
                                    throw new Exception("Finaliza Estructura");
                                }
                                break;
                        }
                    }
                }

                // Waits for all queued copies, then stops at the first result containing uppercase
                // ERROR.
                if (!SinDatos)
                {
                    Task[] tareas = tasks.ToArray();
                    Task.WaitAll(tareas);

                    foreach (var tarea in tasks)
                    {
                        r = tarea.Result;

                        if (r.Contains("ERROR"))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Finalización por error --> " + r, 0, 0);
                            throw new Exception("Finaliza Estructura");
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Finalización Ok --> " + r, 0, 0);
                        }
                    }
                }


                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE DATOS", 0, 0);



                // FK

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE FK", 0, 0);
                // Foreign keys are built from the Tablefk columns after all data is loaded.
                // Failures are logged, and the loop continues.
                DataRow[] listafk = dsOri.Tables["Tablefk"].Select();
                j = 0;
                foreach (DataRow row in listafk)
                {
                    j++;
                    string tname_Ori = row["table_name_fk"].ToString();
                    string fk_name_Ori = row["key_name"].ToString();
                    string fk_field_from = row["colum_from"].ToString();
                    string pktable_name = row["pktable_name"].ToString();
                    string pkcolumn_name = row["pkcolumn_name"].ToString();
                    string delete_rule = row["deleterule"].ToString();
                    string update_rule = row["updaterule"].ToString();

                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando FK " + fk_name_Ori, listafk.Length, j);
                    if (ENOri.DB.CancelarHilo)
                    {
                        throw new Exception("Cancelado por el usuario");
                    }
                    string foreigndef_ori = ENOri.MakeFK(dsOri, tname_Ori, fk_name_Ori);

                    if (!fk_name_Ori.StartsWith("FK_"))
                    {
                        // Example: a definition FOREIGN KEY (IDPROV, IDSUC) REFERENCES PROVEEDORES
                        // (ID, SUC) on COMPRAS splits at the first comma to FOREIGN KEY (IDPROV,
                        // so the fallback name is FK_COMPRAS_IDPROV.
                        fk_name_Ori = "FK_" + tname_Ori + "_" + foreigndef_ori.Split(',', ')')[0].Replace("FOREIGN KEY", "").Replace("REFERENCES", "").Replace("(", "").Trim();
                    }

                    SQL = "ALTER TABLE " + tname_Ori + " ADD CONSTRAINT " + fk_name_Ori + "  FOREIGN KEY (" + fk_field_from + ") REFERENCES " + pktable_name + " (" + pkcolumn_name + ")";
                    if (delete_rule != "NO_ACTION")
                    {
                        SQL += " ON DELETE " + delete_rule;
                    }
                    if (update_rule != "NO_ACTION")
                    {
                        SQL += " ON UPDATE " + update_rule;
                    }

                    if (ENDes.EjecutarQuery(SQL, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FK de " + fk_name_Ori + " de tabla " + tname_Ori + " Exitosa", 0, 0);

                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de FK " + fk_name_Ori + " de tabla " + tname_Ori + " (" + txt + ")", 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                    }
                } 
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE FK", 0, 0);


                // UNIQUE

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE UNIQUE", 0, 0);
                // Unique keys come from the distinct key_name and TABLE_NAME pairs. Names starting
                // with PK are skipped, and failures are logged only.
                DataTable pkuk = dsOri.Tables["Tablekey"].DefaultView.ToTable(true, "key_name", "TABLE_NAME");
                if (pkuk.Rows.Count > 0)
                {
                    j = 0;
                    foreach (DataRow row in pkuk.Rows)
                    {
                        j++;
                        string key_name = NNString(row["key_name"]);
                        string tname_Ori = NNString(row["TABLE_NAME"]);
                        if (!key_name.StartsWith("PK"))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando UK en " + key_name, pkuk.Rows.Count, j);
                            if (ENOri.DB.CancelarHilo)
                            {
                                throw new Exception("Cancelado por el usuario");
                            }
                            string columns_ori = ENOri.MakeUK(dsOri, tname_Ori, ref key_name);
                            SQL = "ALTER TABLE " + tname_Ori + " ADD CONSTRAINT " + key_name + "  UNIQUE " + columns_ori;

                            if (ENDes.EjecutarQuery(SQL, true, ref txt))
                            {
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": UK de " + tname_Ori + " Exitosa", 0, 0);

                            }
                            else
                            {
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla de UK en " + tname_Ori + " (" + txt + ")", 0, 0);
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de UK " + key_name + " de tabla " + tname_Ori + " " + txt, 0, 0);

                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                            }
                        }
                    }
                }

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE UNIQUE", 0, 0);



                // INDICES

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE INDEX", 0, 0);
                // One CREATE INDEX per TableIDX row, with its name and columns taken from MakeIDX.
                // Failures are logged only.
                DataRow[] listaidx = dsOri.Tables["TableIDX"].Select();
                j = 0;
                foreach (DataRow row in listaidx)
                {
                    j++;
                    string index_name = row["index_name"].ToString();
                    string tname_Ori = row["table_name"].ToString();

                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando Index en" + index_name, listaidx.Length, j);
                    if (ENOri.DB.CancelarHilo)
                    {
                        throw new Exception("Cancelado por el usuario");
                    }
                    string indexdef_ori = ENOri.MakeIDX(dsOri, tname_Ori, ref index_name);
                    SQL = "CREATE INDEX " + index_name + " ON " + tname_Ori + "(" + indexdef_ori + ")";

                    if (ENDes.EjecutarQuery(SQL, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Index de " + tname_Ori + " Exitosa", 0, 0);

                    }
                    else
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL + " de INDEX " + index_name + " de tabla " + tname_Ori + " (" + txt + ")", 0, 0);
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                    }
                }

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE INDEX", 0, 0);


                // VISTAS

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE VIEWS", 0, 0);

                // Each view listed by SQLUtils.GetViews on the source is recreated from its stored
                // definition. If both the direct attempt and the fallback fail, the run aborts,
                // which keys and indexes never do.
                DataTable listaview = ENOri.Query(SQLUtils.GetViews);
                j = 0;
                foreach (DataRow row in listaview.Rows)
                {
                    j++;
                    // The view name is uppercased both for logging and for the fallback statement.
                    string view_name = NNString(row["TABLE_NAME"]).ToUpper();

                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando View " + view_name, listaview.Rows.Count, j);
                    if (ENOri.DB.CancelarHilo)
                        throw new Exception("Cancelado por el usuario");

                    // Obtengo la definición directamente del origen
                    string view_def = NNString(ENOri.DB.ExecuteScalar(SQLUtils.GetViewDefinition(view_name)));

                    // Crear la vista directamente en el destino
                    string SQL2 = view_def;

                    // The first attempt sends the definition fetched by ExecuteScalar exactly as
                    // the source returned it.
                    if (ENDes.EjecutarQuery(SQL2, true, ref txt))
                    {
                        // éxito
                    }
                    else
                    {
                        // Fallback: crear vista con columnas a partir del SELECT
                        string colsSQL = SQLUtils.GetViewColumns(view_name);
                        // Fallback step: the view's column names from SQLUtils.GetViewColumns
                        // become an explicit column list.
                        DataTable dtCols = ENOri.Query(colsSQL);

                        List<string> colList = new List<string>();
                        foreach(DataRow rowCol in dtCols.Rows)
                        {
                             colList.Add(rowCol["COLUMN_NAME"].ToString().ToUpper());
                        }

                        // Joined with a comma and a space, for example A, B, C.
                        string viewColumns = string.Join(", ", colList);

                        // Extraer el cuerpo del SELECT (quitamos CREATE VIEW ... AS)
                        int asIndex = view_def.IndexOf(" AS ", StringComparison.OrdinalIgnoreCase);
                        // Takes everything after the first occurrence of " AS ", matched
                        // case-insensitively; the 4 skipped characters are the marker itself.
                        // Without a match, the whole definition is reused. Example: CREATE VIEW
                        // V_X AS SELECT A, B FROM T gives SELECT A, B FROM T.
                        string selectPart = asIndex > -1 ? view_def.Substring(asIndex + 4) : view_def;

                        // Example result: CREATE OR ALTER VIEW [V_X] (A, B) AS SELECT A, B FROM T,
                        // with the view name written inside square brackets.
                        string SQLFallback = $"CREATE OR ALTER VIEW [{view_name}] ({viewColumns}) AS {selectPart}";
                        if (ENDes.EjecutarQuery(SQLFallback, true, ref txt))
                        {
                            // éxito con fallback
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla VIEW " + view_name + " en destino (" + txt + ")", 0, 0);
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": SQL fallido --> " + SQLFallback, 0, 0);
                            throw new Exception("Error en la creación de Vistas");
                        }
                    }

                    // Reached after either attempt succeeds, so the log does not show which
                    // attempt created the view.
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": VIEW de " + view_name + " Exitosa", 0, 0);
                }

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE VIEWS", 0, 0);

                //Procedimientos
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": INICIO DE MIGRACIÓN DE SP", 0, 0);
                // Each row must carry PROCEDURE_NAME and PROCEDURE_DEFINITION. The definition is
                // sent unchanged after the prologue.
                DataTable listasps = ENOri.Query(SQLUtils.GetSPs);
                j = 0;
                foreach (DataRow row in listasps.Rows)
                {
                    j++;
                    string procedure_name = Comunes.FuncionesComunes.NNString(row["PROCEDURE_NAME"]).ToUpper();
                    string procedure_def = Comunes.FuncionesComunes.NNString(row["PROCEDURE_DEFINITION"]);


                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procesando SP " + procedure_name, listasps.Rows.Count, j);
                    if (ENOri.DB.CancelarHilo)
                    {
                        throw new Exception("Cancelado por el usuario");
                    }

                    txt = "";
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procedimiento " + procedure_name, 0, 0);
                    // The source definition is the first attempt, sent in the same EjecutarQuery
                    // call as the prologue.
                    string SQL2 = procedure_def;
                    // The prologue is prepended to both the source definition and the stub.
                    string compatPrologue = "SET SQL DIALECT 3; SET NAMES UTF8; SET BAIL ON; ";

                    if (ENDes.EjecutarQuery(compatPrologue + SQL2, true, ref txt))
                    {
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procedimiento creado " + procedure_name, 0, 0);
                    }
                    else
                    {
                        // A failed direct create is logged, and then a stub with the source's
                        // parameter signature is tried. Stub failures are also logged only, so
                        // apart from cancellation the procedure phase does not stop the run.
                        EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla en crear " + procedure_name + " (" + txt + ")", 0, 0);

                        // --- Fallback: crear SP con cuerpo vacío y los parámetros del origen
                        string spParams = SQLUtils.GetSpParams(procedure_name);
                        // Parameter rows come from SQLUtils.GetSpParams. Each row is read for
                        // ParamName, SqlType, MaxLength and IsInput.
                        DataTable paramsTable = ENOri.Query(spParams);
                        List<string> inputParams = new List<string>();
                        List<string> outputParams = new List<string>();

                        foreach (DataRow p in paramsTable.Rows)
                        {
                            string pname = p["ParamName"].ToString();
                            string ptype = p["SqlType"].ToString().ToUpper();
                            int maxLen = Convert.ToInt32(p["MaxLength"]);

                            // Mapear tipo para FB
                            switch (ptype)
                            {
                                case "VARCHAR":
                                case "NVARCHAR":
                                case "CHAR":
                                case "NCHAR":
                                    // Character types keep MaxLength when it is positive and fall
                                    // back to 255 otherwise. Example: NVARCHAR with MaxLength 60
                                    // becomes VARCHAR(60), and MaxLength -1 becomes VARCHAR(255).
                                    ptype = "VARCHAR(" + (maxLen > 0 ? maxLen.ToString() : "255") + ")";
                                    break;
                                case "INT":
                                case "INTEGER":
                                    ptype = "INTEGER";
                                    break;
                                case "BIGINT":
                                    ptype = "BIGINT";
                                    break;
                                case "SMALLINT":
                                    ptype = "SMALLINT";
                                    break;
                                case "BIT":
                                    // BIT maps to SMALLINT.
                                    ptype = "SMALLINT"; // booleanos no existen en FB
                                    break;
                                case "DATETIME":
                                case "DATE":
                                    ptype = "TIMESTAMP";
                                    break;
                                default:
                                    // Any type not listed, such as DECIMAL or FLOAT, becomes
                                    // VARCHAR(255).
                                    ptype = "VARCHAR(255)"; // fallback
                                    break;
                            }

                            // Concatenar parámetro en MAYÚSCULAS
                            if (p["IsInput"].ToString() == "1")
                            {
                                // An IsInput text of exactly 1 puts the parameter in the input
                                // list. Any other value makes it a RETURNS column.
                                inputParams.Add(pname.ToUpper() + " " + ptype);
                            }
                            else
                            {
                                outputParams.Add(pname.ToUpper() + " " + ptype);
                            }
                        }

                        // Example: inputs ID INTEGER and output NOMBRE VARCHAR(255) give the input
                        // declaration ID INTEGER and the output declaration RETURNS (NOMBRE
                        // VARCHAR(255)).
                        string inputDecl = inputParams.Count > 0 ? string.Join(", ", inputParams) : "";
                        string outputDecl = outputParams.Count > 0 ? "RETURNS (" + string.Join(", ", outputParams) + ")" : "";

                        // Generar SP stub
                        string SQL3;
                        // Construimos el encabezado, omitiendo paréntesis si no hay parámetros
                        if (string.IsNullOrEmpty(inputDecl))
                        {
                            // Sin parámetros: PROCEDURE SP_NAME
                            SQL3 = compatPrologue + "CREATE OR ALTER PROCEDURE " + procedure_name.ToUpper() +
                                   (string.IsNullOrEmpty(outputDecl) ? "" : " " + outputDecl) + @"
AS
BEGIN
  /* TODO: contenido real */
  EXIT;
END";
                        }
                        else
                        {
                            // Con parámetros: PROCEDURE SP_NAME (entradas...)
                            SQL3 = compatPrologue + "CREATE OR ALTER PROCEDURE " + procedure_name.ToUpper() +
                                   " (" + inputDecl + ")" +
                                   (string.IsNullOrEmpty(outputDecl) ? "" : " " + outputDecl) + @"
AS
BEGIN
  /* TODO: contenido real */
  EXIT;
END";
                        }

                        // With those lists, the stub for P_X reads: the prologue, then CREATE OR
                        // ALTER PROCEDURE P_X (ID INTEGER) RETURNS (NOMBRE VARCHAR(255)), then the
                        // AS, BEGIN, EXIT and END lines. With no inputs, the parentheses after the
                        // name are left out.
                        if (ENDes.EjecutarQuery(SQL3, true, ref txt))
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Procedimiento " + procedure_name + " Exitoso", 0, 0);
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla en crear " + procedure_name + " (" + txt + ")", 0, 0);
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Falla --> " + SQL3 + " de SP " + procedure_name + " " + txt, 0, 0);
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Space(80).Replace(" ", "-"), 0, 0);
                        }
                    }

                }

                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": FIN DE MIGRACIÓN DE SP", 0, 0);

                // Returns txt from the last procedure's statements on success.
                return txt; 
            }
            catch (Exception ex)
            {
                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ": ERROR " + ex.Message, 0, 0);
                return "ERROR: " + ex.Message;
            }
            finally
            {
                // IMPORTANTE: Limpiar el flag al (1) Finalizar
                ENOri.DB.CancelarHilo = false;
            }
        }

        /// <summary>
        /// Copies every row of Tabla with parameterized multi-row INSERTs of up to 100 rows each.
        /// It returns the empty-table message, a summary of inserted versus expected rows, or
        /// exception text. Any exception inside is caught and returned as text, which is why the
        /// tasks in the migration methods do not fault.
        /// </summary>
        private string PasaTablaAPostgreSQL(DataSet dsOri, string Tabla, SylaVel.Entorno EntOrigen, SylaVel.Entorno EntNuevo)
        {

            // err accumulates each batch's error text and then the summary, and it is what the
            // method returns.
            string err = "";

            try {
                // m is the row count at this moment. The final partial batch is sent only when the
                // running row number equals m, so the loop expects the reader to return exactly m
                // rows.
                int m = EntOrigen.DB.GetNumber("SELECT COUNT(*) as campo FROM " + Tabla);
                // An empty table returns a message without ERROR, so callers carry on to the next
                // table.
                if (m <= 0)
                {
                    return "La tabla " + Tabla + " no tiene registros";
                }

                // 1. Notificación de inicio de pasada (Crucial para tus eventos UI)
                switch (Tabla)
                {
                    // The start message is routed by exact table name. Only the ASIENTOS line
                    // carries a time prefix.
                    case "ASIENTOS":
                        EstructuraOutput_ASIENTOS?.Invoke(
                            Comunes.FuncionesComunes.Now().ToShortTimeString() + ": Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                    case "DETASIENTOS":
                        EstructuraOutput_DETASIENTOS?.Invoke(
                            "Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                    case "MOVCONTABLES":
                        EstructuraOutput_MOVCONTABLES?.Invoke(
                            "Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                    case "DETMOVCONTABLES":
                        EstructuraOutput_DETMOVCONTABLES?.Invoke(
                            "Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                    case "LOGS":
                        EstructuraOutput_LOGS?.Invoke(
                            "Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                    case "MOVNOCONTABLES":
                        EstructuraOutput_MOVNOCONTABLES?.Invoke(
                            "Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                    case "DETMOVNOCONART":
                        EstructuraOutput_DETMOVNOCONART?.Invoke(
                            "Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                    default:
                        EstructuraOutput?.Invoke(
                            "Pasando " + Tabla + " Registro 0 de " + m.ToString() + "\n",
                            0, 0);
                        break;
                }

                // 2. Definir el comando INSERT base
                string insertBase = "INSERT INTO " + Tabla + " VALUES {0};";

                // 3. Inicializar variables de control de lotes
                string parametrosLote = "";
                // Receives each batch's error text by ref. It is appended to err after every
                // batch.
                string errLote = "";
                // Row number across the whole table, starting at 1. It both names the parameters
                // and detects the last row.
                int parametroGlobal = 0;
                // Rows in the current batch; it is reset to 0 after each flush.
                int registrosEnLote = 0;
                // Sum of the affected-row counts returned by the destination.
                int ok = 0;
                // Clears any parameters already on the destination before the first batch, so only
                // this copy's values are bound.
                EntNuevo.DB.ClearAllParameters();

                // 4. Bucle de Lectura Eficiente (Streaming)
                IDataReader reader = EntOrigen.DB.GetReader("SELECT * FROM "+Tabla);

                // Reads the source row by row through a data reader, without loading the table
                // into memory.
                while (reader.Read())
                {
                    registrosEnLote++;
                    parametroGlobal++;

                    // Apertura del grupo de valores
                    parametrosLote += "(";

                    // Iteramos sobre el número de campos devuelto por el reader (más rápido que DataSet)
                    for (int c = 0; c < reader.FieldCount; c++)
                    {
                        // Nombrado único global para evitar colisiones en el entorno Npgsql
                        string paramName = "@" + parametroGlobal.ToString().Trim() + "_" + c.ToString().Trim();
                        // Example: the third row of a two-column table adds @3_0 and @3_1, so
                        // names never repeat, even though the parameter list is cleared after each
                        // batch.
                        EntNuevo.AddParameter(paramName, reader[c]);
                        parametrosLote += paramName + ",";
                    }

                    // Limpieza de la coma sobrante y cierre del grupo de valores
                    parametrosLote = parametrosLote.Substring(0, parametrosLote.Length - 1);
                    // Each row leaves a group of the form (names), in parametrosLote. The trailing
                    // comma after the last group is cut at flush time.
                    parametrosLote += "),";

                    // 5. Disparo de transacción por lotes (Batch)
                    if (registrosEnLote == 100 || parametroGlobal == m)
                    {
                        // Example: m = 250 flushes after rows 100, 200 and 250, the last batch
                        // holding 50 groups. The query reads INSERT INTO T VALUES
                        // (@1_0,@1_1),(@2_0,@2_1),...;
                        string query = string.Format(insertBase, parametrosLote.Substring(0, parametrosLote.Length - 1));
 
                        // The affected-row count is added to ok. Any shortfall against m is
                        // reported as errors in the summary.
                        int cantidadReal = EntNuevo.DB.ExecuteWithRowsAffected(query, ref errLote);

                        ok = ok + cantidadReal;


                        err = err + errLote;

                        // Reset del estado para el siguiente lote
                        registrosEnLote = 0;
                        parametrosLote = "";
                        // Resets the batch text and the bound parameters after every flush, so the
                        // next INSERT carries only its own rows' values.
                        EntNuevo.DB.ClearAllParameters();
                    }
                }
                // The reader is closed only on this normal path.
                reader.Close();
                

                // error is the expected count minus the rows reported as inserted. Example: m 250
                // and ok 248 give 2.
                int error = m-ok;

                if (error > 0)
                {
                    err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                }
                // Example for m 250 and ok 248: a dashed rule, then OK = 248 - Error =  - Error 2,
                // then a dashed rule. With no shortfall, the text ends in Error = and has no
                // rules.
                err = err + "OK = " + ok.ToString() + " - Error = " + ((error > 0 ? " - Error " + error.ToString() : ""));
                if (error > 0)
                {
                    err = err + "\n" + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                }
                {
                    // The summary is routed by the same exact-name switch as the start message,
                    // each line with a time prefix.
                    switch (Tabla)
                    {
                        case "ASIENTOS":
                            EstructuraOutput_ASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                        case "DETASIENTOS":
                            EstructuraOutput_DETASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                        case "MOVCONTABLES":
                            EstructuraOutput_MOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                        case "DETMOVCONTABLES":
                            EstructuraOutput_DETMOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                        case "LOGS":
                            EstructuraOutput_LOGS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                        case "MOVNOCONTABLES":
                            EstructuraOutput_MOVNOCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                        case "DETMOVNOCONART":
                            EstructuraOutput_DETMOVNOCONART?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                        default:
                            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + err, 0, 0);
                            break;
                    }
                }

                // Returns the summary; callers look in it only for the substring ERROR.
                return err;
            }
            catch (Exception ex)
            {
                // Any exception ends the copy. err keeps the text gathered so far and adds the
                // message between dashed rules.
                err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                err = err + ex.Message + "\n";
                err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                return err;
            }
        }

        /// <summary>
        /// Row-by-row copy. It builds one INSERT with a named parameter per source column, then
        /// binds and executes it for each row, counting successes and failures row by row. A
        /// progress event fires for every row with m as the total. Returns the summary, the
        /// empty-table message, or exception text.
        /// </summary>
        private string PasaTablaAFB4(string Tabla, SylaVel.Entorno EntOrigen, SylaVel.Entorno EntNuevo)
        {

            string err = "";
            // The column parameter list is appended once the reader's schema is known.
            string SQL = "INSERT INTO " + Tabla + " VALUES (";

            try
            {
                int m = EntOrigen.DB.GetNumber("SELECT COUNT(*) as campo FROM " + Tabla);
                if (m > 0)
                {
                    IDataReader reader = EntOrigen.DB.GetReader("SELECT * FROM " + Tabla);
                    // A null reader skips the whole copy, and the method then reaches the final
                    // return.
                    if (reader!=null)
                    {
                        DataTable dataTable = new DataTable();
                        DataColumn columna = null;
                        // GetSchemaTable gives one row per result column. The lookups by
                        // COLUMNNAME, DATATYPE and NUMERICPRECISION match the schema table's
                        // columns because DataTable column names match case-insensitively when no
                        // exact match exists.
                        DataTable esquema = reader.GetSchemaTable();

                        // Creando las columnas en el dataTable
                        int NumeroColumna = 0;
                        int NumeroFinColumna = 0;
                        string col = "";

                        // Index of the last schema row, so the loop below runs inclusively over
                        // every column.
                        NumeroFinColumna = esquema.Rows.Count - 1;

                        for (NumeroColumna = 0; NumeroColumna <= NumeroFinColumna; NumeroColumna ++)
                        {
                            // Evitamos la creación de columnas repetidas
                            if (!dataTable.Columns.Contains(esquema.Rows[NumeroColumna]["COLUMNNAME"].ToString()))
                            {
                                columna = dataTable.Columns.Add(esquema.Rows[NumeroColumna]["COLUMNNAME"].ToString(), (Type)esquema.Rows[NumeroColumna]["DATATYPE"]);
                            }
                            else
                            {
                                // A repeated column name gets its NUMERICPRECISION appended so
                                // that it stays unique. Example: a second IMPORTE with precision
                                // 18 becomes IMPORTE18 in the DataTable and @IMPORTE18 in the
                                // INSERT.
                                columna = dataTable.Columns.Add(esquema.Rows[NumeroColumna]["COLUMNNAME"].ToString() + esquema.Rows[NumeroColumna]["NUMERICPRECISION"].ToString(), (Type)esquema.Rows[NumeroColumna]["DATATYPE"]);
                            }
                            
                            col = col + "@" + columna.ColumnName + ",";
                        }

                        // Completar la sentencia INSERT INTO...
                        SQL = SQL + col;
                        // Example: columns ID and NOMBRE give INSERT INTO T VALUES (@ID,@NOMBRE),
                        // with the trailing comma dropped before the closing parenthesis.
                        SQL = SQL.Substring(0, SQL.Length - 1) + ")";


                        // Declaremos algunas variables para nuestro script
                        long errores = 0;
                        long correctos = 0;
                        object valor = null;
                        // Ya estamos listos para pasar la información
                        NumeroColumna = 0; // usada como indice de filas
                        // Nos desplazamos por las filas del reader
                        while (reader.Read())
                        {
                            // NumeroColumna is reused from here on as the 1-based row number, for
                            // both the counter and the progress position.
                            NumeroColumna = NumeroColumna + 1;
                            switch (Tabla)
                            {
                                case "ASIENTOS":
                                    EstructuraOutput_ASIENTOS?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                                case "DETASIENTOS":
                                    EstructuraOutput_DETASIENTOS?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                                case "MOVCONTABLES":
                                    EstructuraOutput_MOVCONTABLES?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                                case "DETMOVCONTABLES":
                                    EstructuraOutput_DETMOVCONTABLES?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                                case "LOGS":
                                    EstructuraOutput_LOGS?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                                case "MOVNOCONTABLES":
                                    EstructuraOutput_MOVNOCONTABLES?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                                case "DETMOVNOCONART":
                                    EstructuraOutput_DETMOVNOCONART?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                                default:
                                    EstructuraOutput?.Invoke("Pasando " + Tabla + " " + NumeroColumna.ToString() + " de " + m.ToString(), m, NumeroColumna);
                                    break;
                            }

                            // Ahora desplazamos por las columnas
                            foreach (DataColumn Dc in dataTable.Columns)
                            {
                                // Accedemos al valor del campo del registro actual
                                valor = reader[Dc.ColumnName];
                                // Parameters are added for each row under the same names, one per
                                // DataTable column.
                                EntNuevo.AddParameter("@" + Dc.ColumnName, valor);
                            }
                            // Each row is its own statement, so one failing row counts as one
                            // error and the remaining rows continue.
                            if (EntNuevo.EjecutarQuery(SQL))
                            {
                                correctos = correctos + 1;
                            }
                            else
                            {
                                errores = errores + 1;
                            }
                        }

                        // Cerrando el lector
                        reader.Close();

                        esquema.Rows.Clear();

                        if (errores > 0) { err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n"; }
                        // Example summary: OK = 98   Error = 2, with dashed rules around it only
                        // when there are errors.
                        err = err + "OK = " + correctos.ToString() + "   Error = " + errores.ToString();
                        if (errores > 0) { err = err + "\n" + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n"; }

                        switch (Tabla)
                        {
                            case "ASIENTOS":
                                EstructuraOutput_ASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "DETASIENTOS":
                                EstructuraOutput_DETASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "MOVCONTABLES":
                                EstructuraOutput_MOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "DETMOVCONTABLES":
                                EstructuraOutput_DETMOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "LOGS":
                                EstructuraOutput_LOGS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "MOVNOCONTABLES":
                                EstructuraOutput_MOVNOCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "DETMOVNOCONART":
                                EstructuraOutput_DETMOVNOCONART?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            default:
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                        }
                        return err;
                    }
                }
                else
                {
                    // Returned when COUNT(*) is 0 or less. It contains no ERROR.
                    return "La tabla no tiene registros";
                }
            }
            catch (Exception ex)
            {
                err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                err = err + ex.Message + "\n";
                err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                return err;
            }
            // Reached only when the reader is null; err is returned as it stands.
            return err;
        }

        /// <summary>
        /// Copies rows as literal SQL instead of parameters: each row becomes its own INSERT INTO T
        /// VALUES (...); statement. The statements are sent together in one EjecutarQuery call
        /// every 250 rows and at row m. A batch counts all its rows as correct or all as errors,
        /// and progress is reported once per batch.
        /// </summary>
        private string PasaTablaAFB4PorBloque(string Tabla, SylaVel.Entorno EntOrigen, SylaVel.Entorno EntNuevo)
        {

            // Prefix repeated in front of every row's values, so each batch is a sequence of
            // complete INSERT statements.
            string SQL = "INSERT INTO " + Tabla + " VALUES ";
            string err = "";

            try
            {
                int m = EntOrigen.DB.GetNumber("SELECT COUNT(*) as campo FROM " + Tabla);
                if (m > 0)
                {
                    IDataReader reader = EntOrigen.DB.GetReader("SELECT * FROM " + Tabla);
                    if (reader != null)
                    {
                        int numero = 0;
                        int numeroFinColumnas = 0;
                        int contador = 0;

                        DataTable dataTable = new DataTable();
                        DataTable esquema = reader.GetSchemaTable();

                        // Creando las columnas en el dataTable
                        numeroFinColumnas = esquema.Rows.Count - 1;

                        for (numero = 0; numero <= numeroFinColumnas; numero++)
                        {
                            // Evitamos la creación de columnas repetidas
                            if (!dataTable.Columns.Contains(esquema.Rows[numero]["COLUMNNAME"].ToString()))
                            {
                                dataTable.Columns.Add(esquema.Rows[numero]["COLUMNNAME"].ToString(), (Type)esquema.Rows[numero]["DATATYPE"]);
                            }
                            else
                            {
                                // Duplicate column names are renamed with their NUMERICPRECISION,
                                // as in PasaTablaAFB4.
                                dataTable.Columns.Add(esquema.Rows[numero]["COLUMNNAME"].ToString() + esquema.Rows[numero]["NUMERICPRECISION"].ToString(), (Type)esquema.Rows[numero]["DATATYPE"]);
                            }
                        }


                        // Declaremos algunas variables para nuestro script
                        long errores = 0;
                        long correctos = 0;
                        object valor=null;

                        // Ya estamos listos para pasar la información
                        numero = 0; // usada como indice de filas
                        contador = 0;
                        // cadena holds the batch script and is emptied after each flush.
                        string cadena = "";

                        // Nos desplazamos por las filas del reader
                        while (reader.Read())
                        {
                            numero = numero + 1;

                            contador = contador + 1;

                            // Ahora desplazamos por las columnas
                            cadena = cadena + SQL + "(";
                            // Values are formatted according to the DataTable column's type. In
                            // every branch, an empty result is written as NULL.
                            foreach (DataColumn Dc in dataTable.Columns)
                            {
                                // Accedemos al valor del campo del registro actual
                                valor = reader[Dc.ColumnName];

                                if (Dc.DataType == System.Type.GetType("System.String"))
                                {
                                    // Strings are quoted, with single quotes doubled, and empty
                                    // text from NNString becomes NULL. Example: O'Brien is written
                                    // as 'O''Brien'.
                                    string tmp = Comunes.FuncionesComunes.NNString(valor);
                                    if (string.IsNullOrEmpty(tmp))
                                    {
                                        cadena = cadena + "NULL,";
                                    }
                                    else
                                    {
                                        cadena = cadena + "'" + tmp.Replace("'", "''") + "',";
                                    }
                                }
                                else if (Dc.DataType == System.Type.GetType("System.DateTime"))
                                {
                                    // A DateTime equal to the default value 0001-01-01 00:00:00 is
                                    // written as NULL. Any other value is quoted in the yyyy-MM-dd
                                    // HH:mm:ss pattern.
                                    DateTime fecha = Comunes.FuncionesComunes.NNDate(valor);
                                    if (fecha==new DateTime())
                                    {
                                        cadena = cadena + "NULL,";
                                    }
                                    else
                                    {
                                        cadena=cadena + "'" +fecha.ToString("yyyy-MM-dd HH:mm:ss") + "',";
                                    }
                                }
                                else if (Dc.DataType == System.Type.GetType("System.TimeSpan"))
                                {
                                    // A zero TimeSpan is written as NULL, so a time of exactly
                                    // 00:00:00 also becomes NULL. hh keeps only the hour within a
                                    // day, so 1.02:30:00 is written as '02:30:00'.
                                    TimeSpan hora = Comunes.FuncionesComunes.NNTimeSpan(valor);
                                    if (hora == new TimeSpan())
                                    {
                                        cadena = cadena + "NULL,";
                                    }
                                    else
                                    {
                                        cadena = cadena  + "'" + hora.ToString(@"hh\:mm\:ss") + "',";
                                    }
                                }
                                else if (Dc.DataType == System.Type.GetType("System.Double") || Dc.DataType == System.Type.GetType("System.Single") || Dc.DataType == System.Type.GetType("System.Decimal"))
                                {
                                    // Floating-point and decimal values are written unquoted, with
                                    // a comma decimal separator turned into a dot. Example: the
                                    // text 1234,5 becomes 1234.5.
                                    string tmp = Comunes.FuncionesComunes.NNString(valor).Replace(",",".");
                                    if (string.IsNullOrEmpty(tmp))
                                    {
                                        cadena = cadena + "NULL,";
                                    }
                                    else
                                    {
                                        cadena = cadena + tmp + ",";
                                    }

                                }
                                else
                                {
                                    // Every other type, including integers and booleans, is
                                    // written as quoted text from NNString.
                                    string tmp = Comunes.FuncionesComunes.NNString(valor);
                                    if (string.IsNullOrEmpty(tmp))
                                    {
                                        cadena = cadena + "NULL,";
                                    }
                                    else
                                    {
                                        cadena = cadena + "'" + tmp.Replace("'", "''") + "',";
                                    }
                                }
                            }

                            // Removemos la última coma del registro y cerramos el parentesis
                            cadena = cadena.Substring(0, cadena.Length - 1) + ");";

                            // Example: 600 rows flush at rows 250, 500 and 600. The last flush
                            // depends on numero reaching m exactly.
                            if (contador == 250 || numero == m)
                            {
                                switch (Tabla)
                                {
                                    case "ASIENTOS":
                                        EstructuraOutput_ASIENTOS?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                    case "DETASIENTOS":
                                        EstructuraOutput_DETASIENTOS?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                    case "MOVCONTABLES":
                                        EstructuraOutput_MOVCONTABLES?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                    case "DETMOVCONTABLES":
                                        EstructuraOutput_DETMOVCONTABLES?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                    case "LOGS":
                                        EstructuraOutput_LOGS?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                    case "MOVNOCONTABLES":
                                        EstructuraOutput_MOVNOCONTABLES?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                    case "DETMOVNOCONART":
                                        EstructuraOutput_DETMOVNOCONART?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                    default:
                                        EstructuraOutput?.Invoke("Pasando " + Tabla + " " + numero.ToString() + " de " + m.ToString(), m, numero);
                                        break;
                                }

                                // The whole batch script succeeds or fails as one call, so all
                                // contador rows are added to a single counter.
                                if (EntNuevo.EjecutarQuery(cadena))
                                {
                                    correctos = correctos + contador;
                                }
                                else
                                {
                                    errores = errores + contador;
                                }

                                // Reseteo contador y cadena
                                contador = 0;
                                cadena = "";
                            }
                        }

                        // Cerrando el lector
                        reader.Close();

                        esquema.Rows.Clear();

                        // err is rebuilt here from the counters alone.
                        err = "";
                        if (errores > 0) { err += Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n"; }
                        err += "OK = " + correctos.ToString() + "   Error = " + errores.ToString();
                        if (errores > 0) { err += "\n" + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n"; }

                        switch (Tabla)
                        {
                            case "ASIENTOS":
                                EstructuraOutput_ASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "DETASIENTOS":
                                EstructuraOutput_DETASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "MOVCONTABLES":
                                EstructuraOutput_MOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "DETMOVCONTABLES":
                                EstructuraOutput_DETMOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "LOGS":
                                EstructuraOutput_LOGS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "MOVNOCONTABLES":
                                EstructuraOutput_MOVNOCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            case "DETMOVNOCONART":
                                EstructuraOutput_DETMOVNOCONART?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                            default:
                                EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + ":Pasando " + Tabla + " " + err, 0, 0);
                                break;
                        }
                        return err;
                    }
                }
                else
                {
                    // Returned when COUNT(*) is 0 or less.
                    return "La tabla no tiene registros";
                }
            }
            catch (Exception ex)
            {
                err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                err = err + ex.Message + "\n";
                err = err + Comunes.FuncionesComunes.Space(80).Replace(" ", "-") + "\n";
                return err;
            }
            // Reached only when the reader is null.
            return err;
        }
        /// <summary>
        /// Maps a source type name to destination DDL text. It uses taman for character sizes and
        /// preci and escal for DECIMAL, plus fixed overrides keyed by exact uppercase table and
        /// column names. Types it does not handle pass through unchanged. Example: DECIMAL with
        /// precision 15 and scale 2 gives DECIMAL(15,2), and TEXT stays TEXT.
        /// </summary>
        private string TypeDDLFB4(string tname_Ori, string colum_ori, string dtype, string taman, string preci, string escal)
        {
            // BINARY always becomes BINARY(1), whatever the source size.
            if (dtype == "BINARY")
            {
                return dtype + "(1)";
            }
            if (dtype == "CHAR" || dtype == "VARCHAR")
            {

                // Sizes of 3 or less become fixed CHAR, and larger sizes become VARCHAR. Example:
                // VARCHAR with size 2 gives CHAR(2), and CHAR with size 40 gives VARCHAR(40).
                if (Comunes.FuncionesComunes.NNInt32(taman.Trim()) <= 3)
                {
                    return "CHAR" + "(" + taman + ")";
                }
                else
                {
                    return "VARCHAR" + "(" + taman + ")";
                }
            }
            else if (dtype == "SMALLINT")
            {
                // The listed table and column pairs are widened from SMALLINT to INTEGER. Every
                // other SMALLINT column stays SMALLINT.
                if (tname_Ori == "ARTICULOS" && colum_ori == "STOCK" || tname_Ori == "DETSTOCKS_NROS" && colum_ori == "ACTIVO" ||
                        tname_Ori == "MOV_TRANSPORTES" && colum_ori == "ANULADO" || tname_Ori == "MOV_TRANSPORTES" && colum_ori == "ANULADO"||
                        tname_Ori == "RECIBOS" && colum_ori == "ANULADO"
                        )

                {
                    return "INTEGER";
                }
                else
                {
                    return dtype;
                }
            }
            else if (dtype == "INTEGER")
            {
                // These pairs go the other way, from INTEGER to SMALLINT. All other INTEGER
                // columns are returned unchanged.
                if (tname_Ori == "USUARIOS" && colum_ori == "ADMINISTRA" ||
                    tname_Ori == "USUARIOS" && colum_ori == "ADMINISTRA" ||
                    tname_Ori == "PROVEEDORES" && colum_ori == "IVARESPONS" ||
                    tname_Ori == "PROVEEDORES" && colum_ori == "IVARESPONS" ||
                    tname_Ori == "TTE_LOCALIDADES" && colum_ori == "IMPORTE" ||
                    tname_Ori == "LINVENTARIO" && colum_ori == "NROLINEA")
                {
                    // Lo doy vuelta con el de abajo, por eso no sigue en la cadena y esta dentro del IF
                    return "SMALLINT";
                }

                return dtype;
            }
            else if (dtype == "DECIMAL")
            {
                // These pairs get DECIMAL(4,2) whatever their source precision and scale. Example:
                // CAJAS.VERSALDOS is always created as DECIMAL(4,2).
                if (
                    tname_Ori == "CAJAS" && colum_ori == "VERSALDOS" || tname_Ori == "COMBUSTIBLES" && colum_ori == "OPERADOR" ||
                    tname_Ori == "PROVEEDORES_DESCUENTOS" && colum_ori == "DESCUENTOLISTA1" ||
                    tname_Ori == "PROVEEDORES_DESCUENTOS" && colum_ori == "DESCUENTOLISTA2" ||
                    tname_Ori == "PROVEEDORES_DESCUENTOS" && colum_ori == "DESCUENTOLISTA3" ||
                    tname_Ori == "PROVEEDORES_DESCUENTOS" && colum_ori == "PERCEPCIONLISTA" ||
                    tname_Ori == "SISTEMAOPCIONES" && colum_ori == "LINEASPRESUPUESTOS" ||
                    tname_Ori == "LINVENTARIO" && colum_ori == "DEPOSITO")
                {
                    preci = "4"; escal = "2";
                }
                return dtype + "(" + preci + "," + escal + ")";
            }

            // Any other type text is returned exactly as received, with no size or precision
            // attached.
            return dtype;
        }
    }
}
