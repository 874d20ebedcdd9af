/*
 * Keeps export definitions stored through the Entorno: an export header, its input parameters, its
 * files (each holding its own SQL) and each file's output columns. ConsultarDatos turns the inputs
 * into a parameter dictionary and runs every file's SQL with it. It then adds computed columns by
 * evaluating per-row expressions, and the Evaluator reads variables from the row held in
 * currentRow. The delete, import and save methods each open a transaction on EN.DB, report
 * progress through EN.Worker and then commit or roll back. ValidarSQLArchivo checks a file's SQL
 * parameters against the inputs and builds its output column table, and ValidarSalidasArchivo
 * checks fixed-width column positions.
 */
using System.Collections.Generic;
using System.Data;
using Comunes;

namespace SylaVel
{
    /// <summary>
    /// Has no state of its own beyond EN, the current evaluator and the row being evaluated, so one
    /// instance should not run two ConsultarDatos calls at once.
    /// </summary>
    public class BEExportaciones
    {
        /// <summary>
        /// Gives access to the database (EN.DB), query execution (EN.Query) and progress reporting
        /// (EN.Worker). Every method here depends on it.
        /// </summary>
        public Entorno EN;
        /// <summary>
        /// Backing field; assign through Evaluador so the variable callback is moved along with it.
        /// </summary>
        Evaluator _Evaluador;
        /// <summary>
        /// The setter detaches the handler from the old evaluator before attaching it to the new
        /// one. Only the current evaluator calls back into this object, and replacing it does not
        /// leave a second subscription.
        /// </summary>
        Evaluator Evaluador
        {
            get { return _Evaluador; }
            set
            {
                if (_Evaluador != null) _Evaluador.GetVariable -= Evaluador_GetVariable;
                _Evaluador = value;
                if (_Evaluador != null) _Evaluador.GetVariable += Evaluador_GetVariable;
            }
        }
        /// <summary>
        /// Shared between the computed-column loop in ConsultarDatos and Evaluador_GetVariable. It
        /// is not cleared after the loop, so it keeps the last row that was evaluated.
        /// </summary>
        DataRow currentRow;
        public BEExportaciones(Entorno valEN)
        {
            // Assigned through the property rather than the field so that the GetVariable handler
            // is attached from the start.
            Evaluador = new Evaluator();
            EN = valEN;
        }

        #region Exportaciones
        /// <summary>
        /// Runs a fixed query for the list of exports. A failure is rethrown with a message text,
        /// and the original exception is kept as the inner exception.
        /// </summary>
        public DataTable ConsultarExportaciones()
        {
            try
            {
                string strExportaciones = NombresString.Get2("CONST020A");

                return EN.Query(strExportaciones);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(Textos.Get2("MSGERR001"), ex);
            }
        }

        /// <summary>
        /// Loads the file record by number and, only if Validar succeeds, runs its stored SQL_ with
        /// the given parameters. Returns null when validation fails. Any exception is replaced by a
        /// new one that carries only a message.
        /// </summary>
        public DataTable ConsultarQueryExportacion(Dictionary<string, object> cp, int NumDetExp)
        {
            try
            {
                string strQueryExportacion = null;

                DETEXPORTACIONES detexportacion = new DETEXPORTACIONES(EN);
                detexportacion.NUMERO_ = NumDetExp;
                if (detexportacion.Validar())
                {
                    strQueryExportacion = detexportacion.SQL_;
                    // The parameters are loaded into EN.DB first so they are in place when
                    // EN.Query runs the stored SQL.
                    EN.DB.ImportParameters(cp);

                    return EN.Query(strQueryExportacion);
                }

                return null;
            }
            catch (System.Exception)
            {
                throw new System.Exception(Textos.Get2("MSGERR032"));
            }
        }

