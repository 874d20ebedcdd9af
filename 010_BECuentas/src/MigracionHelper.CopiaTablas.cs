/*
 * Copies every row of one table from the EntOrigen environment to the EntNuevo environment in one
 * of two ways: one parameterized INSERT per row (PasaTablaAFB4), or literal-valued INSERT
 * statements sent in batches of up to 250 rows (PasaTablaAFB4PorBloque). Both methods count the
 * source rows first and take the column layout from the reader's schema. They then stream the
 * reader, reporting progress through EstructuraOutput or through a table-specific event chosen by
 * table name. Each returns a text summary of migrated and unmigrated counts, or the exception
 * message framed by rule lines. LimpiarSatelitesHuerfanosCorte runs a fixed list of statements
 * against a destination and logs each outcome, and SqlCommentOnColumn only builds statement text.
 */
using System;
using System.Data;
using App;
using SylaVel;
using Comunes;

namespace BE_Cuentas
{
    public partial class MigracionHelper
    {
        /// <summary>
        /// Runs each statement in the list against dest and logs one line per child table; a
        /// failing statement does not stop the loop, so the remaining pairs still run.
        /// </summary>
        private void LimpiarSatelitesHuerfanosCorte(Entorno dest)
        {
            // In each pair, the first element is a table name used only in log text and the second
            // is the SQL actually executed; statements run in array order.
            var pares = new (string hijo, string cab)[] {
                (StringTable.SatelitePar1Tabla(), StringTable.SatelitePar1Sql()), (StringTable.SatelitePar2Tabla(), StringTable.SatelitePar2Sql()),
                (StringTable.SatelitePar3Tabla(), StringTable.SatelitePar3Sql()), (StringTable.SatelitePar4Tabla(), StringTable.SatelitePar4Sql()),
                (StringTable.SatelitePar5Tabla(), StringTable.SatelitePar5Sql()), (StringTable.SatelitePar6Tabla(), StringTable.SatelitePar6Sql()),
                (StringTable.SatelitePar7Tabla(), StringTable.SatelitePar7Sql()),
            };
            // Header line for the run; the two zero arguments mark it as a message without
            // progress counts, the same convention the copy methods use for their final summaries.
            EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.TituloLimpiezaSatelites(), 0, 0);
            foreach (var (hijo, cab) in pares)
            {
                // marca starts as Inicial() and is passed by ref; the failure branch below prints
                // whatever EjecutarQuery left in it as the error text.
                string marca = StringTable.Inicial();
                // On success the child table name is logged. On failure a line is written only
                // when marca is non-empty and contains neither ErrorIgnorado1() nor
                // ErrorIgnorado2() (compared ignoring case), so failures with empty text or one of
                // those markers are passed over silently.
                if (dest.EjecutarQuery(cab, true, ref marca))
                {
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.Separador() + hijo + StringTable.SateliteLimpiado(), 0, 0);
                }
                else if (!string.IsNullOrEmpty(marca) && marca.IndexOf(StringTable.ErrorIgnorado1(), StringComparison.OrdinalIgnoreCase) < 0 && marca.IndexOf(StringTable.ErrorIgnorado2(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // The failure line appends the raw marca text after the table name and
                    // SateliteNoDepurado().
                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.Separador() + hijo + StringTable.SateliteNoDepurado() + marca, 0, 0);
                }
            }
        }

