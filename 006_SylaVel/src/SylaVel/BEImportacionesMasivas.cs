using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using OfficeOpenXml;
using static Comunes.FuncionesComunes;
using System.Globalization;

namespace SylaVel
{

    /// <summary>
    /// Clase que maneja la lógica de importaciones masivas desde diferentes formatos (Excel, CSV, XML, TXT).
    /// </summary>
    public class BEImportacionesMasivas
    {



        /// <summary>
        /// Patrón de caracteres permitidos para limpiar cadenas.
        /// </summary>
        private const string patron = "[^a-zA-Z0-9<>\\-_. ,; /&%$#+*() ]";


        /// <summary>
        /// Entorno de trabajo, contiene entre otras cosas, la conexión a la base de datos.
        /// </summary>
        public Entorno EN;



        public delegate void ImportOutputEventHandler(string msg);
        /// <summary>
        /// Evento que se dispara cuando se produce una salida de importación.
        /// </summary>
        public event ImportOutputEventHandler ImportOutput;


       /// <summary>
       /// Indica si el proceso de importación ha sido cancelado.
       /// </summary>
       public bool CancelarProceso;
       private List<string[]> resultList;
        private List<string> camposNodo;
        /// <summary>
        /// Drops and recreates TEMP on every import, so each import starts from an empty table;
        /// rows left by a previous import are lost as soon as a new one begins.
        /// </summary>
        private string sqlTemp = "drop table temp;CREATE TABLE TEMP (NROLINEA INT NOT NULL DEFAULT 0, DATO1 VARCHAR(255), DATO2 VARCHAR(255), DATO3 VARCHAR(255), DATO4 VARCHAR(255), DATO5 VARCHAR(255), DATO6 VARCHAR(255), DATO7 VARCHAR(255), DATO8 VARCHAR(255), DATO9 VARCHAR(255), DATONUM1 DECIMAL(18,4), DATONUM2 DECIMAL(18,4), DATONUM3 DECIMAL(18,4), DATONUM4 DECIMAL(18,4), DATONUM5 DECIMAL(18,4), DATONUM6 DECIMAL(18,4), DATONUM7 DECIMAL(18,4), DATONUM8 DECIMAL(18,4), DATONUM9 DECIMAL(18,4), USERNAME_ VARCHAR(31))";
        private string sqlInsertTempTXT = "INSERT INTO TEMP(NROLINEA, DATO1) VALUES ({0}, '{1}');";

        private string bloque = "EXECUTE BLOCK AS begin {0} end";
        public string bloqueDemo = "";
        /// <summary>
        /// Constructor de la clase BEImportacionesMasivas.
        /// </summary>
        /// <param name="valEN">Entorno de trabajo</param>
        public BEImportacionesMasivas(Entorno valEN)
        {
            EN = valEN;

        }


        private static string LimpiarCaracteresNoAlfanumericos(string cadena)
        {
            Regex re = new Regex(patron);
            return re.Replace(cadena, "");
        }


        #region Metodos Importacion y Lectura de Temporales                               


