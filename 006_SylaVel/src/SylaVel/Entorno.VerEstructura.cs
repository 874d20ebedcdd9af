/*
 * Compares two database schemas and turns the differences it checks into script text. The source
 * schema comes either from a stored copy (DB.GetSchemaXML) or from a live connection built from
 * the instance's Server, Base, User, Pass and Port properties. The destination schema is read
 * through a connection built from the b-prefixed parameters. Object families are then walked in a
 * fixed order: the first schema table, table columns with primary keys, foreign keys, unique
 * constraints, indexes, then several groups of stored objects. Each statement is raised through
 * EstructuraScript and each progress line through EstructuraOutput. Cancellation through
 * DB.CancelarHilo, and any failure, come back as returned error text rather than as a thrown
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Comunes;

namespace SylaVel
{
    public partial class Entorno : IDisposable
    {
        /// <summary>
        /// Returns one fixed value on success, or another fixed value followed by the exception
        /// message on failure. Statements reach the caller only through EstructuraScript, so a
        /// caller that does not subscribe gets progress and a result but no script. sChar is used
        /// for both connections, while nPort applies only to the destination; a live source uses
        /// the Port property instead. When OrigenInterno is true, the instance connection
        /// properties are not read at all.
        /// </summary>
        public string VerEstructura(string bServer, string bBase, string bUser, string bPass, string sChar = "NONE", int nPort = 3050, bool OrigenInterno = true)
        {
            try {
                // Cleared first so that a cancellation request left over from an earlier run does
                // not abort this one at the first check. Something outside this method must set it
                // to true for a run to stop early. The finally block clears it again on every
                // exit.
                DB.CancelarHilo = false;
                // Per-run state is rebuilt on every call. Both sets compare case-insensitively and
                // start empty, so entries from a previous analysis never carry over, and the
                // destination connection string is blanked until the destination connection is
                // built further down.
                _fksSoltadasEnAnalisis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _tablasVaciasAnalisis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _csDestinoAnalisis = 꾋;
                DataSet dsOrigen = null;
                if (OrigenInterno)
                {
                    // Plain progress messages pass 0 and 0 as total and position; the loops below
                    // pass the row count and the 1-based counter i, so a listener can tell the two
                    // kinds apart.
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾫, 0, 0);
                    // The stored copy is read without this method opening any connection. A null
                    // result or a DataSet with no tables aborts the run through the catch block
                    // with a fixed message.
                    dsOrigen = DB.GetSchemaXML();
                    if ((dsOrigen is null) || (dsOrigen.Tables.Count == 0))
                    {
                        throw new Exception(꾢꿙);
                    }
                }
                else
                {
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾗 + Server + 꿌 + Base, 0, 0);
                    // GetSchema takes no connection argument, so it reads whatever DB last opened.
                    // The source must therefore be opened, read and closed before the destination
                    // connection is opened below.
                    string sq = DB.GetConnectionString(Server, Base, User, Pass, Port, sChar, false);
                    DB.AbrirConexion(sq);
                    dsOrigen = DB.GetSchema();
                    if ((dsOrigen is null) || (dsOrigen.Tables.Count == 0))
                    {
                        throw new Exception(꾢꽱);
                    }
                    // If the empty-schema check throws, this close is skipped and the finally
                    // block closes the connection instead.
                    DB.CerrarConexion();
                }
                // Cancellation is polled between phases and inside most loops. Throwing here sends
                // control to the catch block, which reports the message and returns it as the
                // method result, so no later section runs.
                if (DB.CancelarHilo)
                {
                    throw new Exception(꾢꽺);
                }
                string s = DB.GetConnectionString(bServer, bBase, bUser, bPass, nPort, sChar, false);
                // Kept in a field for the rest of this run. It is reset only at the start of the
                // next call, so it still holds the destination connection string after this method
                // returns.
                _csDestinoAnalisis = s;
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾝 + bServer + 꿌 + bBase, 0, 0);
                DB.AbrirConexion(s);
                // Read the same way as a live source: open, read the whole schema into memory,
                // close. Every comparison below works on the two in-memory DataSets without
                // further database access.
                DataSet dsDestino = DB.GetSchema();
                if ((dsDestino is null) || (dsDestino.Tables.Count == 0))
                {
                    throw new Exception(꾢꽱);
                }
                DB.CerrarConexion();
                if (DB.CancelarHilo)
                {
                    throw new Exception(꾢꽺);
                }
                // rArch, i and sSql are shared by every section below. Each section resets i
                // before its loop, and rArch is overwritten by each lookup, so a value read from
                // it always belongs to the most recent Select.
                DataRow[] rArch = null;
                int i = 0;
                string sSql = 꾋;
                bool hay = false;
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾍, 0, 0);
                // First pass: each row of one source schema table is looked up by upper-cased name
                // in the same destination table. A missing row produces one statement form. A
                // present row whose xtype, pre, pos or nullf differs produces a second form built
                // from the source values. The else-if chain emits at most one statement per row
                // even when several attributes differ. This loop does not poll CancelarHilo.
                foreach (DataRow oRow in dsOrigen.Tables[꾢꽯].Rows)
                {
                    // i is incremented before the skip test, so skipped rows still count toward
                    // the progress position and the last row reports position equal to the total.
                    i += 1;
                    string tabla = oRow[꾢꽩].ToString().ToUpper();
                    // Rows whose upper-cased name contains a fixed marker are skipped and never
                    // compared with the destination.
                    if (tabla.Contains(꾢꽧) == true)
                    {
                        continue;
                    }
                    // xtype is compared upper-cased, while pre, pos and nullf are compared exactly
                    // as read on both sides. A difference only in letter case in those three
                    // therefore counts as a change.
                    string xtype = FuncionesComunes.NNString(oRow[꾢꽥]).ToUpper();
                    string pre = FuncionesComunes.NNString(oRow[꾢꿎]);
                    string pos = FuncionesComunes.NNString(oRow[꾢꾅]);
                    string nullf = FuncionesComunes.NNString(oRow[꾢꾴]);
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꿚 + tabla, dsOrigen.Tables[꾢꽯].Rows.Count, i);
                    // Select returns every destination row that matches the filter. Only the first
                    // match is compared, so extra matching rows in the destination do not affect
                    // the outcome.
                    rArch = dsDestino.Tables[꾢꽯].Select(꾢꾺 + tabla + 꿠);
                    if (rArch.Length == 0)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꿠 + tabla, 0, 0);
                        // The missing-row statement ends this row's work; no attribute comparison
                        // runs for it.
                        EstructuraScript?.Invoke(꾢꿁 + tabla + 꾢꾁 + TypeDDL(xtype, nullf, pre, pos) + 꽭꿇);
                        continue;
                    }
                    else if (xtype != FuncionesComunes.NNString(rArch[0][꾢꽥]).ToUpper())
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾙 + tabla + 꾉꾮 + pre + 꾉꾮 + pos, 0, 0);
                        EstructuraScript?.Invoke(꾢꿡 + tabla + 꽭꽰 + TypeDDL(xtype, nullf, pre, pos) + 꽭꿇);
                        continue;
                    }
                    else if (pre != FuncionesComunes.NNString(rArch[0][꾢꿎]))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾙 + tabla + 꾉꾮 + pre + 꾉꾮 + pos, 0, 0);
                        EstructuraScript?.Invoke(꾢꿡 + tabla + 꽭꽰 + TypeDDL(xtype, nullf, pre, pos) + 꽭꿇);
                        continue;
                    }
                    else if (pos != FuncionesComunes.NNString(rArch[0][꾢꾅]))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾙 + tabla + 꾉꾮 + pre + 꾉꾮 + pos, 0, 0);
                        EstructuraScript?.Invoke(꾢꿡 + tabla + 꽭꽰 + TypeDDL(xtype, nullf, pre, pos) + 꽭꿇);
                        continue;
                    }
                    else if (nullf != FuncionesComunes.NNString(rArch[0][꾢꾴]))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾙 + tabla + 꾉꾮 + pre + 꾉꾮 + pos, 0, 0);
                        EstructuraScript?.Invoke(꾢꿡 + tabla + 꽭꽰 + TypeDDL(xtype, nullf, pre, pos) + 꽭꿇);
                        continue;
                    }
                }

                DataRow[] rT = null;
                if (hay == true)
                {
                    throw new Exception(꾢꾕);
                }

                hay = false;
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾥, 0, 0);

                // Second pass over source tables chosen by a fixed filter. For each table the
                // columns are reconciled first, then the primary key. The key section runs for
                // every table, including one just emitted as missing in the destination.
                rT = dsOrigen.Tables[꾢꾿].Select(꾢꿊);
                i = 0;
                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string tabla = oRowTab[꽭꾜].ToString().ToUpper();
                    // One specific table name is excluded here and again in the index section, so
                    // nothing is generated for it.
                    if (tabla == 꾢꿟)
                    {
                        continue;
                    }
                    // The cancellation check sits inside the table loop so a long comparison can
                    // stop between tables; work already emitted through EstructuraScript stays
                    // emitted.
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꿋 + tabla + 꾢꾓, rT.Length, i);
                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    // Presence is decided by the upper-cased table name in the destination table
                    // list. Any match sends the table to column-by-column comparison; no match
                    // builds a complete table statement instead.
                    rArch = dsDestino.Tables[꾢꾿].Select(꽭꾇 + tabla + 꿠);
                    if (rArch.Length != 0)
                    {
                        DataRow[] rF = dsOrigen.Tables[꽭꾡].Select(꽭꾇 + tabla + 꿠);
                        foreach (DataRow rFie in rF)
                        {
                            string fn = rFie[꽭꾬].ToString().ToUpper();
                            string xtype = rFie[꾢꽩].ToString().ToUpper();
                            string pre = FuncionesComunes.NNString(rFie[꾢꾳]).ToUpper();
                            string pos = FuncionesComunes.NNString(rFie[꾢꿎]);
                            string nullf = FuncionesComunes.NNString(rFie[꾢꾅]);
                            // length is parsed as a number here because it is compared with the
                            // destination length below. In the missing-table branch it stays text,
                            // since there it is only concatenated.
                            int length = FuncionesComunes.NNInt32(rFie[꾢꽣]);
                            // Defaults pass through LimpiarDefaultSql after upper-casing. They are
                            // never compared with the destination; they are used only when a
                            // column is added.
                            string def = LimpiarDefaultSql(FuncionesComunes.NNString(rFie[꾢꾃]).ToUpper());
                            string autoInc = FuncionesComunes.NNString(rFie[꽭꾲]).ToUpper();
                            // The column lookup filters on both table name and field name, so
                            // exactly one row is expected for a column that already exists.
                            rArch = dsDestino.Tables[꽭꾡].Select(꽭꾇 + tabla + 꽭꽨 + fn + 꿠);
                            // Any other count, normally zero, is treated as a missing column and
                            // produces an add statement. A duplicated match in the destination
                            // would therefore also fall into the add branch.
                            if (rArch.Length == 1)
                            {
                                // A column is altered when pre or xtype differ, when pos or nullf
                                // differ while pre equals one fixed value, or when the source
                                // length exceeds the destination length. A destination column
                                // longer than the source is left as is, so only widening is
                                // emitted. For example, source 100 against destination 80 triggers
                                // the alter, but 80 against 100 does not.
                                if ((pre != rArch[0][꾢꾳].ToString().ToUpper()) || (xtype != rArch[0][꾢꽩].ToString().ToUpper()) || ((pos != rArch[0][꾢꿎].ToString()) && (pre == 꽭꾓)) || ((nullf != rArch[0][꾢꾅].ToString()) && (pre == 꽭꾓)) || (length > FuncionesComunes.NNInt32(rArch[0][꾢꽣])))
                                {
                                    // El campo difiere entre Origen y Destino, se hace ALTER TABLE.
                                    string tipoC = TypeDDL((FuncionesComunes.IIf(string.IsNullOrEmpty(xtype), pre, xtype)).ToString(), length.ToString(), pos, nullf);
                                    // When xtype is empty, pre is used as the type name passed to
                                    // TypeDDL. EmitirAlterTipoColumna receives both schemas along
                                    // with the table, field and computed type.
                                    EmitirAlterTipoColumna(dsOrigen, dsDestino, tabla, fn, tipoC);
                                }
                            }
                            else
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾸 + fn + 꽭꽴 + tabla + 꾢꾓, 0, 0);
                                // The add statement joins the TypeDDL type, the cleaned default,
                                // and one of two fixed suffixes chosen by whether autoInc equals a
                                // fixed value.
                                sSql = 꽭꿞 + tabla + 꾢꾛 + fn + 꾉꾮 + TypeDDL((FuncionesComunes.IIf(string.IsNullOrEmpty(xtype), pre, xtype)).ToString(), length.ToString(), pos, nullf) + 꾉꾮 + def + (FuncionesComunes.IIf(autoInc == 꽭꽾, 꾉꾮, 꾢꾰)).ToString() + 꽭꿇;
                                EstructuraScript?.Invoke(sSql);
                            }
                        }
                    }
                    else
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾞 + tabla + 꾢꾓, 0, 0);
                        // For a table missing in the destination, one statement is built holding
                        // every source column in source row order. Each column is followed by the
                        // same separator text.
                        sSql = 꾢꽾 + tabla + 꾢꾼;
                        foreach (DataRow rFie in dsOrigen.Tables[꽭꾡].Select(꽭꾇 + tabla + 꿠))
                        {
                            string fn = rFie[꽭꾬].ToString().ToUpper();
                            string xtype = rFie[꾢꽩].ToString().ToUpper();
                            string pre = FuncionesComunes.NNString(rFie[꾢꾳]).ToUpper();
                            string pos = FuncionesComunes.NNString(rFie[꾢꿎]);
                            string nullf = FuncionesComunes.NNString(rFie[꾢꾅]);
                            string length = FuncionesComunes.NNString(rFie[꾢꽣]);
                            string def = LimpiarDefaultSql(FuncionesComunes.NNString(rFie[꾢꾃]).ToUpper());
                            string autoInc = FuncionesComunes.NNString(rFie[꽭꾲]).ToUpper();
                            string strCollate = FuncionesComunes.NNString(rFie[꾢꾡]).ToUpper();
                            sSql += 꾢꾇 + fn + 꾉꾮 + TypeDDL((FuncionesComunes.IIf(string.IsNullOrEmpty(xtype), pre, xtype)).ToString(), length, pos, nullf) + 꾉꾮 + def + (FuncionesComunes.IIf(autoInc == 꽭꽾, 꾉꾮, 꾢꾰)).ToString() + 꾢꽷;
                        }
                        // Takes the trimmed text minus its last character, which removes the end
                        // of what was appended after the final column before the closing text is
                        // added.
                        sSql = FuncionesComunes.Left(sSql.Trim(), sSql.Trim().Length - 1);
                        sSql += 꾢꽨;
                        EstructuraScript?.Invoke(sSql);
                    }

                    // Clave primaria
                    string origenSinPk = 꾋;
                    // MakePK returns a key definition string and writes a name through its ref
                    // argument. The two definitions are compared as plain strings, so any textual
                    // difference counts as a different key.
                    string pkO = MakePK(dsOrigen, tabla, ref origenSinPk);
                    string destinoSinPk = 꾋;
                    string pkD = MakePK(dsDestino, tabla, ref destinoSinPk);
                    // Three outcomes. If the destination has no key but the source does, the
                    // source key is added. If both have keys that differ, the destination key is
                    // replaced. If the source has no key, nothing changes, so a key present only
                    // in the destination is kept.
                    if (string.IsNullOrEmpty(pkD) == true && string.IsNullOrEmpty(pkO) == false)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾲 + tabla + 꾢꾓, 0, 0);
                        // Garantizar NOT NULL de las columnas PK antes de añadirla.
                        EmitirNotNullParaPk(dsDestino, tabla, pkO);
                        sSql = 꽭꿞 + tabla + 꽭꾶 + origenSinPk + 꽭꿖 + pkO + 꽭꿇;
                        EstructuraScript?.Invoke(sSql);
                        continue;
                    }
                    else if (string.IsNullOrEmpty(pkO) == false && pkO != pkD)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾟 + tabla + 꾢꾓, 0, 0);
                        // Garantizar NOT NULL de las columnas PK antes de añadirla.
                        EmitirNotNullParaPk(dsDestino, tabla, pkO);
                        // Destination foreign keys that reference this table are dropped before
                        // its key is replaced, because a key still referenced by foreign keys
                        // generally cannot be dropped. Each dropped pair is recorded as Item1, a
                        // separator and Item2 in _fksSoltadasEnAnalisis for the rest of the run.
                        foreach (var fkSoltada in FksQueReferencian(dsDestino, tabla))
                        {
                            EstructuraOutput?.Invoke(
                                FuncionesComunes.Now().ToShortTimeString() + 꾢꾻 + fkSoltada.Item2 + 꽭꾽 + fkSoltada.Item1 + 꾢꽢, 0, 0);
                            EstructuraScript?.Invoke(꽭꿞 + fkSoltada.Item1 + 꽭꿓 + fkSoltada.Item2 + 꽭꿇);
                            _fksSoltadasEnAnalisis?.Add(fkSoltada.Item1 + 꾢꾭 + fkSoltada.Item2);
                        }
                        // The statement names the existing key to replace. When MakePK found no
                        // destination name, the source name fills both positions. Example:
                        // destinoSinPk empty and origenSinPk "PK_A" gives base1 "PK_A".
                        string base1 = string.IsNullOrEmpty(destinoSinPk) ? origenSinPk : destinoSinPk;
                        sSql = 꽭꿞 + tabla + 꽭꿓 + base1 + 꾢꿞 + origenSinPk + 꽭꿖 + pkO + 꽭꿇;
                        EstructuraScript?.Invoke(sSql);
                    }
                }

                // Claves foráneas
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꽬, 0, 0);

                // Foreign key pass: each source foreign key is matched against destination keys of
                // the same table by definition, not by name. The inner loop clears sForeign after
                // each mismatch, so a non-empty sForeign afterwards means a match was found and
                // sCons holds that destination constraint's name.
                rT = dsOrigen.Tables[꾢꿛].Select(꾋);
                i = 0;
                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string tabla = oRowTab[꽭꾜].ToString().ToUpper();
                    string referenciada = oRowTab[꽭꿅].ToString();
                    string sCons = 꾋;

                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾩 + referenciada + 꾢꾓, rT.Length, i);
                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    string sFk = MakeFK(dsOrigen, tabla, referenciada);
                    string sForeign = 꾋;
                    rArch = dsDestino.Tables[꾢꿛].Select(꽭꾇 + tabla + 꿠);
                    foreach (DataRow rFk in rArch)
                    {
                        // sCons is overwritten on every iteration, so after a break it names the
                        // matching destination constraint. With no destination rows it keeps its
                        // initial value.
                        sCons = rFk[꽭꿅].ToString();
                        sForeign = MakeFK(dsDestino, tabla, sCons);
                        if (sFk == sForeign)
                        {
                            break;
                        }
                        sForeign = 꾋;
                    }
                    // No destination key has the same definition, so EmitirAltaFk receives the
                    // destination schema and the source definition to produce the statement.
                    if (string.IsNullOrEmpty(sForeign) == true)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꽽 + tabla + 꾢꾓, 0, 0);
                        EmitirAltaFk(dsDestino, tabla, referenciada, sFk);
                        continue;
                    }
                    else if ((referenciada != sCons) && (!referenciada.StartsWith(꾢꾜)))
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾬 + tabla + 꾢꾓, 0, 0);
                        sSql = 꽭꿞 + tabla + 꽭꿓 + sCons + 꾢꿞 + referenciada + 꽭꾨 + sFk + 꽭꿇;
                        EstructuraScript?.Invoke(sSql);
                    }
                }

                // Campos UNICOS
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꿉, 0, 0);

                // ToTable with distinct set to true keeps one row per name-and-table pair, so a
                // constraint described by several rows is processed once.
                var campos = dsOrigen.Tables[꽭꿉].DefaultView.ToTable(true, new[] { 꽭꾾, 꽭꾜 });
                if (campos.Rows.Count > 0)
                {
                    i = 0;
                    foreach (DataRow rCampos in campos.Rows)
                    {
                        i += 1;
                        // Nom is applied to both values here and in the index section. The table
                        // comparisons against the destination ignore case.
                        string nombre = Nom(rCampos[꽭꾾]);
                        string tabla = Nom(rCampos[꽭꾜]);
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꽤 + nombre + 꾢꾓, campos.Rows.Count, i);

                        if (DB.CancelarHilo)
                        {
                            throw new Exception(꾢꽺);
                        }

                        // Se busca en destino una restricción única con las mismas columnas, no por su nombre.
                        string campoO = MakeUK(dsOrigen, tabla, ref nombre);
                        // MakeUK can rewrite nombre through its ref argument, so the name compared
                        // and emitted below is the one it returned, not the raw row value.
                        string campoD = 꾋;
                        string nombreD = 꾋;
                        // The Tables indexer returns null for an absent table name. If the
                        // destination has no such table, campoD stays empty and every source
                        // constraint is emitted as new.
                        if (dsDestino.Tables[꽭꿉] != null)
                        {
                            // nVistos keeps each destination constraint name once, so a constraint
                            // spread over several rows is rebuilt by MakeUK only once. The first
                            // destination constraint with an identical definition wins.
                            var nVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (DataRow rC in dsDestino.Tables[꽭꿉].Rows)
                            {
                                if (!Nom(rC[꽭꾜]).Equals(tabla, StringComparison.OrdinalIgnoreCase)) { continue; }
                                string n = Nom(rC[꽭꾾]);
                                if (!nVistos.Add(n)) { continue; }
                                string sTmp = MakeUK(dsDestino, tabla, ref n);
                                if (sTmp == campoO) { campoD = sTmp; nombreD = n; break; }
                            }
                        }
                        // Works like the foreign key pass: no definition match adds the constraint
                        // through EmitirAltaUk, and a match under a different name is re-emitted
                        // under the source name unless that name starts with the fixed prefix.
                        if (string.IsNullOrEmpty(campoD) == true)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꽸 + tabla + 꾢꾓, 0, 0);
                            EmitirAltaUk(dsDestino, tabla, nombre, campoO);
                        }
                        else if ((nombre != nombreD) && (!nombre.StartsWith(꾢꾜)))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾑 + tabla + 꾢꾓, 0, 0);
                            sSql = 꽭꿞 + tabla + 꽭꿓 + nombreD + 꾢꿞 + nombre + 꽭꿆 + campoO + 꽭꿇;
                            EstructuraScript?.Invoke(sSql);
                        }
                    }
                }

                // Indices
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾮, 0, 0);

                // Index pass over source index rows. MakeIDX yields camposIdx, which is compared
                // as text with destination indexes of the same table. ExpresionDeIndice supplies
                // the text used when the index has no columns.
                rT = dsOrigen.Tables[꽭꾯].Select(꾋);
                i = 0;
                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string indice = Nom(oRowTab[꽭꽮]);
                    string tabla = Nom(oRowTab[꽭꾜]);
                    if (tabla == 꾢꿟)
                    {
                        continue;
                    }
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾯 + indice + 꾢꾓, rT.Length, i);

                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }

                    string camposIdx = MakeIDX(dsOrigen, tabla, ref indice);
                    string expr = ExpresionDeIndice(dsOrigen, indice);

                    // Se busca por nombre y, si no existe, por definición de columnas: el mismo índice puede tener nombres distintos en cada base.
                    bool existe = HayNombre(dsDestino, 꽭꾯, 꽭꽮, indice);
                    // The definition scan runs only when the name is absent and IndiceConColumnas
                    // reports columns. An expression index is therefore recognised only by its
                    // name.
                    if (!existe && IndiceConColumnas(camposIdx))
                    {
                        foreach (DataRow rC in dsDestino.Tables[꽭꾯].Rows)
                        {
                            if (!Nom(rC[꽭꾜]).Equals(tabla, StringComparison.OrdinalIgnoreCase)) { continue; }
                            string n = Nom(rC[꽭꽮]);
                            string sTmp = MakeIDX(dsDestino, tabla, ref n);
                            if (camposIdx == sTmp) { existe = true; break; }
                        }
                    }

                    if (existe == false)
                    {
                        // Nothing matched. An index without columns is emitted from its expression
                        // when one exists; otherwise only a progress message is raised and no
                        // statement is written. An index found in the destination is never
                        // compared further or changed.
                        if (IndiceConColumnas(camposIdx) == false)
                        {
                            // Índice basado en expresión, no en columnas.
                            if (string.IsNullOrEmpty(expr) == false)
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾎 + indice + 꾢꾓, 0, 0);
                                // A fixed leading text is prepended unless the trimmed expression
                                // already begins with another fixed text, compared ignoring case.
                                if (!expr.TrimStart().StartsWith(꾢꽮, StringComparison.OrdinalIgnoreCase))
                                {
                                    expr = 꾢꿐 + expr;
                                }
                                sSql = 꾢꾄 + indice + 꾢꿅 + tabla + 꾉꾮 + expr + 꾢꽹;
                                EstructuraScript?.Invoke(sSql);
                            }
                            else
                            {
                                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾾 + indice + 꾢꿆, 0, 0);
                            }
                        }
                        else
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꽪 + indice + 꾢꾓, 0, 0);
                            // camposIdx is concatenated straight after the table name with nothing
                            // in between, so any delimiter must come from MakeIDX's result.
                            sSql = 꾢꾄 + indice + 꾢꿅 + tabla + camposIdx + 꾢꽹;
                            EstructuraScript?.Invoke(sSql);
                        }
                        continue;
                    }
                }

                // Procedimientos

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꽦, 0, 0);

                // Procedure pass: only presence by name is checked. An existing entry is never
                // compared, and a missing one yields a statement with the upper-cased name. Names
                // starting with a fixed prefix are skipped, but only after their progress message
                // and cancellation check.
                rT = dsOrigen.Tables[꾢꾶].Select(꾢꿇);
                i = 0;

                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string sp = oRowTab[꾢꾠].ToString();
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾽 + sp + 꾢꾓, rT.Length, i);
                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    if (sp.StartsWith(꾢꾷))
                    {
                        continue;
                    }
                    if (dsDestino.Tables[꾢꾶].Select(꾢꾈 + sp + 꿠).Length == 0)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꿓 + sp + 꾢꾓, 0, 0);
                        sSql = 꾢꾨 + sp.ToUpper() + 꽭꿇;
                        EstructuraScript?.Invoke(sSql);
                    }
                }

                // Funciones
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꿖, 0, 0);

                // Function pass: the source text has one trailing fixed character removed if
                // present. xSQLOrig keeps that version, and it is what is compared and what goes
                // into the emitted body.
                rT = dsOrigen.Tables[꾢꾧].Select(꾢꽴);
                i = 0;
                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string sp = oRowTab[꾢꽰].ToString();
                    string xSQL = FuncionesComunes.NNString(oRowTab[꾢꾚]);
                    if (xSQL.Trim().EndsWith(꽭꾞))
                    {
                        xSQL = FuncionesComunes.Left(xSQL.Trim(), xSQL.Trim().Length - 1);
                    }
                    string xSQLOrig = xSQL;
                    xSQL = xSQL.Replace(꾿, 꾉꾮);
                    xSQL = xSQL.Replace(꾢꿘, 꾉꾮);
                    xSQL = xSQL.Replace(꾢꽶, 꾉꾮);
                    if (xSQL.Trim().EndsWith(꽭꾞))
                    {
                        xSQL = FuncionesComunes.Left(xSQL.Trim(), xSQL.Trim().Length - 1);
                    }
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾵 + sp + 꾢꾓, rT.Length, i);
                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    bool redefinir = false;
                    // A function missing in the destination is always redefined. An existing one
                    // is redefined only when FuenteSqlDifiere reports a difference and Diferencia
                    // on the normalized texts returns a non-empty description, which also appears
                    // in the progress message.
                    if (dsDestino.Tables[꾢꾧].Select(꾢꾤 + sp + 꿠).Length == 0)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꿒 + sp + 꾢꾓, 0, 0);
                        redefinir = true;
                    }
                    else
                    {
                        string fuenteDelta = FuncionesComunes.NNString(dsDestino.Tables[꾢꾧].Select(꾢꾤 + sp + 꿠)[0][꾢꾚]);
                        // Se comparan las fuentes normalizadas y se informa de la diferencia encontrada.
                        string fuenteDiferente = FuenteSqlDifiere(xSQLOrig, fuenteDelta)
                            ? Diferencia(NormalizarFuenteSql(xSQLOrig), NormalizarFuenteSql(fuenteDelta))
                            : 꾋;
                        if (string.IsNullOrEmpty(fuenteDiferente) == false)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾖 + sp + 꽲꿂 + fuenteDiferente, 0, 0);
                            redefinir = true;
                        }
                    }
                    // Parameters are compared only while the source text matched and the
                    // destination includes the parameter table. Both sides are sorted by the same
                    // column, so counts and order line up.
                    if (redefinir == false && dsDestino.Tables.Contains(꽲꾉))
                    {
                        DataRow[] rOrigen = null;
                        DataRow[] rDestino = null;
                        rOrigen = dsOrigen.Tables[꽲꾉].Select(꾢꾤 + sp + 꿠, 꾢꾡);
                        rDestino = dsDestino.Tables[꽲꾉].Select(꾢꾤 + sp + 꿠, 꾢꾡);

                        // A different parameter count forces redefinition at once. With equal
                        // counts, each source parameter is looked up on its own in the
                        // destination.
                        if (rOrigen.Count() != rDestino.Count())
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꾢꾖 + sp + 꽲꽼, 0, 0);
                            redefinir = true;
                        }
                        else if (rOrigen.Count() > 0)
                        {
                            // Detectar cambios en parámetros
                            foreach (DataRow p in rOrigen)
                            {
                                string pSeq = FuncionesComunes.NNString(p[꽲꽭]).ToUpper();
                                string pTipoO = FuncionesComunes.NNString(p[꽲꾢]).ToUpper();
                                string pPreO = FuncionesComunes.NNString(p[꾢꿎]);
                                string pEscO = FuncionesComunes.NNString(p[꾢꾅]);
                                string pLongO = FuncionesComunes.NNString(p[꽲꽲]);
                                string pDefO = FuncionesComunes.NNString(p[꽲꾊]);
                                
                                // An empty sequence value selects the destination row through a
                                // separate fixed filter, the same one used later to read the
                                // single trailing entry; otherwise the row with the same sequence
                                // is used. Every attribute is checked and reported, so one
                                // parameter can log several differences.
                                if (pSeq == 꾋)
                                {
                                    rDestino = dsDestino.Tables[꽲꾉].Select(꾢꾤 + sp + 꽲꿏, 꾢꾡);
                                }
                                else
                                {
                                    rDestino = dsDestino.Tables[꽲꾉].Select(꾢꾤 + sp + 꽲꾔 + pSeq + 꽲꽫, 꾢꾡);
                                }
                                
                                if (rDestino.Count() == 0)
                                {
                                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾒 + sp + 꽲꽻 + pSeq + 꽲꾋, 0, 0);
                                    redefinir = true;
                                }
                                else
                                {
                                    if (pTipoO != FuncionesComunes.NNString(rDestino[0][꽲꾢]).ToUpper())
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾒 + sp + 꽲꽻 + pSeq + 꽲꿑 + pTipoO, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pPreO != FuncionesComunes.NNString(rDestino[0][꾢꿎]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾒 + sp + 꽲꽻 + pSeq + 꽲꾆 + pPreO, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pEscO != FuncionesComunes.NNString(rDestino[0][꾢꾅]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾒 + sp + 꽲꽻 + pSeq + 꽲꿔 + pEscO, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pLongO != FuncionesComunes.NNString(rDestino[0][꽲꽲]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾒 + sp + 꽲꽻 + pSeq + 꽲꾹 + pLongO, 0, 0);
                                        redefinir = true;
                                    }
                                    // The default is compared only when the source has one and it
                                    // does not contain a fixed marker. An empty source default
                                    // never forces redefinition.
                                    if (!string.IsNullOrEmpty(pDefO) && !pDefO.ToUpper().Contains(꽲꿃) && pDefO != FuncionesComunes.NNString(rDestino[0][꽲꾊]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾒 + sp + 꽲꽻 + pSeq + 꽲꽳 + pDefO, 0, 0);
                                        redefinir = true;
                                    }
                                }
                            }
                        }
                    }
                    // Without the parameter table in the destination there is nothing to compare
                    // against, so redefinition is forced even when the source text matched.
                    if (dsDestino.Tables.Contains(꽲꾉) == false)
                    {
                        redefinir = true;
                    }

                    if (redefinir)
                    {
                        // The statement is assembled in order: fixed header and name, the
                        // parameter list from rows of one filter, one entry from a second filter,
                        // then the original body between fixed texts.
                        sSql = 꽲꿄;
                        sSql += 꽲꾐 + sp + 꽲꾀;
                        rArch = dsOrigen.Tables[꽲꾉].Select(꾢꾤 + sp + 꽲꿀, 꾢꾡);
                        if (rArch.Count() > 0)
                        {
                            sSql += 꽲꿈;
                            foreach (DataRow p in rArch)
                            {
                                string pIn = FuncionesComunes.NNString(p[꽲꽭]).ToUpper();
                                string pIO = FuncionesComunes.NNString(p[꽲꾢]).ToUpper();
                                string pPre = FuncionesComunes.NNString(p[꾢꿎]);
                                string pPos = FuncionesComunes.NNString(p[꾢꾅]);
                                string pLong = FuncionesComunes.NNString(p[꽲꽲]);
                                string pDef = FuncionesComunes.NNString(p[꽲꾊]);
                                
                                // A default starting with a fixed prefix stands alone in place of
                                // the type. Otherwise the TypeDDL output comes before the default.
                                // The trimming after the loop drops the last character of the
                                // separator left behind the final parameter.
                                if (pDef.StartsWith(꽲꾘))
                                {
                                    sSql += pIn + 꾉꾮 + pDef + 꾢꽷;
                                }
                                else
                                {
                                    sSql += pIn + 꾉꾮 + TypeDDL(pIO, pLong, pPre, pPos) + 꾉꾮 + pDef + 꾢꽷;
                                }
                            }
                            sSql = FuncionesComunes.Left(sSql.Trim(), sSql.Trim().Length - 1);
                            sSql += 꽲꾏;
                        }
                        rArch = dsOrigen.Tables[꽲꾉].Select(꾢꾤 + sp + 꽲꿏, 꾢꾡);
                        if (rArch.Count() > 0)
                        {
                            // Both branches break, so only the first row of this selection is
                            // used. Its default replaces the TypeDDL type when it is non-empty and
                            // free of the marker.
                            foreach (DataRow rF in rArch)
                            {
                                string pIO = FuncionesComunes.NNString(rF[꽲꾢]).ToUpper();
                                string pPre = FuncionesComunes.NNString(rF[꾢꿎]);
                                string pPos = FuncionesComunes.NNString(rF[꾢꾅]);
                                string pLong = FuncionesComunes.NNString(rF[꽲꽲]);
                                string pDef = FuncionesComunes.NNString(rF[꽲꾊]);
                                if (string.IsNullOrEmpty(pDef) == false && pDef.ToUpper().Contains(꽲꿃) == false)
                                {
                                    sSql += 꽲꿍 + pDef + 꾿;
                                    break;
                                }
                                else
                                {
                                    sSql += 꽲꿍 + TypeDDL(pIO, pLong, pPre, pPos) + 꾿;
                                    break;
                                }
                            }
                        }

                        sSql += 꽲꾂 + xSQLOrig + 꽲꿜;
                        EstructuraScript?.Invoke(sSql);
                    }
                }


                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾭, 0, 0);

                // Next group: each source entry is redefined when it is missing in the destination
                // or when FuenteSqlDifiere reports a change. Unlike the function and routine
                // groups, no Diferencia text is produced. xtype holds source text here, and
                // xSQLOrig keeps it before the replacements.
                rT = dsOrigen.Tables[꽲꿛].Select(꽲꾦);
                i = 0;
                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string TableName = oRowTab[꽲꿝].ToString();
                    string xtype = FuncionesComunes.NNString(oRowTab[꽲꾣]);
                    string xSQLOrig = xtype;
                    xtype = xtype
                        .Replace(꾿, 꾉꾮)
                        .Replace(꾢꿘, 꾉꾮)
                        .Replace(꾢꽶, 꾉꾮);
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾪 + TableName + 꾢꾓, rT.Length, i);

                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    bool redefinir = false;
                    if (dsDestino.Tables[꽲꿛].Select(꽲꿗 + TableName + 꿠).Length == 0)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꿌 + TableName + 꾢꾓, 0, 0);
                        redefinir = true;
                    }
                    else
                    {
                        string fuenteDelta = FuncionesComunes.NNString(dsDestino.Tables[꽲꿛].Select(꽲꿗 + TableName + 꿠)[0][꽲꾣]);
                        if (FuenteSqlDifiere(xSQLOrig, fuenteDelta))
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꽿 + TableName + 꾢꾓, 0, 0);
                            redefinir = true;
                        }
                    }

                    if (redefinir)
                    {
                        // The statement lists the upper-cased field names from a companion table
                        // for this name, each followed by a separator, with the last character
                        // trimmed. Then comes the source text, made to end with a fixed character,
                        // followed by one more fixed text.
                        sSql = 꽲꾌 + TableName + 꽲꿈;
                        rArch = dsOrigen.Tables[꽲꿕].Select(꽲꿗 + TableName + 꿠);
                        foreach (DataRow oFila in rArch)
                        {
                            string xcampo = FuncionesComunes.NNString(oFila[꽭꾬]).ToUpper();
                            sSql += xcampo + 꾢꽷;
                        }
                        sSql = FuncionesComunes.Left(sSql.Trim(), sSql.Trim().Length - 1);
                        sSql += 꽲꽵 + xSQLOrig;
                        if (!sSql.Trim().EndsWith(꽭꾞))
                        {
                            sSql += 꽭꾞;
                        }
                        sSql += 꾿;
                        EstructuraScript?.Invoke(sSql);
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾱, 0, 0);

                // Routine group: same flow as the function group, but parameters are matched by
                // name rather than by sequence. The direction column is also compared, the default
                // is compared unconditionally, and the parameter table is not checked for
                // existence first.
                rT = dsOrigen.Tables[꽲꾫].Select(꽲꿙);
                i = 0;
                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string rutina = oRowTab[꽲꾗].ToString();
                    string xSQL = FuncionesComunes.NNString(oRowTab[꾢꾚]);
                    if (xSQL.Trim().EndsWith(꽭꾞))
                    {
                        xSQL = FuncionesComunes.Left(xSQL.Trim(), xSQL.Trim().Length - 1);
                    }
                    string xSQLOrig = xSQL;
                    xSQL = xSQL.Replace(꾿, 꾉꾮);
                    xSQL = xSQL.Replace(꾢꿘, 꾉꾮);
                    xSQL = xSQL.Replace(꾢꽶, 꾉꾮);
                    if (xSQL.Trim().EndsWith(꽭꾞))
                    {
                        xSQL = FuncionesComunes.Left(xSQL.Trim(), xSQL.Trim().Length - 1);
                    }
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꽱 + rutina + 꾢꾓, rT.Length, i);
                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    rArch = dsDestino.Tables[꽲꾫].Select(꽲꽺 + rutina + 꿠);
                    bool redefinir = false;
                    if (rArch.Length == 0)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾝 + rutina + 꾢꾓, 0, 0);
                        redefinir = true;
                    }
                    else
                    {
                        string fuenteDelta = FuncionesComunes.NNString(rArch[0][꾢꾚]);
                        string fuenteDiferente = FuenteSqlDifiere(xSQLOrig, fuenteDelta)
                            ? Diferencia(NormalizarFuenteSql(xSQLOrig), NormalizarFuenteSql(fuenteDelta))
                            : 꾋;
                        if (string.IsNullOrEmpty(fuenteDiferente) == false)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꿂 + fuenteDiferente, 0, 0);
                            redefinir = true;
                        }
                    }
                    if (redefinir == false)
                    {
                        DataRow[] rOrigen = dsOrigen.Tables[꽲꽯].Select(꽲꽺 + rutina + 꿠, 꾢꾡);
                        DataRow[] rDestino = dsDestino.Tables[꽲꽯].Select(꽲꽺 + rutina + 꿠, 꾢꾡);
                        if (rOrigen.Count() != rDestino.Count())
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽩, 0, 0);
                            redefinir = true;
                        }
                        else if (rOrigen.Count() > 0)
                        {
                            foreach (DataRow p in rOrigen)
                            {
                                string pIO = FuncionesComunes.NNString(p[꽲꽧]).ToUpper();
                                string pNombre = FuncionesComunes.NNString(p[꽲꽥]).ToUpper();
                                string pTipo = FuncionesComunes.NNString(p[꽲꾢]).ToUpper();
                                string pPre = FuncionesComunes.NNString(p[꾢꿎]);
                                string pEsc = FuncionesComunes.NNString(p[꾢꾅]);
                                string pLong = FuncionesComunes.NNString(p[꽲꽲]);
                                string pDef = FuncionesComunes.NNString(p[꽲꾊]);
                                rDestino = dsDestino.Tables[꽲꽯].Select(꽲꽺 + rutina + 꽲꿎 + pNombre + 꽲꽫, 꾢꾡);
                                if (rDestino.Count() == 0)
                                {
                                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽻 + pNombre + 꽲꾋, 0, 0);
                                    redefinir = true;
                                }
                                else
                                {
                                    if (pIO != FuncionesComunes.NNString(rDestino[0][꽲꽧]).ToUpper())
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽻 + pNombre + 꽲꾅 + pIO, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pTipo != FuncionesComunes.NNString(rDestino[0][꽲꾢]).ToUpper())
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽻 + pNombre + 꽲꿑 + pTipo, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pPre != FuncionesComunes.NNString(rDestino[0][꾢꿎]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽻 + pNombre + 꽲꾆 + pPre, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pEsc != FuncionesComunes.NNString(rDestino[0][꾢꾅]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽻 + pNombre + 꽲꿔 + pEsc, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pLong != FuncionesComunes.NNString(rDestino[0][꽲꽲]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽻 + pNombre + 꽲꾴 + pLong, 0, 0);
                                        redefinir = true;
                                    }
                                    if (pDef != FuncionesComunes.NNString(rDestino[0][꽲꾊]))
                                    {
                                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾍 + rutina + 꽲꽻 + pNombre + 꽲꽳 + pDef, 0, 0);
                                        redefinir = true;
                                    }
                                }
                            }
                        }
                    }

                    if (redefinir)
                    {
                        sSql = 꽲꿄;
                        sSql += 꽲꿚 + rutina + 꽲꾀;
                        // Two lists are written. Rows from the first filter handle defaults as in
                        // the function group; rows from the second filter carry only name and
                        // TypeDDL type. Each list has its last character trimmed and receives the
                        // same closing text.
                        rArch = dsOrigen.Tables[꽲꽯].Select(꽲꽺 + rutina + 꽲꾺, 꾢꾡);
                        if (rArch.Count() > 0)
                        {
                            sSql += 꽲꿈;
                            foreach (DataRow oFila in rArch)
                            {
                                string xin = FuncionesComunes.NNString(oFila[꽲꽥]).ToUpper();
                                string xtipo = FuncionesComunes.NNString(oFila[꽲꾢]).ToUpper();
                                string pre = FuncionesComunes.NNString(oFila[꾢꿎]);
                                string pos = FuncionesComunes.NNString(oFila[꾢꾅]);
                                string len = FuncionesComunes.NNString(oFila[꽲꽲]);
                                string def = FuncionesComunes.NNString(oFila[꽲꾊]);
                                
                                if (def.StartsWith(꽲꾘))
                                {
                                    sSql += xin + 꾉꾮 + def + 꾢꽷;
                                }
                                else
                                {
                                    sSql += xin + 꾉꾮 + TypeDDL(xtipo, len, pre, pos) + 꾉꾮 + def + 꾢꽷;
                                }
                            }
                            sSql = FuncionesComunes.Left(sSql.Trim(), sSql.Trim().Length - 1);
                            sSql += 꽲꾏;
                        }
                        rArch = dsOrigen.Tables[꽲꽯].Select(꽲꽺 + rutina + 꽲꾙, 꾢꾡);
                        if (rArch.Count() > 0)
                        {
                            sSql += 꽲꿡;
                            foreach (DataRow oFila in rArch)
                            {
                                string xin = FuncionesComunes.NNString(oFila[꽲꽥]).ToUpper();
                                string xtipo = FuncionesComunes.NNString(oFila[꽲꾢]).ToUpper();
                                string pre = FuncionesComunes.NNString(oFila[꾢꿎]);
                                string pos = FuncionesComunes.NNString(oFila[꾢꾅]);
                                string len = FuncionesComunes.NNString(oFila[꽲꽲]);
                                sSql += xin + 꾉꾮 + TypeDDL(xtipo, len, pre, pos) + 꾢꽷;
                            }
                            sSql = FuncionesComunes.Left(sSql.Trim(), sSql.Trim().Length - 1);
                            sSql += 꽲꾏;
                        }
                        sSql += 꽲꾂 + xSQLOrig + 꽲꿜;
                        EstructuraScript?.Invoke(sSql);
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꿠, 0, 0);

                i = 0;
                // Every row of this source table is visited without a filter. Only entries missing
                // by name in the destination produce a statement; an existing entry is never
                // compared.
                foreach (DataRow oRow in dsOrigen.Tables[꽲꿁].Rows)
                {
                    i += 1;
                    string vista = oRow[꽲꾁].ToString();
                    string xSQL = oRow[꽲꾕].ToString();
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾥 + vista + 꾢꾓, dsOrigen.Tables[꽲꿁].Rows.Count, i);
                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    if (dsDestino.Tables[꽲꿁].Select(꽲꾿 + vista + 꿠).Length == 0)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꿊 + vista + 꾢꾓, 0, 0);
                        sSql = 꽲꿟 + vista.ToUpper() + 꽲꿋 + xSQL + 꽲꾓;
                        EstructuraScript?.Invoke(sSql);
                        continue;
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾳, 0, 0);

                // Last group: the source text loses one trailing fixed character and is compared
                // as in the function group. The statement combines TYPE, one of two fragments
                // chosen by whether NULL equals a fixed value, the text MomentoTrigger returns for
                // ESCALA, PRECISION, and the source text.
                rT = dsOrigen.Tables[꽲꽣].Select(꽲꾃);
                i = 0;
                foreach (DataRow oRowTab in rT)
                {
                    i += 1;
                    string DOMINIO = oRowTab[꽲꾸].ToString();
                    string TYPE = oRowTab[꽭꾜].ToString();
                    string PRECISION = oRowTab[꽲꾛].ToString();
                    string ESCALA = oRowTab[꽲꾰].ToString();
                    string NULL = oRowTab[꽲꾞].ToString();
                    string xSQLOrig = FuncionesComunes.NNString(oRowTab[꾢꾚]);
                    if (xSQLOrig.Trim().EndsWith(꽭꾞))
                    {
                        xSQLOrig = FuncionesComunes.Left(xSQLOrig.Trim(), xSQLOrig.Trim().Length - 1);
                    }
                    string xSQL = xSQLOrig;
                    xSQL = xSQL.Replace(꾿, 꾉꾮);
                    xSQL = xSQL.Replace(꾢꿘, 꾉꾮);
                    xSQL = xSQL.Replace(꾢꽶, 꾉꾮);
                    if (xSQL.Trim().EndsWith(꽭꾞))
                    {
                        xSQL = FuncionesComunes.Left(xSQL.Trim(), xSQL.Trim().Length - 1);
                    }
                    EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꽾 + DOMINIO + 꾢꾓, rT.Length, i);
                    if (DB.CancelarHilo)
                    {
                        throw new Exception(꾢꽺);
                    }
                    bool redefinir = false;
                    if (dsDestino.Tables[꽲꽣].Select(꽲꾼 + DOMINIO + 꿠).Length == 0)
                    {
                        EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾡 + DOMINIO + 꾢꾓, 0, 0);
                        redefinir = true;
                    }
                    else
                    {
                        string fuenteDelta = FuncionesComunes.NNString(dsDestino.Tables[꽲꽣].Select(꽲꾼 + DOMINIO + 꿠)[0][꾢꾚]);
                        string fuenteDiferente = FuenteSqlDifiere(xSQLOrig, fuenteDelta)
                            ? Diferencia(NormalizarFuenteSql(xSQLOrig), NormalizarFuenteSql(fuenteDelta))
                            : 꾋;
                        if (string.IsNullOrEmpty(fuenteDiferente) == false)
                        {
                            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾇 + DOMINIO + 꽲꿂 + fuenteDiferente, 0, 0);
                            redefinir = true;
                        }
                    }

                    if (redefinir)
                    {
                        sSql = 꽲꿄;
                        sSql += 꽲꽷 + DOMINIO + 꽲꽨 + TYPE + 꾿;
                        if (NULL == 꾉꿅)
                        {
                            sSql += 꽲꾲;
                        }
                        else
                        {
                            sSql += 꽲꾟;
                        }
                        sSql += MomentoTrigger(ESCALA);
                        sSql += 꽲꾻 + PRECISION + 꾿;
                        sSql += 꽲꾀 + xSQLOrig + 꽲꽢;
                        sSql += 꽲꿞;
                        EstructuraScript?.Invoke(sSql);
                    }
                }

                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꽬, 0, 0);
                // Reached only when no section threw. The fixed success value is returned, and the
                // finally block still runs afterwards.
                return 꽼꿈;
            }
            catch (Exception ex)
            {
                // Every failure lands here, including cancellation and the empty-schema checks.
                // The message is reported through EstructuraOutput and also returned after a fixed
                // prefix.
                EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + 꽲꾩 + ex.Message, 0, 0);
                return 꽲꽽 + ex.Message;
            }
            finally
            {
                // Closes the connection on every exit path, for example when GetSchema throws
                // while a connection is open. It also clears CancelarHilo so the next run starts
                // uncancelled.
                DB.CerrarConexion();
                DB.CancelarHilo = false;
            }
        }
    }
}