        /// <summary>
        /// Transfiere los datos de una tabla de FB3 a FB4.
        /// </summary>
        private string PasaTablaAFB4(string Tabla, Entorno EntOrigen, Entorno EntNuevo)
        {
            // Texto collects the summary; if the reader comes back null nothing is appended and
            // Inicial() is returned unchanged.
            string Texto = StringTable.Inicial();
            // SQLI starts with the insert prefix, the table name and the opening of the parameter
            // list; the parameters and CierreParametros() are appended only after the schema has
            // been read.
            string SQLI = StringTable.InsertPrefijo() + Tabla + StringTable.InsertParametros();

            try
            {
                // The count comes from a separate query before the read. It supplies the total in
                // the "i of Cantidad" progress text, and a count of zero or less returns
                // ResultadoSinRegistros() without opening a reader.
                int Cantidad = EntOrigen.DB.GetNumber(StringTable.SelectCount() + Tabla);//Total de registros de origen
                if (Cantidad > 0)
                {
                    // A single reader walks every source row; it is read forward once, so the
                    // column loop and the row loop both depend on it staying open until the
                    // summary.
                    IDataReader drOrigen = EntOrigen.DB.GetReader(StringTable.SelectTodo() + Tabla);
                    if (drOrigen != null)
                    {
                        int i = 0;
                        int j = 0;
                        DataTable dtOrigen = new DataTable();
                        // GetSchemaTable yields one row per result column. dtOrigen never receives
                        // data rows; it only holds the column names and types used to build the
                        // statement and to read values.
                        DataTable dtCampos = drOrigen.GetSchemaTable();
                        j = dtCampos.Rows.Count - 1;
                        string sParam = StringTable.Inicial();
                        DataColumn dcCampo = null;
                        for (i = 0; i <= j; i++)
                        {
                            // A repeated column name gets the value from that schema row's
                            // SchemaSufijoColumna() field appended, so DataTable.Columns.Add does
                            // not throw DuplicateNameException; for example, two result columns
                            // named X become X and X followed by that suffix value.
                            if (!dtOrigen.Columns.Contains(dtCampos.Rows[i][StringTable.SchemaNombreColumna()].ToString()))
                            {
                                dcCampo = dtOrigen.Columns.Add(dtCampos.Rows[i][StringTable.SchemaNombreColumna()].ToString(), (Type)dtCampos.Rows[i][StringTable.SchemaTipoColumna()]);
                            }
                            else
                            {
                                dcCampo = dtOrigen.Columns.Add(dtCampos.Rows[i][StringTable.SchemaNombreColumna()].ToString() + dtCampos.Rows[i][StringTable.SchemaSufijoColumna()].ToString(), (Type)dtCampos.Rows[i][StringTable.SchemaTipoColumna()]);
                            }
                            // Each column adds PrefijoParametro(), its name and SeparadorLista(),
                            // so columns A and B give prefix A separator prefix B separator before
                            // trimming.
                            sParam += StringTable.PrefijoParametro() + dcCampo.ColumnName + StringTable.SeparadorLista();

                        }//Crea los DataColumn del DataTable
                        SQLI += sParam;//Finaliza el SQL de Entrada
                        // Cuts the final two characters, the separator left after the last
                        // parameter, before closing the list; this depends on SeparadorLista()
                        // being exactly two characters long.
                        SQLI = SQLI.Substring(0, SQLI.Length - 2) + StringTable.CierreParametros();


                        //Migra los datos
                        long RegistrosMigrados = 0;
                        long RegistrosNoMigrados = 0;
                        object Valor = null;
                        i = 0;
                        // i is the 1-based index of the row being copied and feeds the progress
                        // text; the two counters record per-row outcomes.
                        while (drOrigen.Read())
                        {
                            i += 1;
                            // Case labels must be constants, so each case compares Tabla in a when
                            // guard against a StringTable name. The first match sends progress to
                            // that table's own event, and any other table goes to
                            // EstructuraOutput. The arguments are the text, the total Cantidad and
                            // the current row i.
                            switch (Tabla)
                            {
                                case var @case when @case == StringTable.TablaAsientos():
                                    {
                                        EstructuraOutput_ASIENTOS?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }

                                case var case1 when case1 == StringTable.TablaDetAsientos():
                                    {
                                        EstructuraOutput_DETASIENTOS?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }

                                case var case2 when case2 == StringTable.TablaMovContables():
                                    {
                                        EstructuraOutput_MOVCONTABLES?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }

                                case var case3 when case3 == StringTable.TablaDetMovContables():
                                    {
                                        EstructuraOutput_DETMOVCONTABLES?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }

                                case var case4 when case4 == StringTable.TablaLogs():
                                    {
                                        EstructuraOutput_LOGS?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }

                                case var case5 when case5 == StringTable.TablaMovNoContables():
                                    {
                                        EstructuraOutput_MOVNOCONTABLES?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }

                                case var case6 when case6 == StringTable.TablaDetMovNoConArt():
                                    {
                                        EstructuraOutput_DETMOVNOCONART?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }

                                default:
                                    {
                                        EstructuraOutput?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                        break;
                                    }
                            }

                            // Binds one value per DataTable column under the same
                            // PrefijoParametro() plus column name used in SQLI, so parameter names
                            // in the statement and the bound values line up; values pass through
                            // as objects without conversion.
                            foreach (DataColumn dcCampo1 in dtOrigen.Columns)
                            {
                                Valor = drOrigen[dcCampo1.ColumnName];
                                EntNuevo.AddParameter(StringTable.PrefijoParametro() + dcCampo1.ColumnName, Valor);
                            }//Toma cada valor de cada campo del DataTable

                            // Each row is its own statement; a false result counts that row as not
                            // migrated and the loop moves on to the next row.
                            if (EntNuevo.EjecutarQuery(SQLI))
                            {
                                RegistrosMigrados += 1L;
                            }
                            else
                            {
                                RegistrosNoMigrados += 1L;
                            }
                        }//Fin WHILE drOrigen.Read

                        //Finaliza y libera recursos
                        drOrigen.Close();
                        // Only the schema table's rows are cleared here; dtOrigen keeps its
                        // columns until the method returns.
                        dtCampos.Rows.Clear();
                        // The rule lines around the summary appear only when some row failed. For
                        // example, 98 migrated and 2 not migrated give rule, summary, rule, while
                        // 100 and 0 give the summary line alone.
                        if (RegistrosNoMigrados > 0L)
                        {
                            // The rule is built by taking the 80 characters from Space(80) and
                            // replacing every Separador() in them with CaracterRaya().
                            Texto += Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                        }//Imprime raya

                        Texto += StringTable.EtiquetaMigrados() + RegistrosMigrados.ToString() + StringTable.EtiquetaNoMigrados() + RegistrosNoMigrados.ToString();//Imprime resumen


                        if (RegistrosNoMigrados > 0L)
                        {
                            Texto = Texto + StringTable.SaltoLinea() + Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                        }//Imprime raya
                        // The final summary goes to the same event chosen by the per-row switch,
                        // with zero counts because it carries no progress.
                        switch (Tabla)
                        {
                            case var case7 when case7 == StringTable.TablaAsientos():
                                {
                                    EstructuraOutput_ASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }

                            case var case8 when case8 == StringTable.TablaDetAsientos():
                                {
                                    EstructuraOutput_DETASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }

                            case var case9 when case9 == StringTable.TablaMovContables():
                                {
                                    EstructuraOutput_MOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }

                            case var case10 when case10 == StringTable.TablaDetMovContables():
                                {
                                    EstructuraOutput_DETMOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }

                            case var case11 when case11 == StringTable.TablaLogs():
                                {
                                    EstructuraOutput_LOGS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }

                            case var case12 when case12 == StringTable.TablaMovNoContables():
                                {
                                    EstructuraOutput_MOVNOCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }

                            case var case13 when case13 == StringTable.TablaDetMovNoConArt():
                                {
                                    EstructuraOutput_DETMOVNOCONART?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }

                            default:
                                {
                                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Texto, 0, 0);
                                    break;
                                }
                        }



                    }

                }
                else
                {
                    // A count of zero or less returns this fixed result instead of a summary, and
                    // no progress or summary event is raised.
                    return StringTable.ResultadoSinRegistros();
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the try, including in the count query, returns Texto
                // plus the message between two rule lines. The row counts are lost, because they
                // join Texto only after the loop finishes.
                Texto += Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                Texto += ex.Message + StringTable.SaltoLinea();
                Texto += Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                return Texto;
            }
            return Texto;
        }

