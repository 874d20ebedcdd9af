/*
 * Copies the rows of one Firebird table from a source environment to a destination, optionally
 * only the rows of a single cutoff date, and reports progress through output events.
 * PasaTablaAFB4XExcecuteBloq first counts the source rows, using PreparoSelectDeCorte to add the
 * date filter when a cutoff is requested. It then builds column, parameter and type lists from
 * metadata rows the caller supplies in dsOri, runs a formatted command on the destination and
 * takes the number it returns as the migrated count. After two detail tables it restarts
 * destination sequences from the highest migrated key.
 */
using System;
using System.Linq;
using System.Data;
using SylaVel;
using Comunes;
using BE_Comprobantes;
using FirebirdSql.Data.FirebirdClient;
using BE_Queries;
using System.Dynamic;
using BE_Tesoreria;
using BE_Ventas;
using SqlKata;
using BE_Stock;
namespace BE_Cuentas
{
    public partial class MigracionHelper
    {
        /// <summary>
        /// Returns a report: an empty string when the source has no rows, the migrated and failed
        /// counts otherwise, or the exception message on failure. With the default FechaCorte the
        /// cutoff compares against DateTime.MinValue.
        /// </summary>
        private string PasaTablaAFB4XExcecuteBloq(DataSet dsOri, string Tabla, Entorno EntOrigen, Entorno EntNuevo, bool HaceCorte = false, bool esHistorico = false, DateTime FechaCorte = new DateTime())
        {
            string strRta = "";
            try
            {
                // The trailing space keeps a WHERE clause appended by the cutoff filter separate
                // from the table name.
                string strCountOrigen = "select COUNT(1) as TOTAL from " + Tabla + " ";
                if (HaceCorte)
                {
                    // The count text comes out of the cutoff filter, which puts the date
                    // between single quotes.
                    strCountOrigen = PreparoSelectDeCorte(Tabla, strCountOrigen, esHistorico, FechaCorte);
                }
                //veo si la tabla tiene registros
                int trRegsMigracion = EntOrigen.DB.GetNumber(strCountOrigen);
                // With zero source rows no event is raised and the method returns an empty string.
                if (trRegsMigracion > 0)
                {
                    // Each listed table reports to its own event and any other table to
                    // EstructuraOutput. The null-conditional call skips the report when nothing is
                    // subscribed.
                    switch (Tabla)
                    {
                        case "ASIENTOS":
                            EstructuraOutput_ASIENTOS?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                        case "DETASIENTOS":
                            EstructuraOutput_DETASIENTOS?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                        case "MOVCONTABLES":
                            EstructuraOutput_MOVCONTABLES?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                        case "DETMOVCONTABLES":
                            EstructuraOutput_DETMOVCONTABLES?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                        case "LOGS":
                            EstructuraOutput_LOGS?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                        case "MOVNOCONTABLES":
                            EstructuraOutput_MOVNOCONTABLES?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                        case "DETMOVNOCONART":
                            EstructuraOutput_DETMOVNOCONART?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                        default:
                            EstructuraOutput?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + " " + Tabla + " registros por migrar: " + trRegsMigracion.ToString() + "\r\n"), 0, 0);
                            break;
                    }
                    // Format template for the destination command. Its text holds only the
                    // placeholder {2}, which string.Format fills with the quoted source connection
                    // string built below.
                    string strStructDMLOri = @"SELECT rdb$relation_name, rdb$field_name, rdb$field_source, RDB$NULL_FLAG, rdb$default_source, rdb$field_position FROM rdb$relation_fields where rdb$relation_name = '{2}' order by rdb$field_position;";
                    string strStuctDML = "";
                    string strFieldsDML = "";
                    string strFieldsConex = "";
                    string strTablaOri = Tabla;
                    string strInsertB = "";
                    // Columns come from the rows of dsOri's "DataTable1" whose RDB$RELATION_NAME
                    // equals Tabla, in that table's row order.
                    foreach (DataRow dtrCamposRow in dsOri.Tables["DataTable1"].Select("RDB$RELATION_NAME = '" + Tabla + "'"))
                    {
                        string strField = dtrCamposRow["RDB$FIELD_NAME"].ToString().ToUpper();
                        // POSITION is double-quoted so Firebird reads it as a column identifier
                        // rather than the SQL keyword. The name is already upper case, which
                        // matters because quoted identifiers are case-sensitive.
                        if (strField == "POSITION")
                        {
                            strField = '"' + strField + '"';
                        }
                        string strUsage = dtrCamposRow["RDB$FIELD_SOURCE"].ToString().ToUpper();
                        String strConstraintName = Comunes.FuncionesComunes.NNString(dtrCamposRow["RDB$FIELD_SOURCE"]).ToUpper();
                        string strIsNull = Comunes.FuncionesComunes.NNString(dtrCamposRow["RDB$NULL_FLAG"]);
                        string strDefaultVal = Comunes.FuncionesComunes.NNString(dtrCamposRow["RDB$DEFAULT_SOURCE"]);
                        string strType = Comunes.FuncionesComunes.NNString(dtrCamposRow["RDB$FIELD_TYPE"]);
                        string strBlob = Comunes.FuncionesComunes.NNString(dtrCamposRow["RDB$BLOB_TYPE"]).ToUpper();
                        string strLength = Comunes.FuncionesComunes.NNString(dtrCamposRow["RDB$FIELD_LENGTH"]).ToUpper();
                        string strPrec = Comunes.FuncionesComunes.NNString(dtrCamposRow["RDB$FIELD_PRECISION"]).ToUpper();
                        // Each column adds a new line holding its name, the type text from
                        // TypeDDLFB4 and a comma. The last comma stays in place.
                        strStuctDML += "" + Environment.NewLine
                                    + strField + ' ' + TypeDDLFB4(Tabla, strField, string.IsNullOrEmpty(strUsage) ? strConstraintName : strUsage, strType, strIsNull, strDefaultVal) + ",";
                        strFieldsDML += strField + ", ";
                        strInsertB += strField + ", ";
                        strFieldsConex += ":" + strField + ", ";
                    }
                    // Drops the final ", ", so columns A and B give "A, B" and ":A, :B". If no
                    // metadata row matched, the lists are empty, Substring throws, and the catch
                    // returns the message.
                    strFieldsDML = strFieldsDML.Substring(0, strFieldsDML.Length - 2);
                    strFieldsDML = strFieldsDML + " from " + Tabla + " ";
                    strInsertB = strInsertB.Substring(0, strInsertB.Length - 2);
                    strFieldsConex = strFieldsConex.Substring(0, strFieldsConex.Length - 2);
                    // The cutoff is applied after " from Tabla", so the column list and the count
                    // use the same filter.
                    if (HaceCorte)
                    {
                        strFieldsDML = PreparoSelectDeCorte(Tabla, strFieldsDML, esHistorico, FechaCorte);
                    }
                    strFieldsDML = ('"' + strFieldsDML + '"');
                    // Builds the Firebird "host/port:database" form, wrapped in double quotes like
                    // the user and password.
                    string strIBaseTouch = '"' + EntOrigen.Server
                                                + '/' + EntOrigen.Port.ToString() + ':'
                                                + EntOrigen.Base + '"';
                    string strUser = '"' + EntOrigen.User + '"';
                    string strPass = '"' + EntOrigen.Pass + '"';

                    // Whatever number the destination returns for the formatted command is taken
                    // as the count of rows migrated.
                    int trMigratedsRight = EntNuevo.GetNumber(
                        string.Format(strStructDMLOri, strStuctDML, strFieldsDML, strIBaseTouch, strUser, strPass, strInsertB, strTablaOri, strFieldsConex)
                        );
                    // For example, 120 rows counted and 118 returned gives 2 failed rows. A
                    // negative difference is not reported as an error.
                    int trMigratedsError = trRegsMigracion - trMigratedsRight;

                    if (trMigratedsError > 0)
                    {
                        // When rows failed, separator lines from Space(80), with any double quotes
                        // escaped, surround the count message.
                        strRta += Comunes.FuncionesComunes.Space(80).Replace("\"", "\\\"") + "\r\n";
                    }

                    strRta += trMigratedsRight.ToString() + " registros migrados. " + ((trMigratedsError > 0) ? ("Error en migración de " + trMigratedsError.ToString()) : "");
                    if (trMigratedsError > 0)
                    {
                        strRta += "\r\n" + Comunes.FuncionesComunes.Space(80).Replace("\"", "\\\"") + "\r\n";
                    }
                    // The final report goes to the same event as the count message, prefixed by
                    // the time and a double quote.
                    switch (Tabla)
                    {
                        case "ASIENTOS":
                            EstructuraOutput_ASIENTOS?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        case "DETASIENTOS":
                            EstructuraOutput_DETASIENTOS?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        case "MOVCONTABLES":
                            EstructuraOutput_MOVCONTABLES?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        case "DETMOVCONTABLES":
                            EstructuraOutput_DETMOVCONTABLES?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        case "LOGS":
                            EstructuraOutput_LOGS?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        case "MOVNOCONTABLES":
                            EstructuraOutput_MOVNOCONTABLES?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        case "DETMOVNOCONART":
                            // This step runs only when every counted row migrated. It then
                            // restarts GEN_MNC_INTERNO from the highest MNC_INTERNO in the header
                            // table, so MOVNOCONTABLES must already be migrated when
                            // DETMOVNOCONART is processed.
                            if (trMigratedsError == 0 && trMigratedsRight>0)
                            {
                                int trResult = EntNuevo.GetNumber("select max(MNC_INTERNO) from MOVNOCONTABLES");
                                if (trResult > 0)
                                {
                                    EntNuevo.Execute("alter sequence GEN_MNC_INTERNO restart with " + trResult.ToString());
                                    strRta += "\r\nmax(MNC_INTERNO) " + trResult.ToString();
                                }
                            }
                            EstructuraOutput_DETMOVNOCONART?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        // Same restart, applied to GEN_MTS_INTERNOMNC from this table's own
                        // highest MTS_INTERNOMNC. The report goes to the general EstructuraOutput
                        // event.
                        case "DETMOVNOCONTABLES":
                            //DATA CONTROL
                            if (trMigratedsError == 0 && trMigratedsRight > 0)
                            {
                                int trResult = EntNuevo.GetNumber("select max(MTS_INTERNOMNC) from DETMOVNOCONTABLES");
                                if (trResult > 0)
                                {
                                    EntNuevo.Execute("alter sequence GEN_MTS_INTERNOMNC restart with " + trResult.ToString());
                                    strRta += "\r\nmax(MTS_INTERNOMNC) " + trResult.ToString();
                                }
                            }
                            EstructuraOutput?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                        default:
                            EstructuraOutput?.Invoke((Comunes.FuncionesComunes.Now().ToShortTimeString() + "\"" + strRta), 0, 0);
                            break;
                    }
                    return strRta;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception Ex)
            {
                // On failure no event is raised. The exception message is returned between the
                // same separator lines, including any count text already added to strRta.
                strRta += Comunes.FuncionesComunes.Space(80).Replace("\"", "\\\"") + "\r\n";
                strRta += Ex.Message + "\r\n";
                strRta += Comunes.FuncionesComunes.Space(80).Replace("\"", "\\\"") + "\r\n";
                return strRta;
            }
        }

        /// <summary>
        /// Appends a single-date filter to query for the tables that support one and returns every
        /// other query unchanged. The query must not already contain a WHERE clause.
        /// </summary>
        private string PreparoSelectDeCorte(string tabla, string query, bool esHistorico = false, DateTime FechaCorte = new DateTime())
        {
            string strQuery = query;
            // Historic sources filter on FEC_FECHA and the rest on TES_FECHA.
            string strPrefix = (esHistorico) ? "FEC_FECHA" : "TES_FECHA";

            switch (tabla)
            {
                // Only LOGS, ASIENTOS and MOVNOCONTABLES are filtered. Every other table is copied
                // in full even when a cutoff is requested.
                case "LOGS": case "ASIENTOS": case "MOVNOCONTABLES":
                    // For example, "select COUNT(1) as TOTAL from LOGS " becomes "... from LOGS
                    // WHERE 1 = 1 and TES_FECHA = 'yyyy-MM-dd'", with the date written as
                    // four-digit year, month and day.
                    strQuery += " WHERE 1 = 1 and " + strPrefix + " = '" + FechaCorte.ToString("yyyy-MM-dd") + "'";
                    break;
            }
            return strQuery;
        }
    }
}
