/*
 * Copies a database from one Entorno to another by reading the source schema once as a DataSet and
 * replaying it on the destination as a fixed series of phases. Each phase selects rows from one
 * schema table, builds a statement from StringTable fragments and row values, runs it with
 * ENDes.EjecutarQuery, and reports through EstructuraOutput. Table creation also copies data,
 * unless SinDatos is set: some listed tables are copied on background tasks with their own
 * connections, and the rest are copied inline. Later phases add keys, indexes and other objects
 * that depend on those tables. ENOri.DB.CancelarHilo is checked between items to stop the run, and
 * every exception ends up in one catch that turns it into the returned string.
 */
using App;
using SylaVel;
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BE_Cuentas
{
    public partial class MigracionHelper
    {
        /// <summary>
        /// Runs the whole migration and returns a result string instead of throwing: the success
        /// value from StringTable on completion, or a StringTable prefix plus the exception message
        /// on any failure. SinDatos only skips the row-copy steps; every structure phase still
        /// runs. ENOri supplies the schema, its DB flag for cancellation and the helpers that
        /// rebuild key and index definitions, while ENDes receives every statement.
        /// </summary>
        public string MigrarBase(Entorno ENOri, Entorno ENDes, bool SinDatos = false)
        {
            try
            {
                // The DataSet holds one DataTable per kind of object, and every later phase
                // indexes into it by a StringTable name, so all phases work from this one snapshot
                // of the source.
                DataSet SchemaOriXML = ENOri.DB.GetSchemaXML();

                // A null or table-less schema is treated as fatal before anything touches the
                // destination; the throw lands in the catch below and becomes the returned error
                // string.
                if ((SchemaOriXML == null) || (SchemaOriXML.Tables.Count == 0)) throw new Exception(StringTable.꽼꿙());

                // Clears any cancel request left over from an earlier run, because every loop
                // below throws as soon as this flag is true.
                ENOri.DB.CancelarHilo = false;
                // Only the destination is connected here; the source is read through ENOri.DB,
                // which is used above without a Conectar call.
                ENDes.Conectar();

                // TI is the 1-based position of the current item, sent with each progress message
                // next to the loop's total. TP counts the background copy tasks started so far and
                // is the next free slot in Tareas.
                int TI = 0;
                int TP = 0;

                string Query = null;
                string Ret = StringTable.꾢();

                // EstructuraOutput is invoked with the null-conditional operator, so with no
                // subscriber the migration runs silently. The two integers are a total and the
                // current position; the zero pair marks lines that are not progress steps.
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾗(), 0, 0);
                TI = 0;
                // First phase: every row of this schema table becomes one statement on the
                // destination, and it runs before any table is created.
                foreach (DataRow DRTab in SchemaOriXML.Tables[StringTable.꽼꽱()].Rows)
                {
                    TI++;
                    string TName = DRTab[StringTable.꽼꽺()].ToString().ToUpper();
                    // Rows whose upper-cased name contains this StringTable marker are skipped
                    // before TI is reported, so the progress count still includes them.
                    if (TName.Contains(StringTable.꽼꾝()))
                    {
                        continue;
                    }

                    // NNString turns the DBNull values of the schema row into strings, which lets
                    // ToUpper and the DDL helper work on columns that can be missing.
                    string FType = FuncionesComunes.NNString(DRTab[StringTable.꽼꾍()]).ToUpper();

                    string FSize = FuncionesComunes.NNString(DRTab[StringTable.꽼꽯()]);

                    string Precision = FuncionesComunes.NNString(DRTab[StringTable.꽼꽩()]);
                    string Scale = FuncionesComunes.NNString(DRTab[StringTable.꽼꽧()]);

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꽥() + TName, SchemaOriXML.Tables[StringTable.꽼꽱()].Rows.Count, TI);

                    // One exact name is also skipped, after its progress line has already been
                    // sent.
                    if (TName == StringTable.꽼꿎())
                    {
                        continue;
                    }
                    else
                    {
                        // TypeDDLFB4 gets a fixed StringTable value in place of a table name, plus
                        // the type, scale, size and precision read from the row, and returns the
                        // type text placed between the two fixed fragments.
                        Query = StringTable.꽼꾅() + TName + StringTable.꽼꾴() + TypeDDLFB4(StringTable.꽼꿚(), TName, FType, Scale, FSize, Precision) + StringTable.꾉꾩();
                    }

                    // EjecutarQuery reports success as a bool and writes the destination's message
                    // into Ret by reference, and that message is what the failure line shows.
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾺() + TName + StringTable.꽼꾙(), 0, 0);
                    }
                    else
                    {
                        // A failure in this phase stops the whole migration. The later phases that
                        // only log their failures are different: they let the run go on.
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾺() + TName + StringTable.꽼꿡() + Ret, 0, 0);
                        throw new Exception(StringTable.꽼꿠());
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꿁(), 0, 0);

                // Rows of the table list are fetched with a StringTable filter and then split into
                // two passes. The listed tables go first, so their background copies start as
                // early as possible and run while the remaining tables are created and copied on
                // this thread.
                DataRow[] Rs = SchemaOriXML.Tables[StringTable.꽼꾁()].Select(StringTable.꽼꾕());
                List<DataRow> Rs2 = new List<DataRow>();
                // Tablas cuyos datos se migran en paralelo, van las primeras
                string[] TablasEnParalelo = new string[]
                {
                    StringTable.꽼꾓(), StringTable.꽼꾿(), StringTable.꽼꿊(), StringTable.꽼꿟(),
                    StringTable.꽼꾳(), StringTable.꽼꽣(), StringTable.꽼꿋()
                };
                // Within each group the original schema order is kept. A table name is matched
                // upper-cased against the listed names.
                foreach (DataRow DRT in Rs)
                {
                    string Tabla = DRT[StringTable.꽼꾥()].ToString().ToUpper();
                    if (TablasEnParalelo.Contains(Tabla))
                    {
                        Rs2.Add(DRT);
                    }
                }

                // The second pass uses the negated test, so each row of Rs lands in Rs2 exactly
                // once. That keeps Rs.Length a correct total for the progress messages of the loop
                // below.
                foreach (DataRow DRT in Rs)
                {
                    string Tabla = DRT[StringTable.꽼꾥()].ToString().ToUpper();
                    if (!TablasEnParalelo.Contains(Tabla))
                    {
                        Rs2.Add(DRT);
                    }
                }

                // TI is reset because the same counter is reused for the progress of every phase.
                TI = 0;
                // One slot for each entry of TablasEnParalelo. Slots that are never filled stay
                // null and are filtered out before waiting.
                Task<string>[] Tareas = new Task<string>[7];
                foreach (DataRow DRT in Rs2)
                {
                    // Set per table when any of its columns has a domain starting with a
                    // StringTable marker. It decides which copy routine moves the table's rows,
                    // with PasaTablaAFB4 used for such tables and PasaTablaAFB4PorBloque for the
                    // rest.
                    bool RequiereComma = false;
                    TI++;
                    string tname_Ori = DRT[StringTable.꽼꾥()].ToString().ToUpper();

                    // The progress total is Rs.Length while the loop walks Rs2; the two counts are
                    // equal because of how Rs2 was built.
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾃() + tname_Ori + StringTable.꽼꾸(), Rs.Length, TI);
                    // Cancellation is checked once per table, before its DDL is built; it throws a
                    // StringTable message that the catch returns.
                    if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }

                    List<string> Comentarios = new List<string>();
                    // The create statement is built column by column onto this header. Column
                    // comment statements are collected separately because they can only run once
                    // the table exists.
                    Query = StringTable.꽼꾰() + tname_Ori + StringTable.꽼꾞();
                    // Columns are found by filtering the column table on the current table name,
                    // wrapped in two StringTable fragments. Rows come back in whatever order
                    // Select returns, and that order becomes the column order of the created
                    // table.
                    DataRow[] Cs = SchemaOriXML.Tables[StringTable.꽼꽾()].Select(StringTable.꽼꾼() + tname_Ori + StringTable.꾉꾍());
                    foreach (DataRow DrCs in Cs)
                    {
                        string CName = DrCs[StringTable.꽼꾡()].ToString().ToUpper();
                        string RelName = DrCs[StringTable.꽼꽺()].ToString().ToUpper();
                        string FB4_Domain = FuncionesComunes.NNString(DrCs[StringTable.꽼꾇()]).ToUpper();
                        string Comentario = FuncionesComunes.NNString(DrCs[StringTable.꽼꽷()]);
                        // Only non-blank comments produce a statement. The comparison is against
                        // the same StringTable value that initialised Ret.
                        if (Comentario != StringTable.꾢()) { Comentarios.Add(SqlCommentOnColumn(tname_Ori, CName, Comentario)); }
                        // The domain test works on the upper-cased text: matching domains are
                        // replaced by one of two StringTable values, depending on a second marker,
                        // and the table is flagged for the other copy routine.
                        if (FB4_Domain.StartsWith(StringTable.꽼꽨()))
                        {
                            RequiereComma = true;
                            if (FB4_Domain.Contains(StringTable.꽼꾲())) { FB4_Domain = StringTable.꽼꾟(); }
                            else { FB4_Domain = StringTable.꽼꾻(); }
                        }
                        // Two domain values are folded into a third before type mapping, so
                        // TypeDDLFB4 sees only the folded value for those columns.
                        if ((FB4_Domain == StringTable.꽼꽢()) || (FB4_Domain == StringTable.꽼꿞())) { FB4_Domain = StringTable.꽼꽬(); }
                        string FSize = FuncionesComunes.NNString(DrCs[StringTable.꽼꽯()]);
                        string Precision = FuncionesComunes.NNString(DrCs[StringTable.꽼꽩()]);
                        string Scale = FuncionesComunes.NNString(DrCs[StringTable.꽼꾩()]);
                        string Default = ENOri.LimpiarDefaultSql(FuncionesComunes.NNString(DrCs[StringTable.꽼꽽()]).ToUpper());
                        string NotNull = FuncionesComunes.NNString(DrCs[StringTable.꽼꾜()]).ToUpper();

                        // An explicit relation name from the column row takes precedence over the
                        // domain as the type source passed to TypeDDLFB4. The default text has
                        // already been cleaned by LimpiarDefaultSql, and the NotNull flag chooses
                        // between two StringTable suffixes. Each column fragment ends with the
                        // same separator, and the line after the loop strips that separator.
                        Query = Query + StringTable.꽼꿉() + CName + StringTable.꾝() + TypeDDLFB4(tname_Ori, CName, string.IsNullOrEmpty(RelName) ? FB4_Domain : RelName, Scale, FSize, Precision) + StringTable.꾝() + Default + FuncionesComunes.IIf(NotNull == StringTable.꽼꽤(), StringTable.꾝(), StringTable.꽼꽸()).ToString() + StringTable.꽼꾑();
                    }

                    // Quitamos la ultima coma
                    Query = FuncionesComunes.Left(Query.Trim(), FuncionesComunes.Len(Query.Trim()) - 1);

                    // The closing fragment is appended only after the trailing separator has been
                    // removed.
                    Query = Query + StringTable.꽼꾮();
                    // When creation succeeds, the collected comment statements run in column
                    // order. A failing comment is logged inside two framing lines, together with
                    // the create statement and the comment statement, and the migration keeps
                    // going.
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        // Creamos los comentarios de las Columnas
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾯() + tname_Ori + StringTable.꽼꾙(), 0, 0);
                        foreach (string Q in Comentarios)
                        {
                            if (!ENDes.EjecutarQuery(Q, true, ref Ret))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + Query + StringTable.꽼꿐() + Q + StringTable.꽼꿡() + Ret, 0, 0);
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꽮() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                            }
                        }

                    }
                    else
                    {
                        // A table that cannot be created is fatal, since its primary key and data
                        // steps below would have nothing to act on.
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾯() + tname_Ori + StringTable.꽼꿡() + Query + StringTable.꽼꽮() + Ret, 0, 0);
                        throw new Exception(StringTable.꽼꿠());
                    }

                    // Ponemos la Primary Key
                    string PKName = StringTable.꾢();
                    {
                        // MakePK returns the key column text and fills PKName by reference. An
                        // empty result means the table gets no primary key statement, but its data
                        // copy below still runs.
                        string PK = ENOri.MakePK(SchemaOriXML, tname_Ori, ref PKName);
                        if (!string.IsNullOrEmpty(PK))
                        {
                            // Key names that lack the StringTable prefix are replaced by the
                            // prefix followed by the table name. For example, a source key named
                            // without that prefix on table CLIENTES becomes the prefix plus
                            // CLIENTES.
                            if (!PKName.StartsWith(StringTable.꽼꾄()))
                            {
                                PKName = StringTable.꽼꾄() + tname_Ori;
                            }
                            Query = StringTable.꽼꿅() + tname_Ori + StringTable.꽼꽹() + PKName + StringTable.꽼꾾() + PK + StringTable.꾉꾩();
                            if (ENDes.EjecutarQuery(Query, true, ref Ret))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꿆() + tname_Ori + StringTable.꽼꾙(), 0, 0);
                            }
                            else
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꿆() + tname_Ori + StringTable.꽼꿡() + Ret, 0, 0);
                                throw new Exception(StringTable.꽼꿠());
                            }
                        }

                        // Data is copied right after the table and its primary key exist, before
                        // any foreign key is created in the later phase.
                        if (!SinDatos)
                        {
                            // Migramos los datos
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꽪() + tname_Ori, 0, 0);
                            // Listed tables get a fresh pair of Firebird Entornos, built from the
                            // connection settings of ENOri and ENDes and connected here on the
                            // main thread. Each background copy therefore works on its own
                            // connections and does not share ENOri or ENDes with the inline work
                            // that continues below.
                            if (TablasEnParalelo.Contains(tname_Ori))
                            {
                                Entorno EntOrigen = new Entorno(FuncionesComunes.EMotores.Firebird) { EntornoUnico = true, Server = ENOri.Server, Base = ENOri.Base, User = ENOri.User, Pass = ENOri.Pass, Port = ENOri.Port };
                                EntOrigen.Conectar();
                                Entorno EntNuevo = new Entorno(FuncionesComunes.EMotores.Firebird) { EntornoUnico = true, Server = ENDes.Server, Base = ENDes.Base, User = ENDes.User, Pass = ENDes.Pass, Port = ENDes.Port };
                                EntNuevo.Conectar();
                                // The same RequiereComma choice of copy routine as in the inline
                                // path, now run inside Task.Run.
                                if (RequiereComma)
                                {
                                    // tname_Ori, EntOrigen and EntNuevo are declared inside the
                                    // loop body, so each lambda captures its own values and not
                                    // the ones from a later iteration.
                                    Tareas[TP] = Task.Run(() => PasaTablaAFB4(tname_Ori, EntOrigen, EntNuevo));
                                }
                                else
                                {
                                    Tareas[TP] = Task.Run(() => PasaTablaAFB4PorBloque(tname_Ori, EntOrigen, EntNuevo));
                                }
                                // continue skips the inline copy and its error check; the task's
                                // result string is checked only after Task.WaitAll below.
                                TP++;
                                continue;
                            }

                            // Tables outside the list are copied synchronously with the shared
                            // ENOri and ENDes, so the next table is not created until this copy
                            // returns.
                            if (RequiereComma)
                            {
                                // The result of a sequential copy is stored in Ret and checked
                                // below with the same error marker used for the parallel results
                                // after WaitAll.
                                Ret = PasaTablaAFB4(tname_Ori, ENOri, ENDes);
                            }
                            else
                            {
                                Ret = PasaTablaAFB4PorBloque(tname_Ori, ENOri, ENDes);
                            }
                            // A copy routine signals failure through its returned text, not
                            // through an exception: a StringTable marker inside the string means
                            // the copy failed, and the migration is stopped.
                            if (Ret.Contains(StringTable.꽼꽦()))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾶() + Ret, 0, 0);
                                throw new Exception(StringTable.꽼꿇());
                            }
                        }
                    }
                }

                // With SinDatos set no task was started, so this whole block is skipped.
                if (!SinDatos)
                {
                    // Only the slots actually filled by Task.Run are kept. If no listed table was
                    // reached, the array is empty and WaitAll returns at once.
                    Task<string>[] Lanzadas = Tareas.Where(T => T != null).ToArray();
                    // Blocks until every background copy has finished. An exception thrown inside
                    // a task comes out of WaitAll as an AggregateException and is handled by the
                    // outer catch like any other failure.
                    Task.WaitAll(Lanzadas);
                    // Results are checked in launch order; the first one carrying the error marker
                    // throws, so results after it are not logged.
                    foreach (Task<string> Tarea in Lanzadas)
                    {
                        Ret = Tarea.Result;
                        if (Ret.Contains(StringTable.꽼꽦()))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾶() + Ret, 0, 0);
                            throw new Exception(StringTable.꽼꿇());
                        }
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾠() + Ret, 0, 0);
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾽(), 0, 0);
                // Foreign keys are added only after all tables exist and all data copies have
                // completed, since a constraint needs both of its tables.
                Rs = SchemaOriXML.Tables[StringTable.꽼꾷()].Select(StringTable.꾢());
                TI = 0;
                foreach (DataRow DRT in Rs)
                {
                    TI++;
                    string tname_Ori = DRT[StringTable.꽼꾥()].ToString().ToUpper();
                    string FK_Name = DRT[StringTable.꽼꾈()].ToString();
                    string FKOption = DRT[StringTable.꽼꿓()].ToString();
                    string UpdDelOption = DRT[StringTable.꽼꾨()].ToString();
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꿖() + FK_Name + StringTable.꽼꾸(), Rs.Length, TI);
                    if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }
                    // MakeFK builds the constraint text from the schema snapshot for this table
                    // and source constraint name.
                    string FK = ENOri.MakeFK(SchemaOriXML, tname_Ori, FK_Name);
                    // A source name without the StringTable prefix is rebuilt from the prefix, the
                    // table name and text from FK: the part before the first split character, with
                    // three StringTable replacements applied and then trimmed.
                    if (!FK_Name.StartsWith(StringTable.꽼꾧()))
                    {
                        // Convert.ToChar needs a one-character string and throws a FormatException
                        // otherwise. That exception would end the migration through the catch.
                        FK_Name = StringTable.꽼꾧() + tname_Ori + StringTable.꽼꽴() + FK.Split(Convert.ToChar(StringTable.꽼꽰()))[0].Replace(StringTable.꽼꾚(), StringTable.꽼꽴()).Replace(StringTable.꽼꿘(), StringTable.꾢()).Replace(StringTable.꽼꽰(), StringTable.꾢()).Trim();
                    }

                    Query = StringTable.꽼꿅() + tname_Ori + StringTable.꽼꽹() + FK_Name + StringTable.꽼꽶() + FK + StringTable.꾝();
                    // The two option clauses are appended only when the row's value differs from
                    // the StringTable value used here, so a row holding that value keeps the
                    // destination's behaviour for the clause.
                    if (FKOption != StringTable.꽼꾵())
                    {
                        Query = Query + StringTable.꽼꾤() + FKOption;
                    }
                    if (UpdDelOption != StringTable.꽼꾵())
                    {
                        Query = Query + StringTable.꽼꿒() + UpdDelOption;
                    }
                    Query = Query + StringTable.꾉꾩();
                    // Foreign key failures are only logged, framed by two separator lines, and the
                    // loop moves on to the next constraint.
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꾖() + tname_Ori + StringTable.꾝() + FK_Name + StringTable.꽼꾙(), 0, 0);
                    }
                    else
                    {
                        // Each framing line is Space(80) with a StringTable replacement applied,
                        // giving a fixed-width separator around the failing statement.
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + Query + StringTable.꽭꿂() + tname_Ori + StringTable.꾝() + FK_Name + StringTable.꽼꿡() + Ret, 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꽮() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾉(), 0, 0);
                // DefaultView.ToTable with distinct set to true keeps one row per pair of
                // constraint name and table. A unique constraint spread over several column rows
                // is therefore created once, and MakeUK rebuilds its column list.
                DataTable TablaUK = SchemaOriXML.Tables[StringTable.꽭꽼()].DefaultView.ToTable(true, new string[] { StringTable.꽭꽭(), StringTable.꽼꾥() });
                if (TablaUK.Rows.Count > 0)
                {
                    TI = 0;
                    foreach (DataRow DRT in TablaUK.Rows)
                    {
                        TI++;
                        string UK_Name = FuncionesComunes.NNString(DRT[StringTable.꽭꽭()]);
                        string tname_Ori = FuncionesComunes.NNString(DRT[StringTable.꽼꾥()]);
                        // Tables whose name starts with this StringTable prefix are skipped
                        // entirely, and they report no progress; TI still counts them.
                        if (!tname_Ori.StartsWith(StringTable.꽭꾢()))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽲() + UK_Name + StringTable.꽼꾸(), TablaUK.Rows.Count, TI);
                            if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }

                            // MakeUK may rewrite UK_Name by reference, and the statement uses the
                            // name after that call.
                            string UK = ENOri.MakeUK(SchemaOriXML, tname_Ori, ref UK_Name);
                            Query = StringTable.꽼꿅() + tname_Ori + StringTable.꽼꽹() + UK_Name + StringTable.꽭꾊() + UK + StringTable.꾉꾩();
                            if (ENDes.EjecutarQuery(Query, true, ref Ret))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿏() + tname_Ori + StringTable.꾝() + UK_Name + StringTable.꽼꾙(), 0, 0);
                            }
                            else
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿏() + tname_Ori + StringTable.꾝() + UK_Name + StringTable.꽼꿡() + Ret, 0, 0);
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꽮() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                            }
                        }
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾔(), 0, 0);
                Rs = SchemaOriXML.Tables[StringTable.꽭꽫()].Select(StringTable.꾢());
                TI = 0;
                foreach (DataRow DRT in Rs)
                {
                    TI++;
                    string index_name = DRT[StringTable.꽭꾒()].ToString();
                    string tname_Ori = DRT[StringTable.꽼꾥()].ToString();
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽻() + index_name + StringTable.꽼꾸(), Rs.Length, TI);
                    // Only index names starting with this prefix are recreated. Every other row
                    // only produces a progress line, and cancellation is not checked for those
                    // rows.
                    if (index_name.StartsWith(StringTable.꽭꾋()))
                    {
                        if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }

                        // MakeIDX returns the column text, appended directly after the table name,
                        // and may also rename the index by reference.
                        string IndexColumns = ENOri.MakeIDX(SchemaOriXML, tname_Ori, ref index_name);
                        Query = StringTable.꽭꿑() + index_name + StringTable.꽭꾆() + tname_Ori + IndexColumns + StringTable.꽭꿔();

                        if (ENDes.EjecutarQuery(Query, true, ref Ret))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾹() + tname_Ori + StringTable.꾝() + index_name + StringTable.꽼꾙(), 0, 0);
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾹() + tname_Ori + StringTable.꾝() + index_name + StringTable.꽼꿡() + Ret, 0, 0);
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽼꽮() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        }
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿃(), 0, 0);
                // Each selected name produces two statements: the second one embeds the literal 0
                // between two StringTable fragments. Both are run even if the first fails, and
                // failures of either are only logged.
                Rs = SchemaOriXML.Tables[StringTable.꽭꽳()].Select(StringTable.꽭꿄());
                TI = 0;
                foreach (DataRow DRT in Rs)
                {
                    TI++;
                    string Nombre = DRT[StringTable.꽭꾐()].ToString();
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾀() + Nombre + StringTable.꽼꾸(), Rs.Length, TI);
                    if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿀() + Nombre + StringTable.꽼꾸(), 0, 0);

                    // The name is upper-cased inside the statement, while the progress and log
                    // lines use it as it came from the schema.
                    Query = StringTable.꽭꿈() + Nombre.ToUpper() + StringTable.꽭꾘();
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾏() + Nombre + StringTable.꽼꾙(), 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿍() + Nombre + StringTable.꽼꿡() + Ret, 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                    }

                    // The integer 0 is concatenated as text, so the statement contains the
                    // character 0 at that point.
                    Query = StringTable.꽭꾂() + Nombre.ToUpper() + StringTable.꽭꿜() + 0 + StringTable.꽭꾘();
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾏() + Nombre + StringTable.꽼꾙(), 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿍() + Nombre + StringTable.꽼꿡() + Ret, 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                    }
                }

                // Sentencias fijas: consulta, mensaje de exito, mensaje de error
                string[][] Fijas = new string[][]
                {
                    new string[] { StringTable.꽭꾭(), StringTable.꽭꿛(), StringTable.꽭꾦() },
                    new string[] { StringTable.꽭꾣(), StringTable.꽭꾪(), StringTable.꽭꿗() },
                    new string[] { StringTable.꽭꿌(), StringTable.꽭꽿(), StringTable.꽭꾌() },
                    new string[] { StringTable.꽭꿕(), StringTable.꽭꽵(), StringTable.꽭꾱() },
                    new string[] { StringTable.꽭꾫(), StringTable.꽭꿙(), StringTable.꽭꾗() }
                };
                // Each entry holds a statement, a success message and an error message, used by
                // index 0, 1 and 2. Unlike the phases around it, a failure here throws with the
                // statement text appended, and the migration stops.
                foreach (string[] Fija in Fijas)
                {
                    Query = Fija[0];
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + Fija[1], 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + Fija[2] + Ret, 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        // The statement is added to the exception message, so the string returned
                        // from the catch shows which fixed statement failed.
                        throw new Exception(StringTable.꽭꿝() + Query);
                    }
                }

                int Intentos;
                bool Reintentar;

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽱(), 0, 0);
                // The rows of this phase can depend on one another. A failure whose message
                // contains a StringTable marker triggers another pass, and all three passes
                // together stay within three attempts.
                Rs = SchemaOriXML.Tables[StringTable.꽭꽺()].Select(StringTable.꽭꾝());
                Reintentar = false;
                Intentos = 0;
                // Each pass walks every row of Rs again, not only the failed ones. For example, if
                // a row fails with the marker on pass 1, Reintentar makes pass 2 run all rows. On
                // pass 3, Intentos is 3, so the marker no longer sets Reintentar, the failure is
                // logged, and the loop ends.
                do
                {
                    Intentos++;
                    Reintentar = false;
                    TI = 0;
                    // Reintentar is cleared at the start of each pass, so another pass happens
                    // only if this pass hit the retryable marker.
                    foreach (DataRow DRT in Rs)
                    {
                        TI++;
                        string TN = DRT[StringTable.꽭꾍()].ToString();
                        string TN_CU = FuncionesComunes.NNString(DRT[StringTable.꽭꽯()]);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽩() + TN + StringTable.꽼꾸(), Rs.Length, TI);
                        if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }
                        // The statement is a header, a comma-separated column list taken from a
                        // second schema table filtered on TN, and the stored body text TN_CU.
                        Query = StringTable.꽭꽧() + TN + StringTable.꽭꽥();

                        DataRow[] Cs2 = SchemaOriXML.Tables[StringTable.꽭꿎()].Select(StringTable.꽭꾅() + TN + StringTable.꾉꾍());
                        foreach (DataRow drc in Cs2)
                        {
                            string fn = FuncionesComunes.NNString(drc[StringTable.꽼꾡()]).ToUpper();

                            Query = Query + fn + StringTable.꽼꾑();
                        }

                        Query = FuncionesComunes.Left(Query.Trim(), FuncionesComunes.Len(Query.Trim()) - 1);
                        // The stored text is appended as it is, with no cleaning.
                        Query = Query + StringTable.꽭꾴() + TN_CU;

                        // The terminator is added only when the text does not already end with
                        // one, so a stored body that ends with it is not terminated twice.
                        if (!Query.Trim().EndsWith(StringTable.꾉꾩())) { Query = Query + StringTable.꾉꾩(); }
                        Query = Query + StringTable.꽼꽮();
                        if (ENDes.EjecutarQuery(Query, true, ref Ret))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿚() + TN + StringTable.꽼꾙(), 0, 0);
                        }
                        else
                        {
                            // A non-retryable failure, or any failure on the third pass, is logged
                            // and the loop moves on; nothing in this phase throws except
                            // cancellation.
                            if ((Ret.Contains(StringTable.꽭꾺())) && (Intentos < 3))
                            {
                                Reintentar = true;
                            }
                            else
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿚() + TN + StringTable.꽼꿡() + Ret, 0, 0);
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                            }
                        }
                    }
                } while (Reintentar && (Intentos < 3));

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾙(), 0, 0);
                Rs = SchemaOriXML.Tables[StringTable.꽭꿡()].Select(StringTable.꽭꿠());
                Intentos = 0;
                do
                {
                    Intentos++;
                    Reintentar = false;
                    TI = 0;
                    foreach (DataRow DRT in Rs)
                    {
                        TI++;
                        string TN = DRT[StringTable.꽭꿁()].ToString();
                        string TN_CU = FuncionesComunes.NNString(DRT[StringTable.꽭꾁()]);
                        // Quitamos el caracter separador final
                        if (TN_CU.Trim().EndsWith(StringTable.꾉꾩()))
                        {
                            // A trailing terminator is stripped from the stored body because the
                            // statement appends its own terminator at the end.
                            TN_CU = FuncionesComunes.Left(TN_CU.Trim(), FuncionesComunes.Len(TN_CU.Trim()) - 1);
                        }
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾕() + TN + StringTable.꽼꾸(), Rs.Length, TI);
                        if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }
                        Query = StringTable.꽭꾥() + TN + StringTable.꽭꾿();

                        // The second Select argument is a sort expression, so parameters are added
                        // in the order it gives. Two different filter suffixes split the rows into
                        // two groups, and each group gets its own parenthesised list.
                        DataRow[] Cs2 = SchemaOriXML.Tables[StringTable.꽭꿊()].Select(StringTable.꽭꿟() + TN + StringTable.꽭꿋(), StringTable.꽼꾬());
                        // The input group is added only when it has rows, so an object without
                        // such parameters gets no list at all.
                        if (Cs2.Count() > 0)
                        {
                            Query = Query + StringTable.꽭꽥();

                            foreach (DataRow drc in Cs2)
                            {
                                string fn = FuncionesComunes.NNString(drc[StringTable.꽭꾓()]).ToUpper();
                                string Fld_DType = FuncionesComunes.NNString(drc[StringTable.꽭꾳()]).ToUpper();
                                string FType = FuncionesComunes.NNString(drc[StringTable.꽼꽯()]);
                                string Precision = FuncionesComunes.NNString(drc[StringTable.꽼꽩()]);
                                string Scale = FuncionesComunes.NNString(drc[StringTable.꽭꽣()]);
                                string Default = FuncionesComunes.NNString(drc[StringTable.꽭꾃()]);
                                // The Default text chooses how each column is written. A default
                                // starting with the StringTable marker is used in place of a type,
                                // and an empty default gets its type from TypeDDL. Three known
                                // types get a fixed fragment before the default, and a type
                                // containing a marker gets its Scale text. A non-empty default of
                                // any other type matches no branch, and that column is left out of
                                // the list.
                                if (Default.StartsWith(StringTable.꽭꾸()))
                                {
                                    Query = Query + fn + StringTable.꾝() + Default + StringTable.꽼꾑();
                                }
                                else if (Default == StringTable.꾢())
                                {
                                    Query = Query + fn + StringTable.꾝() + ENOri.TypeDDL(Fld_DType, Scale, FType, Precision) + StringTable.꾝() + Default + StringTable.꽼꾑();
                                }
                                else if ((Default != StringTable.꾢()) && (Fld_DType == StringTable.꽭꾛()))
                                {
                                    Query = Query + fn + StringTable.꽭꾰() + Default + StringTable.꽼꾑();
                                }
                                else if ((Default != StringTable.꾢()) && (Fld_DType == StringTable.꽭꾞()))
                                {
                                    Query = Query + fn + StringTable.꽭꽾() + Default + StringTable.꽼꾑();
                                }
                                else if ((Default != StringTable.꾢()) && (Fld_DType == StringTable.꽼꽬()))
                                {
                                    Query = Query + fn + StringTable.꽭꾼() + Default + StringTable.꽼꾑();
                                }
                                else if ((Default != StringTable.꾢()) && (Fld_DType.Contains(StringTable.꽭꾡())))
                                {
                                    // Here Scale is inserted as text between the fragment and the
                                    // default, with no TypeDDL call.
                                    Query = Query + fn + StringTable.꽭꾇() + Scale + StringTable.꾝() + Default + StringTable.꽼꾑();
                                }
                            }

                            // Removes the separator left by the last column before the list is
                            // closed. This happens only when the group had rows.
                            Query = FuncionesComunes.Left(Query.Trim(), FuncionesComunes.Len(Query.Trim()) - 1);

                            Query = Query + StringTable.꽭꽷();
                        }

                        // Same column table and sort order, with the other filter suffix. Columns
                        // of this group always get their type from TypeDDL and carry no default.
                        Cs2 = SchemaOriXML.Tables[StringTable.꽭꿊()].Select(StringTable.꽭꿟() + TN + StringTable.꽭꽨(), StringTable.꽼꾬());
                        if (Cs2.Count() > 0)
                        {
                            Query = Query + StringTable.꽭꾲();

                            foreach (DataRow drc in Cs2)
                            {
                                string fn = FuncionesComunes.NNString(drc[StringTable.꽭꾓()]).ToUpper();
                                string Fld_DType = FuncionesComunes.NNString(drc[StringTable.꽭꾳()]).ToUpper();
                                string FType = FuncionesComunes.NNString(drc[StringTable.꽼꽯()]);
                                string Precision = FuncionesComunes.NNString(drc[StringTable.꽼꽩()]);
                                string Scale = FuncionesComunes.NNString(drc[StringTable.꽭꽣()]);
                                Query = Query + fn + StringTable.꾝() + ENOri.TypeDDL(Fld_DType, Scale, FType, Precision) + StringTable.꽼꾑();
                            }

                            Query = FuncionesComunes.Left(Query.Trim(), FuncionesComunes.Len(Query.Trim()) - 1);

                            Query = Query + StringTable.꽭꽷();
                        }

                        // The body is joined after both column groups, followed by a single
                        // terminator.
                        Query = Query + StringTable.꽭꾟() + TN_CU + StringTable.꾉꾩();

                        if (ENDes.EjecutarQuery(Query, true, ref Ret))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾻() + TN + StringTable.꽼꾙(), 0, 0);
                        }
                        else
                        {
                            // Two StringTable markers make a failure retryable in this phase.
                            // continue skips the failure log and goes on to the next row, so the
                            // rest of the pass still runs and the next pass repeats all rows.
                            if ((Ret.Contains(StringTable.꽭꽢())) || (Ret.Contains(StringTable.꽭꾺())))
                            {
                                if (Intentos < 3)
                                {
                                    // When Intentos has reached 3, the code falls through to the
                                    // logging below, and the do-while condition then ends the
                                    // loop.
                                    Reintentar = true; continue;
                                }
                            }

                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾻() + TN + StringTable.꽼꿡() + Ret, 0, 0);
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        }
                    }
                } while (Reintentar && (Intentos < 3));

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꿞(), 0, 0);
                // Every row of this schema table is used, with no Select filter. Each row becomes
                // one statement with the upper-cased name and the stored value placed between
                // StringTable fragments.
                DataTable TablaValores = SchemaOriXML.Tables[StringTable.꽭꽬()];
                TI = 0;
                foreach (DataRow DRT in TablaValores.Rows)
                {
                    TI++;
                    string Nombre = DRT[StringTable.꽭꾩()].ToString();
                    string Valor = DRT[StringTable.꽭꽽()].ToString();
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾜() + Nombre + StringTable.꽼꾸(), TablaValores.Rows.Count, TI);
                    if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }

                    // Valor is concatenated as it is, so whatever text the source holds, including
                    // any quoting, goes straight into the statement.
                    Query = StringTable.꽭꾬() + Nombre.ToUpper() + StringTable.꽭꿉() + Valor + StringTable.꽭꽤();
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽸() + Nombre + StringTable.꽼꾙(), 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽸() + Nombre + StringTable.꽼꿡() + Ret, 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾑(), 0, 0);
                // Objects of this phase are created last, after all tables, keys and the objects
                // of the earlier phases exist. Each statement names its table and carries its
                // state, type, order and body.
                Rs = SchemaOriXML.Tables[StringTable.꽭꾮()].Select(StringTable.꽭꾯());
                TI = 0;
                foreach (DataRow DRT in Rs)
                {
                    TI++;
                    string Nombre = DRT[StringTable.꽭꾎()].ToString();
                    string Tabla = DRT[StringTable.꽼꾥()].ToString();
                    string Orden = DRT[StringTable.꽭꽮()].ToString();
                    string Tipo = DRT[StringTable.꽭꿐()].ToString();
                    string Estado = DRT[StringTable.꽭꾄()].ToString();
                    string Cuerpo = FuncionesComunes.NNString(DRT[StringTable.꽭꾁()]);
                    // The body's trailing terminator is stripped because the statement closes with
                    // its own fragment.
                    if (Cuerpo.Trim().EndsWith(StringTable.꾉꾩()))
                    {
                        Cuerpo = FuncionesComunes.Left(Cuerpo.Trim(), FuncionesComunes.Len(Cuerpo.Trim()) - 1);
                    }
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾾() + Nombre + StringTable.꽼꾸(), Rs.Length, TI);
                    if (ENOri.DB.CancelarHilo) { throw new Exception(StringTable.꽼꾛()); }

                    Query = StringTable.꽭꿆() + Nombre + StringTable.꽭꽪() + Tabla + StringTable.꽼꽮();
                    // Only one exact Estado value selects the first fragment; any other value,
                    // including an empty one, selects the second.
                    if (Estado == StringTable.꽭꽦())
                    {
                        Query = Query + StringTable.꽭꾶();
                    }
                    else
                    {
                        Query = Query + StringTable.꽭꿇();
                    }

                    // Each of the six known Tipo values maps to its own fragment. An unknown Tipo
                    // appends nothing, and the statement is still sent without that part.
                    if (Tipo == StringTable.꾉꽼()) { Query = Query + StringTable.꽭꾨(); }
                    else if (Tipo == StringTable.꽭꾠()) { Query = Query + StringTable.꽭꿖(); }
                    else if (Tipo == StringTable.꽭꾽()) { Query = Query + StringTable.꽭꾧(); }
                    else if (Tipo == StringTable.꽭꾷()) { Query = Query + StringTable.꽭꽴(); }
                    else if (Tipo == StringTable.꽭꾈()) { Query = Query + StringTable.꽭꽰(); }
                    else if (Tipo == StringTable.꽭꿓()) { Query = Query + StringTable.꽭꾚(); }

                    // Orden is inserted as it came from the schema, after the type fragment and
                    // before the body.
                    Query = Query + StringTable.꽭꿘() + Orden + StringTable.꽼꽮();
                    Query = Query + StringTable.꽭꾿() + Cuerpo + StringTable.꽭꾘();
                    if (ENDes.EjecutarQuery(Query, true, ref Ret))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽶() + Nombre + StringTable.꽼꾙(), 0, 0);
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꽶() + Nombre + StringTable.꽼꿡() + Ret, 0, 0);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + FuncionesComunes.Space(80).Replace(StringTable.꾝(), StringTable.꽼꾎()) + StringTable.꽼꽮(), 0, 0);
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾵(), 0, 0);
                // Reached only when no phase threw; items that failed in the log-only phases are
                // still counted as a successful run here.
                return StringTable.꽻();
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation and a missing schema, is reported once
                // through EstructuraOutput and then returned with a StringTable prefix, so callers
                // get a string back and no exception.
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꽭꾤() + ex.Message, 0, 0);
                return StringTable.꽭꿒() + ex.Message;
            }
            finally
            {
                // The cancel flag is cleared on both the success and the failure path. That way, a
                // cancellation that ended this run does not stop the next run at its first check.
                ENOri.DB.CancelarHilo = false;
            }
        }
    }
}