        /// <summary>
        /// Transfiere los datos de una tabla de FB3 a FB4 en bloques de 250 filas por INSERT.
        /// </summary>
        private string PasaTablaAFB4PorBloque(string Tabla, Entorno EntOrigen, Entorno EntNuevo)
        {
            // Texto here is a format template. Each batch of statements is passed to string.Format
            // as argument {0}, so the template needs that placeholder, and any other braces in it
            // would be read as format items.
            string Texto = StringTable.PlantillaBloque();
            // SQLI is the head repeated before every row: the insert prefix, the table name and
            // InsertValores().
            string SQLI = StringTable.InsertPrefijo() + Tabla + StringTable.InsertValores();
            // Resumen is the value returned; it stays Inicial() when the reader is null.
            string Resumen = StringTable.Inicial();

            try
            {
                int Cantidad = EntOrigen.DB.GetNumber(StringTable.SelectCount() + Tabla);//Total de registros de origen
                if (Cantidad > 0)
                {
                    IDataReader drOrigen = EntOrigen.DB.GetReader(StringTable.SelectTodo() + Tabla);
                    if (drOrigen != null)
                    {
                        int i = 0;
                        int j = 0;
                        DataTable dtOrigen = new DataTable();
                        DataTable dtCampos = drOrigen.GetSchemaTable();
                        j = dtCampos.Rows.Count - 1;//Cuenta de columnas de origen
                        for (i = 0; i <= j; i++)
                        {
                            // The same duplicate-name suffix rule as in the per-row method
                            // applies. The type taken from SchemaTipoColumna() later decides how
                            // each value is written as a literal.
                            if (!dtOrigen.Columns.Contains(dtCampos.Rows[i][StringTable.SchemaNombreColumna()].ToString()))
                            {
                                dtOrigen.Columns.Add(dtCampos.Rows[i][StringTable.SchemaNombreColumna()].ToString(), (Type)dtCampos.Rows[i][StringTable.SchemaTipoColumna()]);
                            }
                            else
                            {
                                dtOrigen.Columns.Add(dtCampos.Rows[i][StringTable.SchemaNombreColumna()].ToString() + dtCampos.Rows[i][StringTable.SchemaSufijoColumna()].ToString(), (Type)dtCampos.Rows[i][StringTable.SchemaTipoColumna()]);
                            }

                        }//Crea las columnas del DataTable

                        //Migra los datos
                        long RegistrosMigrados = 0;
                        long RegistrosNoMigrados = 0;
                        object Valor = null;
                        // Scratch values reused for every column of every row; each is overwritten
                        // before it is read.
                        string ValorText = null;
                        DateTime ValorDate = default(DateTime);
                        TimeSpan ValorTime = default(TimeSpan);
                        i = 0;
                        // k counts rows in the current batch and is reset after each send, while i
                        // counts all rows read and is compared with Cantidad.
                        int k = 0;
                        string sParam = StringTable.Inicial();
                        while (drOrigen.Read())
                        {
                            i += 1;
                            k += 1;
                            // Every row appends a complete statement (SQLI plus AperturaValores())
                            // to sParam, so a batch is several statements joined by
                            // FinSentencia(), not one multi-row value list.
                            sParam = sParam + SQLI + StringTable.AperturaValores();
                            foreach (DataColumn dcCampo in dtOrigen.Columns)
                            {
                                Valor = drOrigen[dcCampo.ColumnName];
                                // Text goes through NNString. An empty result, whether from a null
                                // or from an empty source string, is written as ValorNulo();
                                // otherwise the value is wrapped in Comilla() with embedded
                                // Comilla() replaced by ComillaEscapada().
                                if (dcCampo.DataType == Type.GetType(StringTable.TipoTexto()))
                                {
                                    ValorText = Comunes.FuncionesComunes.NNString(Valor);
                                    if (string.IsNullOrEmpty(ValorText))
                                    {
                                        sParam += StringTable.ValorNulo();
                                    }
                                    else
                                    {
                                        sParam = sParam + StringTable.Comilla() + ValorText.Replace(StringTable.Comilla(), StringTable.ComillaEscapada()) + StringTable.CierreTexto();
                                    }
                                }
                                else if (dcCampo.DataType == Type.GetType(StringTable.TipoFecha()))
                                {
                                    // A date equal to default(DateTime) after NNDate is treated as
                                    // missing and written as ValorNulo(); any other date is quoted
                                    // in FormatoFecha().
                                    ValorDate = Comunes.FuncionesComunes.NNDate(Valor);
                                    if (ValorDate == default(DateTime))
                                    {
                                        sParam += StringTable.ValorNulo();
                                    }
                                    else
                                    {
                                        sParam = sParam + StringTable.Comilla() + ValorDate.ToString(StringTable.FormatoFecha()) + StringTable.CierreTexto();
                                    }
                                }
                                else if (dcCampo.DataType == Type.GetType(StringTable.TipoHora()))
                                {
                                    // A zero TimeSpan cannot be told apart from a null here, so a
                                    // time of exactly zero duration is also written as
                                    // ValorNulo().
                                    ValorTime = Comunes.FuncionesComunes.NNTimeSpan(Valor);
                                    if (ValorTime == default(TimeSpan))
                                    {
                                        sParam += StringTable.ValorNulo();
                                    }
                                    else
                                    {
                                        sParam = sParam + StringTable.Comilla() + ValorTime.ToString(StringTable.FormatoHora()) + StringTable.CierreTexto();
                                    }
                                }
                                else if (dcCampo.DataType == Type.GetType(StringTable.TipoNumerico1()) || dcCampo.DataType == Type.GetType(StringTable.TipoNumerico2()) || dcCampo.DataType == Type.GetType(StringTable.TipoNumerico3()))
                                {
                                    // Numbers are written unquoted after every
                                    // SeparadorDecimalOrigen() is replaced with
                                    // SeparadorDestino(); an empty value becomes
                                    // ValorNuloNumerico() rather than ValorNulo().
                                    ValorText = Comunes.FuncionesComunes.NNString(Valor).Replace(StringTable.SeparadorDecimalOrigen(), StringTable.SeparadorDestino());
                                    if (string.IsNullOrEmpty(ValorText))
                                    {
                                        sParam += StringTable.ValorNuloNumerico();
                                    }
                                    else
                                    {
                                        sParam = sParam + ValorText + StringTable.SeparadorLista();
                                    }
                                }
                                else
                                {
                                    // Any type not matched above is quoted and escaped exactly
                                    // like text.
                                    ValorText = Comunes.FuncionesComunes.NNString(Valor);
                                    if (string.IsNullOrEmpty(ValorText))
                                    {
                                        sParam += StringTable.ValorNulo();
                                    }
                                    else
                                    {
                                        sParam = sParam + StringTable.Comilla() + ValorText.Replace(StringTable.Comilla(), StringTable.ComillaEscapada()) + StringTable.CierreTexto();
                                    }
                                }
                            }//Toma cada valor de cada campo del DataTable
                            // The last two characters of the row are replaced by FinSentencia().
                            // This relies on every value form ending in a two-character tail that
                            // must not follow the last column.
                            sParam = sParam.Substring(0, sParam.Length - 2) + StringTable.FinSentencia();

                            //Graba 250 registros por Query o finaliza el último bloque
                            if (k == 250 | i == Cantidad)
                            {
                                // A batch is sent when k reaches 250 or i reaches Cantidad. With
                                // Cantidad 600, sends happen at rows 250, 500 and 600, carrying
                                // 250, 250 and 100 rows. Progress events fire only at these send
                                // points, not for every row.
                                switch (Tabla)
                                {
                                    case var @case when @case == StringTable.TablaAsientos():
                                        {
                                            EstructuraOutput_ASIENTOS?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }

                                    case var case1 when case1 == StringTable.TablaDetAsientos():
                                        {
                                            EstructuraOutput_DETASIENTOS?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }

                                    case var case2 when case2 == StringTable.TablaMovContables():
                                        {
                                            EstructuraOutput_MOVCONTABLES?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }

                                    case var case3 when case3 == StringTable.TablaDetMovContables():
                                        {
                                            EstructuraOutput_DETMOVCONTABLES?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }

                                    case var case4 when case4 == StringTable.TablaLogs():
                                        {
                                            EstructuraOutput_LOGS?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }

                                    case var case5 when case5 == StringTable.TablaMovNoContables():
                                        {
                                            EstructuraOutput_MOVNOCONTABLES?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }

                                    case var case6 when case6 == StringTable.TablaDetMovNoConArt():
                                        {
                                            EstructuraOutput_DETMOVNOCONART?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }

                                    default:
                                        {
                                            EstructuraOutput?.Invoke(StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + i.ToString() + StringTable.EtiquetaDe() + Cantidad.ToString(), Cantidad, i);
                                            break;
                                        }
                                }

                                // A batch succeeds or fails as a whole, so a false result adds all
                                // k rows of the batch to RegistrosNoMigrados.
                                if (EntNuevo.EjecutarQuery(string.Format(Texto, sParam)))
                                {
                                    RegistrosMigrados += k;
                                }
                                else
                                {
                                    RegistrosNoMigrados += k;
                                }
                                // Resetting both values starts the next batch empty; without this,
                                // earlier statements would be sent again.
                                k = 0;
                                sParam = StringTable.Inicial();
                            }//Fin 250

                        }//Fin WHILE drOrigen.Read

                        //Graba el bloque pendiente si quedaron filas sin enviar
                        if (k > 0)
                        {
                            // Rows remain here only when the reader returned more rows than
                            // Cantidad counted, since reaching i == Cantidad already sends the
                            // last batch. For example, with a count of 300 and 310 rows read,
                            // sends happen at 250 and 300 and the last 10 go here. No progress
                            // event is raised for this batch.
                            if (EntNuevo.EjecutarQuery(string.Format(Texto, sParam)))
                            {
                                RegistrosMigrados += k;
                            }
                            else
                            {
                                RegistrosNoMigrados += k;
                            }
                            k = 0;
                            sParam = StringTable.Inicial();
                        }

                        //Finaliza y libera recursos
                        drOrigen.Close();
                        dtCampos.Rows.Clear();
                        // Resumen is rebuilt from Inicial() so the summary covers only this
                        // table's totals.
                        Resumen = StringTable.Inicial();
                        // The rule lines frame the summary only when some batch failed, as in the
                        // per-row method.
                        if (RegistrosNoMigrados > 0L)
                        {
                            Resumen = Resumen + Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                        }//Imprime raya

                        Resumen = Resumen + StringTable.EtiquetaMigrados() + RegistrosMigrados.ToString() + StringTable.EtiquetaNoMigrados() + RegistrosNoMigrados.ToString();//Imprime resumen

                        if (RegistrosNoMigrados > 0L)
                        {
                            Resumen = Resumen + StringTable.SaltoLinea() + Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                        }//Imprime raya
                        // Sends the summary to the event matching the table, with zero counts
                        // because it is not progress.
                        switch (Tabla)
                        {
                            case var case7 when case7 == StringTable.TablaAsientos():
                                {
                                    EstructuraOutput_ASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }

                            case var case8 when case8 == StringTable.TablaDetAsientos():
                                {
                                    EstructuraOutput_DETASIENTOS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }

                            case var case9 when case9 == StringTable.TablaMovContables():
                                {
                                    EstructuraOutput_MOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }

                            case var case10 when case10 == StringTable.TablaDetMovContables():
                                {
                                    EstructuraOutput_DETMOVCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }

                            case var case11 when case11 == StringTable.TablaLogs():
                                {
                                    EstructuraOutput_LOGS?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }

                            case var case12 when case12 == StringTable.TablaMovNoContables():
                                {
                                    EstructuraOutput_MOVNOCONTABLES?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }

                            case var case13 when case13 == StringTable.TablaDetMovNoConArt():
                                {
                                    EstructuraOutput_DETMOVNOCONART?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }

                            default:
                                {
                                    EstructuraOutput?.Invoke(Comunes.FuncionesComunes.Now().ToShortTimeString() + StringTable.EtiquetaTabla() + Tabla + StringTable.Separador() + Resumen, 0, 0);
                                    break;
                                }
                        }


                    }

                }
                else
                {
                    // A count of zero or less returns ResultadoSinRegistros() before any reader is
                    // opened.
                    return StringTable.ResultadoSinRegistros();
                }
            }
            catch (Exception ex)
            {
                // On an exception Resumen still holds Inicial(), so the return value is the
                // message alone between two rule lines, with no counts for batches already sent.
                Resumen = Resumen + Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                Resumen = Resumen + ex.Message + StringTable.SaltoLinea();
                Resumen = Resumen + Comunes.FuncionesComunes.Space(80).Replace(StringTable.Separador(), StringTable.CaracterRaya()) + StringTable.SaltoLinea();
                return Resumen;
            }
            return Resumen;
        }

        /// <summary>
        /// Genera un SQL de COMMENT ON COLUMN, con escape de comillas simples.
        /// </summary>
        private static string SqlCommentOnColumn(string tabla, string columna, string descripcion)
        {
            // A null descripcion becomes Inicial(). Only the description is escaped; tabla and
            // columna are joined as given with SeparadorDestino(), the same text that replaces the
            // decimal separator in numeric literals.
            return StringTable.ComentarioPrefijo() + tabla + StringTable.SeparadorDestino() + columna + StringTable.ComentarioIs() + (descripcion ?? StringTable.Inicial()).Replace(StringTable.Comilla(), StringTable.ComillaEscapada()) + StringTable.ComentarioCierre();
        }
    }
}