        /// <summary>
        /// Importa datos masivos desde un archivo Excel.
        /// </summary>
        /// <param name="path">Path del archivo</param>
        /// <param name="topFilas">Cantidad de filas a procesar (0= todo el contenido)</param>
        /// <returns></returns>
        public async Task<int> ImportarExcelMasivoAsync(string path, int topFilas = 0)
        {
            try
            {
                // The table is recreated before the transaction starts, so a rollback later does
                // not bring back the previous contents of TEMP.
                await EN.EjecutarDDLAsync(sqlTemp);
                int filasAgregadas = 0; EN.InicioTransaccion();
                List<string[]> resultList = new List<string[]>();
                ExcelPackage.LicenseContext = LicenseContext.Commercial;

                using (ExcelPackage package = new ExcelPackage(new FileInfo(path)))
                {
                    // Only the first worksheet is read. Dimension is null on an empty sheet, so
                    // that case ends in the catch and returns 0.
                    ExcelWorksheet worksheet = package.Workbook.Worksheets[0];
                    int rows = worksheet.Dimension.End.Row;
                    int columns = worksheet.Dimension.End.Column;

                    for (int row = 1; row <= rows; row++)
                    {
                        string[] rowValues = new string[columns];
                        for (int col = 1; col <= columns; col++)
                        {
                            string dato = NNString(worksheet.Cells[row, col].Text);
                            // Any cell over 256 characters is cut to 255. A cell of exactly 256
                            // characters passes untouched and is then shortened only by the
                            // character filter below.
                            if (dato.Length > 256)
                            {
                                dato = dato.Substring(0, 255);
                            }
                            rowValues[col - 1] = LimpiarCaracteresNoAlfanumericos(dato);
                        }
                        resultList.Add(rowValues);
                        filasAgregadas++;

                        //Cada 250 filas generamos la consulta de insert de la tabla temporal y la procesamos
                        if (resultList.Count == 250)
                        {
                            // The first row of the batch is filasAgregadas - Count + 1. For
                            // example, after 500 rows with 250 in the batch, it is 251.
                            StringBuilder instrucBloque = await GenerateDinamicInsertQueries(resultList,
                                filasAgregadas - resultList.Count + 1);
                            if (!await EjecutarBloque(instrucBloque.ToString()))
                                throw new Exception(bloqueDemo);
                            resultList.Clear();
                            ImportOutput?.Invoke("Filas subidas: " + filasAgregadas);
                        }
                        // The limit is checked after the row has been added, so topFilas = 10
                        // stops after exactly ten rows.
                        if (topFilas > 0 && filasAgregadas >= topFilas) break;
                    }

                }

                // Flushes whatever is left after the last full batch of 250. When the row count is
                // an exact multiple of 250, the list is empty here and the block has no
                // statements.
                StringBuilder inst1000 = await GenerateDinamicInsertQueries(resultList, filasAgregadas - resultList.Count + 1);
                if (!await EjecutarBloque(inst1000.ToString()) && resultList.Count > 0)
                    throw new Exception(bloqueDemo);
                ImportOutput?.Invoke("Filas subidas: " + filasAgregadas);
                EN.FinTransaccion();
                return filasAgregadas;
            }
            catch (Exception ex)
            {
                // On any error the inserted rows are undone and 0 is returned, whatever the count
                // had reached.
                EN.RollbackTransaccion();
                Comunes.MyLogger.logger.Error(ex, "Error al importar Excel.", path);
                return 0;
            }
        }



        /// <summary>
        /// Genera consultas de inserción dinámicas a partir de una lista de datos.
        /// En esta versión sólo contemplo 9 campos de texto y 9 numéricos por fila, pero podría cambiarse la tabla temporal
        /// y este programa para contemplar más filas, o la creación de tablas temporales dinámicas según la cantidad de campos a subir.
        /// Se generan varias consultas que se ejecutan en el mismo EXECUTE BLOCK de FIREBIRD.
        /// </summary>
        /// <param name="data">Lista con los datos a insertar.</param>
        /// <param name="FilaDesde">Comienzo de filas.</param>
        /// <returns>Un StringBuilder con las consultas generadas.</returns>
        private async Task<StringBuilder> GenerateDinamicInsertQueries(List<string[]> data, int FilaDesde = 0)
        {
            try
            {
                var batchInserts = new StringBuilder();
                int ContadorBatch = 0; int FilasTotales = 0;
                for (int i = 0; i < data.Count; i++)
                {
                    var fileRow = data[i];

                    // Construir la lista de columnas
                    string insertQuery = "INSERT INTO TEMP(NROLINEA";
                    for (int j = 0; j < fileRow.Length; j++)
                    {
                        string stringCol = string.Format("DATO{0}", j + 1);
                        insertQuery += string.Format(",{0}", stringCol);
                    }

                    // NROLINEA takes the row number, and each row's values follow it.
                    insertQuery += string.Format(") VALUES ({0}", FilaDesde + i);

                    // Construir la lista de valores
                    foreach (var col in fileRow)
                    {
                        // Each cell is wrapped in single quotes and inner quotes are doubled, so a
                        // value such as O'Brien is written as 'O''Brien'. A null cell is written
                        // as an empty string.
                        insertQuery += string.Format(",{0}{1}{0}", "'", col?.Replace("'", "''"));
                    }

                    FilasTotales++;
                    ContadorBatch ++;
                    // The empty comment precedes the parenthesis that closes the value list.
                    // A row with more than nine cells names DATO10 and up, which TEMP does
                    // not have, and that block then fails.
                    insertQuery += "/**/);\n";
                    batchInserts.AppendLine(insertQuery);
                    
                }
                return batchInserts;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error al generar consultas de insert dinámicas.");
                return null;
            }
        }


