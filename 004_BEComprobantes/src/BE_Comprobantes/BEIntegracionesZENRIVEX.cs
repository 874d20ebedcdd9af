/*
 * Moves data between this system and an FTP server whose host, user, password and directories come
 * from the ZENRIVEX-FTP parameter. On import, BuscarXMLAlneTixZENRIVEX lists the XML files of the
 * transfer or stock directory with a date taken from each name. DescargarXMLsDesdeFTP copies the
 * chosen files to the local path and records them in dtArchivosAImp, and ProcesarXMLTransfer reads
 * those paths and, for transfer files, saves one voucher per Remito node. On export,
 * ExportarInforme turns a stock or sales DataTable into XML and either saves it to a given path or
 * uploads it. Outcomes are reported through the shared CantidadOK, cantidadMal and stErrores
 * fields, which the public methods reset at their start and mostly fill in instead of throwing.
 */
using BE_Ventas;
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace BE_Comprobantes
{
    public class BEIntegracionesZENRIVEX
    {
        /// <summary>
        /// Environment that supplies the database access (DB, AddParameter), the parameter holder
        /// PH and the company; every method here goes through it.
        /// </summary>
        public SylaVel.Entorno EN;
        /// <summary>
        /// Count of items that succeeded in the last run: remitos or stock files on import, saved
        /// or uploaded reports on export.
        /// </summary>
        public int CantidadOK;
        /// <summary>
        /// Count of items that failed in the last import run, each matched by one line in
        /// stErrores.
        /// </summary>
        public int cantidadMal;
        public string stErrores;
        /// <summary>
        /// Local path of the last file written by DescargarXMLsDesdeFTP; it is overwritten on each
        /// download.
        /// </summary>
        public string localFilePath;
        /// <summary>
        /// Filled by DescargarXMLsDesdeFTP with one row per downloaded file; column 0 holds the
        /// full local path, which is the column ProcesarXMLTransfer reads.
        /// </summary>
        public DataTable dtArchivosAImp;

        /// <summary>
        /// Result of the last GrabarComprobanteDesdeTRF call: null means the remito was saved,
        /// otherwise it holds the reason it was not.
        /// </summary>
        private string stError;

        public BEIntegracionesZENRIVEX(SylaVel.Entorno en)
        {
            EN = en;
        }

        // #################################################################################################################################

        // IMPORTAR ARCHIVOS XML (TRANSFER O DE STOCK)
        public void ProcesarXMLTransfer(DataTable dtArchivosAImp, string tipoImportacion)
        {
            // Counters and the error text restart for each call, so they describe only this batch
            // of files.
            stErrores = "";
            CantidadOK = 0;
            cantidadMal = 0;
            // Declared outside the loop so the catch block can name the file that was being
            // handled when the exception occurred.
            string nombreArchivo = "";

            // The try encloses the whole loop, so an exception on one file (unreadable path,
            // malformed XML) stops the remaining files and counts as a single failure.
            try
            {
                foreach (DataRow dr in dtArchivosAImp.Rows)
                {
                    string filePath = (string)dr[0];
                    nombreArchivo = Path.GetFileName(filePath);

                    // Column 0 is expected to hold a full local path, as written by
                    // DescargarXMLsDesdeFTP.
                    string xmlContent = File.ReadAllText(filePath);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(xmlContent);

                    // The local copy is removed as soon as its content is parsed; everything after
                    // this works from xmlDoc in memory.
                    File.Delete(filePath);

                    if (tipoImportacion == "TRANSFER")
                    {
                        // Every Remito element at any depth is handled on its own, so one file can
                        // yield several vouchers and several counted successes or failures.
                        XmlNodeList remitos = xmlDoc.SelectNodes("//Remito");
                        foreach (XmlNode remito in remitos)
                        {
                            // GrabarComprobanteDesdeTRF catches its own exceptions and reports
                            // through stError, so a bad remito does not stop the next one.
                            GrabarComprobanteDesdeTRF(remito);
                            if (stError != null)
                            {
                                stErrores += "\r\n" + nombreArchivo + ": " + stError;
                                cantidadMal += 1;
                            }
                            else
                            {
                                CantidadOK += 1;
                            }
                        }
                    }
                    else if (tipoImportacion == "STOCK")
                    {
                        // The CSV sits beside the source file with the same name and a .csv
                        // extension.
                        string csvPath = Path.ChangeExtension(filePath, ".csv");

                        using (var csvWriter = new StreamWriter(csvPath))
                        {
                            // Escribe los encabezados del CSV
                            csvWriter.WriteLine("Cod,Nombre,Rubro,Familia,Subfamilia,Stock,Tipo,Codproveedor,Precio,Moneda,M2,AlicuotaIva," +
                                "3iva,4iva,5iva,6iva,7iva,8iva,9iva,10iva,11iva,12iva,13iva,14iva,15iva,16iva,17iva,18iva,19iva");


                            // One CSV line is written per PreciosListas child of each ARTICULO, so
                            // an article with no PreciosListas produces no line and one with two
                            // produces two.
                            foreach (XmlNode articulo in xmlDoc.SelectNodes("//ARTICULOS/ARTICULO"))
                            {
                                // A missing child element gives null through the ?. operator,
                                // which the interpolated line below writes as an empty field.
                                string codigo = articulo.SelectSingleNode("Cod")?.InnerText;
                                string nombre = articulo.SelectSingleNode("Nombre")?.InnerText;
                                string rubro = articulo.SelectSingleNode("Rubro")?.InnerText;
                                string familia = articulo.SelectSingleNode("Familia")?.InnerText;
                                string subfamilia = articulo.SelectSingleNode("Subfamilia")?.InnerText;
                                string stock = articulo.SelectSingleNode("Stock")?.InnerText;
                                string tipo = articulo.SelectSingleNode("Tipo")?.InnerText;
                                string codproveedor = articulo.SelectSingleNode("Codproveedor")?.InnerText;
                                string precio = articulo.SelectSingleNode("Precio")?.InnerText;
                                string moneda = articulo.SelectSingleNode("Moneda")?.InnerText;
                                string m2 = articulo.SelectSingleNode("M2")?.InnerText;
                                string alicuotaIva = articulo.SelectSingleNode("AlicuotaIva")?.InnerText;
                                
                                foreach (XmlNode precioLista in articulo.SelectNodes("PreciosListas"))
                                {
                                    string precio3iva = precioLista.SelectSingleNode("preciocon3ivaigualsIVA")?.InnerText;
                                    string precio4iva = precioLista.SelectSingleNode("preciocon4ivaigualsIVA")?.InnerText;
                                    string precio5iva = precioLista.SelectSingleNode("preciocon5ivaigualsIVA")?.InnerText;
                                    string precio6iva = precioLista.SelectSingleNode("preciocon6ivaigualsIVA")?.InnerText;
                                    string precio7iva = precioLista.SelectSingleNode("preciocon7ivaigualsIVA")?.InnerText;
                                    string precio8iva = precioLista.SelectSingleNode("preciocon8ivaigualsIVA")?.InnerText;
                                    string precio9iva = precioLista.SelectSingleNode("preciocon9ivaigualsIVA")?.InnerText;
                                    string precio10iva = precioLista.SelectSingleNode("preciocon10ivaigualsIVA")?.InnerText;
                                    string precio11iva = precioLista.SelectSingleNode("preciocon11ivaigualsIVA")?.InnerText;
                                    string precio12iva = precioLista.SelectSingleNode("preciocon12ivaigualsIVA")?.InnerText;
                                    string precio13iva = precioLista.SelectSingleNode("preciocon13ivaigualsIVA")?.InnerText;
                                    string precio14iva = precioLista.SelectSingleNode("preciocon14ivaigualsIVA")?.InnerText;
                                    string precio15iva = precioLista.SelectSingleNode("preciocon15ivaigualsIVA")?.InnerText;
                                    string precio16iva = precioLista.SelectSingleNode("preciocon16ivaigualsIVA")?.InnerText;
                                    string precio17iva = precioLista.SelectSingleNode("preciocon17ivaigualsIVA")?.InnerText;
                                    string precio18iva = precioLista.SelectSingleNode("preciocon18ivaigualsIVA")?.InnerText;
                                    string precio19iva = precioLista.SelectSingleNode("preciocon19ivaigualsIVA")?.InnerText;


                                    // Values are written without quoting, in the same order as the
                                    // header above.
                                    csvWriter.WriteLine($"{codigo},{nombre},{rubro},{familia},{subfamilia},{stock},{tipo},{codproveedor},{precio},{moneda},{m2},{alicuotaIva},{precio3iva},{precio4iva},{precio5iva},{precio6iva},{precio7iva},{precio8iva},{precio9iva},{precio10iva},{precio11iva},{precio12iva},{precio13iva},{precio14iva},{precio15iva},{precio16iva},{precio17iva},{precio18iva},{precio19iva}");    
                                }
                            }
                        }

                        // The CSV is removed once written and closed by the using block.
                        File.Delete(csvPath);

                        // This branch counts one success or failure per file, based on stError.
                        if (stError != null)
                        {
                            stErrores += "\r\n" + nombreArchivo + ": " + stError;
                            cantidadMal += 1;
                        }
                        else
                        {
                            CantidadOK += 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached for any exception in the loop; nombreArchivo still names the file that
                // was being processed.
                stErrores += "\r\n" + nombreArchivo + ": " + e.Message;
                cantidadMal += 1;
            }
        }

        /// <summary>
        /// Builds one voucher from a Remito node: it resolves the client and articles by their
        /// external codes, applies discounts per line and saves it, leaving the outcome in stError.
        /// </summary>
        private void GrabarComprobanteDesdeTRF(XmlNode nod)
        {
            // Cleared first so the caller sees null only when this remito got through without
            // error.
            stError = null;
            try
            {
                // SECUENCIA DE CONTROL, DETERMINA EL LIBRO/PV/TIPO COMPROBANTE
                if (!EN.PH.Setear("ZENRIVEX-IMPCOMP-D"))
                {
                    // Without this parameter the voucher code, point of sale and letter are
                    // unknown, so the remito is not processed.
                    stError = "Falta setear Parametro Importación de Integración ZENRIVEX.";
                    return;
                }

                // PH holds the values of the last parameter passed to Setear, so TEXTO2_ must be
                // read here, right after Setear("ZENRIVEX-IMPCOMP-D"). A later Setear, such as the one
                // in ObtenerCredenciales, replaces these values.
                string articuloEnvConfigurado = EN.PH.TEXTO2_;

                // A new voucher object per remito, so no lines or header values carry over from
                // the previous one.
                BEComproNoCon compro = new BEComproNoCon(EN);

                // BUSCA CLIENTE
                EN.AddParameter("@TELEFONO_", FuncionesComunes.NNString(nod.SelectSingleNode("Codcliente").InnerText));
                // The client is matched by its TELEFONO1_ column against the Codcliente value of
                // the XML.
                int nroCuenta = EN.DB.GetNumber("SELECT NUMEROCUENTA_ FROM CLIENTES WHERE TELEFONO1_ = @TELEFONO_");
                compro.NroCuenta = FuncionesComunes.NNInt32(nroCuenta);

                // Voucher code, point of sale and letter come from the ZENRIVEX-IMPCOMP-D
                // parameter still loaded in PH.
                compro.Codigo = EN.PH.TEXTO1_;
                compro.PtoVta = (short)EN.PH.NUMER1_;
                compro.Letra = EN.PH.MEMO1_;
                compro.LisPre.NUMERO_ = 1;

                // Lets the observation text be built on the first article only, once @TELEFONO_
                // and the remito data are known.
                bool primeraVuelta = true;
                // The external remito reference becomes NRODES_, which is also the number compared
                // in the duplicate check below.
                compro.Cab.NRODES_ = FuncionesComunes.NNString(nod.SelectSingleNode("CodReferencia").InnerText);
                compro.Cab.FECHA_ = FuncionesComunes.NNDate(nod.SelectSingleNode("Fecha").InnerText);
                // Due date is fixed at 30 days after the remito date.
                compro.Cab.FECVEN_ = compro.Cab.FECHA_.AddDays(30);
                compro.Cab.MONEDA_ = compro.MonedaXDefecto;
                compro.Cab.LISPRE_ = 1;
                compro.Cab.DEPOSI_ = 1;

                // VALIDA SI EXISTE EL COMPROBANTE --> TOME EL ÚLTIMO NRO POSIBLE
                EN.AddParameter("@NUMREMITO_", compro.Cab.NRODES_);
                EN.AddParameter("@NROCUENTA_", nroCuenta);
                EN.AddParameter("@FECHA_", compro.Cab.FECHA_);

                // Counts earlier RM vouchers with this number for the same account but a different
                // date; a match with the same date is not counted by this query.
                string statement1 = "SELECT COUNT(*) FROM CABEZA WHERE CODIGO_ = 'RM' AND NUMER1_ = 60 AND NUMER2_ = @NUMREMITO_ AND NUMEROCUENTA_ = @NROCUENTA_ AND FECHA_ <> @FECHA_";
                if (EN.DB.GetNumber(statement1) != 0)
                {
                    stError = $"El remito nro {compro.Cab.NRODES_} está duplicado con otro remito del mismo cliente en otra fecha.";
                    return;
                }

                // ARMA EL DETALLE DEL COMPROBANTE
                compro.DtDet(0, false, null).Rows.Clear();
                foreach (XmlNode nodA in nod.SelectNodes("Articulos/Articulo"))
                {
                    // BUSCA ARTICULO
                    EN.AddParameter("@CODIGO_", FuncionesComunes.NNString(nodA.SelectSingleNode("Codarticulo").InnerText));
                    // The article is found through its BARRA3_ column, which holds the code used
                    // in the XML.
                    string codArt = EN.DB.GetString("SELECT CODIGO_ FROM ARTICULOS WHERE BARRA3_ = @CODIGO_");

                    compro.StockHelper.Article.CODIGO_ = codArt;

                    // Only the first article sets the header observation, so a remito with no
                    // Articulo nodes gets no OBSERV_.
                    if (primeraVuelta)
                    {
                        primeraVuelta = false;
                        // ARMA RENGLÓN DE OBSOLMEDORNES
                        string observ_fecDesp = FuncionesComunes.NNString(nod.SelectSingleNode("Fecha").InnerText);
                        // Relies on @TELEFONO_ still being set from the client lookup above.
                        string observ_destino = EN.DB.GetString("SELECT DESTI_ FROM CLIENTES WHERE TELEFONO1_ = @TELEFONO_");
                        string observ_obser = EN.DB.GetString("SELECT OBSAUXI_ FROM CLIENTES WHERE TELEFONO1_ = @TELEFONO_");

                        // Joins remito date, client destination and client auxiliary note with
                        // colons.
                        string obs_rengl1 = observ_fecDesp + ":" + observ_destino + ":" + observ_obser;
                        compro.Cab.OBSERV_ = obs_rengl1;
                    }

                    // When the code found by BARRA3_ does not validate, the article from TEXTO2_
                    // of the import parameter is used instead; only if that also fails is the
                    // remito rejected.
                    if (!compro.StockHelper.Article.Validar())
                    {
                        compro.StockHelper.Article.CODIGO_ = articuloEnvConfigurado;
                        if (!compro.StockHelper.Article.Validar())
                        {
                            stError = $"El articulo {compro.StockHelper.Article.CODIGO_} no se puede utilizar, verifique.. ";
                            return;
                        }
                    }
                    
                    // Price is taken as sent; the price with tax is passed as 0.
                    decimal precio = FuncionesComunes.NNDecimal(nodA.SelectSingleNode("Precio").InnerText);
                    decimal precioConIva = 0;

                    DataRow dr = compro.AddArt(compro.StockHelper.Article.CODIGO_, precio, precioConIva, compro.StockHelper.Article.IVA_, 0, "", 0, 0, 0, false,
                                    0, -999, 0, 0, 0, 0, 0, 0, 0, "", "");
                    compro.SetArticulo(dr, false, false);

                    // DESCUENTOS
                    XmlNode nodDto = nodA.SelectSingleNode("Dto");
                    if (nodDto != null)
                    {
                        // The discount is stored in the line observation with a "DT:" prefix so
                        // the loop below can read it back.
                        dr["OBSERV_"] = "DT:" + FuncionesComunes.NNString(nodDto.InnerText);
                    }
                    else
                    {
                        dr["OBSERV_"] = "";
                    }

                    // resul is the share of the price left after discounts, starting at 100
                    // percent.
                    decimal resul = 100;
                    string itemDescto = FuncionesComunes.NNString(dr["OBSERV_"]);
                    // Each value taken from the text compounds on the previous one: for 10 and
                    // then 5, resul goes 100 → 90 → 85.5, so PORDES_ becomes 14.5; with no Dto
                    // node the text is empty and PORDES_ is 0.
                    while (!string.IsNullOrEmpty(itemDescto))
                    {
                        decimal numeroValor = FuncionesComunes.NNDecimal(FuncionesComunes.Val(FuncionesComunes.ExtractValor(ref itemDescto, "DT:").Replace(":", "")));
                        resul = resul * (1 - (numeroValor / 100));
                    }
                    dr["PORDES_"] = 100 - resul;

                    // Line subtotal is recomputed after PORDES_ is set so it reflects the
                    // discount.
                    compro.CalcSubTot(dr);
                }

                // GRABA COMPROBANTE
                if (compro.Grabar() == 0)
                {
                    // Grabar returning 0 is treated as a failed save; the message names the last
                    // article handled.
                    stError = $"El comprobante del artículo {compro.StockHelper.Article.CODIGO_} no se pudo grabar, verifique.. ";
                }
            }
            catch (Exception e)
            {
                // Any exception, including a missing child node in the XML, becomes this remito's
                // error instead of stopping the batch.
                stError = e.Message;
            }
        }

        // #################################################################################################################################

        // BUSCAR ARCHIVOS FTP EN ALNETIX PARA IR HASTA NOMINA
        public DataTable BuscarXMLAlneTixZENRIVEX(string tipoImportacion)
        {
            // Builds the list of remote XML files with their dates for the caller to choose from;
            // the FILENAME column is what DescargarXMLsDesdeFTP reads.
            stErrores = "";
            DataTable dtArchivos = new DataTable();
            dtArchivos.Columns.Add("FILENAME", typeof(string));
            dtArchivos.Columns.Add("FECHA", typeof(DateTime));  // Columna para la fecha

            // OBTIENE CREDENCIALES DEL FTP
            var resultado = ObtenerCredenciales();
            // Tuple order from ObtenerCredenciales: host, user, password, transfer directory,
            // stock directory.
            string ftpIpNom = resultado.Item1; string ftpUsuarioNom = resultado.Item2; string ftpPwdNom = resultado.Item3;
            string sFTP_TRF = resultado.Item4; string sFTP_Stock = resultado.Item5;

            string directorioAImportar = "";
            // Any other tipoImportacion leaves the directory empty, so the listing is of the host
            // root.
            if (tipoImportacion == "TRANSFER") { directorioAImportar = sFTP_TRF; }
            else if (tipoImportacion == "STOCK") { directorioAImportar = sFTP_Stock; }

            // The directory is appended right after the host with no separator added, so the
            // parameter value must supply its own leading slash.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpIpNom + directorioAImportar);
            request.Credentials = new NetworkCredential(ftpUsuarioNom, ftpPwdNom);
            // ListDirectory returns only names, one per line, which the loop below reads until the
            // end of the stream.
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.EnableSsl = true;

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    string line = reader.ReadLine();
                    while (line != null)
                    {
                        // Path.GetFileName strips any directory part the server may include in the
                        // listing.
                        string fileName = Path.GetFileName(line);  // Obtiene solo el nombre del archivo
                        // The extension check ignores case, so .XML files are listed too.
                        if (fileName.ToLower().EndsWith(".xml"))
                        {
                            // Extrae la fecha del nombre del archivo
                            // Estrategia: porción entre underscores

                            string dateString = ExtractDateFromFileName(fileName);

                            if (!string.IsNullOrEmpty(dateString))
                            {
                                DateTime fileDate;
                                // Parsear la fecha
                                if (DateTime.TryParseExact(dateString, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out fileDate))
                                {
                                    // Agrega el nombre del archivo y la fecha a la tabla
                                    dtArchivos.Rows.Add(fileName, fileDate);
                                }
                                else
                                {
                                    // Only the last message is kept, since each failure overwrites
                                    // stErrores; such files are left out of the table.
                                    stErrores = "Error parseando la fecha en archivo: " + fileName;
                                }
                            }
                            else
                            {
                                stErrores = "No se pudo extraer una fecha válida del archivo: " + fileName;
                            }
                        }
                        line = reader.ReadLine();
                    }

                    // Ordenar la tabla por la columna FECHA (de más antigua a más reciente)
                    dtArchivos.DefaultView.Sort = "FECHA asc";  // Ordena de forma ascendente por fecha
                    // Only DefaultView is sorted; the rows of dtArchivos stay in listing order.
                    return dtArchivos;
                }
            }
            catch (Exception ex)
            {
                // On any FTP error the method returns null, so callers must check for null before
                // using the table.
                stErrores = ex.Message;  // Maneja cualquier error en la consulta
                return null;
            }
        }

        /// <summary>
        /// Returns the text meant to hold a date, or null when neither strategy finds one.
        /// </summary>
        private string ExtractDateFromFileName(string fileName)
        {
            // Buscar el segundo underscore del nombre
            int firstUnderscore = fileName.IndexOf('_', fileName.IndexOf('_') + 1);

            if (firstUnderscore != -1 && (firstUnderscore + 8) <= fileName.Length)
            {
                // Extraer 8 caracteres después del underscore (yyyyMMdd)
                return fileName.Substring(firstUnderscore + 1, 8);
            }

            // Plan B: búsqueda por patrón (si el formato varía)
            string pattern = @"\d{14}";  // 14 dígitos consecutivos
            Match match = Regex.Match(fileName, pattern);
            if (match.Success)
            {
                return match.Value;
            }

            return null;  // No se pudo extraer
        }

        // DESCARGAR LOS ARCHIVOS SELECCIONADOS EN LOCAL PARA PROCESAR
        public void DescargarXMLsDesdeFTP(DataTable dt, string tipoImportacion)
        {
            // Downloads each file named in dt into FuncionesComunes.LOCAL_PATH and lists the local
            // paths in dtArchivosAImp for ProcesarXMLTransfer.
            stErrores = "";
            // A fresh table each call, so only the files of this run are listed.
            dtArchivosAImp = new DataTable();
            dtArchivosAImp.Columns.Add("FILENAME");

            try
            {
                var resultado = ObtenerCredenciales();
                string ftpIpNom = resultado.Item1; string ftpUsuarioNom = resultado.Item2; string ftpPwdNom = resultado.Item3;
                string sFTP_TRF = resultado.Item4; string sFTP_Stock = resultado.Item5;

                string directorioAImportar;
                // Unlike the listing method, any value other than TRANSFER selects the stock
                // directory here.
                if (tipoImportacion == "TRANSFER")
                {
                    directorioAImportar = sFTP_TRF;
                }
                else
                {
                    directorioAImportar = sFTP_Stock;
                }

                string localDirectory = FuncionesComunes.LOCAL_PATH;


                foreach (DataRow dr in dt.Rows)
                {
                    string fileName = dr["FILENAME"].ToString(); // Obtén el nombre del archivo de la columna "FILENAME"
                    string fullFtpPath = "ftp://" + ftpIpNom + directorioAImportar + "/" + fileName;

                    // FileMode.Create below overwrites a local file with the same name.
                    localFilePath = Path.Combine(localDirectory, fileName);

                    FtpWebRequest downloadRequest = (FtpWebRequest)WebRequest.Create(fullFtpPath);
                    downloadRequest.Credentials = new NetworkCredential(ftpUsuarioNom, ftpPwdNom);
                    downloadRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                    downloadRequest.EnableSsl = true;

                    using (FtpWebResponse downloadResponse = (FtpWebResponse)downloadRequest.GetResponse())
                    using (Stream ftpStream = downloadResponse.GetResponseStream())
                    using (FileStream fileStream = new FileStream(localFilePath, FileMode.Create))
                    {
                        // Copies in 1024-byte blocks until Read returns 0; the final zero-length
                        // Write does nothing.
                        byte[] buffer = new byte[1024];
                        int bytesRead;

                        do
                        {
                            bytesRead = ftpStream.Read(buffer, 0, buffer.Length);
                            fileStream.Write(buffer, 0, bytesRead);
                        }
                        while (bytesRead > 0);

                        // Agrega la ruta del archivo descargado a la tabla
                        dtArchivosAImp.Rows.Add(localFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // An error stops the remaining downloads, but files already downloaded stay listed
                // in dtArchivosAImp.
                stErrores = ex.Message;  // Manejo de errores
            }
        }


        // #################################################################################################################################

        // GENERAR XML (INFORME STOCK O INFORME VENTAS)
        public void ExportarInforme(DataTable dtInforme, short tipoInforme, bool exportarAFTP, string pathGuardado = "")
        {
            // tipoInforme 1 builds the stock report and 2 the sales report; any other value writes
            // nothing and leaves CantidadOK at 0.
            CantidadOK = 0;
            stErrores = "";
            string pathFile = "";
            try
            {
                // Generar un archivo XML temporal localmente
                string localDirectory = FuncionesComunes.LOCAL_PATH;

                XmlDocument xmlDoc = new XmlDocument();

                if (tipoInforme == 1)
                {
                    // ZENRIVEX INFORME STOCK ACTUALIZACION -------------------------------------------------------------
                    XmlElement informeStockEl = xmlDoc.CreateElement("InformeStockActualizacion");
                    xmlDoc.AppendChild(informeStockEl);

                    // Fecha Hora con formato ISO 8601
                    string fechaHoraISO = ((DateTime)dtInforme.Rows[0]["FESTOC_"]).ToString("yyyy-MM-ddTHH:mm:sszzz");
                    AgregarNodo(xmlDoc, informeStockEl, "FESTOC_", fechaHoraISO);

                    // Agrupa filas por FSUC_FILIAL_COD
                    var groupedBySucursal = from row in dtInforme.AsEnumerable()
                                            group row by row.Field<string>("FSUC_FILIAL_COD");

                    // Para cada grupo de sucursal
                    foreach (var sucursalGroup in groupedBySucursal)
                    {
                        // Creamos el nodo Sucursal y agregamos FSUC_FILIAL_COD
                        XmlElement sucursalEl = xmlDoc.CreateElement("Sucursal");
                        informeStockEl.AppendChild(sucursalEl);
                        AgregarNodo(xmlDoc, sucursalEl, "FSUC_FILIAL_COD", sucursalGroup.Key);

                        // Creamos el nodo Productos dentro de Sucursal
                        XmlElement productosEl = xmlDoc.CreateElement("Productos");
                        sucursalEl.AppendChild(productosEl);

                        // Agregamos cada fila como un nodo Producto
                        foreach (DataRow row in sucursalGroup)
                        {
                            XmlElement productoEl = xmlDoc.CreateElement("Producto");
                            productosEl.AppendChild(productoEl);

                            AgregarNodo(xmlDoc, productoEl, "FCAN_ID_PRODUTIVA", row["FCAN_ID_PRODUTIVA"].ToString());
                            AgregarNodo(xmlDoc, productoEl, "FPRO_CODIGO", row["FPRO_CODIGO"].ToString());
                            AgregarNodo(xmlDoc, productoEl, "FUENT_CANT", row["FUENT_CANT"].ToString());
                            AgregarNodo(xmlDoc, productoEl, "FUENT_VALORIZ", row["FUENT_VALORIZ"].ToString());
                            AgregarNodo(xmlDoc, productoEl, "FUEP_PRC_VABD", row["FUEP_PRC_VABD"].ToString());
                        }
                    }

                    // Guardamos o subimos al FTP 
                    if (exportarAFTP)
                    {
                        // The fixed local name is reused on every export and the file is removed
                        // after the upload.
                        string fileName = "InformeStockActualizacion.xml";
                        pathFile = Path.Combine(localDirectory, fileName);
                        xmlDoc.Save(pathFile);

                        // The upload resets CantidadOK and stErrores itself, so on this path they
                        // report the upload result only.
                        SubirInformeAFTP(tipoInforme, pathFile);
                        File.Delete(pathFile);
                    }
                    else
                    {
                        // Without FTP the document goes to pathGuardado, which must then be a
                        // valid file path.
                        xmlDoc.Save(pathGuardado);
                        CantidadOK += 1;
                    }
                }
                else if(tipoInforme == 2)
                {
                    // ZENRIVEX INFORME VENTAS ----------------------------------------------------------------------
                    XmlElement informeVentasEl = xmlDoc.CreateElement("InformeVentas");
                    xmlDoc.AppendChild(informeVentasEl);

                    // One Venta element per row, with child elements named after the columns.
                    foreach (DataRow item in dtInforme.Rows)
                    {
                        XmlElement ventaEl = xmlDoc.CreateElement("Venta");
                        informeVentasEl.AppendChild(ventaEl);

                        AgregarNodo(xmlDoc, ventaEl, "FSUC_FILIAL_COD", item["FSUC_FILIAL_COD"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FPE_NUMERO", item["FPE_NUMERO"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FTS_OBS", item["FTS_OBS"].ToString());
                        // Columns given a date format are cast to DateTime and must hold dates,
                        // otherwise the cast throws and the export stops with the message in
                        // stErrores.
                        AgregarNodo(xmlDoc, ventaEl, "FTS_FECHA", ((DateTime)item["FTS_FECHA"]).ToString("yyyy-MM-ddTHH:mm:sszzz"));
                        AgregarNodo(xmlDoc, ventaEl, "FTS_RAZONSOC", item["FTS_RAZONSOC"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FTS_CUIT", item["FTS_CUIT"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FTP_CODVEN", item["FTP_CODVEN"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FPRP_CODIGO", item["FPRP_CODIGO"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FCAN_ID_ORIGEN", item["FCAN_ID_ORIGEN"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FPED_NUMERO", item["FPED_NUMERO"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FTPE_DESCRIP", item["FTPE_DESCRIP"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FTC_FV_CODIGO", item["FTC_FV_CODIGO"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FEST_CODIGO", item["FEST_CODIGO"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FMON_NOM", item["FMON_NOM"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FPRO_CODIGO", item["FPRO_CODIGO"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FPVTAS_NETO", item["FPVTAS_NETO"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FPVTAS_MON", item["FPVTAS_MON"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FTS_TOTALBRUTO", ((DateTime)item["FTS_TOTALBRUTO"]).ToString("yyyy-MM-ddTHH:mm:sszzz"));
                        AgregarNodo(xmlDoc, ventaEl, "FUEP_PRC_VABD", item["FUEP_PRC_VABD"].ToString());
                        AgregarNodo(xmlDoc, ventaEl, "FPPP_DESCUEN1", ((DateTime)item["FPPP_DESCUEN1"]).ToString("yyyy-MM-ddTHH:mm:sszzz"));
                    }


                    if(exportarAFTP)
                    {
                        string fileName = "InformeVentas.xml";
                        pathFile = Path.Combine(localDirectory, fileName);

                        xmlDoc.Save(pathFile);

                        SubirInformeAFTP(tipoInforme, pathFile);
                        File.Delete(pathFile);
                    }
                    else
                    {
                        xmlDoc.Save(pathGuardado);
                        CantidadOK += 1;
                    }
                }
            }
            catch (Exception e)
            {
                stErrores = e.Message;
            }
        }

        /// <summary>
        /// Adds a child element with plain text; InnerText escapes characters such as &amp; and
        /// &lt; for the XML.
        /// </summary>
        private static void AgregarNodo(XmlDocument xmlDoc, XmlElement parentNode, string nodeName, string nodeValue)
        {
            XmlElement newNode = xmlDoc.CreateElement(nodeName);
            newNode.InnerText = nodeValue;
            parentNode.AppendChild(newNode);
        }

        /// <summary>
        /// Uploads a local file to the FTP host under a name made from the report type and the
        /// current local time.
        /// </summary>
        private void SubirInformeAFTP(short tipoInforme, string pathArchivo)
        {
            CantidadOK = 0;
            stErrores = "";

            // OBTIENE CREDENCIALES DEL FTP
            var resultado = ObtenerCredenciales();

            string name_INFST = "";
            // Gives names such as INFST_VENTAS_yyyy-MM-dd_HH-mm-ss.xml, so each upload gets a new
            // remote name down to the second.
            string fecHora = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            try
            {
                if (tipoInforme == 1)
                {
                    name_INFST = "INFST_ACTUALIZ_" + fecHora + ".xml";
                }
                else if(tipoInforme == 2)
                {
                    name_INFST = "INFST_VENTAS_" + fecHora + ".xml";
                }

                //URL DONDE QUIERO GUARDAR
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + resultado.Item1 + name_INFST);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(resultado.Item2, resultado.Item3);
                request.EnableSsl = true;

                using (Stream fileStream = File.OpenRead(pathArchivo))
                using (Stream ftpStream = request.GetRequestStream())
                {
                    fileStream.CopyTo(ftpStream);
                    // Counted once the whole file has been copied to the request stream.
                    CantidadOK += 1;
                }
            }
            catch (Exception ex)
            {
                // Upload errors are caught here, so ExportarInforme still deletes its local file
                // and does not see an exception.
                stErrores = ex.Message;  // Manejo de errores
            }
        }

        // #################################################################################################################################

        // OBTENER CREDENCIALES DE FTP SEGÚN PARAMETROS DEL ENTORNO
        public Tuple<string, string, string, string, string> ObtenerCredenciales()
        {
            string ftpIpNom = "";
            string ftpUsuarioNom = "";
            string ftpPwdNom = "";
            string sFTP_TRF = "";
            string sFTP_Stock = "";

            // Setear loads the ZENRIVEX-FTP parameter into PH; when it returns false all five
            // values stay empty strings.
            if (EN.PH.Setear("ZENRIVEX-FTP"))
            {
                ftpIpNom = EN.PH.TEXTO1_;
                ftpUsuarioNom = EN.PH.TEXTO2_;
                ftpPwdNom = EN.PH.MEMO1_;
                sFTP_TRF = EN.PH.MEMO2_;
                sFTP_Stock = EN.PH.CONFIG_;
            }

            // Devolvemos una tupla con los cinco valores
            return Tuple.Create(ftpIpNom, ftpUsuarioNom, ftpPwdNom, sFTP_TRF, sFTP_Stock);
        }

        // #################################################################################################################################

        public DataTable ConsultarDatosStockyVenta(string fechaDesde, string fechaHasta)
        {
            // Runs the SQL text stored under plan STKVENTA with the given date range and returns
            // its rows, or null on error.
            stErrores = "";
            try
            {
                // Connects and selects company 1 before querying.
                EN.Conectar();
                EN.Empresa.NUMERO_ = 1;
                EN.Empresa.Validar();
                // Clears leftover parameters so only the two dates below reach the stored query.
                EN.DB.ClearAllParameters();

                DataTable dtNomQuery = new DataTable();
                string statement = "SELECT NOMBRE_QUERY FROM QUERYS WHERE NOMBRE_PLAN = 'STKVENTA'";
                // The stored query is looked up by plan name; its text must use @FECDESDE and
                // @FECHASTA.
                EN.DB.Query(statement, dtNomQuery);

                EN.AddParameter("@FECDESDE", FuncionesComunes.NNString(fechaDesde));
                EN.AddParameter("@FECHASTA", FuncionesComunes.NNString(fechaHasta));

                // Takes the first row's query text; with no row for this plan the index throws and
                // the method returns null.
                string closeStram = (string)dtNomQuery.Rows[0][0];
                DataTable DtRepo = new DataTable();
                EN.DB.Query(closeStram, DtRepo);

                return DtRepo;
            }
            catch (Exception e)
            {
                stErrores = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Same steps as ConsultarDatosStockyVenta, but runs the query stored under plan TDTL.
        /// </summary>
        public DataTable ConsultarDatosTDTL(string fechaDesde, string fechaHasta)
        {
            stErrores = "";
            try
            {
                EN.Conectar();
                EN.Empresa.NUMERO_ = 1;
                EN.Empresa.Validar();
                EN.DB.ClearAllParameters();

                DataTable dtNomQuery = new DataTable();
                string statement = "SELECT NOMBRE_QUERY FROM QUERYS WHERE NOMBRE_PLAN = 'TDTL'";
                EN.DB.Query(statement, dtNomQuery);

                EN.AddParameter("@FECDESDE", FuncionesComunes.NNString(fechaDesde));
                EN.AddParameter("@FECHASTA", FuncionesComunes.NNString(fechaHasta));

                // Takes the first row's query text; with no row for this plan the index throws and
                // the method returns null.
                string closeStram = (string)dtNomQuery.Rows[0][0];
                DataTable DtRepo = new DataTable();
                EN.DB.Query(closeStram, DtRepo);

                return DtRepo;
            }
            catch (Exception e)
            {
                stErrores = e.Message;
                return null;
            }
        }
    }
}
