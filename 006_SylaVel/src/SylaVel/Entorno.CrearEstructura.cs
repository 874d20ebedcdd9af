/*
 * Compares a reference schema read by DB.GetSchemaXML with a target Firebird database and builds
 * upgrade statements. Each statement goes as a string to EstructuraScript, and progress text goes
 * to EstructuraOutput. CrearEstructura reads both schemas into DataSets and closes the target
 * connection. After that it works only on memory, in a fixed order: domains, table columns and
 * primary keys, foreign keys, unique keys, indexes, procedures, views, functions, tables listed in
 * MNTO_FECHAS_PR, and triggers. Because of this order, a key on a new table is emitted after that
 * table's CREATE TABLE. DB.CancelarHilo is polled between items, and per-run fields are reset at
 * the start.
 */
using System;
using Comunes;
using BE_Queries;

using System.Data;
using SqlKata.Compilers;
using UtilData;
using System.Collections.Generic;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace SylaVel
{
    public partial class Entorno : IDisposable
    {
        /// <summary>
        /// Compares the reference schema read by DB.GetSchemaXML with the target database and emits
        /// upgrade DDL through EstructuraScript, reporting progress through EstructuraOutput. It
        /// returns "SUCCESS" or "Error: " plus the message and never throws to the caller. A user
        /// stop is raised as an exception inside the body, so it ends the same way as any other
        /// error.
        /// </summary>
        public string CrearEstructura(string bServer, string bBase, string bUser, string bPass, string sChar = "ISO8859_1", int nPort = 3050)
        {
            // The outer try exists only for its finally block. The inner catch turns any exception
            // into the returned text, and the finally then runs on both the success path and the
            // error path.
            try
            {
                // These three locals are declared outside the inner try, but they are assigned and
                // read only inside it.
                DataSet dtGetSchemaSrc;
                string connStringDst;
                DataSet dtGetSchemaDst;

                try
                {
                    // The cancel flag and the per-run sets are reset at the start, so a stop or
                    // leftover state from an earlier run does not carry over. The finally block
                    // clears the flag again.
                    DB.CancelarHilo = false;
                    // Both sets ignore case when comparing, so names from the two schemas match
                    // whatever casing the catalog returns.
                    _fksSoltadasEnAnalisis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The dropped-key set receives entries in the form "TABLE|NAME" when a changed
                    // primary key forces the foreign keys that point at it to be dropped. Both
                    // sets start empty on each call.
                    _tablasVaciasAnalisis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The field is emptied before the new target string is known. If reading the
                    // source schema fails, no string from an earlier call remains in it.
                    _csDestinoAnalisis = "";

                    dtGetSchemaSrc = null;

                    // EstructuraOutput receives the message, a total and a current position. Calls
                    // that are not tied to one item of a list pass 0 for both numbers.
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Reading XML scheme structure", 0, 0);
                    // Every section below looks up a named table in this DataSet without first
                    // checking that it exists. DataTableCollection returns null for an unknown
                    // name, so a schema with no INDICE table, for example, ends the run through
                    // the catch with the resulting error message.
                    dtGetSchemaSrc = DB.GetSchemaXML();
                    if (dtGetSchemaSrc == null || dtGetSchemaSrc.Tables.Count == 0)
                        throw new Exception("Origin SchemaXML Empty.");

                    // Cancellation is noticed only at these explicit checks. A long call, such as
                    // reading a schema, runs to its end before a stop takes effect.
                    if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");

                    // Port and character set come from the optional parameters: 3050 and ISO8859_1
                    // unless the caller passes others.
                    connStringDst = DB.GetConnectionString(bServer, bBase, bUser, bPass, nPort, sChar, false);
                    // The target connection string is kept in a field for helpers that run later
                    // in the analysis.
                    _csDestinoAnalisis = connStringDst;

                    // DB.CrearBase runs before the connection is opened, because the target may
                    // not exist yet.
                    DB.CrearBase(connStringDst);

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Opening destination connection: host " + bServer + " base: " + bBase, 0, 0);
                    // DB.GetSchema and DB.Query below take no connection string, so they work
                    // through the connection opened here. This is why the open has to come first.
                    DB.AbrirConexion(connStringDst);

                    dtGetSchemaDst = DB.GetSchema();

                    if (dtGetSchemaDst == null || dtGetSchemaDst.Tables.Count == 0)
                        throw new Exception("Destination Dataset Empty.");

                    // MNTO_FECHAS_PR is read straight from the target and added to its schema set.
                    // The table-creation step near the end looks it up there by name.
                    DataTable dtMntoFechasPr = new DataTable();
                    // The whole table is loaded into a new DataTable that is not yet in the
                    // DataSet. Naming it afterwards is what lets later lookups by name find it.
                    DB.Query("SELECT * FROM MNTO_FECHAS_PR", dtMntoFechasPr);
                    dtMntoFechasPr.TableName = "MNTO_FECHAS_PR";
                    // Tables.Add throws if the target DataSet already holds a table with this
                    // name, and that would end the run through the catch.
                    dtGetSchemaDst.Tables.Add(dtMntoFechasPr);

                    // The connection is closed once the target schema is in memory. Everything
                    // after this point compares DataSets and produces script text only.
                    DB.CerrarConexion();

                    if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");

                    // dr, nTable, sScript and sw are shared by all the sections below. Each
                    // section sets nTable back to 0 before it counts its own items.
                    DataRow[] dr = null;
                    int nTable = 0;
                    string sScript = "";
                    bool sw = false;

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Analyzing TABLES tabla structure:", 0, 0);

                    nTable = 0;
                    sw = false;
                    // Source rows carry the name in NOMBRE_CAMPO, while target rows are searched
                    // through their TABLA column. The two DataSets must therefore offer these two
                    // different columns.
                    foreach (DataRow r in dtGetSchemaSrc.Tables["TABLA"].Rows)
                    {
                        // nTable also counts RDB$ rows, so the position sent to EstructuraOutput
                        // can skip numbers where system names were passed over.
                        nTable = nTable + 1;
                        string sTabla = r["NOMBRE_CAMPO"].ToString().ToUpper();
                        // Names containing RDB$ are system objects and are skipped.
                        if (!sTabla.Contains("RDB$"))
                        {
                            string sTipo = FuncionesComunes.NNString(r["TIPO"]).ToUpper();
                            string sCharSet = FuncionesComunes.NNString(r["CHARSET"]);
                            string sPrecision = FuncionesComunes.NNString(r["PRECISION"]);
                            string sEscala = FuncionesComunes.NNString(r["ESCALA"]);

                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Table Structure: " + sTabla, dtGetSchemaSrc.Tables["TABLA"].Rows.Count, nTable);

                            // The name is placed inside Select filter strings without escaping, so
                            // a quote character in a name would break the filter expression.
                            dr = dtGetSchemaDst.Tables["TABLA"].Select("TABLA='" + sTabla + "'");
                            // Only the first matching target row is compared. Any further rows
                            // with the same name are ignored.
                            if (dr.Length > 0)
                            {
                                // Type, charset, precision and scale are compared as strings. A
                                // null on either side becomes an empty string through NNString.
                                if (sTipo != FuncionesComunes.NNString(dr[0]["TIPO"]).ToUpper() || sCharSet != FuncionesComunes.NNString(dr[0]["CHARSET"]) || sPrecision != FuncionesComunes.NNString(dr[0]["PRECISION"]) || sEscala != FuncionesComunes.NNString(dr[0]["ESCALA"]))
                                {
                                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Definition of the field " + sTabla + " " + sCharSet + " " + sPrecision, 0, 0);
                                    // TypeDDL takes the type first, then scale, charset and
                                    // precision. Every TypeDDL call in this method uses that same
                                    // argument order.
                                    EstructuraScript?.Invoke("COMMIT; ALTER DOMAIN " + sTabla + " TYPE " + TypeDDL(sTipo, sEscala, sCharSet, sPrecision) + ";");
                                    // sw is never set to true anywhere, so the inconsistency
                                    // exception after this loop never fires.
                                    sw = false;
                                }
                            }
                            else
                            {
                                // Reached for every source name that has no target row of the same
                                // name. The progress text says TABLE, while the statement emitted
                                // below is CREATE DOMAIN.
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "TABLE DOES NOT EXIST, CREATING IT: " + sTabla, 0, 0);
                                // A missing item of this kind is a domain, created with CREATE DOMAIN
                                // ... AS its type.
                                EstructuraScript?.Invoke("COMMIT; CREATE DOMAIN " + sTabla + " AS " + TypeDDL(sTipo, sEscala, sCharSet, sPrecision) + ";");
                            }
                        }
                    }

                    if (sw) throw new Exception("Inconsistency in TABLES, unable to continue.");

                    //CAMPOS TABLA
                    sw = false;
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Analyzing FIELDS from tables:", 0, 0);

                    // An empty filter makes Select return every row of CAMPOS_TABLA as an array.
                    // The array's length is the total reported as progress.
                    dr = dtGetSchemaSrc.Tables["CAMPOS_TABLA"].Select("");
                    nTable = 0;
                    foreach (DataRow r in dr)
                    {
                        nTable = nTable + 1;
                        string sTabla = r["NOMBRE_TABLA"].ToString().ToUpper();
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking table: " + sTabla + " ...", dr.Length, nTable);

                        if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");

                        // Despite its name, this array holds target rows. Any match means the
                        // table exists there, so its columns are compared one by one instead of
                        // the table being created.
                        DataRow[] rowsCamposOrg = dtGetSchemaDst.Tables["CAMPOS_TABLA"].Select("NOMBRE_TABLA='" + sTabla + "'");
                        string sCreTab;
                        string sPk;
                        string sPkOrg;
                        if (rowsCamposOrg.Length > 0)
                        {
                            // Columns are paired by alias, which is the name the column has in the
                            // table. NOMBRE_CAMPO is then compared as part of the column
                            // definition, so a different NOMBRE_CAMPO counts as a change.
                            foreach (DataRow r1 in dtGetSchemaSrc.Tables["ALIAS_CAMPOS_TABLA"].Select("NOMBRE_TABLA='" + sTabla + "'"))
                            {
                                string sAlias = r1["NOMBRE_ALIAS"].ToString().ToUpper();
                                string sCampo = r1["NOMBRE_CAMPO"].ToString().ToUpper();
                                string sType = FuncionesComunes.NNString(r1["NOMBRE_TIPO"]).ToUpper();
                                string sCharSet = FuncionesComunes.NNString(r1["CHARSET"]);
                                string sPrecision = FuncionesComunes.NNString(r1["PRECISION"]);
                                // Read as an integer here so the target value can be compared by
                                // size. The create-table branch reads the same column as text
                                // instead.
                                int nPrecscale = FuncionesComunes.NNInt32(r1["PRECISIONSCALE"]);
                                // The default text is upper-cased before LimpiarDefaultSql sees
                                // it, so letters inside a quoted literal are upper-cased too. For
                                // example, DEFAULT 'abc' arrives as DEFAULT 'ABC'.
                                string sDefault = LimpiarDefaultSql(FuncionesComunes.NNString(r1["VALOR_DEF"]).ToUpper());
                                string sConstraint = FuncionesComunes.NNString(r1["TIPO_CONSTRAINT"]).ToUpper();

                                // Matching on both table and alias keeps a column with the same
                                // alias in another table from being taken as a match.
                                DataRow[] rowCamposDest = dtGetSchemaDst.Tables["ALIAS_CAMPOS_TABLA"].Select("NOMBRE_TABLA='" + sTabla + "' and NOMBRE_ALIAS ='" + sAlias + "'");
                                // The ALTER path runs only when exactly one target column matches.
                                // Zero matches, or a duplicate, falls through to ADD.
                                if (rowCamposDest.Length == 1)
                                {
                                    // Charset and length differences count only for VARCHAR. A
                                    // larger scale in the source also triggers a change, but a
                                    // smaller one does not.
                                    if ((sType != rowCamposDest[0]["NOMBRE_TIPO"].ToString().ToUpper()) || (sCampo != rowCamposDest[0]["NOMBRE_CAMPO"].ToString().ToUpper()) || (sCharSet != rowCamposDest[0]["CHARSET"].ToString() && sType == "VARCHAR") || (sPrecision != rowCamposDest[0]["PRECISION"].ToString() && sType == "VARCHAR") || (nPrecscale > FuncionesComunes.NNInt32(rowCamposDest[0]["PRECISIONSCALE"])))
                                    {
                                        // When NOMBRE_CAMPO is empty, the raw type name is used
                                        // instead. For example, a column with no domain but type
                                        // INTEGER gives "INTEGER".
                                        string sTipoDdl = TypeDDL(string.IsNullOrEmpty(sCampo) ? sType : sCampo, nPrecscale.ToString(), sCharSet, sPrecision);
                                        // Worked case: a VARCHAR column with PRECISION 40 in the
                                        // source and 30 in the target differs, so this call is
                                        // reached. PRECISIONSCALE 2 in the source against 4 in the
                                        // target does not reach it, because only a larger source
                                        // value counts. The helper receives both whole schemas,
                                        // plus the table, the alias and the new type text.
                                        EmitirAlterTipoColumna(dtGetSchemaSrc, dtGetSchemaDst, sTabla, sAlias, sTipoDdl);
                                    }
                                }
                                else
                                {
                                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Creating field: " + sAlias + " in table " + sTabla + " ...", 0, 0);
                                    // A constraint type of "NULL" leaves the column nullable. Any
                                    // other value, including empty, adds NOT NULL.
                                    sScript = "commit; ALTER TABLE " + sTabla + " ADD " + sAlias + " " + TypeDDL(string.IsNullOrEmpty(sCampo) ? sType : sCampo, nPrecscale.ToString(), sCharSet, sPrecision) + " " + sDefault + (sConstraint == "NULL" ? " " : " NOT NULL") + ";";
                                    // Example: alias X with type text T, an empty default and an
                                    // empty constraint type gives "commit; ALTER TABLE TAB ADD X T
                                    // NOT NULL;". The two spaces are where the default would go.
                                    EstructuraScript?.Invoke(sScript);
                                }
                            }
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Create table " + sTabla + " ...", 0, 0);
                            // The statement is built in memory for the whole table. It is emitted
                            // once, after every source column has been added.
                            sCreTab = "create table " + sTabla + "(";

                            // Source columns come in the order Select returns the
                            // ALIAS_CAMPOS_TABLA rows, and that becomes the column order of the
                            // new table.
                            foreach (DataRow r1 in dtGetSchemaSrc.Tables["ALIAS_CAMPOS_TABLA"].Select("NOMBRE_TABLA='" + sTabla + "'"))
                            {
                                string sAlias = r1["NOMBRE_ALIAS"].ToString().ToUpper();
                                string sCampo = r1["NOMBRE_CAMPO"].ToString().ToUpper();
                                string sType = FuncionesComunes.NNString(r1["NOMBRE_TIPO"]).ToUpper();
                                string sCharSet = FuncionesComunes.NNString(r1["CHARSET"]);
                                string sPrecision = FuncionesComunes.NNString(r1["PRECISION"]);
                                // Kept as text and passed straight to TypeDDL. The alter branch
                                // above converts the same column to an integer first.
                                string sPrecScale = FuncionesComunes.NNString(r1["PRECISIONSCALE"]);
                                string sDefault = LimpiarDefaultSql(FuncionesComunes.NNString(r1["VALOR_DEF"]).ToUpper());
                                string sConstraint = FuncionesComunes.NNString(r1["TIPO_CONSTRAINT"]).ToUpper();

                                // Each column starts on a new line and ends with a comma. The
                                // default and NOT NULL follow the type, as in the ADD statement
                                // above.
                                sCreTab = sCreTab + "\r\n" + sAlias + " " + TypeDDL(string.IsNullOrEmpty(sCampo) ? sType : sCampo, sPrecScale, sCharSet, sPrecision) + " " + sDefault + (sConstraint == "NULL" ? " " : " NOT NULL") + ",";
                            }
                            // The trailing comma is removed after trimming. For example,
                            // "...,\r\nB INTEGER ," trims to "...B INTEGER ," and loses its last
                            // character.
                            sCreTab = FuncionesComunes.Left(sCreTab.Trim(), FuncionesComunes.Len(sCreTab.Trim()) - 1);
                            // When there are no column rows, the cut removes the "(" instead, and
                            // the result is "create table TAB);".
                            sCreTab = sCreTab + ");";
                            EstructuraScript?.Invoke(sCreTab);  // tabla nueva
                        }

                        // Both key names start empty and are filled through ref by MakePK. They
                        // are used as the constraint names in the statements below.
                        sPkOrg = "";
                        // This runs for existing and new tables alike. The two key texts are
                        // compared as plain strings, so an unchanged key matches only if MakePK
                        // builds identical text from both schemas.
                        sPk = MakePK(dtGetSchemaSrc, sTabla, ref sPkOrg);
                        string sPkDstNombre = "";
                        string sPkDst = MakePK(dtGetSchemaDst, sTabla, ref sPkDstNombre);

                        // A table with no key in the target gets the source key added under the
                        // source name.
                        if (string.IsNullOrEmpty(sPkDst) && !string.IsNullOrEmpty(sPk))
                        {
                            // When MakePK finds no target key for a table created in this loop,
                            // that table's key is added here, after its CREATE TABLE in the
                            // script.
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Creating PRIMARY KEY for table: " + sTabla + " ...", 0, 0);
                            // The source key columns must be NOT NULL before the constraint can be
                            // created.
                            EmitirNotNullParaPk(dtGetSchemaDst, sTabla, sPk);
                            // Example: key name PK_T with key text (A,B) gives "commit; ALTER
                            // TABLE T ADD CONSTRAINT PK_T PRIMARY KEY (A,B);".
                            sScript = "commit; ALTER TABLE " + sTabla + " ADD CONSTRAINT " + sPkOrg + " PRIMARY KEY " + sPk + ";";
                            EstructuraScript?.Invoke(sScript);
                        }
                        else if (!string.IsNullOrEmpty(sPk) && sPk != sPkDst)
                        {
                            // When the source has no key, neither branch runs, so a key that
                            // exists only in the target is left in place.
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "PRIMARY KEY has changed for table: " + sTabla + " ...", 0, 0);

                            // Los NOT NULL de los campos de la PK se aplican antes de soltarla.
                            EmitirNotNullParaPk(dtGetSchemaDst, sTabla, sPk);

                            // Primero se sueltan las FK que referencian esta PK.
                            foreach ((string tablaFk, string nomFk) in FksQueReferencian(dtGetSchemaDst, sTabla))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Soltando FK " + nomFk + " de " + tablaFk + " (paso previo por cambio de la PK) ...", 0, 0);
                                EstructuraScript?.Invoke("commit; ALTER TABLE " + tablaFk + " DROP CONSTRAINT " + nomFk + ";");
                                // Each dropped key is recorded in the per-run set as the table and
                                // constraint name joined by "|", for example "DET|FK_DET_CAB".
                                _fksSoltadasEnAnalisis?.Add(tablaFk + "|" + nomFk);
                            }

                            // If the target key has no name, the source name is used in the DROP.
                            string sPkEnUso = string.IsNullOrEmpty(sPkDstNombre) ? sPkOrg : sPkDstNombre;
                            // The drop and the re-add go in one ALTER statement, so the table is
                            // never left without a key between two separate statements.
                            sScript = "commit; ALTER TABLE " + sTabla + " DROP CONSTRAINT " + sPkEnUso + ", ADD CONSTRAINT " + sPkOrg + " PRIMARY KEY " + sPk + ";";
                            // Example: target key PK_OLD replaced by source key PK_NEW over (A)
                            // gives "commit; ALTER TABLE T DROP CONSTRAINT PK_OLD, ADD CONSTRAINT
                            // PK_NEW PRIMARY KEY (A);".
                            EstructuraScript?.Invoke(sScript);
                        }
                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking FKs ...", 0, 0);
                    // An empty filter returns every source row. Each row gives a table and a key
                    // name, and MakeFK rebuilds that key's definition from the source schema.
                    DataRow[] dr1 = dtGetSchemaSrc.Tables["FKS_CAMPOS_TABLA"].Select("");
                    nTable = 0;
                    foreach (DataRow r in dr1)
                    {
                        nTable = nTable + 1;
                        string sTabla = r["NOMBRE_TABLA"].ToString().ToUpper();
                        // Key names keep their original case, while table names are upper-cased.
                        // The rename test below compares names with case.
                        string sNombreFk = r["NOMBRE_FK"].ToString();
                        string sNombreFkDst = "";
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking Foreign Key " + sNombreFk + " ...", dr1.Length, nTable);
                        if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");
                        // The returned definition is compared with each target key, and it is also
                        // the text that follows FOREIGN KEY in a rename.
                        string sNombreOrg = MakeFK(dtGetSchemaSrc, sTabla, sNombreFk);

                        // Busca en destino una FK con la misma definición, sin importar su nombre.
                        string sDefDestino = "";
                        // Every target key of the same table is a candidate. The scan stops at the
                        // first one whose definition matches.
                        DataRow[] rowsFkDestino = dtGetSchemaDst.Tables["FKS_CAMPOS_TABLA"].Select("NOMBRE_TABLA='" + sTabla + "'");
                        foreach (DataRow rx in rowsFkDestino)
                        {
                            sNombreFkDst = rx["NOMBRE_FK"].ToString();
                            sDefDestino = MakeFK(dtGetSchemaDst, sTabla, sNombreFkDst);
                            // When nothing matches, sDefDestino ends empty while sNombreFkDst
                            // still holds the last name looked at. Only sDefDestino decides
                            // whether the key is added.
                            if (sNombreOrg == sDefDestino) break;
                            sDefDestino = "";
                        }

                        if (string.IsNullOrEmpty(sDefDestino))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Adding Foreign Key for table: " + sTabla + " ...", 0, 0);
                            // EmitirAltaFk receives the target schema, together with both the key
                            // name and its definition.
                            EmitirAltaFk(dtGetSchemaDst, sTabla, sNombreFk, sNombreOrg);
                        }
                        else if (sNombreFk != sNombreFkDst && !sNombreFk.StartsWith("INTEG_"))
                        {
                            // Worked case: source FK_A and target FK_B with the same definition D
                            // give "DROP CONSTRAINT FK_B, ADD CONSTRAINT FK_A FOREIGN KEY D" in
                            // one statement. A source name starting with INTEG_ keeps whatever
                            // name the target already uses.
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Renaming Foreign Key of table: " + sTabla + " ...", 0, 0);
                            sScript = "commit; ALTER TABLE " + sTabla + " DROP CONSTRAINT " + sNombreFkDst + ", ADD CONSTRAINT " + sNombreFk + " FOREIGN KEY " + sNombreOrg + ";";
                            EstructuraScript?.Invoke(sScript);
                        }
                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking UKs ...", 0, 0);

                    // Distinct (NOMBRE, NOMBRE_TABLA) pairs are taken because the table has one
                    // row per column. A key over three columns would otherwise be checked three
                    // times.
                    DataTable dtUkCampos = dtGetSchemaSrc.Tables["UKS_CAMPOS_TABLA"].DefaultView.ToTable(true, "NOMBRE", "NOMBRE_TABLA");
                    // When there are no source unique keys, the whole section is skipped,
                    // including its progress messages.
                    if (dtUkCampos.Rows.Count > 0)
                    {
                        nTable = 0;
                        foreach (DataRow r in dtUkCampos.Rows)
                        {
                            nTable = nTable + 1;
                            string sNombre = Nom(r["NOMBRE"]);
                            string sTabla = Nom(r["NOMBRE_TABLA"]);
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking Unique Key " + sNombre + " ...", dtUkCampos.Rows.Count, nTable);
                            if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");

                            // sNombre goes by ref, so the name used for the add or rename below is
                            // whatever MakeUK leaves in it. The return value is the definition
                            // text.
                            string sNombreOrg = MakeUK(dtGetSchemaSrc, sTabla, ref sNombre);
                            string sNombreDst = "";
                            string sNombreDstEnUso = "";
                            // Mismo criterio que con las FK: busca una UK en la base destino que
                            // coincida con su definición (tabla + campos), no por nombre.
                            if (dtGetSchemaDst.Tables["UKS_CAMPOS_TABLA"] != null)
                            {
                                // The seen-set is created anew for each source key, so every
                                // target key of the table may be rebuilt once per source key.
                                var vistosUkDest = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (DataRow rl in dtGetSchemaDst.Tables["UKS_CAMPOS_TABLA"].Rows)
                                {
                                    if (!Nom(rl["NOMBRE_TABLA"]).Equals(sTabla, StringComparison.OrdinalIgnoreCase)) continue;
                                    string nomRl = Nom(rl["NOMBRE"]);
                                    // Each target unique key is built only once, even though its
                                    // name repeats once per column.
                                    if (!vistosUkDest.Add(nomRl)) continue;
                                    // A copy of the target name goes by ref. After the call, nomRl
                                    // holds the name that a rename puts into DROP CONSTRAINT.
                                    string defRl = MakeUK(dtGetSchemaDst, sTabla, ref nomRl);
                                    if (defRl == sNombreOrg)
                                    {
                                        // sNombreDst receives the matched definition, not a name.
                                        // Later only its emptiness is tested, while the target
                                        // name travels in sNombreDstEnUso.
                                        sNombreDst = defRl;
                                        sNombreDstEnUso = nomRl;
                                        break;
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(sNombreDst))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Adding Unique Key for table: " + sTabla + " ...", 0, 0);
                                // EmitirAltaUk receives the target schema, the name as MakeUK left
                                // it, and the definition.
                                EmitirAltaUk(dtGetSchemaDst, sTabla, sNombre, sNombreOrg);
                            }
                            else if (sNombre != sNombreDstEnUso && !sNombre.StartsWith("INTEG_"))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Renaming Unique Key of table: " + sTabla + " ...", 0, 0);
                                // Example: source UK_A and target UK_B with definition D give
                                // "commit; ALTER TABLE T DROP CONSTRAINT UK_B, ADD CONSTRAINT UK_A
                                // UNIQUE D;".
                                sScript = "commit; ALTER TABLE " + sTabla + " DROP CONSTRAINT " + sNombreDstEnUso + ", ADD CONSTRAINT " + sNombre + " UNIQUE " + sNombreOrg + ";";
                                EstructuraScript?.Invoke(sScript);
                            }
                        }
                    }

                    // Indexes are checked after the keys, so that indexes created by the key
                    // constraints already exist.
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking indexes ...", 0, 0);

                    // Every source index row is visited. The checks below decide whether it
                    // already exists in the target, either by name or by definition.
                    dr = dtGetSchemaSrc.Tables["INDICE"].Select("");

                    nTable = 0;

                    foreach (DataRow r in dr)
                    {
                        nTable = nTable + 1;
                        string sNombre = Nom(r["NOMBRE_INDICE"]);
                        string sTabla = Nom(r["NOMBRE_TABLA"]);
                        // Indexes on MNTO_QUIOSCO are never compared or created.
                        if (sTabla != "MNTO_QUIOSCO")
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking INDEX NAME: " + sNombre + " ...", dr.Length, nTable);
                            if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");

                            // sNombre goes by ref to MakeIDX. ExpresionDeIndice is then looked up
                            // with the name as MakeIDX left it.
                            string sNombreOrg = MakeIDX(dtGetSchemaSrc, sTabla, ref sNombre);
                            string sExprIdx = ExpresionDeIndice(dtGetSchemaSrc, sNombre);
                            // Si no aparece por nombre pero existe un índice con la misma
                            // definición, no se vuelve a crear.
                            bool bYaExisteDest = HayNombre(dtGetSchemaDst, "INDICE", "NOMBRE_INDICE", sNombre);
                            // A name already present in the target counts as existing, and its
                            // definition is not compared. Only column indexes are searched by
                            // definition. An expression index that is absent by name skips this
                            // scan and is created again.
                            if (!bYaExisteDest && IndiceConColumnas(sNombreOrg))
                            {
                                foreach (DataRow rd in dtGetSchemaDst.Tables["INDICE"].Rows)
                                {
                                    if (!Nom(rd["NOMBRE_TABLA"]).Equals(sTabla, StringComparison.OrdinalIgnoreCase)) continue;
                                    string nomDst = Nom(rd["NOMBRE_INDICE"]);
                                    string defDst = MakeIDX(dtGetSchemaDst, sTabla, ref nomDst);
                                    // A match with any target index of the same table counts as
                                    // existing, whatever that index's name.
                                    if (sNombreOrg == defDst)
                                    {
                                        bYaExisteDest = true;
                                        break;
                                    }
                                }
                            }

                            if (!bYaExisteDest)
                            {
                                // IndiceConColumnas chooses between the expression path here and
                                // the column path below, using only the definition built by
                                // MakeIDX.
                                if (!IndiceConColumnas(sNombreOrg))
                                {
                                    // Índice sobre expresión: se reproduce con su cuerpo.
                                    if (string.IsNullOrEmpty(sExprIdx))
                                    {
                                        // When there is no expression text, the index is reported
                                        // and left out, and the run goes on.
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "INDEX NAME: " + sNombre + " no se pudo rearmar, se omite ..", 0, 0);
                                    }
                                    else
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Creating expression INDEX: " + sNombre + " ...", 0, 0);
                                        // The ASC prefix is added only when missing, so the
                                        // expression from ExpresionDeIndice goes after the table
                                        // name either way.
                                        if (!sExprIdx.TrimStart().StartsWith("ASC", StringComparison.OrdinalIgnoreCase)) sExprIdx = "ASC " + sExprIdx;
                                        // Example: expression text E for index IX on table T gives
                                        // "commit; CREATE INDEX IX ON T ASC E; commit;".
                                        sScript = "commit; CREATE INDEX " + sNombre + " ON " + sTabla + " " + sExprIdx + "; commit;";
                                        EstructuraScript?.Invoke(sScript);
                                    }
                                }
                                else
                                {
                                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Creating INDEX: " + sNombre + " ...", 0, 0);

                                    // The definition is joined to the table name with no space. A
                                    // definition "(A,B)" for IX on T gives "CREATE INDEX IX ON
                                    // T(A,B)", so the definition must carry its own opening
                                    // separator.
                                    sScript = "commit; CREATE INDEX " + sNombre + " ON " + sTabla + sNombreOrg + "; commit;";
                                    EstructuraScript?.Invoke(sScript);
                                }
                            }

                        }
                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking Procedures ...", 0, 0);
                    // Only procedures with OMIT = 0 are considered, and names starting with
                    // RDB$PROCEDURE_ are skipped. An existing procedure is never compared, only
                    // reported when missing.
                    dr1 = dtGetSchemaSrc.Tables["BDD_PROCEDURES"].Select("OMIT = 0");
                    nTable = 0;
                    foreach (DataRow r in dr1)
                    {
                        nTable = nTable + 1;
                        // The procedure name keeps its case for the lookup and for the
                        // RDB$PROCEDURE_ test. It is upper-cased only in the emitted text.
                        string sProcName = r["NOM_PROC"].ToString();
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking Procedure " + sProcName + " ...", dr1.Length, nTable);
                        if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");

                        if (!sProcName.StartsWith("RDB$PROCEDURE_"))
                        {
                            DataRow[] dr3 = dtGetSchemaDst.Tables["BDD_PROCEDURES"].Select("NOM_PROC='" + sProcName + "'");
                            if (dr3.Length == 0)
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Creating procedure: " + sProcName + " ...", 0, 0);
                                // The emitted text holds only the upper-cased name. Nothing else
                                // from the source row goes into it.
                                sScript = " CREATE PROCEDURE " + sProcName.ToUpper() + ";";
                                EstructuraScript?.Invoke(sScript);
                            }
                        }
                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking Views Definition...", 0, 0);
                    dr1 = dtGetSchemaSrc.Tables["BDD_VIEWS"].Select("");
                    nTable = 0;

                    foreach (DataRow r in dr1)
                    {
                        nTable = nTable + 1;
                        // View names are used as they come, without upper-casing, both in the
                        // lookup and in the statement.
                        string sVista = r["NOMBRE_VISTA"].ToString();
                        string sSourceORG = FuncionesComunes.NNString(r["SOURCE"]);

                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking definition of view:" + sVista + " ...", dr1.Length, nTable);
                        if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");
                        bool swfound = false;
                        DataRow[] dr3 = dtGetSchemaDst.Tables["BDD_VIEWS"].Select("NOMBRE_VISTA='" + sVista + "'");
                        if (dr3.Length == 0)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "View not found, need be created: " + sVista + " ...", 0, 0);
                            // swfound marks that the view has to be written. It is set for a view
                            // absent from the target and, below, for one whose source differs.
                            swfound = true;
                        }
                        else
                        {
                            string sSourceDST = FuncionesComunes.NNString(dr3[0]["SOURCE"]);
                            // Views are compared with FuenteSqlDifiere, so differences the
                            // normaliser ignores do not cause a rewrite.
                            if (FuenteSqlDifiere(sSourceORG, sSourceDST))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "View source code differ: " + sVista + " ...", 0, 0);
                                swfound = true;
                            }
                        }
                        if (swfound)
                        {
                            // CREATE OR ALTER serves both the absent case and the changed case, so
                            // one statement form covers both.
                            sScript = "commit; CREATE OR ALTER VIEW " + sVista + " (";

                            // Column aliases are read from the source CAMPOS_VISTA rows and
                            // upper-cased, in the order Select returns them.
                            foreach (DataRow campo in dtGetSchemaSrc.Tables["CAMPOS_VISTA"].Select("NOMBRE_VISTA='" + sVista + "'"))
                            {
                                string sCampo = FuncionesComunes.NNString(campo["NOMBRE_ALIAS"]).ToUpper();
                                sScript = sScript + sCampo + ",";
                            }

                            // The comma after the last column is removed. If the view has no
                            // columns, this removes the "(" instead.
                            sScript = FuncionesComunes.Left(sScript.Trim(), FuncionesComunes.Len(sScript.Trim()) - 1);
                            // Example: view V with columns A and B and source S gives "commit;
                            // CREATE OR ALTER VIEW V (A,B) AS S;" followed by a carriage return.
                            sScript = sScript + ") AS " + sSourceORG;
                            // The ";" is added only when the view source does not already end with
                            // one.
                            if (!sScript.Trim().EndsWith(";"))
                                sScript += ";";
                            sScript += "\r";

                            EstructuraScript?.Invoke(sScript);
                        }

                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking FUNCTIONS Definition...", 0, 0);
                    dr1 = dtGetSchemaSrc.Tables["BDD_FUNCTIONS"].Select("");
                    nTable = 0;

                    foreach (DataRow r in dr1)
                    {
                        nTable = nTable + 1;
                        // Despite the name sProcName, this holds a function name. It is not
                        // upper-cased anywhere in this section.
                        string sProcName = r["NOMBRE_FUNCTION"].ToString();
                        string sSourceORG = FuncionesComunes.NNString(r["FUENTE"]);

                        // The final ";" is removed from the function body here, because the body
                        // is later closed with the "^" terminator.
                        if (sSourceORG.Trim().EndsWith(";"))
                            sSourceORG = FuncionesComunes.Left(sSourceORG.Trim(), FuncionesComunes.Len(sSourceORG.Trim()) - 1);

                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking definition of function:" + sProcName + " ...", dr1.Length, nTable);
                        if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");
                        bool swfound = false;
                        DataRow[] dr3 = dtGetSchemaDst.Tables["BDD_FUNCTIONS"].Select("NOMBRE_FUNCTION='" + sProcName + "'");
                        if (dr3.Length == 0)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION not found, need be created: " + sProcName + " ...", 0, 0);
                            swfound = true;
                        }
                        else
                        {
                            string sSourceDST = FuncionesComunes.NNString(dr3[0]["FUENTE"]);
                            // Diferencia runs only when FuenteSqlDifiere reports a change. An
                            // empty result means no rewrite.
                            string sDifer = FuenteSqlDifiere(sSourceORG, sSourceDST) ? Diferencia(NormalizarFuenteSql(sSourceORG), NormalizarFuenteSql(sSourceDST)) : "";
                            if (!string.IsNullOrEmpty(sDifer))
                            {
                                // The text from Diferencia is shown in the progress message, so
                                // the reported difference comes from the normalised sources, not
                                // the raw ones.
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " Source Code Differ: " + sDifer, 0, 0);
                                swfound = true;
                            }
                        }

                        // Parameters are compared only when the body matches, and any single
                        // mismatch is enough to emit the function.
                        if (!swfound)
                        {
                            // Both lists are sorted by POSICION. Only their lengths are compared
                            // directly; the per-parameter checks look each name up again.
                            DataRow[] paramsOrg = dtGetSchemaSrc.Tables["FUNCTION_PARAMETERS"].Select("NOMBRE_FUNCTION='" + sProcName + "'", "POSICION");
                            DataRow[] paramsDst = dtGetSchemaDst.Tables["FUNCTION_PARAMETERS"].Select("NOMBRE_FUNCTION='" + sProcName + "'", "POSICION");
                            if (paramsOrg.Length != paramsDst.Length)
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter count differ ...", 0, 0);
                                swfound = true;
                            }
                            else if (paramsOrg.Length > 0)
                            {
                                // The loop does not stop at the first difference, so every
                                // differing parameter and attribute is reported before the
                                // function is emitted.
                                foreach (DataRow param in paramsOrg)
                                {
                                    string sMecanismo = FuncionesComunes.NNString(param["MECANISMO"]).ToUpper();
                                    string sParam = FuncionesComunes.NNString(param["NOMBRE_PARAM"]).ToUpper();
                                    string sTipo = FuncionesComunes.NNString(param["TIPO_PARAM"]).ToUpper();
                                    string sCharSet = FuncionesComunes.NNString(param["CHARSET"]);
                                    string sPrecision = FuncionesComunes.NNString(param["PRECISION"]);
                                    string sEscala = FuncionesComunes.NNString(param["ESCALA_PARAM"]);
                                    string sExtra = FuncionesComunes.NNString(param["EXTRA_PARAM"]);

                                    // Each parameter is looked up again by name, so a reordered
                                    // parameter is not reported as different.
                                    paramsDst = dtGetSchemaDst.Tables["FUNCTION_PARAMETERS"].Select("NOMBRE_FUNCTION='" + sProcName + "' AND NOMBRE_PARAM='" + sParam + "'", "POSICION");
                                    // A source parameter with no target row of the same name
                                    // counts as a change. A target parameter absent from the
                                    // source is caught only by the count check above.
                                    if (paramsDst.Length == 0)
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter " + sParam + " not found in destination", 0, 0);
                                        swfound = true;
                                    }
                                    else
                                    {
                                        // Only the first target row with that name is compared.
                                        // Mechanism and type are upper-cased, while charset,
                                        // precision, scale and extra text are compared as they
                                        // are.
                                        if (sMecanismo != FuncionesComunes.NNString(paramsDst[0]["MECANISMO"]).ToUpper())
                                        {
                                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter " + sParam + " mechanism " + sMecanismo, 0, 0);
                                            swfound = true;
                                        }
                                        if (sTipo != FuncionesComunes.NNString(paramsDst[0]["TIPO_PARAM"]).ToUpper())
                                        {
                                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter " + sParam + " type " + sTipo, 0, 0);
                                            swfound = true;
                                        }
                                        if (sCharSet != FuncionesComunes.NNString(paramsDst[0]["CHARSET"]))
                                        {
                                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter " + sParam + " charset " + sCharSet, 0, 0);
                                            swfound = true;
                                        }
                                        if (sPrecision != FuncionesComunes.NNString(paramsDst[0]["PRECISION"]))
                                        {
                                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter " + sParam + " precision " + sPrecision, 0, 0);
                                            swfound = true;
                                        }
                                        if (sEscala != FuncionesComunes.NNString(paramsDst[0]["ESCALA_PARAM"]))
                                        {
                                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter " + sParam + " scale " + sEscala, 0, 0);
                                            swfound = true;
                                        }
                                        if (sExtra != FuncionesComunes.NNString(paramsDst[0]["EXTRA_PARAM"]))
                                        {
                                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "FUNCTION: " + sProcName + " parameter " + sParam + " definition " + sExtra, 0, 0);
                                            swfound = true;
                                        }
                                    }
                                }
                            }
                        }

                        if (swfound)
                        {
                            // SET TERM ^ lets the PSQL body contain ";". AUTODDL and the
                            // terminator are restored at the end of the same text.
                            sScript = "commit; SET AUTODDL OFF; SET TERM ^ ; ";
                            // The header ends with CR LF, and the parameter list, if any, is
                            // appended straight after it.
                            sScript = sScript + "CREATE OR ALTER FUNCTION " + sProcName + "\r\n";

                            // hay que agregar los parametros de la funcion
                            DataRow[] paramsIn = dtGetSchemaSrc.Tables["FUNCTION_PARAMETERS"].Select("NOMBRE_FUNCTION='" + sProcName + "' AND VAR_TYPE = 0", "POSICION");
                            // Rows with VAR_TYPE 0 go inside the parentheses after the name, and
                            // rows with VAR_TYPE 1 go after RETURNS, each list in POSICION order.
                            // A list with no rows adds nothing.
                            if (paramsIn.Length > 0)
                            {
                                sScript += " (";
                                foreach (DataRow funcion in paramsIn)
                                {
                                    string sParam = FuncionesComunes.NNString(funcion["NOMBRE_PARAM"]).ToUpper();
                                    string sTipo = FuncionesComunes.NNString(funcion["TIPO_PARAM"]).ToUpper();
                                    string sCharSet = FuncionesComunes.NNString(funcion["CHARSET"]);
                                    string sPrecision = FuncionesComunes.NNString(funcion["PRECISION"]);
                                    string sEscala = FuncionesComunes.NNString(funcion["ESCALA_PARAM"]);
                                    string sExtra = FuncionesComunes.NNString(funcion["EXTRA_PARAM"]);

                                    // A parameter declared as TYPE OF already holds its full type,
                                    // so TypeDDL is not applied to it.
                                    if (sExtra.StartsWith("TYPE OF"))
                                        sScript = sScript + sParam + " " + sExtra + ",";
                                    else
                                        sScript = sScript + sParam + " " + TypeDDL(sTipo, sEscala, sCharSet, sPrecision) + " " + sExtra + ",";
                                }
                                // Trimming and cutting one character drops the comma after the
                                // last parameter: "(A T ," becomes "(A T " before ")" closes it.
                                sScript = FuncionesComunes.Left(sScript.Trim(), FuncionesComunes.Len(sScript.Trim()) - 1);
                                sScript += ")";
                            }

                            // hay que agregar el type de retorno de la funcion
                            DataRow[] paramsOut = dtGetSchemaSrc.Tables["FUNCTION_PARAMETERS"].Select("NOMBRE_FUNCTION='" + sProcName + "' AND VAR_TYPE = 1", "POSICION");
                            if (paramsOut.Length > 0)
                            {
                                sScript += " RETURNS (";
                                foreach (DataRow function in paramsOut)
                                {
                                    string sParam = FuncionesComunes.NNString(function["NOMBRE_PARAM"]).ToUpper();
                                    string sTipo = FuncionesComunes.NNString(function["TIPO_PARAM"]).ToUpper();
                                    string sCharSet = FuncionesComunes.NNString(function["CHARSET"]);
                                    string sPrecision = FuncionesComunes.NNString(function["PRECISION"]);
                                    string sEscala = FuncionesComunes.NNString(function["ESCALA_PARAM"]);

                                    // Return entries carry only a name and a type. EXTRA_PARAM is
                                    // not read for them, unlike the parameters above.
                                    sScript = sScript + sParam + " " + TypeDDL(sTipo, sEscala, sCharSet, sPrecision) + ",";
                                }
                                sScript = FuncionesComunes.Left(sScript.Trim(), FuncionesComunes.Len(sScript.Trim()) - 1);
                                sScript += ")";
                            }

                            // Example: for function F with body B, the text ends in "\rB ^ SET
                            // AUTODDL ON; SET TERM ; ^ ", so the ^ terminator closes the CREATE
                            // right after the body.
                            sScript = sScript + "\r" + sSourceORG + " ^ SET AUTODDL ON; SET TERM ; ^ ";

                            EstructuraScript?.Invoke(sScript);
                        }
                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking Tables ...", 0, 0);

                    // This is the source schema's own MNTO_FECHAS_PR table. The target's copy was
                    // added to the target DataSet right after it was read.
                    DataTable dtMntoFechasPrOrg = dtGetSchemaSrc.Tables["MNTO_FECHAS_PR"];
                    nTable = 0;
                    foreach (DataRow r in dtMntoFechasPrOrg.Rows)
                    {
                        nTable = nTable + 1;
                        string sTabla = r["TABLA"].ToString();
                        string sTipo = r["TIPO"].ToString();

                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking table " + sTabla + " ...", dtMntoFechasPrOrg.Rows.Count, nTable);

                        if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");

                        // A table listed in the source MNTO_FECHAS_PR that is missing from the
                        // target one is created with TIPO as its column list.
                        DataRow[] dx = dtGetSchemaDst.Tables["MNTO_FECHAS_PR"].Select("TABLA='" + sTabla + "'");
                        if (dx.Length == 0)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Table need be created: " + sTabla + " ...", 0, 0);
                            // Example: TABLA "abc" with TIPO "A INTEGER" gives "commit; CREATE
                            // TABLE ABC (A INTEGER);". The lookup above used the name as stored,
                            // while the statement uses it upper-cased.
                            sScript = "commit; CREATE TABLE " + sTabla.ToUpper() + " (" + sTipo + ");";
                            EstructuraScript?.Invoke(sScript);
                        }
                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking Triggers Definition...", 0, 0);
                    dr1 = dtGetSchemaSrc.Tables["BDD_TRIGGER"].Select("");
                    nTable = 0;

                    foreach (DataRow r in dr1)
                    {
                        nTable = nTable + 1;
                        string sProcName = r["TRIGGER_NAME"].ToString();
                        // Table, position, moment and state are read as raw text and placed into
                        // the statement. The comparison below looks at the body only.
                        string sTablaTrigger = r["NOMBRE_TABLA"].ToString();
                        string sOrden = r["ORDEN"].ToString();
                        string sMomento = r["MOMENTO"].ToString();
                        string sEstado = r["ESTADO"].ToString();
                        string sSourceORG;

                        sSourceORG = FuncionesComunes.NNString(r["FUENTE"]);

                        // The trailing ";" is removed and added back after the body, so it appears
                        // exactly once before "^".
                        if (sSourceORG.Trim().EndsWith(";"))
                            sSourceORG = FuncionesComunes.Left(sSourceORG.Trim(), FuncionesComunes.Len(sSourceORG.Trim()) - 1);

                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Checking definition of TRIGGERS:" + sProcName + " ...", dr1.Length, nTable);
                        if (DB.CancelarHilo) throw new Exception("*** STOPPED BY USER ***");
                        bool swfound = false;
                        DataRow[] dr3 = dtGetSchemaDst.Tables["BDD_TRIGGER"].Select("TRIGGER_NAME='" + sProcName + "'");
                        if (dr3.Length == 0)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Trigger not found, need be created: " + sProcName + " ...", 0, 0);
                            swfound = true;
                        }
                        else
                        {
                            string sSourceDST = FuncionesComunes.NNString(dr3[0]["FUENTE"]);
                            // Only the body decides a rewrite. A trigger whose body matches is not
                            // emitted, even if its state, position, moment or table differ in the
                            // target.
                            string sDifer = FuenteSqlDifiere(sSourceORG, sSourceDST) ? Diferencia(NormalizarFuenteSql(sSourceORG), NormalizarFuenteSql(sSourceDST)) : "";
                            if (!string.IsNullOrEmpty(sDifer))
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Trigger: " + sProcName + " Source Code Differ: " + sDifer, 0, 0);
                                swfound = true;
                            }
                        }
                        if (swfound)
                        {

                            sScript = "commit; SET AUTODDL OFF; SET TERM ^ ; ";

                            sScript = sScript + "CREATE OR ALTER TRIGGER " + sProcName + " FOR " + sTablaTrigger + "\r";
                            // Any state other than "ACTIVE", including empty, produces an INACTIVE
                            // trigger.
                            if (sEstado == "ACTIVE")
                                sScript += " ACTIVE ";
                            else
                                sScript += " INACTIVE ";

                            // MomentoTrigger turns the stored MOMENTO text into the words placed
                            // between the state and POSITION.
                            sScript += MomentoTrigger(sMomento);

                            // POSITION takes ORDEN as it was read. An empty value leaves POSITION
                            // with nothing after it.
                            sScript = sScript + " POSITION " + sOrden + "\r";

                            // The body comes after a blank line and gets back its single ";", and
                            // the ^ terminator follows directly.
                            sScript = sScript + "\r\n" + sSourceORG + ";";

                            sScript += "^ SET AUTODDL ON; SET TERM ; ^ ";

                            EstructuraScript?.Invoke(sScript);
                        }
                    }

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "COMPLETED TASK...", 0, 0);

                    // The return value is fixed before the finally block runs, so closing the
                    // connection and clearing the flag there do not change it.
                    return "SUCCESS";
                }
                catch (Exception e)
                {
                    // The same error text goes both to EstructuraOutput and back to the caller. A
                    // user stop appears here as "Error: *** STOPPED BY USER ***".
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + " - " + "Error: " + e.Message, 0, 0);
                    return "Error: " + e.Message;
                }
            }
            finally
            {
                // The connection is closed again here, so a failure between opening it and the
                // earlier close does not leave it open.
                DB.CerrarConexion();
                DB.CancelarHilo = false;
            }
        }
    }
}