        /// <summary>
        /// Importa datos masivos desde un archivo CSV.
        /// </summary>
        /// <param name="path">Path del archivo</param>
        /// <param name="delimiter">Caracter que delimita los campos</param>
        /// <param name="topFilas">Indica si debe importar hasta cierta fila</param>
        /// <returns></returns>
        public async Task<int> ImportarCSVMasivoAsync(string path, string delimiter = ";", int topFilas = 0)
        {


            try
            {
                List<string[]> resultList = new List<string[]>();
                int filasAgregadas = 0;
                await EN.EjecutarDDLAsync(sqlTemp);

                EN.InicioTransaccion();
                var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = delimiter,
                    HasHeaderRecord = false,
                    TrimOptions = TrimOptions.Trim
                };


                using (var reader = new StreamReader(path))
                using (var csv = new CsvReader(reader, csvConfiguration))
                {
                    // topFilas = 0 means no limit. The condition is tested after Read, so once the
                    // limit is reached one extra record is read and then discarded.
                    while (csv.Read()
                           && (topFilas == 0 || filasAgregadas < topFilas))
                    {
                        List<string> fieldList = new List<string>();

                        // Iterar sobre cada campo y añadirlos a la lista de campos
                        for (int i = 0; i < csv.Parser.Record.Length; i++)
                        {
                            string campo = csv.Parser.Record[i];
                            fieldList.Add(campo);
                        }
                        resultList.Add(fieldList.ToArray());
                        filasAgregadas++;

                        //Cada 250 filas generamos la consulta de insert de la tabla temporal y la procesamos

                        if (resultList.Count == 250)
                        {
                            StringBuilder instrucBloque = await GenerateDinamicInsertQueries(resultList,
                                filasAgregadas - resultList.Count + 1);
                            // When a block fails, the progress message reports the error and the
                            // import is abandoned.
                            bool termino = await EjecutarBloque(instrucBloque.ToString());
                            resultList.Clear();
                            if (termino)
                                ImportOutput?.Invoke("Filas subidas: " + filasAgregadas);
                            else
                            {
                                ImportOutput?.Invoke("Filas con error al ssubir: " + filasAgregadas);
                                throw new Exception(bloqueDemo);
                            }
                        }
                    }
                }

                //por si quedó alguna fila sin procesar
                StringBuilder inst1000 = await GenerateDinamicInsertQueries(resultList, filasAgregadas - resultList.Count + 1);

                bool ultimoProc = await EjecutarBloque(inst1000.ToString());
                if (ultimoProc)
                    ImportOutput?.Invoke("Filas subidas: " + filasAgregadas);
                else
                {
                    ImportOutput?.Invoke("Filas con error al ssubir: " + filasAgregadas);
                    if (resultList.Count > 0)
                        throw new Exception(bloqueDemo);
                }
                EN.FinTransaccion();
                return filasAgregadas;
            }
            catch (Exception ex)
            {
                EN.RollbackTransaccion();
                Comunes.MyLogger.logger.Error(ex, "Error al importar CSV.", path);
                return 0;
            }

        }