        /// <summary>
        /// Builds the query by placing the export number between two fixed text fragments. On any
        /// failure it returns null instead of throwing.
        /// </summary>
        public DataTable ConsultarEntradas(int pExportacion)
        {
            try
            {
                string strQueryEntradas = NombresString.Get2("CONST015A") + pExportacion.ToString() + NombresString.Get2("CONST016A");
                return EN.Query(strQueryEntradas);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns one DataTable per file of export id, each named after the file. A null cp is
        /// replaced with an empty dictionary, so callers may omit it.
        /// </summary>
        public DataSet ConsultarDatos(int id, Dictionary<string, object> cp = null)
        {
            DataSet dsResultado = new DataSet();
            if (cp == null) cp = new Dictionary<string, object>();

            try
            {
                // A null result (query failure) or an empty table just means no input values are
                // added to cp.
                DataTable dtEntradas = ConsultarEntradasExportacion(id);
                if (dtEntradas != null && dtEntradas.Rows.Count > 0)
                {
                    foreach (DataRow dRow in dtEntradas.Rows)
                    {
                        string strParametro = FuncionesComunes.NNString(dRow[NombresString.Get2("CONST017B")]);
                        string strValor = FuncionesComunes.NNString(dRow[NombresString.Get2("CONST029A")]);
                        // For inputs whose type column equals 60, the value is normalised to one
                        // of two fixed strings. It becomes the first when it matches either of two
                        // constants (the first compared in lower case), and the second otherwise.
                        if (FuncionesComunes.NNInt32(dRow[NombresString.Get2("CONST018A")]) == 60)
                        {
                            strValor = strValor.ToLower() == NombresString.Get2("CONST099A") ||
                                       strValor == NombresString.Get2("CONST010B") ? NombresString.Get2("CONST010B") : NombresString.Get2("CONST100A");
                        }
                        // Keys already present are not overwritten, so values passed in by the
                        // caller take precedence over stored input values. Example: cp holds X=5
                        // and the input row for X has 3, so X stays 5.
                        if (!cp.ContainsKey(strParametro)) cp.Add(strParametro, strValor);
                    }
                }

                string strArchivos = NombresString.Get2("CONST056A");

                // The file list query takes a single named parameter bound to id.
                EN.DB.AddParameter(NombresString.Get2("CONST057A"), id);
                DataTable dtArchivos = EN.Query(strArchivos);

                // Clearing before importing means each file query sees only the cp entries, not
                // the id parameter used just above.
                EN.DB.ClearAllParameters();
                EN.DB.ImportParameters(cp);

                foreach (DataRow dRow in dtArchivos.Rows)
                {
                    // Each file row carries its own SQL text, which is run here, and the name
                    // given to the resulting table.
                    DataTable dtArchivo = EN.Query(FuncionesComunes.NNString(dRow[NombresString.Get2("CONST058A")]));
                    dtArchivo.TableName = FuncionesComunes.NNString(dRow[NombresString.Get2("CONST059A")]);
                    // The column count is captured once, so columns added inside the loop are not
                    // scanned again. Example: with 3 columns of which one matches, the table ends
                    // with 4 columns but the loop stops after index 2.
                    for (int i = 0, cantColumns = dtArchivo.Columns.Count; i < cantColumns; i++)
                    {
                        if (dtArchivo.Columns[i].ColumnName.StartsWith(NombresString.Get2("CONST061A")))
                        {
                            string colName = dtArchivo.Columns[i].ColumnName;
                            // A fresh evaluator is used for each computed column, and the property
                            // setter moves the variable handler onto it.
                            Evaluador = new Evaluator();
                            // Every occurrence of the matching prefix text in the name is replaced
                            // to form the name of the new column.
                            string newColName = colName.Replace(NombresString.Get2("CONST061A"), NombresString.Get2("CONST060A"));
                            DataColumn newColumn = new DataColumn(newColName) { DataType = System.Type.GetType(NombresString.Get2("CONST013A")) };
                            dtArchivo.Columns.Add(newColumn);
                            foreach (DataRow dtRow in dtArchivo.Rows)
                            {
                                // Must be set before evaluating, because the GetVariable callback
                                // resolves variable names against this row.
                                currentRow = dtRow;
                                try
                                {
                                    var operacion = FuncionesComunes.NNString(dtRow[colName]);
                                    // The cell's text is the expression. The result is rounded to
                                    // 4 decimals, so 2.345678 becomes 2.3457.
                                    dtRow[newColName] = System.Math.Round(Evaluador.EvalDouble(ref operacion), 4);
                                }
                                catch (System.Exception)
                                {
                                    // A failing expression writes 0 in that cell and the remaining
                                    // rows are still evaluated.
                                    dtRow[newColName] = 0;
                                }
                            }
                        }
                    }

                    dsResultado.Tables.Add(dtArchivo);
                }
            }
            catch (System.Exception)
            {
                // Any failure, including one in a single file query, discards all tables and
                // raises a message-only exception.
                throw new System.Exception(Textos.Get2("MSGERR028"));
            }

            return dsResultado;
        }

        /// <summary>
        /// Same query pattern as ConsultarEntradas with a different leading fragment. Returns null
        /// on failure, which ConsultarDatos treats as no inputs.
        /// </summary>
        public DataTable ConsultarEntradasExportacion(int pExporation)
        {
            try
            {
                string strQueryEntradas = NombresString.Get2("CONST025A") + pExporation.ToString() + NombresString.Get2("CONST016A");
                return EN.Query(strQueryEntradas);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the files of an export by concatenating its number into the query. Returns null on
        /// failure.
        /// </summary>
        public DataTable ConsultarArchivos(int piExporation)
        {
            try
            {
                string strArchivos = NombresString.Get2("CONST022A") + piExporation.ToString() + NombresString.Get2("CONST016A");
                return EN.Query(strArchivos);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the outputs of one file, using a different closing fragment. Returns null on
        /// failure.
        /// </summary>
        public DataTable ConsultarSalidas(int piDetExportacion)
        {
            try
            {
                string strSalidas = NombresString.Get2("CONST062A") +
                  piDetExportacion.ToString() + NombresString.Get2("CONST063A");
                return EN.Query(strSalidas);
            }
            catch (System.Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Called by the evaluator for each variable in an expression. Variable names are column
        /// names of currentRow, and the value is returned as a decimal. When there is no current
        /// row, 0d (a double) is returned instead.
        /// </summary>
        private void Evaluador_GetVariable(string name, ref object value)
        {
            // A database null is returned by the DataRow indexer as DBNull rather than null, so it
            // passes this test and is handed to NNDecimal. An unknown column name makes the
            // indexer throw, and the caller's catch then writes 0.
            if (currentRow != null && currentRow[name] != null)
            {
                value = FuncionesComunes.NNDecimal(currentRow[name]);
            }
            else
            {
                value = 0d;
            }
        }

        /// <summary>
        /// Deletes in dependency order inside one transaction: for each file, its outputs and then
        /// the file, then the export's inputs, then the header itself. Any exception rolls
        /// everything back and returns false.
        /// </summary>
        public bool EliminarExportacion(EXPORTACIONES poExportacion)
        {
            try
            {
                EN.DB.InicioTransaccion();
                // Progress is reported at 0 with a fixed message before any deletion starts.
                EN.Worker.ReportProgress(0, Textos.Get2("MSGERR030"));

                if (poExportacion.NUMERO_ != 0)
                {
                    // File rows are identified by the CONST012A column, which is also used for
                    // output and input ids below.
                    DataTable dtArchivos = ConsultarArchivosExportacion(poExportacion.NUMERO_);
                    foreach (DataRow dRowArchivo in dtArchivos.Rows)
                    {
                        DETEXPORTACIONES detexportacion = new DETEXPORTACIONES(EN);
                        detexportacion.NUMERO_ = FuncionesComunes.NNInt32(dRowArchivo[NombresString.Get2("CONST012A")]);
                        DataTable dtSalidas = ConsultarSalidaExportacion(detexportacion.NUMERO_);
                        foreach (DataRow dtSalida in dtSalidas.Rows)
                        {
                            SALIDAEXPORTACIONES salidaexportaciones = new SALIDAEXPORTACIONES(EN);
                            salidaexportaciones.NUMERO_ = FuncionesComunes.NNInt32(dtSalida[NombresString.Get2("CONST012A")]);
                            salidaexportaciones.Eliminar();
                        }
                        detexportacion.Eliminar();
                    }
                    DataTable dtEntradas = ConsultarEntradas(poExportacion.NUMERO_);
                    foreach (DataRow dRowEntrada in dtEntradas.Rows)
                    {
                        ENTRADAEXPORTACIONES entradaexportaciones = new ENTRADAEXPORTACIONES(EN);
                        entradaexportaciones.NUMERO_ = FuncionesComunes.NNInt32(dRowEntrada[NombresString.Get2("CONST012A")]);
                        entradaexportaciones.Eliminar();
                    }
                    poExportacion.Eliminar();
                }
                else
                {
                    // The transaction opened above is rolled back before returning.
                    EN.DB.RollbackTransaccion();
                    return false;
                }
                EN.DB.FinTransaccion();
                return true;
            }
            catch (System.Exception)
            {
                EN.DB.RollbackTransaccion();
                return false;
            }
        }

        /// <summary>
        /// Copies headers, inputs, files and outputs from a dataset into new records inside one
        /// transaction. Each record gets a new number, and its children are re-linked to it. A null
        /// dataset or a missing header table commits nothing and still returns true. Child tables
        /// that are absent are simply skipped.
        /// </summary>
        public bool Importar(DataSet poDs)
        {
            try
            {
                EN.DB.InicioTransaccion();
                EN.Worker.ReportProgress(0, Textos.Get2("MSGERR030"));

                if (poDs != null && poDs.Tables.Contains(NombresString.Get2("CONST014B")))
                {
                    foreach (DataRow dRowExportacion in poDs.Tables[NombresString.Get2("CONST014B")].Rows)
                    {
                        EXPORTACIONES exportaciones = new EXPORTACIONES(EN);
                        exportaciones.SetProperty(dRowExportacion);
                        // The original number is kept because child rows in the dataset still
                        // point to it.
                        int ixIdExportacion = exportaciones.NUMERO_;
                        // Zeroing the number makes Agregar create a new record. After that,
                        // NUMERO_ is used as the new parent key.
                        exportaciones.NUMERO_ = 0;
                        // If the header cannot be added, its children are skipped but later header
                        // rows are still processed.
                        if (exportaciones.Agregar())
                        {
                            if (poDs.Tables.Contains(NombresString.Get2("CONST046A")))
                            {
                                foreach (DataRow dRowEntrada in poDs.Tables[NombresString.Get2("CONST046A")].Rows)
                                {
                                    // Example: a header imported with number 7 that receives
                                    // number 42 takes every input row whose link column equals 7,
                                    // and those rows are inserted with NUMEXP_ 42.
                                    if (ixIdExportacion == FuncionesComunes.NNInt32(dRowEntrada[NombresString.Get2("CONST048A")]))
                                    {
                                        ENTRADAEXPORTACIONES entradaexportaciones = new ENTRADAEXPORTACIONES(EN);
                                        entradaexportaciones.SetProperty(dRowEntrada);
                                        entradaexportaciones.NUMERO_ = 0;
                                        entradaexportaciones.NUMEXP_ = exportaciones.NUMERO_;
                                        entradaexportaciones.Agregar();
                                    }
                                }
                            }
                            if (poDs.Tables.Contains(NombresString.Get2("CONST042A")))
                            {
                                foreach (DataRow dRowDetExportacion in poDs.Tables[NombresString.Get2("CONST042A")].Rows)
                                {
                                    if (ixIdExportacion == FuncionesComunes.NNInt32(dRowDetExportacion[NombresString.Get2("CONST048A")]))
                                    {
                                        DETEXPORTACIONES detexportaciones = new DETEXPORTACIONES(EN);
                                        detexportaciones.SetProperty(dRowDetExportacion);
                                        // Kept so that output rows, which link to the file's
                                        // original number, can be matched below.
                                        int ixIdDetExportacion = detexportaciones.NUMERO_;
                                        detexportaciones.NUMERO_ = 0;
                                        detexportaciones.NUMEXP_ = exportaciones.NUMERO_;
                                        detexportaciones.Agregar();
                                        if (poDs.Tables.Contains(NombresString.Get2("CONST044A")))
                                        {
                                            foreach (DataRow dRowSalida in poDs.Tables[NombresString.Get2("CONST044A")].Rows)
                                            {
                                                // Outputs are matched on their own link column
                                                // against the file's original number. They are then
                                                // re-pointed to the file's new number.
                                                if (ixIdDetExportacion == FuncionesComunes.NNInt32(dRowSalida[NombresString.Get2("CONST045A")]))
                                                {
                                                    SALIDAEXPORTACIONES salidaexportaciones = new SALIDAEXPORTACIONES(EN);
                                                    salidaexportaciones.SetProperty(dRowSalida);
                                                    salidaexportaciones.NUMERO_ = 0;
                                                    salidaexportaciones.NUMDET_ = detexportaciones.NUMERO_;
                                                    salidaexportaciones.Agregar();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                EN.DB.FinTransaccion();
                return true;
            }
            catch (System.Exception)
            {
                EN.DB.RollbackTransaccion();
                return false;
            }
        }

        /// <summary>
        /// Lists the file records of an export, whose CONST012A values EliminarExportacion uses as
        /// file numbers. Returns null on failure.
        /// </summary>
        public DataTable ConsultarArchivosExportacion(int pExporation)
        {
            try
            {
                string strArchivos = NombresString.Get2("CONST023A") + pExporation.ToString() + NombresString.Get2("CONST016A");
                return EN.Query(strArchivos);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the stored outputs of one file, which are the rows that the delete and save paths
        /// remove by CONST012A. Returns null on failure.
        /// </summary>
        public DataTable ConsultarSalidaExportacion(int pDetExporation)
        {
            try
            {
                string strSalidas = NombresString.Get2("CONST050A") +
                  pDetExporation.ToString() + NombresString.Get2("CONST063A");
                return EN.Query(strSalidas);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Convenience overload; the error text is discarded.
        /// </summary>
        public bool GrabarArchivo(DETEXPORTACIONES archivo, DataTable dtSalidas)
        {
            string strErr = NombresString.Get2("CONST009A");
            return GrabarArchivo(archivo, dtSalidas, ref strErr);
        }

        /// <summary>
        /// Saves a file and replaces its outputs as a whole. An existing file (nonzero number) is
        /// modified and all its previous outputs are deleted. A new file is added. Then every row
        /// of dtSalidas is inserted as a fresh output. On failure the transaction is rolled back
        /// and strErr receives the exception message.
        /// </summary>
        public bool GrabarArchivo(DETEXPORTACIONES archivo, DataTable dtSalidas, ref string strErr)
        {
            try
            {
                EN.DB.InicioTransaccion();
                EN.Worker.ReportProgress(0, Textos.Get2("MSGERR030"));

                if (archivo.NUMERO_ != 0)
                {
                    if (!archivo.Modificar(NombresString.Get2("CONST009A"), ref strErr))
                    {
                        // The message combines a fixed prefix with the error text from Modificar.
                        // The catch below copies it into strErr.
                        throw new System.Exception(Textos.Get2("MSGERR024") + strErr);
                    }
                    DataTable dtSalidasAnterior = ConsultarSalidaExportacion(archivo.NUMERO_);
                    foreach (DataRow dtSalida in dtSalidasAnterior.Rows)
                    {
                        SALIDAEXPORTACIONES salidaexportaciones = new SALIDAEXPORTACIONES(EN);
                        salidaexportaciones.NUMERO_ = FuncionesComunes.NNInt32(dtSalida[NombresString.Get2("CONST012A")]);
                        salidaexportaciones.Eliminar();
                    }
                }
                else
                {
                    if (!archivo.Agregar(false, ref strErr))
                    {
                        throw new System.Exception(Textos.Get2("MSGERR021") + strErr);
                    }
                }

                if (dtSalidas != null)
                {
                    foreach (DataRow dSalidasRow in dtSalidas.Rows)
                    {
                        SALIDAEXPORTACIONES salidaexportaciones = new SALIDAEXPORTACIONES(EN);
                        // For a new file, this uses the number set by the Agregar call above.
                        salidaexportaciones.NUMDET_ = archivo.NUMERO_;
                        salidaexportaciones.CAMPO_ = FuncionesComunes.NNString(dSalidasRow[NombresString.Get2("CONST020B")]);
                        salidaexportaciones.ORDEN_ = FuncionesComunes.NNInt32(dSalidasRow[NombresString.Get2("CONST019B")]);
                        salidaexportaciones.NOMBRE_ = FuncionesComunes.NNString(dSalidasRow[NombresString.Get2("CONST029A")]);
                        // The type is stored as text, matching the type name string written by
                        // ValidarSQLArchivo.
                        salidaexportaciones.TIPO_ = FuncionesComunes.NNString(dSalidasRow[NombresString.Get2("CONST018A")]);
                        salidaexportaciones.DESDE_ = FuncionesComunes.NNInt32(dSalidasRow[NombresString.Get2("CONST065A")]);
                        salidaexportaciones.HASTA_ = FuncionesComunes.NNInt32(dSalidasRow[NombresString.Get2("CONST066A")]);
                        salidaexportaciones.FORMAT_ = FuncionesComunes.NNString(dSalidasRow[NombresString.Get2("CONST067A")]);
                        salidaexportaciones.Agregar();
                    }
                }
                EN.DB.FinTransaccion();
                return true;
            }
            catch (System.Exception ex)
            {
                EN.DB.RollbackTransaccion();
                strErr = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Deletes a file's outputs first and then the file, in one transaction. Any exception
        /// rolls back and returns false.
        /// </summary>
        public bool EliminarArchivo(DETEXPORTACIONES archivo)
        {
            try
            {
                EN.DB.InicioTransaccion();
                EN.Worker.ReportProgress(0, Textos.Get2("MSGERR030"));

                if (archivo.NUMERO_ != 0)
                {
                    DataTable dtSalidas = ConsultarSalidaExportacion(archivo.NUMERO_);
                    foreach (DataRow dtSalida in dtSalidas.Rows)
                    {
                        SALIDAEXPORTACIONES salidaexportaciones = new SALIDAEXPORTACIONES(EN);
                        salidaexportaciones.NUMERO_ = FuncionesComunes.NNInt32(dtSalida[NombresString.Get2("CONST012A")]);
                        salidaexportaciones.Eliminar();
                    }
                    archivo.Eliminar();
                }
                else
                {
                    // Here too, the transaction that was opened is rolled back before returning false.
                    EN.DB.RollbackTransaccion();
                    return false;
                }
                EN.DB.FinTransaccion();
                return true;
            }
            catch (System.Exception)
            {
                EN.DB.RollbackTransaccion();
                return false;
            }
        }

        /// <summary>
        /// Checks that every parameter named in the SQL exists among the inputs. It then runs the
        /// SQL with those parameters set to null and turns the result columns into a new output
        /// table in dtSalidas. Returns false with strErr set for a parameter or column problem, and
        /// throws for other failures.
        /// </summary>
        public bool ValidarSQLArchivo(string SQL, DataTable dtEntradas, ref DataTable dtSalidas, ref string strErr)
        {
            if (string.IsNullOrEmpty(SQL)) return false;

            // Splits on the parameter marker. Each piece after the first is expected to start with
            // a parameter name.
            string[] aSQLInst = SQL.Split(new string[] { NombresString.Get2("CONST094A") }, System.StringSplitOptions.RemoveEmptyEntries);
            var parametros = new List<string>();
            // The first piece is the text before the first marker, so it is skipped.
            int cantInst = 0;
            string[] strOpers = new string[] { NombresString.Get2("CONST016A"),
                NombresString.Get2("CONST095A"), NombresString.Get2("CONST096A"),
                NombresString.Get2("CONST028B"), NombresString.Get2("CONST103A").ToString(), NombresString.Get2("CONST104A").ToString() };

            try
            {
                foreach (string strInstrucion in aSQLInst)
                {
                    string strParametro = strInstrucion;
                    if (cantInst > 0)
                    {
                        strParametro = strParametro.Trim();
                        // Terminators are applied in array order, each cutting at its first
                        // occurrence, so later cuts work on the text already shortened.
                        foreach (string strOper in strOpers)
                        {
                            if (strParametro.Contains(strOper))
                            {
                                strParametro = strParametro.Substring(0, strParametro.IndexOf(strOper));
                            }
                        }
                        // Only one trailing character is removed. Example: "Fecha," ends in a
                        // comma, so it becomes "Fecha".
                        if (!System.Char.IsLetterOrDigit(System.Char.Parse(strParametro.Substring(strParametro.Length - 1, 1))))
                        {
                            strParametro = strParametro.Substring(0, strParametro.Length - 1);
                        }
                        parametros.Add(strParametro);
                    }
                    cantInst++;
                }

                // Every input name is added with a null value, whether or not the SQL uses it. The
                // values are only there to declare the parameters for the test run.
                Dictionary<string, object> cp = new Dictionary<string, object>();

                if (dtEntradas != null && dtEntradas.Rows.Count > 0)
                {
                    if (parametros.Count > 0)
                    {
                        foreach (string strParametro in parametros)
                        {
                            bool parametroEncontrado = false;
                            foreach (DataRow dtEntrada in dtEntradas.Rows)
                            {
                                if (!cp.ContainsKey(FuncionesComunes.NNString(dtEntrada[NombresString.Get2("CONST017B")])))
                                {
                                    cp.Add(FuncionesComunes.NNString(dtEntrada[NombresString.Get2("CONST017B")]), null);
                                }

                                // Matching ignores case and surrounding spaces, so "FECHA "
                                // matches "fecha".
                                if (FuncionesComunes.NNString(dtEntrada[NombresString.Get2("CONST017B")]).ToLower().Trim() == strParametro.ToLower().Trim())
                                {
                                    parametroEncontrado = true;
                                }
                            }

                            // Stops at the first parameter that has no matching input.
                            if (!parametroEncontrado)
                            {
                                strErr = Textos.Get2("MSGERR031");
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    // With no inputs, any parameter in the SQL is an error, while SQL without
                    // parameters goes on to run.
                    if (parametros.Count > 0)
                    {
                        strErr = Textos.Get2("MSGERR031");
                        return false;
                    }
                }

                // Only the column layout of this result is used; its rows are ignored.
                DataTable dtResult = EN.Query(SQL, cp);

                if (dtResult != null && dtResult.Columns.Count > 0)
                {
                    // Builds the same fields that GrabarArchivo reads. The key on the field-name
                    // column makes each name appear only once.
                    dtSalidas = new System.Data.DataTable();
                    dtSalidas.Columns.Add(NombresString.Get2("CONST012A"));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST045A"));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST020B"));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST019B"), System.Type.GetType(NombresString.Get2("CONST007B")));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST029A"));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST018A"));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST065A"));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST066A"));
                    dtSalidas.Columns.Add(NombresString.Get2("CONST067A"));

                    dtSalidas.PrimaryKey = new DataColumn[] { dtSalidas.Columns[NombresString.Get2("CONST020B")] };

                    // Order is the 1-based position of the column in the result.
                    int ixOrden = 0;

                    foreach (System.Data.DataColumn dtColumn in dtResult.Columns)
                    {
                        ixOrden++;
                        string tipo = dtColumn.DataType.ToString();
                        string nombre = dtColumn.ColumnName;
                        if (!dtSalidas.Rows.Contains(nombre))
                        {
                            // New rows get zero ids and positions, a display name equal to the
                            // column name, the .NET type name as text and a fixed default format.
                            dtSalidas.Rows.Add(0, 0, nombre, ixOrden, nombre, tipo, 0, 0, NombresString.Get2("CONST009A"));
                        }
                        else
                        {
                            // A name already present keeps its row, and only its order is updated.
                            dtSalidas.Rows.Find(nombre)[NombresString.Get2("CONST019B")] = ixOrden;
                        }
                    }
                }
                else
                {
                    // A null result or one with no columns is reported as an error rather than
                    // thrown.
                    strErr = Textos.Get2("MSGERR033");
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions, including those from the test run, are wrapped with a message and
                // keep the original as the inner exception.
                throw new System.Exception(Textos.Get2("MSGERR029"), ex);
            }
            return true;
        }

        /// <summary>
        /// Convenience overload; the error text is discarded.
        /// </summary>
        public bool ValidarSalidasArchivo(TiposDeArchivo Tipo, DataTable dtSalidas)
        {
            string strErr = NombresString.Get2("CONST009A");
            return ValidarSalidasArchivo(Tipo, dtSalidas, ref strErr);
        }

        /// <summary>
        /// Only fixed-width text files with a non-null table are checked, and every other case
        /// returns true. Each sorted row must have a positive start and end, a start no greater
        /// than its end, and a start exactly one past the previous end, so the first column must
        /// start at 1. Example: 1–10 then 11–15 passes, 1–10 then 12–15 fails on the gap, and 1–10
        /// then 10–15 fails on the overlap.
        /// </summary>
        public bool ValidarSalidasArchivo(TiposDeArchivo Tipo, DataTable dtSalidas, ref string strErr)
        {
            strErr = NombresString.Get2("CONST009A");

            try
            {
                if (Tipo == TiposDeArchivo.TxtAnchoFijo && dtSalidas != null)
                {
                    // This sets the sort on the caller's DefaultView, and the setting stays after
                    // the method returns.
                    dtSalidas.DefaultView.Sort = NombresString.Get2("CONST068A");
                    int desdeañterior = 0;
                    foreach (DataRowView dataRowView in dtSalidas.DefaultView)
                    {
                        if (FuncionesComunes.NNInt32(dataRowView[NombresString.Get2("CONST065A")]) <= 0 ||
                            FuncionesComunes.NNInt32(dataRowView[NombresString.Get2("CONST066A")]) <= 0)
                        {
                            // The error text includes the failing row's order value between two
                            // fixed fragments.
                            strErr = NombresString.Get2("CONST069A") + FuncionesComunes.NNString(dataRowView[NombresString.Get2("CONST019B")]) +
                                NombresString.Get2("CONST070A");
                            return false;
                        }
                        if (FuncionesComunes.NNInt32(dataRowView[NombresString.Get2("CONST065A")]) >
                            FuncionesComunes.NNInt32(dataRowView[NombresString.Get2("CONST066A")]))
                        {
                            strErr = NombresString.Get2("CONST069A") + FuncionesComunes.NNString(dataRowView[NombresString.Get2("CONST019B")]) +
                                NombresString.Get2("CONST071A");
                            return false;
                        }
                        if ((desdeañterior + 1) == FuncionesComunes.NNInt32(dataRowView[NombresString.Get2("CONST065A")]))
                        {
                            desdeañterior = FuncionesComunes.NNInt32(dataRowView[NombresString.Get2("CONST066A")]);
                        }
                        else
                        {
                            strErr = NombresString.Get2("CONST069A") + FuncionesComunes.NNString(dataRowView[NombresString.Get2("CONST019B")]) +
                                NombresString.Get2("CONST072A");
                            return false;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(Textos.Get2("MSGERR034"), ex);
            }

            return true;
        }
        #endregion

    }
}