        /// <summary>
        /// Importa datos masivos desde un archivo XML.
        /// </summary>
        /// <param name="path">Path del archivo</param>
        /// <param name="rNode">Nodo delimitador de las filas</param>
        /// <param name="breakNode">Nodo que indica un salto de fila</param>        
        /// <param name="topFilas">Indica si debe importar hasta cierta fila</param>
        /// <returns>Cantidad de filas procesadas</returns>
        public async Task<int> ImportarXMLMasivoAsync(string path, string rNode, string breakNode = "", int topFilas = 0)
        {
            try
            {

                await EN.EjecutarDDLAsync(sqlTemp);
                EN.InicioTransaccion();
                int filasAgregadas = 0;
                resultList = new List<string[]>();
                camposNodo = new List<string>();

                XmlDocument xmlDoc = new XmlDocument();
                // With the resolver null, external DTDs and entities are never fetched while the
                // file loads.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(path);

                XmlNodeList rows = xmlDoc.SelectNodes("//" + rNode);

                foreach (XmlNode row in rows)
                {
                    // Fields accumulate in the camposNodo and resultList members, so two imports
                    // running at the same time on one instance would mix their rows.
                    int filasPrevias = resultList.Count;
                    GetDataListAsync(row, breakNode);
                    // Without a break node, each rNode match is one row. With a break node, rows
                    // are added inside GetDataListAsync and counted here by how much resultList
                    // grew.
                    if (breakNode == "")
                    {
                        resultList.Add(camposNodo.ToArray());
                        camposNodo.Clear();
                        filasAgregadas++;
                    }
                    else
                        filasAgregadas += resultList.Count - filasPrevias;

                    if (resultList.Count == 250)
                    {
                        StringBuilder instrucBloque = await GenerateDinamicInsertQueries(resultList,
                            filasAgregadas - resultList.Count + 1);
                        if (!await EjecutarBloque(instrucBloque.ToString()))
                            throw new Exception(bloqueDemo);
                        resultList.Clear();
                        ImportOutput?.Invoke("Filas subidas: " + filasAgregadas);
                    }

                    if (topFilas > 0 && filasAgregadas >= topFilas) break;
                }

                StringBuilder inst1000 = await GenerateDinamicInsertQueries(resultList, filasAgregadas - resultList.Count + 1);
                if (!await EjecutarBloque(inst1000.ToString()) && resultList.Count > 0)
                    throw new Exception(bloqueDemo);
                ImportOutput?.Invoke("Filas subidas: " + filasAgregadas); EN.FinTransaccion();
                return filasAgregadas;
            }

            catch (Exception ex)
            {
                EN.RollbackTransaccion();
                Comunes.MyLogger.logger.Error(ex, "Error al importar XML.", path);
                return 0;
            }
        }


        /// <summary>
        /// Función recursiva que obtiene los datos de un nodo XML.
        /// </summary>
        /// <param name="rowNode">Nodo inicial</param>
        /// <param name="breakNode">Nodo que indica un salto de fila</param>
        /// <returns></returns>
        private List<string> GetDataListAsync(XmlNode rowNode, string breakNode)
        {
            foreach (XmlNode node in rowNode.ChildNodes)
            {
                // Si el nodo actual es el que indica un quiebre de fila,
                //entonces guardo acumulado de campos en otra lista
                //y al final de la iteración del nodo actual
                //le vuelvo a poner el acumulado


                string[] camposPrevios = null;
                // Fields collected before the break node are saved so they can be put back for the
                // sibling break nodes that follow. That way every row repeats the shared header
                // fields.
                if (node.Name == breakNode)
                    camposPrevios = camposNodo.ToArray();



                // Verificar si el nodo tiene nodos hijos
                if (node.HasChildNodes && node.FirstChild.InnerXml != "")
                {
                    // Si tiene nodos hijos, llamar a la función recursivamente
                    GetDataListAsync(node, breakNode);
                }
                else
                {
                    // Si no tiene nodos hijos, agregar el valor del nodo a la lista
                    string valorCampo = node.InnerText;
                    camposNodo.Add(valorCampo);
                }


                if (node.Name == breakNode)
                {
                    resultList.Add(camposNodo.ToArray());
                    camposNodo.Clear();
                    // The saved fields are not restored after the parent's last child, so the next
                    // row match starts empty.
                    if (rowNode.LastChild != node)
                        camposNodo.AddRange(camposPrevios);

                }
            }
            return camposNodo;
        }


        /// <summary>
        /// Importa datos masivos desde un archivo TXT.
        /// </summary>
        /// <param name="sPath">Path del archivo</param>
        /// <param name="topFilas">Indica si debe importar hasta cierta fila</param>
        /// <returns>Cantidad de filas procesadas</returns>
        public async Task<int> ImportarTXTMasivoAsync(string sPath, int topFilas = 0)
        {
            int fila = 0;
            // Resetting the flag here lets an earlier cancellation not stop this run. Setting it
            // from another thread stops the run after the current line.
            CancelarProceso = false;

            try
            {
                if (File.Exists(sPath))
                {


                    await EN.EjecutarDDLAsync(sqlTemp);
                    EN.InicioTransaccion();


                    string instrucBloque = "";
                    int cantBloque = 0;
                    bloqueDemo = "";
                    using (StreamReader reader = new StreamReader(sPath))
                    {


                        while (!reader.EndOfStream && (topFilas == 0 || fila < topFilas))
                        {
                            fila++;
                            cantBloque++;



                            string dato = await reader.ReadLineAsync();
                            // Each line goes into DATO1 only, with its line number, one INSERT per
                            // line; a block of 250 lines becomes one EXECUTE BLOCK.
                            instrucBloque += string.Format(sqlInsertTempTXT, fila.ToString(),
                                SQLTexto(dato));

                            // Keeps the first 250 lines as a preview. EjecutarBloque overwrites
                            // this with its result once the first block runs.
                            if (fila <= 250)
                            {
                                bloqueDemo += dato + "\n";
                            }                             


                            if (cantBloque >= 250)
                            {
                                if (!await EjecutarBloque(instrucBloque))
                                    throw new Exception(bloqueDemo);
                                instrucBloque = "";
                                cantBloque = 0;
                                ImportOutput?.Invoke("Filas subidas: " + fila);
                            }
                            if (CancelarProceso)
                            {
                                break;
                            }
                        }
                        if (instrucBloque.Length > 0)
                        {
                            if (!await EjecutarBloque(instrucBloque))
                                throw new Exception(bloqueDemo);
                            ImportOutput?.Invoke("Filas subidas: " + fila);
                        }
                    }
                }
                // When the file does not exist, this ends a transaction that was never started and
                // returns 0.
                EN.FinTransaccion();
                return fila;
            }
            catch (Exception ex)
            {
                EN.RollbackTransaccion();
                Comunes.MyLogger.logger.Error(ex, "Error al importar Stock TXT.", sPath);
                // As in the other imports, 0 is returned because the lines were rolled back.
                return 0;
            }
        }


        /// <summary>
        /// Obtiene el contenido de la tabla temporal.
        /// </summary>
        /// <returns>Data Table con todos los campos de la tabla temporal.</returns>
        public DataTable GetTemp()
        {
            // IMPORTLOG_ is not defined by the CREATE in sqlTemp, so it is returned as an empty
            // column.
            string sql = @"SELECT NROLINEA,DATO1,DATO2,DATO3,DATO4,DATO5,DATO6,DATO7,DATO8,DATO9, DATONUM1,DATONUM2,DATONUM3,DATONUM4,DATONUM5,DATONUM6,DATONUM7,DATONUM8,DATONUM9, NULL AS IMPORTLOG_, USERNAME_  
                   FROM TEMP ORDER BY NROLINEA ";
            return EN.Query(sql);
        }

        /// <summary>
        /// Genera un registro en importaciones
        /// </summary>
        /// <param name="imp">Objeto de tipo IMPORTACIONES</param>
        /// <returns></returns>
        public string GrabarImportacionMasiva(IMPORTACIONES imp)
        {
            try
            {
                string msgSalida = "";
                // NUMERO_ equal to 0 means a new record. Both branches report the same OK message.
                // An empty string means the save returned false, and an exception returns its
                // message.
                if (imp.NUMERO_ == 0)
                {
                    if (imp.Agregar())
                    {
                        msgSalida = Comunes.Publicos.OKAgregado;
                    }
                }
                else
                {
                    if (imp.Modificar())
                    {
                        msgSalida = Comunes.Publicos.OKAgregado;
                    }
                }

                return msgSalida;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Ejecuta en el motor de base de datos un EXECUTE BLOCK con un bloque de inserts en la tabla temporal 
        /// </summary>
        /// <param name="instrucBloque">Lista de inserts a procesar.</param>
        /// <returns>Un valor booleano indicando si se ejecutó correctamente</returns>
        private async Task<bool> EjecutarBloque(string instrucBloque)
        {
            try
            {

                string resultado = await EN.ExecuteAsync(string.Format(bloque, instrucBloque));
                // bloqueDemo ends up holding the result or the error text of the last block run.
                bloqueDemo = resultado;
                // Success is the empty text ExecuteAsync returns on success, or the OK text. Any
                // other returned text is the error, even when no exception was thrown.
                return string.IsNullOrEmpty(resultado) || resultado == Comunes.Publicos.OKAgregado;
            }
            catch (Exception ex)
            {
                bloqueDemo = ex.Message;
                Comunes.MyLogger.logger.Error(ex, "Error al ejecutar bloque. {0}", instrucBloque);
                return false;
            }

        }
        #endregion //Metodos Importacion y Lectura de Temporales

    }
}
