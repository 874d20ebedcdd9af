/*
 * Imports files exchanged over FTP into the database reached through Entorno: product XML,
 * sale-response texts, delivery-note line files, stock delivery-note XML, order notifications,
 * price lists with their GUID maps, ';'-separated sale files, and a hand-off to an asynchronous
 * order import. Each public method connects, loads company 1 and disconnects in its finally block,
 * so one call is one complete run. For each remote file it registers a transfer record through
 * BEArchivosTransacc, downloads the file, stores its text in that record, processes it and closes
 * the record with a final state such as FinalizadoOk, ErrorDeDescarga or ErrorGeneral. Most
 * methods then rename the remote file or upload a one-line result text stamped YYYYMMDD-HHmm, and
 * can mail a summary. Errors are written to the import log instead of reaching the caller.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using BE_Comprobantes;
using BE_Stock;
using SylaVel;
using SylaVel.ModelObjects;
using Comunes;
using Microsoft.VisualBasic.FileIO;
using static Comunes.FuncionesComunes;

namespace BE_Servicios
{
	/// <summary>
	/// One instance holds a single Entorno and its helpers. Every method reconnects that same
	/// Entorno, overwrites the shared archTransacHelper field and changes the ConfigImport it
	/// receives, so two calls on one instance share both the connection and that field.
	/// </summary>
	public class ImportBW
	{
		/// <summary>
		/// Sends the summary and error mails and decrypts the price-list files before they are
		/// parsed.
		/// </summary>
		private readonly FuncionesBW bwHelper;
		/// <summary>
		/// Lists, downloads, uploads, renames and deletes remote files; the target of most calls is
		/// whatever config.DatosFtp.Url holds at that moment.
		/// </summary>
		private readonly FuncionesFTP ftpHelper;
		/// <summary>
		/// Task name passed to both helpers and written into every transfer record and mail body.
		/// </summary>
		private readonly string tareaActual_;
		/// <summary>
		/// Local work folder. Most paths append a file name straight onto this value, so it is
		/// expected to end with a separator; ImportarProductos_FRIAR adds its own backslash before
		/// FTP.txt instead.
		/// </summary>
		private readonly string appPathImport_;
		/// <summary>
		/// Path of the service log that WriteServiceLog appends to; nearly every failure in this
		/// class ends up there.
		/// </summary>
		private readonly string archLogImport_;
		/// <summary>
		/// Connection, database access, current company and current user shared by every import
		/// method.
		/// </summary>
		private readonly Entorno ent;
		/// <summary>
		/// Stays null until a method creates it after connecting; the catch blocks test it for null
		/// before writing an error state to a transfer record.
		/// </summary>
		private BEArchivosTransacc archTransacHelper;

		/// <summary>
		/// Only stores its arguments and builds the helpers; no connection is opened until one of
		/// the import methods runs.
		/// </summary>
		public ImportBW(Entorno ent, string tarea, string appPathImport, string archLogImport)
		{
			this.ent = ent;
			tareaActual_ = tarea;
			appPathImport_ = appPathImport;
			archLogImport_ = archLogImport;
			bwHelper = new FuncionesBW(tareaActual_);
			ftpHelper = new FuncionesFTP(tareaActual_);
			archTransacHelper = null;
		}

		/// <summary>
		/// uriArchivo serves as the remote source, the local download target and the file read and
		/// deleted afterwards, and its file name labels the transfer record. datosRespuestaFtp
		/// receives a one-line result file and datosMail receives the summary; both are optional.
		/// </summary>
		public void ImportarProductos_FRIAR(string uriArchivo, ConfigImport config, DatosFTP datosRespuestaFtp = null, DatosMail datosMail = null)
		{
			string nombreArchivo_ = Path.GetFileName(uriArchivo);
			// A single FTP.txt in the work folder is reused for both the error line and the
			// success line.
			string rutaArchivo_ = appPathImport_ + @"\FTP.txt";
			int idArchivoTransac = 0;
			// Mail goes out only when a recipient is set and no debugger is attached, so runs
			// under a debugger never send mail.
			bool enviarMail_ = datosMail != null && !string.IsNullOrEmpty(datosMail.Destinatario) && !Debugger.IsAttached;
			string msg = "";
			try
			{
				ent.Conectar();
				// Company 1 is loaded here because its name is needed later for the mail bodies.
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();

				archTransacHelper = new BEArchivosTransacc(ent);
				// The returned id keys every later log and content update for this file; an id of
				// 0 skips the final success log. A message here is only logged, and processing
				// goes on.
				idArchivoTransac = archTransacHelper.CrearArchivo(nombreArchivo_, FuncionesComunes.ETiposArchivoTransac.Productos, tareaActual_, config, null, ref msg);
				if (!string.IsNullOrEmpty(msg)) WriteServiceLog(archLogImport_, msg);

				// A non-empty msg after the download is the only sign of failure that this method
				// checks.
				ftpHelper.DownloadFTP(uriArchivo, config.DatosFtp, ref msg);
				if (!string.IsNullOrEmpty(msg))
				{
					if (datosRespuestaFtp != null && !string.IsNullOrEmpty(datosRespuestaFtp.Url))
					{
						// Result line: year, month and day, then "-" and the hour and minute in
						// two digits, so 09:05 gives "YYYYMMDD-0905,-1," followed by the download
						// message.
						File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
														DateTime.Today.Month.ToString("00") +
														DateTime.Today.Day.ToString("00") + @"-" +
														Now().Hour.ToString("00") +
														Now().Minute.ToString("00") + @",-1," + msg);
						bool subida = false;
						ftpHelper.UploadFTP(@rutaArchivo_, datosRespuestaFtp, "", "", ref subida, ref msg);
						if (!subida)
							WriteServiceLog(archLogImport_, @"No se pudo subir archivo comprobante de mail: " + msg);
					}

					// The early return still runs the finally block, so the connection is closed
					// even on a failed download.
					if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorDeDescarga, msg, ref msg))
						WriteServiceLog(archLogImport_, msg);
					return;
				}

				// The raw text is stored in the transfer record before parsing, so a malformed
				// file still leaves its content there. LoadXml throws for such a file, and the
				// outer catch then marks the record ErrorGeneral.
				var archivoLeido = File.ReadAllText(uriArchivo);
				if (!archTransacHelper.ModificarContenidoArchivo(idArchivoTransac, archivoLeido, ref msg))
					WriteServiceLog(archLogImport_, msg);

				XmlDocument xdoc = new XmlDocument();
				xdoc.LoadXml(archivoLeido);

				// The local copy is deleted only after a successful parse; if LoadXml throws, the
				// file stays in place.
				File.Delete(@uriArchivo);

				// A result of 0 is taken to mean no brand named IMPORTADO, and the lowest brand
				// number is used instead; models created by this import get this brand.
				short idMarcaImportada = (short)ent.DB.GetNumber(@"SELECT NUMERO_ FROM MARCAS WHERE DESCRI_ = 'IMPORTADO'");
				if (idMarcaImportada == 0)
					idMarcaImportada = (short)ent.DB.GetNumber(@"SELECT TOP 1 NUMERO_ FROM MARCAS ORDER BY NUMERO_");

				// The same helper objects are reused for every product node, and each node
				// overwrites the fields it handles.
				MODELO modeloHelper = new MODELO(ent);
				ARTICULOS articuloHelper = new ARTICULOS(ent);

				// Unit numbers come from CONFIG: a node whose unidad is "kg" gets UNIDAD, any
				// other value gets UNIDHT.
				int unidadHt = ent.DB.GetNumber($"SELECT CONFIG FROM CONFIG WHERE CODIGO = 'UNIDHT'");
				int unidadKg = ent.DB.GetNumber($"SELECT CONFIG FROM CONFIG WHERE CODIGO = 'UNIDAD'");

				// A setting of "0" means "take it from CONFIG". The passed config is changed in
				// place, so later calls with the same object see the filled value.
				if (config.Subrub == "0")
					config.Subrub = ent.DB.GetNumber($"SELECT CONFIG FROM CONFIG WHERE CODIGO = 'SUBRUB'").ToString();

				if (config.TipMov == "0")
					config.TipMov = ent.DB.GetNumber($"SELECT CONFIG FROM CONFIG WHERE CODIGO = 'TIPMOV'").ToString();

				if (config.Ubicac == "0")
					config.Ubicac = ent.DB.GetNumber($"SELECT CONFIG FROM CONFIG WHERE CODIGO = 'UBICAC'").ToString();

				int cantImportados = 0;
				int cantImportadosMod = 0;
				string descripRtaMail = "";

				// Every element named config.XmlRoot at any depth is one product. Reading codigo
				// happens outside the per-node try, and the create branch has no try at all, so a
				// missing required child there ends the whole run through the outer catch.
				foreach (XmlNode xn in xdoc.SelectNodes($"//{config.XmlRoot}"))
				{
					// Validar on the code decides the branch: a known article is compared and
					// updated, an unknown one is created.
					articuloHelper.CODIGO_ = xn.SelectSingleNode("codigo").InnerText;
					bool modificado = false;
					string msgValidacion = "";
					// Update path: each field is compared with the file and modificado records any
					// change, so an unchanged article is not written back.
					if (articuloHelper.Validar())
					{
						// Any exception while reading this node is kept in msgValidacion; the
						// article is then not saved and only a log line is written.
						try
						{
							if (articuloHelper.DESCRI_ != xn.SelectSingleNode("descri").InnerText)
							{
								articuloHelper.DESCRI_ = xn.SelectSingleNode("descri").InnerText;
								modificado = true;
							}

							// The iva text is converted the same way on both sides of the
							// comparison, so equal values do not flag a change.
							if (articuloHelper.IVA_ != NNDecimal(Val(xn.SelectSingleNode("iva").InnerText)))
							{
								articuloHelper.IVA_ = NNDecimal(Val(xn.SelectSingleNode("iva").InnerText));
								modificado = true;
							}

							// The saved type is kept aside so that a change caused by either
							// branch below can be detected.
							var tipPro = articuloHelper.TIPPRO_;

							// With Consignados 1 and tipoProducto "S", a current type of 6, 7 or 8
							// is kept and any other becomes TpConsi; for example 7 stays 7 and 3
							// becomes TpConsi. Every other case gets TpNoCon and an empty CODABR_.
							if (config.Consignados == 1 && Trim(xn.SelectSingleNode("tipoProducto").InnerText) == "S")
							{
								if (articuloHelper.TIPPRO_ < 6 || articuloHelper.TIPPRO_ > 8)
									articuloHelper.TIPPRO_ = config.TpConsi;
							}
							else
							{
								articuloHelper.TIPPRO_ = config.TpNoCon;
								articuloHelper.CODABR_ = "";
							}

							if (tipPro != articuloHelper.TIPPRO_)
								modificado = true;

							var unidAnt = articuloHelper.UNIDAD_;
							// The comparison with "kg" is exact and case-sensitive. IIf returns an
							// object, so NNInt16 turns the chosen unit number into the field's
							// type.
							articuloHelper.UNIDAD_ = NNInt16(IIf(xn.SelectSingleNode("unidad").InnerText == "kg", unidadKg, unidadHt));
							if (unidAnt != articuloHelper.UNIDAD_)
								modificado = true;

							// This and the later optional elements leave the field untouched when
							// the element is absent.
							if (xn.SelectSingleNode("kilosPorLote") != null &&
								articuloHelper.MERMAS_ != NNDecimal(Val(xn.SelectSingleNode("kilosPorLote").InnerText)))
							{
								articuloHelper.MERMAS_ = NNDecimal(Val(xn.SelectSingleNode("kilosPorLote").InnerText));
								modificado = true;
							}

							// Model numbers are the file's modelo plus 10000, so modelo "25" gives
							// 10025. For an existing article the model table is checked only when
							// this number changes.
							if (articuloHelper.MODELO_ != 10000 + NNInt16(xn.SelectSingleNode("modelo").InnerText))
							{
								articuloHelper.MODELO_ = 10000 + NNInt16(xn.SelectSingleNode("modelo").InnerText);
								modificado = true;

								modeloHelper.NUMERO_ = articuloHelper.MODELO_;

								// A missing model is created with the article's description after
								// the "CARGADO POR IMPORTACION: " prefix and the brand found
								// earlier.
								if (!modeloHelper.Validar())
								{
									modeloHelper.NUMERO_ = articuloHelper.MODELO_;
									modeloHelper.NOMBRE_ = "CARGADO POR IMPORTACION: " + articuloHelper.DESCRI_;
									modeloHelper.MARCA_ = idMarcaImportada;
									modeloHelper.Agregar();
								}
							}

							if (xn.SelectSingleNode("matrizCompra") != null &&
								articuloHelper.CODMTX_ != NNString(xn.SelectSingleNode("matrizCompra").InnerText))
							{
								articuloHelper.CODMTX_ = NNString(xn.SelectSingleNode("matrizCompra").InnerText);
								modificado = true;
							}

							if (xn.SelectSingleNode("codigoProductoAfipReemplazoV") != null &&
								articuloHelper.CODAFI_ != NNString(xn.SelectSingleNode("codigoProductoAfipReemplazoV").InnerText))
							{
								articuloHelper.CODAFI_ = NNString(xn.SelectSingleNode("codigoProductoAfipReemplazoV").InnerText);
								modificado = true;
							}

							if (xn.SelectSingleNode("tipoEmbalaje") != null &&
								articuloHelper.REMCAR_ != NNString(xn.SelectSingleNode("tipoEmbalaje").InnerText))
							{
								articuloHelper.REMCAR_ = NNString(xn.SelectSingleNode("tipoEmbalaje").InnerText);
								modificado = true;
							}

							// The gramaje text has commas replaced by dots before conversion, so a
							// value written as 1,5 reaches NNDecimal as 1.5.
							if (xn.SelectSingleNode("gramajePorLote") != null)
							{
								decimal cantidad = NNDecimal(xn.SelectSingleNode("gramajePorLote").InnerText.Replace(",", "."));
								if (articuloHelper.CANTID_ != cantidad)
								{
									articuloHelper.CANTID_ = cantidad;
									modificado = true;
								}
							}
						}
						catch (Exception ex)
						{
							msgValidacion = ex.Message;
						}

						// An article is saved only when something changed and no exception was
						// caught; a failed save is logged and the loop goes on.
						if (modificado && string.IsNullOrEmpty(msgValidacion))
						{
							if (!articuloHelper.Modificar("", ref msgValidacion))
							{
								WriteServiceLog(archLogImport_, $"No se pudo modificar Articulo {articuloHelper.CODIGO_} - {articuloHelper.DESCRI_}: {msgValidacion}");
							}
							else
							{
								cantImportadosMod += 1;
								// Each saved article adds one line to the summary that is later
								// used for the log, the transfer record, the mail and the result
								// file.
								descripRtaMail += "Se modificó " + articuloHelper.CODIGO_ + " - " + articuloHelper.DESCRI_ + $" con IVA={articuloHelper.IVA_}, TIPPRO={articuloHelper.TIPPRO_}, MERMAS={articuloHelper.MERMAS_}, MATRIZ_COMPRA={articuloHelper.CODMTX_}\r\n";
							}
						}
						else if (!string.IsNullOrEmpty(msgValidacion))
						{
							// Reached when reading the node threw; nothing was saved for this
							// article.
							WriteServiceLog(archLogImport_, $"No se pudo validar Articulo {articuloHelper.CODIGO_} - {articuloHelper.DESCRI_}: {msgValidacion}");
						}
					}
					else
					{
						// Create path: Validar failed, so the code is set again and every field of
						// the new article is filled from the file or from defaults.
						articuloHelper.CODIGO_ = xn.SelectSingleNode("codigo").InnerText;
						articuloHelper.DESCRI_ = xn.SelectSingleNode("descri").InnerText;
						articuloHelper.IVA_ = NNDecimal(Val(xn.SelectSingleNode("iva").InnerText));

						// Same 10000 offset as the update path; the model is looked up and created
						// here whenever it is missing, not only on change.
						articuloHelper.MODELO_ = 10000 + NNInt16(xn.SelectSingleNode("modelo").InnerText);

						modeloHelper.NUMERO_ = articuloHelper.MODELO_;
						if (!modeloHelper.Validar())
						{
							modeloHelper.NUMERO_ = articuloHelper.MODELO_;
							modeloHelper.NOMBRE_ = "CARGADO POR IMPORTACION: " + articuloHelper.DESCRI_;
							modeloHelper.MARCA_ = idMarcaImportada;
							modeloHelper.Agregar();
						}

						// Unlike the update path, tipoProducto is compared without Trim and no 6
						// to 8 range is kept: "S" with Consignados 1 gives TpConsi, anything else
						// TpNoCon.
						articuloHelper.TIPPRO_ = NNInt16(IIf(xn.SelectSingleNode("tipoProducto").InnerText == "S" && config.Consignados == 1, config.TpConsi, config.TpNoCon));
						articuloHelper.UNIDAD_ = NNInt16(IIf(xn.SelectSingleNode("unidad").InnerText == "kg", unidadKg, unidadHt));

						// New articles start with zero amounts, false flags and empty texts; the
						// currency, stock flag, profile, presentation, sub-category, movement type
						// and location come from config.
						articuloHelper.BONIFI_ = 0;
						articuloHelper.CALCAN_ = false;
						if (xn.SelectSingleNode("gramajePorLote") != null)
						{
							decimal cantidad = NNDecimal(xn.SelectSingleNode("gramajePorLote").InnerText.Replace(",", "."));
							articuloHelper.CANTID_ = cantidad;
						}

						articuloHelper.CODABR_ = "";
						articuloHelper.CODBAR_ = "";
						articuloHelper.COMISI_ = 0;
						articuloHelper.CONSER_ = false;
						articuloHelper.COSREP_ = 0;
						articuloHelper.ESCOMP_ = false;
						articuloHelper.FECALT_ = DateTime.Today;
						articuloHelper.GTACOM_ = 0;
						articuloHelper.GTAVTA_ = 0;
						articuloHelper.IMPINT_ = 0;
						articuloHelper.MONEDA_ = NNInt16(config.Moneda);
						articuloHelper.MUELIS_ = false;
						// MUESTK_ is true only when config.MueStk converts to 1.
						articuloHelper.MUESTK_ = NNInt16(config.MueStk) == 1;
						articuloHelper.NIVMIN_ = 0;
						articuloHelper.NIVOPT_ = 0;
						articuloHelper.NIVREP_ = 0;
						articuloHelper.OBSERV_ = "";
						articuloHelper.PERFIL_ = NNInt16(config.Perfil);
						articuloHelper.PORUTI_ = 0;
						articuloHelper.PRELIS_ = 0;
						articuloHelper.PRESEN_ = config.Presen;
						articuloHelper.STRUTI_ = "";
						articuloHelper.SUBRUB_ = NNInt16(config.Subrub);
						articuloHelper.TIPCOM_ = 0;
						articuloHelper.TIPMOV_ = NNInt16(config.TipMov);
						articuloHelper.UBICAC_ = NNInt16(config.Ubicac);

						if (xn.SelectSingleNode("kilosPorLote") != null)
							articuloHelper.MERMAS_ = NNDecimal(Val(xn.SelectSingleNode("kilosPorLote").InnerText));

						if (xn.SelectSingleNode("matrizCompra") != null)
							articuloHelper.CODMTX_ = NNString(xn.SelectSingleNode("matrizCompra").InnerText);

						if (xn.SelectSingleNode("codigoProductoAfipReemplazoV") != null &&
							articuloHelper.CODAFI_ != NNString(xn.SelectSingleNode("codigoProductoAfipReemplazoV").InnerText))
						{
							articuloHelper.CODAFI_ = NNString(xn.SelectSingleNode("codigoProductoAfipReemplazoV").InnerText);
							modificado = true;
						}

						if (xn.SelectSingleNode("tipoEmbalaje") != null &&
							articuloHelper.REMCAR_ != NNString(xn.SelectSingleNode("tipoEmbalaje").InnerText))
						{
							articuloHelper.REMCAR_ = NNString(xn.SelectSingleNode("tipoEmbalaje").InnerText);
							modificado = true;
						}

						// The first argument passed to Agregar is false; a failed insert is logged
						// and the next node is processed.
						if (!articuloHelper.Agregar(false, ref msgValidacion))
						{
							WriteServiceLog(archLogImport_, $"No se pudo crear Articulo {articuloHelper.CODIGO_} - {articuloHelper.DESCRI_}: {msgValidacion}");
						}
						else
						{
							cantImportados += 1;
							descripRtaMail += "Se importó " + articuloHelper.CODIGO_ + " - " + articuloHelper.DESCRI_ + $" con IVA={articuloHelper.IVA_}, TIPPRO={articuloHelper.TIPPRO_}, MERMAS={articuloHelper.MERMAS_}, MATRIZ_COMPRA={articuloHelper.CODMTX_}\r\n";
						}
					}
				}

				// The counters and the summary go into one HTML-formatted text that is reused for
				// the log, the transfer record and the mail.
				var resultado = $"Se importaron {cantImportadosMod} Articulos.<br/>No se pudieron importar {cantImportados} Articulos<br/>{descripRtaMail}";

				WriteServiceLog(archLogImport_, resultado);

				// The success state is written only when the transfer record was actually created.
				if (idArchivoTransac != 0)
				{
					if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoOk, resultado))
						WriteServiceLog(archLogImport_, msg);
				}

				if (enviarMail_)
				{
					datosMail.Titulo = $"Rendición de importación de productos";
					datosMail.Cuerpo = $"{resultado}" +
									$"<br/><br/>Empresa: {ent.Empresa.NOMBRE_}" +
									$"<br/>Tarea: {tareaActual_}" +
									$"<br/>Servidor: {ent.Server}" +
									$"<br/>Base: {ent.Base}" +
									@"<br/>";

					bwHelper.EnviarMail(datosMail);
				}

				// The OK result file is uploaded only when at least one article was saved and the
				// destination has a Path; the error upload above checks Url instead.
				if (!string.IsNullOrEmpty(descripRtaMail) && datosRespuestaFtp != null && !string.IsNullOrEmpty(datosRespuestaFtp.Path))
				{
					// Same stamp layout as the error line, with ",OK," and the summary lines after
					// it.
					File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
													DateTime.Today.Month.ToString("00") +
													DateTime.Today.Day.ToString("00") + @"-" +
													Now().Hour.ToString("00") +
													Now().Minute.ToString("00") + @",OK," + descripRtaMail);
					bool subida = false;
					ftpHelper.UploadFTP(@rutaArchivo_, datosRespuestaFtp, "", "", ref subida, ref msg);
					if (!subida)
						WriteServiceLog(archLogImport_, @"No se pudo subir archivo OK/ERR de mail: " + msg);
				}
			}
			catch (Exception ex)
			{
				// Any exception not caught per node ends the run; the record is marked
				// ErrorGeneral only if it was created, and an error mail is sent if enabled.
				WriteServiceLog(archLogImport_, @"Error: " + ex.Message + @"\r\n");

				if (archTransacHelper != null && idArchivoTransac != 0)
				{
					if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, ex.Message))
						WriteServiceLog(archLogImport_, msg);
				}

				if (enviarMail_)
				{
					datosMail.Titulo = $"Error en Rendición de importación de productos";
					datosMail.Cuerpo = $"{ex.Message}" + @"\r\n" +
								$"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
								$"<br/>Tarea: {tareaActual_}" +
								$"<br/>Servidor: {ent.Server}" +
								$"<br/>Base: {ent.Base}" +
								@"<br/>";

					bwHelper.EnviarMail(datosMail);
				}
			}
			finally
			{
				// Runs on every exit path, including the early return after a failed download.
				ent.DesConectar();
			}
		}

		/// <summary>
		/// archivoResp is a name template with the placeholders &amp;CuitEmis&amp;,
		/// &amp;NroCom&amp; and &amp;Ambiente&amp;; one response file is expected for each recent
		/// movement of type config.Compro.
		/// </summary>
		public void ImportarRespuestaVentas_FRIAR(string archivoResp, ConfigImport config, DatosMail datosMail = null)
		{
			bool enviarMail_ = datosMail != null && !string.IsNullOrEmpty(datosMail.Destinatario) && !Debugger.IsAttached;

            int idArchivoTransac = 0;
			string msg = "";
			try
			{
				ent.Conectar();
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();

				// Candidates are movements in state 4 of the configured type dated from yesterday
				// on.
				string sql = @"SELECT NUMERO_, NROCOM, COMPRO FROM MOVCONTABLES WHERE ESTADO = 4 AND COMPRO = @COMPRO AND FECHA >= @FECHA";

				ent.DB.ClearAllParameters();
				ent.DB.AddParameter("COMPRO", config.Compro);
				// With AddDays(-1), a run on any day also rechecks the previous day's movements,
				// so a response that arrives late is still picked up.
				ent.DB.AddParameter("FECHA", DateTime.Today.AddDays(-1));
				DataTable dtEnvios = ent.Query(sql);

				// When there are no candidates the method returns at once; the finally block still
				// disconnects.
				if (dtEnvios.Rows.Count <= 0)
					return;

				MOVCONTABLES encMov = new MOVCONTABLES(ent);

				foreach (DataRow fila in dtEnvios.Rows)
				{
					// The movement is loaded by putting the query's NUMERO_ into ASIENT_; rows
					// that fail to validate are skipped.
					encMov.ASIENT_ = NNInt32(fila["NUMERO_"]);
					if (!encMov.Validar())
						continue;

					var nombreArchivoResp = archivoResp;
					// The company's CUIT loses its dashes, so "AA-BBBBBBBB-C" becomes
					// "AABBBBBBBBC".
					nombreArchivoResp = nombreArchivoResp.Replace("&CuitEmis&", ent.Empresa.CUIT_.Replace("-", ""));
					// Only the last 12 characters of NROCOM are used, so "000100001234A" becomes
					// "00100001234A".
					nombreArchivoResp = nombreArchivoResp.Replace("&NroCom&", Right(NNString(fila["NROCOM"]), 12)).Trim();
					// The first three characters of the movement's COMPRO fill &Ambiente&.
					nombreArchivoResp = nombreArchivoResp.Replace("&Ambiente&", Left(NNString(fila["COMPRO"]), 3)).Trim();
					// The shared config.DatosFtp.Url is overwritten for each movement and keeps
					// the last value after the call.
					config.DatosFtp.Url = config.DatosFtp.UrlInicial + nombreArchivoResp;

					// With no response file on the server the movement is skipped. Nothing here
					// changes its state, so it is checked again on later runs while it still
					// matches the query.
					if (!ftpHelper.ExisteObjetoFTP(config.DatosFtp))
						continue;

					// A transfer record is created only once a response file exists.
					archTransacHelper = new BEArchivosTransacc(ent);
					idArchivoTransac = archTransacHelper.CrearArchivo(nombreArchivoResp, FuncionesComunes.ETiposArchivoTransac.RespuestaDeVenta, tareaActual_, null, null, ref msg, 1);
					if (!string.IsNullOrEmpty(msg))
						WriteServiceLog(archLogImport_, msg + @"\r\n");

					// The file is saved as the work folder plus the built name, and the same path
					// is read and deleted below.
					ftpHelper.DownloadFTP(appPathImport_ + nombreArchivoResp, config.DatosFtp, ref msg);

					if (!string.IsNullOrEmpty(msg))
					{
						if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorDeDescarga, msg))
							WriteServiceLog(archLogImport_, msg + @"\r\n");
						continue;
					};

					// The remote file is deleted right after the download, before its content is
					// read, so a later failure does not leave it on the server for another run.
					ftpHelper.DeleteFTP(config.DatosFtp);

					var archivo = File.ReadAllText(appPathImport_ + nombreArchivoResp);
					if (!archTransacHelper.ModificarContenidoArchivo(idArchivoTransac, archivo, ref msg))
						WriteServiceLog(archLogImport_, msg + @"\r\n");

					File.Delete(appPathImport_ + nombreArchivoResp);

					// A response text that begins with "00" marks the movement with NROCBU_ "00".
					// Any other start is logged as a rejection, mailed if enabled, and stored as
					// NROCBU_ "01".
					if (Left(archivo, 2) == "00")
					{
						encMov.NROCBU_ = "00";
						encMov.Modificar();
					}
					
					if (Left(archivo, 2) != "00")
					{
						WriteServiceLog(archLogImport_, $@"El comprobante {nombreArchivoResp} FUE RECHAZADO" + @"\r\n" + archivo + @"\r\n");
						if (enviarMail_)
						{
							datosMail.Titulo = $@"Error en comprobante: {nombreArchivoResp}";
							datosMail.Cuerpo = archivo +
											@"\r\n" +
											$"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
											$"<br/>Tarea: {tareaActual_}" +
											$"<br/>Servidor: {ent.Server}" +
											$"<br/>Base: {ent.Base}" +
											@"<br/>";
							bwHelper.EnviarMail(datosMail);
						}
						encMov.NROCBU_ = "01";
						encMov.Modificar();
					}
				}
			}
			catch (Exception ex)
			{
				// An exception ends the loop; idArchivoTransac holds the id of the last file
				// started, so that record gets ErrorGeneral.
				WriteServiceLog(archLogImport_, @"Error: " + ex.Message + @"\r\n");

				if (archTransacHelper != null && idArchivoTransac != 0)
				{
					if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, ex.Message))
						WriteServiceLog(archLogImport_, msg + @"\r\n");
				}
			}
			finally
			{
				ent.DesConectar();
			}
		}

		/// <summary>
		/// Reads every BRFACT*.XML name under /REM/, treats each as '-'-separated order lines,
		/// creates or updates headers and lines in one transaction per file, recalculates the
		/// header totals, then renames the remote file and uploads a result text.
		/// </summary>
		public void ImportarRemitosValorizados_FRIAR(ConfigImport config, DatosMail datosMail = null)
		{
			bool enviarMail_ = datosMail != null && !string.IsNullOrEmpty(datosMail.Destinatario) && !Debugger.IsAttached;
			string msg = "";
			try
			{
				ent.Conectar();
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();

				archTransacHelper = new BEArchivosTransacc(ent);
				
				BEStock stockHelper = new BEStock(ent);

				// A depot or responsible user of 0 is taken from the CONFIG row DEPOREM, from
				// CONFIG and CONFIG2.
				if (config.Deposi == 0)
					config.Deposi = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG FROM CONFIG WHERE CODIGO = 'DEPOREM'"));

				if (config.Respon == 0)
					config.Respon = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG2 FROM CONFIG WHERE CODIGO = 'DEPOREM'"));

				// The user and the account are checked only to write a log line; even when
				// missing, their UNINEG_ and VENDED_ are still copied into new headers.
				USUARIOS encUsuario = new USUARIOS(ent) { NUMERO_ = config.Respon };
				if (!encUsuario.Validar())
					WriteServiceLog(archLogImport_, $"El usuario {config.Respon} que esta configurado en el NRESPON en el archivo de configuracion no existe");

				var cuenta = new CUENTAS(ent) { NUMINT_ = config.CtaCte };
				if (!cuenta.Validar())
					WriteServiceLog(archLogImport_, $"La cuenta corriente {cuenta.NUMINT_} que esta configurado en el CTACTE en el archivo de configuracion no existe");

				// The listing covers the /REM/ folder below UrlInicial.
				config.DatosFtp.Url = config.DatosFtp.UrlInicial + "/REM/";
				string[] todosArchivos = ftpHelper.ListarFtp(config.DatosFtp).Split('\r');
				string[] archivosXML = null;
				int cantArchivosXML = 0;
				foreach (string archivo in todosArchivos)
				{
					// Entries of 8 characters or fewer after trimming are ignored. The BRFACT
					// marker must sit past index 0, the name is cut from the marker on, and it
					// must end in .XML, with both tests done in upper case.
					if (archivo.Trim().Length > 8)
					{
						int posArchivo = archivo.ToUpper().IndexOf("BRFACT");
						if (posArchivo > 0 && archivo.Substring(posArchivo).ToUpper().EndsWith(".XML"))
						{
							// Array.Resize on a null array creates a one-element array, so the
							// list grows by one for each match.
							Array.Resize(ref archivosXML, cantArchivosXML + 1);
							archivosXML[cantArchivosXML] = archivo.Substring(posArchivo);
							cantArchivosXML++;
						}
					}
				}

				if (cantArchivosXML <= 0)
					return;

				// Files are processed in sorted name order.
				Array.Sort(archivosXML);

				MOVNOCONTABLES encMov = new MOVNOCONTABLES(ent);
				DETMOVNOCONART detMov = new DETMOVNOCONART(ent);
				ARTICULOS articulo = new ARTICULOS(ent);
				UNIDADES unidad = new UNIDADES(ent);

				foreach (string archivoAProcesar in archivosXML)
				{
					int detalleAgregados = 0;
					int detalleModificados = 0;
					int detalleErrores = 0;
					int idArchivoTransac = 0;

					config.DatosFtp.Url = config.DatosFtp.UrlInicial + "/REM/" + archivoAProcesar;
					// The last argument, 1, is passed through to CrearArchivo as it stands.
					idArchivoTransac = archTransacHelper.CrearArchivo(archivoAProcesar, FuncionesComunes.ETiposArchivoTransac.RemitosValorizados, tareaActual_, config, null, ref msg, 1);
					if (!string.IsNullOrEmpty(msg))
						WriteServiceLog(archLogImport_, msg + @"\r\n");

					// A failed download is recorded as ErrorDeDescarga but processing still goes
					// on; the read inside the per-file try then throws and the record also gets
					// ErrorGeneral.
					ftpHelper.DownloadFTP(appPathImport_ + archivoAProcesar, config.DatosFtp, ref msg);
					if (!string.IsNullOrEmpty(msg))
					{
						if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorDeDescarga, msg))
							WriteServiceLog(archLogImport_, msg + @"\r\n");
					};

					// Characters 8 to 15 of the name are read as YYYYMMDD: the first four give the
					// year, the next two the month, the last two the day. This runs outside the
					// per-file try, so a name too short for it ends the whole run.
					string fechaNrocomN = archivoAProcesar.Substring(8, 8);
					DateTime fechaNrocomD = new DateTime(
								NNInt32(Left(fechaNrocomN, 4)),
								NNInt32(Mid(fechaNrocomN, 5, 2)),
								NNInt32(Right(fechaNrocomN, 2)));

					try
					{
						// One transaction per file, committed after the totals and the mail and
						// rolled back in the catch below.
						ent.DB.InicioTransaccion();
						string msgProc = DateTime.Now.ToString() + " - Importando comprobante: " + archivoAProcesar + "\r\n";

						// The content is stored in the transfer record before the lines are
						// parsed.
						var archivo = File.ReadAllText(appPathImport_ + archivoAProcesar);
						if (!archTransacHelper.ModificarContenidoArchivo(idArchivoTransac, archivo, ref msg))
							WriteServiceLog(archLogImport_, msg + @"\r\n");

						// Each line must have at least 12 '-'-separated fields, otherwise indexing
						// throws and the whole file rolls back. Field 0 is the order number, 1 the
						// article, 2 the quantity, 6 the price stored, 7 TRANID, 8 NRODES, 9
						// AJUSTE, 10 extra text and 11 the delivery date.
						using (TextFieldParser parser = new TextFieldParser(appPathImport_ + archivoAProcesar))
						{
							parser.TextFieldType = FieldType.Delimited;
							parser.SetDelimiters("-");
							string[] fila = null;
							while (!parser.EndOfData)
							{
								fila = parser.ReadFields();
								var nrocom = fila[0];
								// The article code passes through Int16, so the code written later
								// is that number's plain text with no leading zeros.
								var numArt = Comunes.FuncionesComunes.NNInt16(fila[1]);
								var cantidad = Comunes.FuncionesComunes.NNDecimal(Val(fila[2]));
								var PrecioU = Comunes.FuncionesComunes.NNDecimal(Val(fila[3]));
								var NetoTotal = Comunes.FuncionesComunes.NNDecimal(Val(fila[4]));
								var SubTotal = Comunes.FuncionesComunes.NNDecimal(Val(fila[5]));
								var PrecioListaSGrabar = Comunes.FuncionesComunes.NNDecimal(Val(fila[6]));
								var tranid = Comunes.FuncionesComunes.NNInt32(fila[7]);
								var nrodes = fila[8];
								var ajuste = Comunes.FuncionesComunes.NNInt32(fila[9]);
								var descri = fila[10];
								var fecha = Comunes.FuncionesComunes.NNDateTime(fila[11]);

								// A header is identified by its number, type and account; lines
								// with the same order number reuse the header created by an
								// earlier line.
								var sqlCom = "SELECT NUMINT FROM MOVCONTABLES WHERE NROCOM = @NROCOM AND COMPRO = @COMPRO AND CTACTE = @CTACTE";
								ent.DB.ClearAllParameters();
								ent.DB.AddParameter("COMPRO", config.Compro);
								// The stored number takes characters 2 to 5, then 7 to 14, then
								// character 0, so an order field "A 0001 00001234" gives
								// "000100001234A".
								ent.DB.AddParameter("NROCOM", nrocom.Substring(2, 4) + nrocom.Substring(7, 8) + nrocom.Substring(0, 1));
								ent.DB.AddParameter("CTACTE", config.CtaCte);
								int idCom = ent.DB.GetNumber(sqlCom);

								// New header: NUMINT_ comes from the NUMERO_COMP generator and
								// NUMORI_ repeats it; all amounts start at 0 until the
								// recalculation after the lines.
								if (idCom == 0)
								{
                                    encMov.NUMINT_ = ent.DB.Gen_ID("NUMERO_COMP", 1);
                                    encMov.NUMORI_ = encMov.NUMINT_;
                                    encMov.ALICU1_ = 0;
									encMov.ALICU2_ = 0;
									encMov.ATENCI_ = "";
									encMov.COMPRO_ = config.Compro;
									encMov.CTACTE_ = config.CtaCte;
									encMov.DEPORI_ = config.Deposi;
									encMov.DEPOSI_ = config.Deposi;
									encMov.DESCUE_ = 0;
									encMov.ESTADO_ = config.Estado;
									encMov.FACTOR_ = 1;
									// The header date comes from the file name, not from the line.
									encMov.FECHA_ = fechaNrocomD;
									encMov.FECVEN_ = DateTime.Today;
									encMov.FECANU_ = new DateTime();
									encMov.FORPAG_ = config.ForPag;
									encMov.IMPINT_ = 0;
									encMov.IVA1_ = 0;
									encMov.IVA2_ = 0;
									encMov.LISPRE_ = config.LisPre;
									encMov.MONEDA_ = NNInt16(config.Moneda);
									encMov.NETO1_ = 0;
									encMov.NETO2_ = 0;
									encMov.NOGRAB_ = 0;
									encMov.NROCOM_ = nrocom.Substring(2, 4) + nrocom.Substring(7, 8) + nrocom.Substring(0, 1);
									encMov.NRODES_ = "";
									encMov.OBSERV_ = "PEDIDO NUMERO: " + nrocom;
									encMov.PORDES_ = 0;
									encMov.RESPON_ = config.Respon;
									encMov.STRDES_ = "";
									// The rate is looked up for the header's currency through
									// BEStock.
									encMov.TASA_ = stockHelper.DarTasa((int)encMov.MONEDA_, 1, null);
									encMov.TOTAL_ = 0;
									encMov.UNINEG_ = encUsuario.UNINEG_;
									encMov.VENDED_ = cuenta.VENDED_;

									// When the header cannot be added, idCom stays 0 and this
									// line's detail is skipped; the failure is only noted in
									// msgProc.
									if (!encMov.Agregar(true, ref msg))
									{
										msgProc += $@"Se produjo un error al crear Encabezado: {encMov.COMPRO_}/{encMov.NROCOM_}" + msg + "\r\n";
									}
									else
									{
										msgProc += $@"Se creo el Encabezado: {encMov.COMPRO_}/{encMov.NROCOM_}" + "\r\n";
										idCom = encMov.NUMINT_;
									}
								}
								else
								{
									// An existing header is loaded into encMov so that the totals
									// step can use its NUMINT_.
									encMov.NUMINT_ = idCom;
									if (!encMov.Validar())
									{
										msgProc += $@"No se pudo buscar encabezado {idCom}" + msg + "\r\n";
										idCom = 0;
									}
								}

								if (idCom != 0)
								{
									int idDetMov = 0;
									// A line is identified by its header and TRANID, so a repeated
									// TRANID updates the line instead of adding a second one.
									sqlCom = $"SELECT NUMINT FROM DETMOVNOCONART WHERE NUMERO = {idCom} AND TRANID = {tranid}";
									idDetMov = ent.DB.GetNumber(sqlCom);

									// New line: NUMINT_ comes from the NUMERO_DETM generator and
									// CTRCOM_ repeats it; cost, tax and location are copied from
									// the article.
									if (idDetMov == 0)
									{
										detMov.NUMERO_ = idCom;
										detMov.NUMINT_ = ent.DB.Gen_ID("NUMERO_DETM", 1);
										detMov.CTRCOM_ = detMov.NUMINT_;
										detMov.CENCOS_ = config.CenCos;
										detMov.CODART_ = numArt.ToString();

										articulo.CODIGO_ = detMov.CODART_;
										
										// An unknown article is only logged; the line is still
										// written with whatever the reused article object holds.
										if (!articulo.Validar())
											WriteServiceLog(archLogImport_, $"No se encontro el articulo {articulo.CODIGO_} del comprobante {encMov.COMPRO_} - {encMov.NROCOM_}");

										detMov.CANTID_ = cantidad;
										detMov.PRESEN_ = 0;
										detMov.COSREP_ = articulo.COSREP_;
										// The description is the article's description, a carriage
										// return, then field 10 of the line.
										detMov.DESCRI_ = articulo.DESCRI_ + "\r" + descri;
										detMov.DESCUE_ = 0;
										detMov.ESHIJO_ = false;
										detMov.FECENT_ = fecha;
										detMov.GTACOM_ = articulo.GTACOM_;
										detMov.GTAVTA_ = articulo.GTAVTA_;
										detMov.IMPINT_ = articulo.IMPINT_;
										detMov.IVA_ = articulo.IVA_;
										detMov.NRODES_ = nrodes;
										detMov.ORDEN_ = 0;
										// PREUNI_ takes field 6 of the line.
										detMov.PREUNI_ = PrecioListaSGrabar;
										detMov.STRDES_ = "";
										detMov.TARA_ = 0;
										detMov.TRANID_ = tranid;
										detMov.LISPRE_ = 1;
										detMov.AJUSTE_ = ajuste;
										detMov.UBICAR_ = articulo.UBICAC_;

										// A failed insert counts as an error but does not abort
										// the file; the transaction still commits.
										if (!detMov.Agregar(true, ref msg))
										{
											msgProc += $@"Se produjo un error al crear detalle: {string.Join("-", fila)}" + "\r\n" + msg + "\r\n";
											detalleErrores += 1;
										}
										else
										{
											detalleAgregados += 1;
											msgProc += $@"Se creo el item: {string.Join("-", fila)}" + "\r\n";
										}
									}
									else
									{
										detMov.NUMINT_ = idDetMov;
										if (detMov.Validar())
										{
											// ARTREFSUC is read so that a line already prepared
											// with a reference is left unchanged.
											sqlCom = @"SELECT ARTREFSUC FROM DETMOVNOCONART WHERE NUMINT = @NUMINT";

											ent.DB.ClearAllParameters();
											ent.DB.AddParameter("NUMINT", detMov.NUMINT_);

											var artRefSuc = ent.DB.GetString(sqlCom);

											// Only lines with no ARTREFSUC are updated: article,
											// quantity, price, TRANID, NRODES, AJUSTE and the
											// article-derived fields.
											if (string.IsNullOrEmpty(artRefSuc))
											{
												detMov.CODART_ = numArt.ToString();
												detMov.CANTID_ = cantidad;
												detMov.PREUNI_ = PrecioListaSGrabar;
												detMov.TRANID_ = tranid;
												detMov.NRODES_ = nrodes;
												detMov.AJUSTE_ = ajuste;

												articulo.CODIGO_ = detMov.CODART_;
												if (!articulo.Validar())
													WriteServiceLog(archLogImport_, $"No se encontro el articulo {articulo.CODIGO_} del comprobante {encMov.COMPRO_} - {encMov.NROCOM_}");

												detMov.COSREP_ = articulo.COSREP_;
												detMov.IVA_ = articulo.IVA_;
												detMov.DESCRI_ = articulo.DESCRI_ + "\r" + descri;
												detMov.FECENT_ = fecha;
												detMov.GTACOM_ = articulo.GTACOM_;
												detMov.GTAVTA_ = articulo.GTAVTA_;
												detMov.IMPINT_ = articulo.IMPINT_;

												if (!detMov.Modificar())
												{
													msgProc += $@"Se produjo un error al modificar detalle: {string.Join("-", fila)}" + "\r\n" + msg + "\r\n";
													detalleErrores += 1;
												}
												else
												{
													detalleModificados += 1;
													msgProc += $@"Se modifico el item: {string.Join("-", fila)}" + "\r\n";
												}
											}
											else
											{
												// A prepared line is reported both in the file log
												// and in the service log and is not counted as
												// modified.
												msgProc += $@"No se modifico el item: {numArt} de FACTURA: {encMov.COMPRO_}/{encMov.NROCOM_} porque fue preparado con REF:{artRefSuc}" + "\r\n";
												Comunes.FuncionesComunes.WriteServiceLog(archLogImport_, $@"No se modifico el item: {numArt} de FACTURA: {encMov.COMPRO_}/{encMov.NROCOM_} porque fue preparado con REF:{artRefSuc}" + "\r\n");
											}
										}
									}
								}
							}
						}

						// The local file is deleted after parsing and before the commit.
						File.Delete(appPathImport_ + archivoAProcesar);
						msgProc += DateTime.Now.ToString();
						msgProc += $@" --> Fin procesamiento de artículos. Agregados: {detalleAgregados} / Modificados: {detalleModificados} / Errores: {detalleErrores}" + "\r\n";

						// Totals are recalculated only if at least one line was added or modified,
						// and only for the header left in encMov by the last line handled.
						if (detalleAgregados != 0 || detalleModificados != 0)
						{
							// One row per tax rate and line discount. For lines summing 1000 with
							// DESCUE 10 at 21%: discount 100, net 900 and tax 189, each rounded to
							// 2 decimals.
							string sqlRecalcularIva = @"SELECT AC.ALICUOTA AS ALICUOTA, Round(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN)) * DC.DESCUE / 100, 2) AS DESCUE, Round(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN))-(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN)) * DC.DESCUE / 100), 2) AS NETO,  
													Round(Round(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN))-(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN)) * DC.DESCUE / 100), 2) * AC.ALICUOTA / 100, 2) AS IVA
													FROM DETMOVNOCONART Dc 
                                                    LEFT OUTER JOIN ARTICULOS Art ON Art.CODIGO = DC.CODART 
                                                    LEFT OUTER JOIN ALICUOTAS AC ON Art.IVA = AC.NUMERO_ 
													WHERE DC.NUMERO = @NUMINT 
													Group By AC.ALICUOTA, DC.DESCUE";

							ent.DB.ClearAllParameters();
							ent.DB.AddParameter("NUMINT", encMov.NUMINT_);
							encMov.dt = ent.Query(sqlRecalcularIva);

							encMov.IVA1_ = 0;
							encMov.IVA2_ = 0;
							encMov.NETO1_ = 0;
							encMov.NETO2_ = 0;
							encMov.NOGRAB_ = 0;
							encMov.DESCUE_ = 0;
							encMov.TOTAL_ = 0;

							// Rows with rate 0 fill NOGRAB_; the first taxed row fills slot 1 and
							// any later taxed row fills slot 2, with a third overwriting the
							// second.
							int nroAlic = 1;
							foreach (DataRow fila in encMov.dt.Rows)
							{
								if (Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]) == 0)
								{
									encMov.NOGRAB_ = Comunes.FuncionesComunes.NNDecimal(fila["NETO"]);
								}
								else
								{
									if (nroAlic == 1 && Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]) != 0)
									{
										encMov.ALICU1_ = Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]);
										encMov.IVA1_ = Comunes.FuncionesComunes.NNDecimal(fila["IVA"]);
										encMov.NETO1_ = Comunes.FuncionesComunes.NNDecimal(fila["NETO"]);
									}
									if (nroAlic > 1 && Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]) != 0)
									{
										encMov.ALICU2_ = Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]);
										encMov.IVA2_ = Comunes.FuncionesComunes.NNDecimal(fila["IVA"]);
										encMov.NETO2_ = Comunes.FuncionesComunes.NNDecimal(fila["NETO"]);
									}
									// The discount amount of each taxed group is added to the
									// header discount here.
									encMov.DESCUE_ = encMov.DESCUE_ + Comunes.FuncionesComunes.NNDecimal(fila["DESCUE"]);
									nroAlic = nroAlic + 1;
								}
								// TOTAL_ is recomputed after every row, so only the value after
								// the last row counts; with 50 untaxed plus 900 net and 189 tax it
								// is 1139.
								encMov.TOTAL_ = encMov.NETO1_ + encMov.NETO2_ + encMov.NOGRAB_ + encMov.IVA1_ + encMov.IVA2_;
							}
							// A failed header update is only logged; the transaction still
							// commits.
							if (!encMov.Modificar())
								WriteServiceLog(archLogImport_, $"No se pudo modificar encabezado: {encMov.COMPRO_} - {encMov.NROCOM_}");
						}

						var resultado = $"Se importaron {detalleAgregados} detalles para el comprobante {encMov.COMPRO_}-{encMov.NROCOM_} de {archivoAProcesar}, con {detalleErrores} errores";
						WriteServiceLog(archLogImport_, resultado);

						if (enviarMail_)
						{
							datosMail.Titulo = $@"Recepción de pedido: {encMov.COMPRO_}-{encMov.NROCOM_}";
							datosMail.Cuerpo = resultado +
											$"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
											$"<br/>Tarea: {tareaActual_}" +
											$"<br/>Servidor: {ent.Server}" +
											$"<br/>Base: {ent.Base}" +
											@"<br/>";

							bwHelper.EnviarMail(datosMail);
						}

						// Commit happens before the remote rename and the result upload, so a
						// failure in those steps reaches the catch after the data is already
						// written.
						ent.DB.FinTransaccion();
						config.DatosFtp.Url = config.DatosFtp.UrlInicial + "/REM/" + archivoAProcesar;
						// The processed file is renamed to .PROCESADO so it is no longer listed as
						// .XML.
						ftpHelper.RenameFTP(archivoAProcesar.ToUpper().Replace(".XML", ".PROCESADO"), config.DatosFtp);

						// The result line is the stamp, ",1," and the header's type and number
						// joined by "-", uploaded next to the source under /REM/ with a .TXT
						// extension.
						string rutaArchivo_ = appPathImport_ + archivoAProcesar.ToUpper().Replace(".XML", ".TXT");
						File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
														DateTime.Today.Month.ToString("00") +
														DateTime.Today.Day.ToString("00") + @"-" +
														Now().Hour.ToString("00") +
														Now().Minute.ToString("00") + @",1,"
														 + encMov.COMPRO_ + "-" + encMov.NROCOM_);
						config.DatosFtp.Url = config.DatosFtp.UrlInicial + "/REM/" + archivoAProcesar.ToUpper().Replace(".XML", ".TXT");
						ftpHelper.UploadFTP(@rutaArchivo_, config.DatosFtp);

						if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoOk, msgProc, ref msg))
							WriteServiceLog(archLogImport_, msg + @"\r\n");
					}
					catch (Exception ex)
					{
						// Per-file failure: the transaction is rolled back, the record gets
						// ErrorGeneral, a mail goes out if enabled, and the loop continues with
						// the next file.
						ent.DB.RollbackTransaccion();
						msg = "Se produjo un error al importar el archivo: " + encMov.COMPRO_ + " - " + encMov.NROCOM_ + " " + Comunes.FuncionesComunes.ObtenerStackExcepcion(ex) + "\r\n";
						WriteServiceLog(archLogImport_, msg + @"\r\n");

						if (archTransacHelper != null && idArchivoTransac != 0)
						{
							if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, msg, ref msg))
								WriteServiceLog(archLogImport_, msg + @"\r\n");
						}

						if (enviarMail_)
						{
							datosMail.Titulo = $@"Error en comprobante: {encMov.COMPRO_}-{encMov.NROCOM_}";
							datosMail.Cuerpo = $@"Error en comprobante: {encMov.COMPRO_}-{encMov.NROCOM_}" + " " + ex.Message + "\r\n" +
										$"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
										$"<br/>Tarea: {tareaActual_}" +
										$"<br/>Servidor: {ent.Server}" +
										$"<br/>Base: {ent.Base}" +
										@"<br/>";

							bwHelper.EnviarMail(datosMail);
						}

						// The error text goes to a file named Error_Remito_FRIAR_ plus the name,
						// uploaded under UrlInicial rather than /REM/.
						string rutaArchivo_ = appPathImport_ + @"Error_Remito_FRIAR_" + archivoAProcesar.ToUpper().Replace(".XML", ".TXT");
						File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
														DateTime.Today.Month.ToString("00") +
														DateTime.Today.Day.ToString("00") + @"-" +
														Now().Hour.ToString("00") +
														Now().Minute.ToString("00")
														+ @"," + ex.Message);
						config.DatosFtp.Url = config.DatosFtp.UrlInicial + @"Error_Remito_FRIAR_" + archivoAProcesar.ToUpper().Replace(".XML", ".TXT");
						ftpHelper.UploadFTP(@rutaArchivo_, config.DatosFtp);
					}
				}
			}
			catch (Exception ex)
			{
				// Reached only by failures outside the per-file try, such as the listing, the
				// name-date parse or the initial lookups; it ends the run.
				WriteServiceLog(archLogImport_, @"Error: " + ex.Message + @"\r\n");
			}
			finally
			{
				ent.DesConectar();
			}
		}

		/// <summary>
		/// Each BRFACT*.XML whose number is not yet recorded becomes one header plus one line per
		/// child node, inside a single transaction per file; negative quantities switch the header
		/// to the credit type.
		/// </summary>
		public void ImportarRemitosStock_FRIAR(ConfigImport config, DatosMail datosMail = null)
		{
			bool enviarMail_ = datosMail != null && !string.IsNullOrEmpty(datosMail.Destinatario) && !Debugger.IsAttached;
			string msg = "";
			try
			{
				ent.Conectar();
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();

				archTransacHelper = new BEArchivosTransacc(ent);

				BEStock stockHelper = new BEStock(ent);

				// The listing uses config.DatosFtp as received; this method changes Url only
				// inside the loop.
				string[] archivosFTP = ftpHelper.ListarFtp(config.DatosFtp).Split('\r');

				for (int i = 0; i < archivosFTP.Length; i++)
				{
					// The BRFACT marker must sit past index 0, and the name is cut from the marker
					// on.
					int pos = archivosFTP[i].ToUpper().IndexOf("BRFACT");
					if (pos > 0)
					{
						string archivoXMLRut = archivosFTP[i].Substring(pos);

						if (archivoXMLRut.ToUpper().EndsWith(".XML"))
						{
							// Characters 8 to 11 and 13 to 20 of the name form the point-of-sale
							// and number parts; the number part must be greater than 0.
							string nroCompNro = archivoXMLRut.Substring(8, 4);
							string nroCompNro2 = archivoXMLRut.Substring(13, 8);

							if (Val(nroCompNro2) > 0)
							{
								ent.DB.ClearAllParameters();
								ent.DB.AddParameter("NROCOM", nroCompNro + nroCompNro2);
								ent.DB.AddParameter("COMPRO", config.Compro);
								ent.DB.AddParameter("@COMPROCREDITO", config.ComproCredito);
								// A file is skipped when a movement of type config.Compro with
								// this 12-digit number already exists.
								if (ent.DB.GetNumber("SELECT NUMINT FROM MOVCONTABLES WHERE COMPRO = @COMPRO AND NROCOM = @NROCOM") == 0)
								{
									// Metemos todo en una transaccion
									config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut;
									int idArchivoTransac = 0;
									msg = "";
									// From here to the XML load runs outside the inner try, so a
									// failed download, read or parse ends the whole run through
									// the outer catch.
									idArchivoTransac = archTransacHelper.CrearArchivo(archivoXMLRut, FuncionesComunes.ETiposArchivoTransac.RemitosStock, tareaActual_, config, null, ref msg);
									if (!string.IsNullOrEmpty(msg))
										WriteServiceLog(archLogImport_, msg + @"\r\n");
									// This overload reports nothing back, so a failed download
									// shows up only as an exception when the file is read.
									ftpHelper.DownloadFTP(appPathImport_ + archivoXMLRut, config.DatosFtp);
									var archivo = File.ReadAllText(appPathImport_ + archivoXMLRut);
									if (!archTransacHelper.ModificarContenidoArchivo(idArchivoTransac, archivo, ref msg))
										WriteServiceLog(archLogImport_, msg + @"\r\n");

									// With Debug set to any nonzero value, the raw file text is
									// written to the log.
									if (config.Debug != 0)
										WriteServiceLog(archLogImport_, archivo);

									XmlDocument xdoc = new XmlDocument();
									xdoc.LoadXml(archivo);
									File.Delete(appPathImport_ + archivoXMLRut);

									// The DEPOREM defaults are filled into config for the first
									// file, and later files keep those values.
									if (config.Deposi == 0)
										config.Deposi = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG FROM CONFIG WHERE CODIGO = 'DEPOREM'"));

									if (config.Respon == 0)
										config.Respon = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG2 FROM CONFIG WHERE CODIGO = 'DEPOREM'"));

									USUARIOS encUsuario = new USUARIOS(ent) { NUMERO_ = config.Respon };
									if (!encUsuario.Validar())
										WriteServiceLog(archLogImport_, $"El usuario {config.Respon} que esta configurado en el NRESPON en el archivo de configuracion no existe");

									MOVNOCONTABLES encMov = new MOVNOCONTABLES(ent);
									DETMOVNOCONART detMov = new DETMOVNOCONART(ent);

									int cantAlic = 0;
									// The first element named XmlRoot holds one child per line;
									// its first child also supplies the header's date, order
									// number and remarks.
									XmlNode xNodoEncabCountrol = xdoc.SelectSingleNode("//" + config.XmlRoot);
									var msgProc = "";
									// Files of 20 characters or fewer, or with no line children,
									// get ErrorGeneral and no transaction.
									if (archivo.Length > 20 && xNodoEncabCountrol.ChildNodes.Count > 0)
									{
										try
										{
											// Header and lines share one transaction, so a thrown
											// exception removes the whole file's data.
											ent.DB.InicioTransaccion();
											// Encabezado
											encMov.NUMINT_ = ent.DB.Gen_ID("NUMERO_COMP", 1);
											encMov.NUMORI_ = encMov.NUMINT_;
											encMov.ALICU1_ = 0;
											encMov.ALICU2_ = 0;
											encMov.ATENCI_ = "";
											encMov.COMPRO_ = config.Compro;
											encMov.CTACTE_ = config.CtaCte;
											// A missing account is only logged, and its VENDED_ is
											// still copied.
											var cuenta = new CUENTAS(ent) { NUMINT_ = encMov.CTACTE_ };
											if (!cuenta.Validar())
												WriteServiceLog(archLogImport_, $"La cuenta corriente {cuenta.NUMINT_} que esta configurado en el CTACTE en el archivo de configuracion no existe");
											encMov.DEPORI_ = config.Deposi;
											encMov.DEPOSI_ = config.Deposi;
											encMov.DESCUE_ = 0;
											encMov.ESTADO_ = config.Estado;
											encMov.FACTOR_ = 1;
											// fechaEmisionNrcbte is read as YYYYMMDD in the same
											// way as the file-name dates.
											string FechaN = xNodoEncabCountrol.ChildNodes[0].SelectSingleNode("fechaEmisionNrcbte").InnerText;
											encMov.FECHA_ = new DateTime(
														NNInt32(Left(FechaN, 4)),
														NNInt32(Mid(FechaN, 5, 2)),
														NNInt32(Right(FechaN, 2)));
											encMov.FECVEN_ = DateTime.Today;
											encMov.FECANU_ = new DateTime();
											encMov.FORPAG_ = config.ForPag;
											encMov.IMPINT_ = 0;
											encMov.IVA1_ = 0;
											encMov.IVA2_ = 0;
											encMov.LISPRE_ = config.LisPre;
											encMov.MONEDA_ = NNInt16(config.Moneda);
											encMov.NETO1_ = 0;
											encMov.NETO2_ = 0;
											encMov.NOGRAB_ = 0;
											// The stored number has ".0" appended, so "0001" and
											// "00001234" give "000100001234.0".
											encMov.NROCOM_ = nroCompNro + nroCompNro2 + @".0";
											if (xNodoEncabCountrol.ChildNodes[0].SelectSingleNode("enlosNmeroPedido") != null)
											{
												encMov.NRODES_ = xNodoEncabCountrol.ChildNodes[0].SelectSingleNode("enlosNmeroPedido").InnerText;
											}
											else
											{
												encMov.NRODES_ = "";
											};
											encMov.OBSERV_ = xNodoEncabCountrol.ChildNodes[0].SelectSingleNode("comentariosAdicionales").InnerText;
											encMov.PORDES_ = 0;
											encMov.RESPON_ = config.Respon;
											encMov.STRDES_ = "";
											encMov.TASA_ = stockHelper.DarTasa((int)encMov.MONEDA_, 1, null);
											encMov.TOTAL_ = 0;
											encMov.UNINEG_ = encUsuario.UNINEG_;
											encMov.VENDED_ = cuenta.VENDED_;

											// A failed header insert throws, which rolls back and
											// uploads an error file.
											if (!encMov.Agregar(true, ref msg))
											{
												throw new Exception($"No se pudo agregar Encabezado: {encMov.COMPRO_}/{encMov.NROCOM_} " + msg);
											}
											else
											{

												// ORDEN_ starts at 0 and is raised by one before
												// each line is added, so lines are numbered 1, 2, 3
												// in file order.
												detMov.ORDEN_ = 0;
												foreach (XmlNode nodo in xNodoEncabCountrol.ChildNodes)
												{
													detMov.NUMERO_ = encMov.NUMINT_;
													detMov.NUMINT_ = ent.DB.Gen_ID("NUMERO_DETM", 1);
													detMov.CTRCOM_ = detMov.NUMINT_;
													detMov.CENCOS_ = config.CenCos;
													// The sku element is the article code; the article
													// is looked up fresh for each line.
													detMov.CODART_ = nodo.SelectSingleNode("sku").InnerText;

													var articulo = new ARTICULOS(ent) { CODIGO_ = detMov.CODART_ };
													if (!articulo.Validar())
														WriteServiceLog(archLogImport_, $"No se encontro el articulo {articulo.CODIGO_} del comprobante {encMov.COMPRO_} - {encMov.NROCOM_}");

													// The unit comes from the article's UNIDAD_; a
													// missing unit is only logged.
													var unidad = new UNIDADES(ent) { NUMERO_ = articulo.UNIDAD_ };
													if (!unidad.Validar())
														WriteServiceLog(archLogImport_, "No se encontro la unidad " + unidad.NUMERO_ + " del articulo " + articulo.CODIGO_ + " del comprobante "
														+ encMov.COMPRO_ + " - " + encMov.NROCOM_);


													// Units whose upper-cased name contains KILO or KG
													// store the sent quantity in CANTID_ and the ordered
													// one in PRESEN_; other units swap them. For sent
													// 12.5 and ordered 10, a kilo unit gives 12.5 and
													// 10, any other unit 10 and 12.5.
													if (unidad.NOMBRE_.ToUpper().Contains("KILO") |
														unidad.NOMBRE_.ToUpper().Contains("KG"))
													{
														detMov.CANTID_ = Math.Abs(NNDecimal(Val(nodo.SelectSingleNode("cantidadEnviada").InnerText)));
														detMov.PRESEN_ = Math.Abs(NNDecimal(Val(nodo.SelectSingleNode("cantidadPedida").InnerText)));
													}
													else
													{
														detMov.CANTID_ = Math.Abs(NNDecimal(Val(nodo.SelectSingleNode("cantidadPedida").InnerText)));
														detMov.PRESEN_ = Math.Abs(NNDecimal(Val(nodo.SelectSingleNode("cantidadEnviada").InnerText)));
													}

													// Both quantities are stored as absolute values; any
													// line with a negative quantity raises cantAlic, and
													// that later switches the header to the credit type.
													if (NNDecimal(Val(nodo.SelectSingleNode("cantidadEnviada").InnerText)) < 0 || NNDecimal(Val(nodo.SelectSingleNode("cantidadPedida").InnerText)) < 0)
														cantAlic = cantAlic + 1;

													// Cost and price are converted with the rate for the
													// article's own currency.
													decimal tasaArt = stockHelper.DarTasa((int)articulo.MONEDA_, 1, null);
													detMov.COSREP_ = articulo.COSREP_ * tasaArt;
													detMov.DESCRI_ = articulo.DESCRI_;
													detMov.DESCUE_ = 0;
													detMov.ESHIJO_ = false;
													detMov.FECENT_ = DateTime.Today;
													detMov.GTACOM_ = articulo.GTACOM_;
													detMov.GTAVTA_ = articulo.GTAVTA_;
													detMov.IMPINT_ = articulo.IMPINT_;
													detMov.IVA_ = articulo.IVA_;
													detMov.UBICAR_ = articulo.UBICAC_;
													if (nodo.SelectSingleNode("enlosNmeroPedido") != null)
													{
														detMov.NRODES_ = nodo.SelectSingleNode("enlosNmeroPedido").InnerText;
													}
													else
													{
														detMov.NRODES_ = "";
													};
													detMov.ORDEN_ = NNInt16(detMov.ORDEN_ + 1);
													detMov.PREUNI_ = articulo.PRELIS_ * tasaArt;
													detMov.STRDES_ = "";
													detMov.TARA_ = 0;
													detMov.TRANID_ = 0;
													detMov.LISPRE_ = 1;

													// A failed line insert is only logged; the header
													// and the other lines still commit.
													if (!detMov.Agregar())
													{
														WriteServiceLog(archLogImport_, $"No se pudo agregar detalle: {detMov.CODART_} de COMPROBANTE: {encMov.COMPRO_}/{encMov.NROCOM_}" + "\r\n");
													}
												}

												// The header is reloaded before its totals are
												// rebuilt from the stored lines.
												if (encMov.Validar())
												{
													// The ALICUOTA column here is the rate from
													// ALICUOTAS, the same one the IVA calculation uses.
													var nodoPie = @"SELECT AC.ALICUOTA AS ALICUOTA, Round(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN)) * DC.DESCUE / 100, 2) AS DESCUE, 
														Round(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN))-(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN)) * DC.DESCUE / 100), 2) AS NETO,  
														Round(Round(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN))-(Sum(DC.PREUNI * (DC.CANTID+DC.PRESEN)) * DC.DESCUE / 100), 2) * AC.ALICUOTA / 100, 2) AS IVA
														FROM DETMOVNOCONART Dc 
                                                        LEFT OUTER JOIN ARTICULOS Art ON Art.CODIGO = DC.CODART 
                                                        LEFT OUTER JOIN ALICUOTAS AC ON Art.IVA = AC.NUMERO_ 
														WHERE DC.NUMERO = @NUMINT 
														Group By AC.ALICUOTA, DC.DESCUE";

													ent.DB.ClearAllParameters();
													ent.DB.AddParameter("NUMINT", encMov.NUMINT_);
													encMov.dt = ent.Query(nodoPie);

													encMov.IVA1_ = 0;
													encMov.IVA2_ = 0;
													encMov.NETO1_ = 0;
													encMov.NETO2_ = 0;
													encMov.NOGRAB_ = 0;
													encMov.DESCUE_ = 0;
													encMov.TOTAL_ = 0;
													// Comprobante distinto si cantidad enviada menor a 0
													if (cantAlic > 0)
													{
														// The type change is made only in memory here and
														// reaches the database through the Modificar call
														// after the totals.
														encMov.COMPRO_ = config.ComproCredito;
													}

													// Same slot filling as in the valued delivery notes:
													// rate 0 goes to NOGRAB_, the first taxed row to
													// slot 1, later taxed rows to slot 2, and TOTAL_ is
													// their sum after the last row.
													int nroAlic = 1;
													foreach (DataRow fila in encMov.dt.Rows)
													{
														if (Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]) == 0)
														{
															encMov.NOGRAB_ = Comunes.FuncionesComunes.NNDecimal(fila["NETO"]);
														}
														else
														{
															if (nroAlic == 1 && Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]) != 0)
															{
																encMov.ALICU1_ = Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]);
																encMov.IVA1_ = Comunes.FuncionesComunes.NNDecimal(fila["IVA"]);
																encMov.NETO1_ = Comunes.FuncionesComunes.NNDecimal(fila["NETO"]);
															}
															if (nroAlic > 1 && Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]) != 0)
															{
																encMov.ALICU2_ = Comunes.FuncionesComunes.NNDecimal(fila["ALICUOTA"]);
																encMov.IVA2_ = Comunes.FuncionesComunes.NNDecimal(fila["IVA"]);
																encMov.NETO2_ = Comunes.FuncionesComunes.NNDecimal(fila["NETO"]);
															}
															encMov.DESCUE_ = encMov.DESCUE_ + Comunes.FuncionesComunes.NNDecimal(fila["DESCUE"]);
															nroAlic = nroAlic + 1;
														}
														encMov.TOTAL_ = encMov.NETO1_ + encMov.NETO2_ + encMov.NOGRAB_ + encMov.IVA1_ + encMov.IVA2_;
													}
													if (!encMov.Modificar())
														WriteServiceLog(archLogImport_, $"No se pudo modificar encabezado: {encMov.COMPRO_} - {encMov.NROCOM_}" + "\r\n");
												}


												// This message also ends up in the result file, the
												// transfer record and the mail.
												msg = "Se importó el comprobante " + encMov.COMPRO_ + " - " + encMov.NROCOM_ + " agregados " + cantAlic.ToString() + " de " + xNodoEncabCountrol.ChildNodes.Count.ToString() + "";
												WriteServiceLog(archLogImport_, msg + "\r\n");

												if (enviarMail_)
												{
													datosMail.Titulo = $@"Recepción de comprobante × Remito: {encMov.COMPRO_} - {encMov.NROCOM_}";
													datosMail.Cuerpo = $@"Se importó el comprobante {encMov.COMPRO_} - {encMov.NROCOM_} agregados {cantAlic.ToString()} de {xNodoEncabCountrol.ChildNodes.Count.ToString()} exitosamente" +
																	$@"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
																	$@"<br/>Tarea: {tareaActual_}" +
																	$@"<br/>Servidor: {ent.Server}" +
																	$@"<br/>Base: {ent.Base}" +
																	@"<br/>";

													bwHelper.EnviarMail(datosMail);
												}
											}

											// After the commit the source is renamed to .PROCESADO
											// and a .TXT result with ",1," and the message is
											// uploaded beside it.
											ent.DB.FinTransaccion();
											config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut;
											ftpHelper.RenameFTP(archivoXMLRut.ToUpper().Replace(".XML", ".PROCESADO"), config.DatosFtp);

											var rutaArchivo_ = appPathImport_ + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
											File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
																			DateTime.Today.Month.ToString("00") +
																			DateTime.Today.Day.ToString("00") + @"-" +
																			Now().Hour.ToString("00") +
																			Now().Minute.ToString("00") + @",1," + msg);
											config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
											ftpHelper.UploadFTP(@rutaArchivo_, config.DatosFtp);

											if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoOk, msg, ref msg))
												WriteServiceLog(archLogImport_, msg + @"\r\n");
										}
										catch (Exception ex)
										{
											// The rollback undoes the header and the lines; the
											// error text is uploaded as Error_Pedido_Mayorista_
											// plus the name.
											ent.DB.RollbackTransaccion();
											msg = "Se produjo un error al importar el archivo " + encMov.COMPRO_ + "-" + encMov.NROCOM_ + Comunes.FuncionesComunes.ObtenerStackExcepcion(ex) + "\r\n";
											WriteServiceLog(archLogImport_, msg + @"\r\n");

											if (archTransacHelper != null && idArchivoTransac != 0)
											{
												if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, msg, ref msg))
													WriteServiceLog(archLogImport_, msg + @"\r\n");
											}

											if (enviarMail_)
											{
												datosMail.Titulo = $@"Error en comprobante: {encMov.COMPRO_} - {encMov.NROCOM_}";
												datosMail.Cuerpo = $@"Error en comprobante: {encMov.COMPRO_} - {encMov.NROCOM_}: {ex.Message}" +
																$@"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
																$@"<br/>Tarea: {tareaActual_}" +
																$@"<br/>Servidor: {ent.Server}" +
																$@"<br/>Base: {ent.Base}" +
																@"<br/>";

												bwHelper.EnviarMail(datosMail);
											}

											string rutaArchivo_ = appPathImport_ + @"Error_Pedido_Mayorista_" + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
											File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
																			DateTime.Today.Month.ToString("00") +
																			DateTime.Today.Day.ToString("00") + @"-" +
																			Now().Hour.ToString("00") +
																			Now().Minute.ToString("00")
																			+ @"," + ex.Message);
											config.DatosFtp.Url = config.DatosFtp.UrlInicial + @"Error_Pedido_Mayorista_" + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
											ftpHelper.UploadFTP(@rutaArchivo_, config.DatosFtp);
										}
									}
									else
									{
										// An empty file is not renamed and creates no header, so
										// it passes the existence check and is processed again on
										// later runs.
										msg = "Archivo Vacio o sin DetMov " + archivoXMLRut + @"\r\n";
										WriteServiceLog(archLogImport_, msg + @"\r\n");
										archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, msg);
									}
									// Eliminamos las referencias para que se borren de la memoria
									encMov = null;
									detMov = null;
								};
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				WriteServiceLog(archLogImport_, @"Error: " + ex.Message + @"\r\n");
			}
			finally
			{
				ent.DesConectar();
			}
		}

		/// <summary>
		/// Each BRNOT*.XML whose movement exists appends the notification's status code to that
		/// movement's remarks, raises its state to config.Estado when lower, and renames the file
		/// to .PROCESADO.
		/// </summary>
		public void ImportarNotificaciones_FRIAR(ConfigImport config, DatosMail datosMail = null)
		{
			bool enviarMail_ = datosMail != null && !string.IsNullOrEmpty(datosMail.Destinatario) && !Debugger.IsAttached;
			string msg = "";
			try
			{
				ent.Conectar();
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();

				archTransacHelper = new BEArchivosTransacc(ent);

				string[] archivosFTP = ftpHelper.ListarFtp(config.DatosFtp).Split('\r');

				for (int i = 0; i < archivosFTP.Length; i++)
				{
					// The BRNOT marker must sit past index 0, and the name is cut from the marker
					// on.
					int pos = archivosFTP[i].ToUpper().IndexOf("BRNOT");
					if (pos > 0)
					{
						string archivoXMLRut = archivosFTP[i].Substring(pos);

						if (archivoXMLRut.ToUpper().EndsWith(".XML"))
						{
							// Eight characters from index 4 of the name form the number segment;
							// it must be greater than 0 for the file to be handled.
							string Fechayhora = archivoXMLRut.Substring(4, 8);
							string numeroN = archivoXMLRut.Substring(13, 8);
							string numeroC = archivoXMLRut.Substring(22, 6);

							if (Val(Fechayhora) > 0)
							{
								ent.DB.ClearAllParameters();
								// The searched number is config.Boca padded to four digits plus
								// that segment, so Boca 3 gives "0003" followed by the segment.
								ent.DB.AddParameter("NROCOM", config.Boca.ToString("0000") + Fechayhora);
								ent.DB.AddParameter("COMPRO", config.Compro);
								int idMov = ent.DB.GetNumber("SELECT NUMINT FROM MOVCONTABLES WHERE COMPRO = @COMPRO AND NROCOM = @NROCOM");
								// Notifications with no matching movement are left untouched on
								// the server and are listed again on later runs.
								if (idMov != 0)
								{
									// Metemos todo en una transaccion
									config.DatosFtp.Url = archivoXMLRut;
									int idArchivoTransac = 0;
									msg = "";
									// Everything from here to the XML load runs outside the inner
									// try, so a failure ends the whole run.
									idArchivoTransac = archTransacHelper.CrearArchivo(archivoXMLRut, FuncionesComunes.ETiposArchivoTransac.NotificacionesDePedidos, tareaActual_, config, null, ref msg);
									if (!string.IsNullOrEmpty(msg))
										WriteServiceLog(archLogImport_, msg + "\r\n");
									ftpHelper.DownloadFTP(appPathImport_ + archivoXMLRut, config.DatosFtp);
									var archivo = File.ReadAllText(appPathImport_ + archivoXMLRut);
									if (!archTransacHelper.ModificarContenidoArchivo(idArchivoTransac, archivo, ref msg))
										WriteServiceLog(archLogImport_, msg + "\r\n");

									XmlDocument xdoc = new XmlDocument();
									xdoc.LoadXml(archivo);
									File.Delete(appPathImport_ + archivoXMLRut);

									// The movement found in MOVCONTABLES is loaded as
									// MOVNOCONTABLES by its NUMINT.
									MOVNOCONTABLES encMov = new MOVNOCONTABLES(ent) { NUMINT_ = idMov };

									if (encMov.Validar())
									{

										// The first notificacion element is used; it must have
										// child nodes, and one of them must be codigoDeEstado.
										XmlNode xNodoEncabCountrol = xdoc.SelectSingleNode(@"//notificacion");
										if (xNodoEncabCountrol.ChildNodes.Count > 0)
										{
											try
											{
												var estadoNro = NNString(xNodoEncabCountrol.SelectSingleNode("codigoDeEstado").InnerText);
												// The state only ever rises: a current 2 with config
												// 5 becomes 5, while a current 7 stays 7.
												if (encMov.ESTADO_ < config.Estado)
													encMov.ESTADO_ = config.Estado;
												// The status code is appended to the remarks on its
												// own line, so each notification adds one more line.
												encMov.OBSERV_ += "\r\n" + estadoNro + "\r\n";
												if (!encMov.Modificar())
												{
													throw new Exception($"No se pudo modificar comprobante {encMov.COMPRO_} - {encMov.NROCOM_}");
												}

												// Enviamos email
												if (enviarMail_)
												{
													datosMail.Titulo = $@"Recepción de comprobante: {encMov.COMPRO_} - {encMov.NROCOM_}";
													datosMail.Cuerpo = $@"Se recibió el comprobante {encMov.COMPRO_} - {encMov.NROCOM_} X Fríar: {estadoNro}" +
																$@"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
																$@"<br/>Tarea: {tareaActual_}" +
																$@"<br/>Servidor: {ent.Server}" +
																$@"<br/>Base: {ent.Base}" +
																@"<br/>";
													bwHelper.EnviarMail(datosMail);
												}

												// The rename target is built from Path plus the name
												// and upper-cased with .XML changed to .PROCESADO.
												config.DatosFtp.Url = config.DatosFtp.Path + archivoXMLRut;
												ftpHelper.RenameFTP(config.DatosFtp.Url.ToUpper().Replace(".XML", ".PROCESADO"), config.DatosFtp);

												if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoOk, msg, ref msg))
													WriteServiceLog(archLogImport_, msg + "\r\n");
											}
											catch (Exception ex)
											{
												msg = $@"Error en comprobante: {encMov.COMPRO_}-{encMov.NROCOM_}" + Comunes.FuncionesComunes.ObtenerStackExcepcion(ex) + "\r\n";
												WriteServiceLog(archLogImport_, msg + "\r\n");

												// On failure the remote file is not renamed; there
												// is no transaction here, so nothing is rolled back
												// either.
												if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, msg, ref msg))
													WriteServiceLog(archLogImport_, msg + "\r\n");

												// Enviamos email
												if (enviarMail_)
												{
													datosMail.Titulo = $@"Error en comprobante: {encMov.COMPRO_} - {encMov.NROCOM_}";
													datosMail.Cuerpo = $@"Error en comprobante: {encMov.COMPRO_}-{encMov.NROCOM_}" + ex.Message + "\r\n" +
																$@"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
																$@"<br/>Tarea: {tareaActual_}" +
																$@"<br/>Servidor: {ent.Server}" +
																$@"<br/>Base: {ent.Base}" +
																@"<br/>";
													bwHelper.EnviarMail(datosMail);
												}
											}
										}
										;
										// Eliminamos las referencias para que se borren de la memoria
										encMov = null;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				WriteServiceLog(archLogImport_, @"Error: " + ex.Message + @"\r\n");
			}
			finally
			{
				ent.DesConectar();
			}
		}

		/// <summary>
		/// Handles BRPLIST*.XML files: each is downloaded, decrypted to a .TXT beside it and
		/// parsed, either as a GUID map (BRPLISTAGUID) or as price lists, inside one transaction
		/// per file.
		/// </summary>
		public void ImportarPrecios_FRIAR(ConfigImport config, DatosMail datosMail = null, DatosMail datosMailGUID = null)
		{
			bool enviarMail_ = datosMail != null && !string.IsNullOrEmpty(datosMail.Destinatario) && !Debugger.IsAttached;
			// datosMailGUID is a second optional mail, sent only when the summary text is not
			// empty.
			bool enviarMailGUID_ = datosMailGUID != null && !string.IsNullOrEmpty(datosMailGUID.Destinatario) && !Debugger.IsAttached;
			string msg = "";
			try
			{
				ent.Conectar();
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();

				archTransacHelper = new BEArchivosTransacc(ent);

				string forcedHost = "";
				// forcedHost is filled by the listing call and is used only in the debug message
				// below.
				string[] archivosFTP = ftpHelper.ListarFtp(config.DatosFtp, false, ref forcedHost, "", true).Split('\r');
				// An empty first entry is logged as a connection failure when Debug is 1; the loop
				// then finds no names.
				if (config.Debug == 1 && string.IsNullOrEmpty(archivosFTP[0]))
				{
					WriteServiceLog(archLogImport_, @"No se pudo conectar a FTP " + forcedHost + @"\r\n");
				}

				for (int i = 0; i < archivosFTP.Length; i++)
				{
					if (config.Debug == 1)
						WriteServiceLog(archLogImport_, @"Archivo: " + archivosFTP[i] + @"\r\n");

					// The BRPLIST marker must sit past index 0; names containing BLOQ are skipped
					// even if they end in .XML.
					int pos = archivosFTP[i].ToUpper().IndexOf("BRPLIST");
					if (pos > 0)
					{
						string archivoXMLRut = archivosFTP[i].Substring(pos);

						if (archivoXMLRut.ToUpper().EndsWith(".XML") && !archivoXMLRut.ToUpper().Contains("BLOQ"))
						{
							if (config.Debug == 1)
								WriteServiceLog(archLogImport_, @"Procesando archivo: " + archivoXMLRut + @"\r\n");

							// Metemos todo en una transaccion
							config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut;
							int idArchivoTransac = 0;
							msg = "";
							idArchivoTransac = archTransacHelper.CrearArchivo(archivoXMLRut, FuncionesComunes.ETiposArchivoTransac.Precios, tareaActual_, config, null, ref msg);
							if (!string.IsNullOrEmpty(msg))
								WriteServiceLog(archLogImport_, msg + @"\r\n");
							// A failed download is recorded, a .TXT holding the stamp and the
							// error is uploaded, and the loop moves on with the remote XML
							// untouched.
							ftpHelper.DownloadFTP(appPathImport_ + archivoXMLRut, config.DatosFtp, ref msg);
							if (!string.IsNullOrEmpty(msg))
							{
								if (config.Debug == 1)
									WriteServiceLog(archLogImport_, $"No se pudo descargar archivo {archivoXMLRut}: {msg}\r\n");
								if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorDeDescarga, msg, ref msg))
									WriteServiceLog(archLogImport_, msg + @"\r\n");

								string rutaArchivo_ = appPathImport_ + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
								File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
																DateTime.Today.Month.ToString("00") +
																DateTime.Today.Day.ToString("00") + @"-" +
																Now().Hour.ToString("00") +
																Now().Minute.ToString("00") + @"," + msg);
								config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
								ftpHelper.UploadFTP(@rutaArchivo_, config.DatosFtp);

								continue;
							};
							// The decrypted .TXT, not the downloaded XML, is what gets stored in
							// the record and parsed; config.TopSecret is passed as the key.
							bwHelper.DecryptXMLFile(appPathImport_ + archivoXMLRut, appPathImport_ + archivoXMLRut.ToUpper().Replace(".XML", ".TXT"), config.TopSecret);

							var archivo = File.ReadAllText(appPathImport_ + archivoXMLRut.ToUpper().Replace(".XML", ".TXT"));

							if (!archTransacHelper.ModificarContenidoArchivo(idArchivoTransac, archivo, ref msg))
								WriteServiceLog(archLogImport_, msg + @"\r\n");

							XmlDocument xdoc = new XmlDocument();
							xdoc.LoadXml(archivo);

							var cantImportados = 0;
							var cantImportadosMod = 0;
							string descripRtaMail = "";
							// The BRPLISTAGUID prefix selects the GUID-map branch; every other
							// BRPLIST name is treated as a price list.
							if (archivoXMLRut.ToUpper().StartsWith("BRPLISTAGUID"))
							{
								// Each child of listaPrecios carries a codigoLoteProducto and a
								// codigoComercio.
								XmlNode xNodoListguid = xdoc.SelectSingleNode(@"//listaPrecios");
								if (xNodoListguid.ChildNodes.Count > 0)
								{
									// guidArt is keyed by the lot code and holds the commerce code
									// as GUID_; guidArtGUID looks up a row whose CODART_ is the
									// commerce code. Both use config.Subrub as the list.
									SIND_GUIDARTICULOS_XITEM guidArt = new SIND_GUIDARTICULOS_XITEM(ent);
									SIND_GUIDARTICULOS_XITEM guidArtGUID = new SIND_GUIDARTICULOS_XITEM(ent);

									if (datosMailGUID != null)
										datosMailGUID.Cuerpo = @"";

									try
									{
										ent.DB.InicioTransaccion();
										foreach (XmlNode detLisGUIDXNodo in xNodoListguid.ChildNodes)
										{
											guidArt.CODART_ = detLisGUIDXNodo.SelectSingleNode("codigoLoteProducto").InnerText;
											guidArt.GUID_ = detLisGUIDXNodo.SelectSingleNode("codigoComercio").InnerText;
											guidArt.LISTA_ = config.Subrub;
											guidArt.Validar();

											guidArtGUID.CODART_ = detLisGUIDXNodo.SelectSingleNode("codigoComercio").InnerText;
											guidArtGUID.LISTA_ = config.Subrub;

											var guidArtGUIDValido = guidArtGUID.Validar();
											// When a row keyed by the commerce code exists and
											// differs from the pair in the file, it is deleted; a
											// failed delete throws and rolls back the whole file.
											if (guidArtGUIDValido &&
												(guidArtGUID.GUID_ != guidArt.GUID_ || guidArtGUID.CODART_ != guidArt.CODART_))
											{
												if (datosMailGUID != null)
													datosMailGUID.Cuerpo = datosMailGUID.Cuerpo + guidArtGUID.CODART_;
												if (guidArtGUID.Eliminar())
												{
													guidArtGUIDValido = false;
												}
												else
												{
													throw new Exception($"No se pudo eliminar guid para descartar articulo {guidArtGUID.CODART_} / {guidArtGUID.LISTA_} no esta la misma relación pero existe el articulo {guidArt.CODART_} / {guidArt.LISTA_}");
												}
											}

											// When no conflicting row remains, the pair is added
											// if missing or updated if it differs, and either
											// failure throws.
											if (!guidArtGUIDValido)
											{
												if (!guidArt.Validar())
												{
													if (!guidArt.Agregar())
														throw new Exception($"No se pudo agregar el guid artículo {guidArt.CODART_} / {guidArt.LISTA_}");
												}
												else if (guidArt.GUID_ != guidArtGUID.GUID_ || guidArt.CODART_ != guidArtGUID.CODART_)
												{
													if (!guidArt.Modificar())
														throw new Exception($"No se pudo modificar el guid artículo existente {guidArt.CODART_} / {guidArt.LISTA_}");
												}
											}
										}
										// Commit, then the source is renamed to .PROCESADO.
										ent.DB.FinTransaccion();
										config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut;
										
										ftpHelper.RenameFTP(archivoXMLRut.ToUpper().Replace(".XML", ".PROCESADO"), config.DatosFtp);
										
										msg = $@"Se importaron {cantImportados} guid <br/> {(string.IsNullOrEmpty(descripRtaMail) ? "No se pudo importar ningún artículo" : "El error fue en: " + descripRtaMail)}" +
														  $"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
														  $"<br/>Tarea: {tareaActual_}" +
														  $"<br/>Servidor: {ent.Server}" +
														  $"<br/>Base: {ent.Base}" +
														  @"<br/>";

										if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoOk, msg, ref msg))
											WriteServiceLog(archLogImport_, msg + @"\r\n");

										if (enviarMail_)
										{
											datosMail.Titulo = @"Recepción de artículos prec. - " + archivoXMLRut;
											datosMail.Cuerpo = msg;
											bwHelper.EnviarMail(datosMail);
										}
										// The second mail carries only its configured prefix and
										// the file name.
										if (enviarMailGUID_ && !string.IsNullOrEmpty(descripRtaMail))
										{
											datosMailGUID.Titulo = archivoXMLRut;
											datosMailGUID.Cuerpo = datosMailGUID.Prefijo + archivoXMLRut;
											bwHelper.EnviarMail(datosMailGUID);
										}
									}
									catch (Exception ex)
									{
										// Rollback, the record gets ErrorGeneral and the file is
										// renamed to .ERROR; the error mail also requires a
										// non-empty summary.
										ent.DB.RollbackTransaccion();

										msg = "Se produjo un error al importar el archivo " + $@"{archivoXMLRut} -> {Comunes.FuncionesComunes.ObtenerStackExcepcion(ex)}";
										WriteServiceLog(archLogImport_, msg + @"\r\n");

										if (archTransacHelper != null && idArchivoTransac != 0)
										{
											if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, msg, ref msg))
												WriteServiceLog(archLogImport_, msg + @"\r\n");
										}

										var rutaArchivo_ = archivoXMLRut.ToUpper().Replace(".XML", ".ERROR");
										config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut;
										ftpHelper.RenameFTP(rutaArchivo_, config.DatosFtp);

										// Enviamos email
										if (enviarMail_ && !string.IsNullOrEmpty(descripRtaMail))
										{
											datosMail.Titulo = $@"Error en archivo: {archivoXMLRut}";
											datosMail.Cuerpo = $@"Error en archivo: {archivoXMLRut}" + ex.Message + "\r\n" +
														  $"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
														  $"<br/>Tarea: {tareaActual_}" +
														  $"<br/>Servidor: {ent.Server}" +
														  $"<br/>Base: {ent.Base}" +
														  @"<br/>";

											bwHelper.EnviarMail(datosMail);
										}
									}
								}
							}
							else
							{
								// Characters 8 to 15 of the name are read as YYYYMMDD and become
								// FECVIG_ of every price; characters 17 to 28 are read as
								// YYYYMMDDHHmm with seconds 0.
								string fechaNrocomN3 = archivoXMLRut.Substring(8, 8);
								string NtfCodInt = archivoXMLRut.Substring(17, 12);

								DateTime fechaNrocomD3 = new DateTime(
											NNInt32(Left(fechaNrocomN3, 4)),
											NNInt32(Mid(fechaNrocomN3, 5, 2)),
											NNInt32(Right(fechaNrocomN3, 2)));

								DateTime NtfAplicacionX = new DateTime(
											NNInt32(Left(NtfCodInt, 4)),
											NNInt32(Mid(NtfCodInt, 5, 2)),
											NNInt32(Mid(NtfCodInt, 7, 2)),
											NNInt32(Mid(NtfCodInt, 9, 2)),
											NNInt32(Right(NtfCodInt, 2)),
											0);

								// Children named control give the name used in the result file;
								// children named codigoLista each hold one list and its articles.
								XmlNode xNodoEncabControl = xdoc.SelectSingleNode(@"//" + config.XmlRoot);
								if (xNodoEncabControl.ChildNodes.Count > 0)
								{
									LISTAPRECIOS lisPrecio = new LISTAPRECIOS(ent);
									PRECIOS_X_LISTAPRE lisArt = new PRECIOS_X_LISTAPRE(ent);
									ARTICULOS art = new ARTICULOS(ent);

									string nomArch = "";

									try
									{
										// All lists and prices of a file share one transaction.
										ent.DB.InicioTransaccion();
										foreach (XmlNode xNodoDato in xNodoEncabControl.ChildNodes)
										{
											//primero agregamos el nombre
											if (xNodoDato.Name == "control")
											{
												nomArch = xNodoDato.InnerText;
											}

											if (xNodoDato.Name == "codigoLista")
											{
												// The list number is config.LineasReservadas plus
												// the file's code, so 100 reserved and code 5 give
												// list 105.
												lisPrecio.NUMERO_ = NNInt16(config.LineasReservadas + NNInt16(xNodoDato.SelectSingleNode("codigo").InnerText));
												if (lisPrecio.Validar())
												{
													// The description is cut to its first 40 characters
													// for both an update and an insert.
													lisPrecio.DESCRI_ = Left(xNodoDato.SelectSingleNode("descripcion").InnerText, 40);
													lisPrecio.Modificar();
												}
												else
												{
													lisPrecio.CATEGO_ = config.Catego;
													lisPrecio.DESCRI_ = Left(xNodoDato.SelectSingleNode("descripcion").InnerText, 40);
													lisPrecio.DIAVEN_ = 0;
													lisPrecio.FACSUB_ = false;
													lisPrecio.FACTOR_ = 1;
													lisPrecio.Agregar();
												}

												// All prices in this block go to this list.
												lisArt.LISTA_ = lisPrecio.NUMERO_;
												//articulos
												decimal precioArt = new decimal();
												decimal comisionArt = new decimal();
												decimal nrocboArt = new decimal();

												// Elements are read in order: the article code must
												// come before precio, maximoPorComprob and
												// bonificacion, because bonificacion triggers the
												// write using the values read before it.
												foreach (XmlNode articuloXNodo in xNodoDato.SelectSingleNode("articulos").ChildNodes)
												{
													switch (articuloXNodo.Name)
													{
														case "codigoLoteProducto":
															art.CODIGO_ = articuloXNodo.InnerText;
															if (art.Validar())
															{
																lisArt.CODART_ = articuloXNodo.InnerText;
															}
															else
															{
																// An unknown article leaves CODART_ empty and its
																// code is added to the summary after " / ".
																lisArt.CODART_ = "";
																descripRtaMail = descripRtaMail + " / " + articuloXNodo.InnerText;
															}

															break;
														case "precio":
															precioArt = NNDecimal(Val(articuloXNodo.InnerText));
															break;
														case "maximoPorComprob":
															comisionArt = NNDecimal(Val(articuloXNodo.InnerText));
															break;
														case "bonificacion":
															nrocboArt = NNDecimal(Val(articuloXNodo.InnerText));
															lisArt.FECVIG_ = fechaNrocomD3;
															// Prices are written only when the last article
															// looked up has TIPPRO_ equal to config.NoCon.
															if (art.TIPPRO_ == config.NoCon) //NO CONSIGNADO
															{
																// Si existe el registro actualizo si correspondiera
																if (lisArt.Validar())
																{
																	// An existing price row is changed only if price,
																	// commission or bonus differs, and only then is it
																	// counted and described in the summary.
																	if (lisArt.PRECIO_ != precioArt || lisArt.COMISI_ != comisionArt || lisArt.MAXBON_ != nrocboArt)
																	{
																		lisArt.PRECIO_ = precioArt;
																		lisArt.COMISI_ = comisionArt;
																		lisArt.MAXBON_ = nrocboArt;
																		if (lisArt.Modificar())
																		{
																			cantImportadosMod = cantImportadosMod + 1;
																			descripRtaMail += "Se actualizó, Articulo: " + lisArt.CODART_ + " - Lista: " + lisPrecio.DESCRI_
																							+ " - Precio: " + lisArt.PRECIO_ + " - Comisión: " + lisArt.COMISI_ + " - Bonif: " + lisArt.MAXBON_
																							+ " - Fecha: " + fechaNrocomD3 + "\r\n";
																		}
																	}
																	lisArt.Modificar();
																}
																else
																{
																	lisArt.PRECIO_ = precioArt;
																	lisArt.COMISI_ = comisionArt;
																	lisArt.MAXBON_ = nrocboArt;
																	// A new price row is counted and described in the
																	// summary; a failed insert is only logged.
																	if (lisArt.Agregar(true, ref msg))
																	{
																		cantImportados = cantImportados + 1;
																		descripRtaMail += "Se insertó, Articulo: " + lisArt.CODART_ + " - Lista: " + lisPrecio.DESCRI_
																						+ " - Precio: " + lisArt.PRECIO_ + " - Comisión: " + lisArt.COMISI_ + " - Bonif: " + lisArt.MAXBON_
																						+ " - Fecha: " + fechaNrocomD3 + "\r\n";
																	}
																	else
																	{
																		WriteServiceLog(archLogImport_, $"No se pudo insertar precio, Articulo: {lisArt.CODART_} - Lista: {lisPrecio.DESCRI_}: {msg}\r\n");
																	}
																}
															}
															break;
													}
												}
											}
										}

										// After the commit, a .TXT result holding the stamp, the
										// control name and the summary is uploaded, and the source
										// is renamed to .PROCESADO.
										ent.DB.FinTransaccion();
										string rutaArchivo_ = appPathImport_ + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
										File.WriteAllText(rutaArchivo_, DateTime.Today.Year +
																	DateTime.Today.Month.ToString("00") +
																	DateTime.Today.Day.ToString("00") + @"-" +
																	Now().Hour.ToString("00") +
																	Now().Minute.ToString("00") + @"," + nomArch +
																	@"," + descripRtaMail);
										config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut.ToUpper().Replace(".XML", ".TXT");
										ftpHelper.UploadFTP(@rutaArchivo_, config.DatosFtp);

										config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut;
										ftpHelper.RenameFTP(archivoXMLRut.ToUpper().Replace(".XML", ".PROCESADO"), config.DatosFtp);

										msg = $@"Se importaron {cantImportadosMod} precios ... / <br/> No se pudieron importar {cantImportados} Articulos<br/>{(string.IsNullOrEmpty(descripRtaMail) ? "No se pudo importar ningún artículo" : descripRtaMail)}" +
														  $"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
														  $"<br/>Tarea: {tareaActual_}" +
														  $"<br/>Servidor: {ent.Server}" +
														  $"<br/>Base: {ent.Base}" +
														  @"<br/>";

										if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoOk, msg, ref msg))
											WriteServiceLog(archLogImport_, msg + @"\r\n");

										if (enviarMail_)
										{
											datosMail.Titulo = @"Recepción de artículos prec. - " + archivoXMLRut;
											datosMail.Cuerpo = msg;
											bwHelper.EnviarMail(datosMail);
										}
										// The second mail uses the control name as its title and
										// after its prefix.
										if (enviarMailGUID_ && !string.IsNullOrEmpty(descripRtaMail))
										{
											datosMailGUID.Titulo = nomArch;
											datosMailGUID.Cuerpo = datosMailGUID.Prefijo + nomArch;
											bwHelper.EnviarMail(datosMailGUID);
										}
									}
									catch (Exception ex)
									{
										// Rollback, ErrorGeneral and a rename to .ERROR; the error
										// mail also requires a non-empty summary.
										ent.DB.RollbackTransaccion();

										var depurado = @"Se produjo un error al importar el archivo " + $@"{archivoXMLRut} -> {Comunes.FuncionesComunes.ObtenerStackExcepcion(ex)}";
										WriteServiceLog(archLogImport_, depurado);

										if (archTransacHelper != null && idArchivoTransac != 0)
										{
											if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, depurado, ref msg))
												WriteServiceLog(archLogImport_, msg + @"\r\n");
										}

										var rutaArchivo_ = archivoXMLRut.ToUpper().Replace(".XML", ".ERROR");
										config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivoXMLRut;
										ftpHelper.RenameFTP(rutaArchivo_, config.DatosFtp);
										// Enviamos email
										if (enviarMail_ && !string.IsNullOrEmpty(descripRtaMail))
										{
											datosMail.Titulo = $@"Error en archivo: {archivoXMLRut}";
											datosMail.Cuerpo = $@"Error en archivo: {archivoXMLRut}" + ex.Message + "\r\n" +
													  $"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
													  $"<br/>Tarea: {tareaActual_}" +
													  $"<br/>Servidor: {ent.Server}" +
													  $"<br/>Base: {ent.Base}" +
													  @"<br/>";

											bwHelper.EnviarMail(datosMail);
										}
									}
								}
								;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				WriteServiceLog(archLogImport_, @"Error: " + ex.Message + @"\r\n");
			}
			finally
			{
				ent.DesConectar();
			}
		}

		/// <summary>
		/// Each .TXT file whose name ends in an 8-digit number is turned into one or more
		/// non-accounting vouchers built with BEComproNoCon from its ';'-separated lines.
		/// </summary>
		public void ImportarVentas_DraleLia(ConfigImport config, DatosMail datosMail = null)
		{
			bool enviarMail_ = datosMail != null && !string.IsNullOrEmpty(datosMail.Destinatario) && !Debugger.IsAttached;
			string msg = "";
			try
			{
				ent.Conectar();
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();

				archTransacHelper = new BEArchivosTransacc(ent);

				// The DEPOREM defaults apply here in the same way as in the delivery-note imports.
				if (config.Deposi == 0)
					config.Deposi = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG FROM CONFIG WHERE CODIGO = 'DEPOREM'"));

				if (config.Respon == 0)
					config.Respon = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG2 FROM CONFIG WHERE CODIGO = 'DEPOREM'"));

				// An unknown responsible user throws before any file is listed, so no file is
				// processed in that run.
				ent.Usuario.NUMERO_ = config.Respon;
				if (!ent.Usuario.Validar())
					throw new Exception($"El usuario {config.Respon} que esta configurado en el NRESPON en el archivo de configuracion no existe");

				BE_Comprobantes.BEComproNoCon bEComproNoCon = new BE_Comprobantes.BEComproNoCon(ent);

				// Entries whose extension is not .TXT are skipped.
				string[] archivosFTP = ftpHelper.ListarFtp(config.DatosFtp, true).Split('\r');

				for (int i = 0; i < archivosFTP.Length; i++)
				{
					if (Path.GetExtension(archivosFTP[i]).ToUpper() != ".TXT")
						continue;

					var nombreArchivo = archivosFTP[i].ToUpper();
					// The last 8 characters of the name without its extension give the number;
					// they are also read as YYYYMMDD for the voucher date.
					var nroCom = Right(Path.GetFileNameWithoutExtension(nombreArchivo), 8);

					if (Val(nroCom) <= 0)
						continue;

					config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivosFTP[i];
					int idArchivoTransac = 0;
					msg = "";
					// The last argument, 31, is passed through to CrearArchivo as it stands.
					idArchivoTransac = archTransacHelper.CrearArchivo(nombreArchivo, FuncionesComunes.ETiposArchivoTransac.VentasDraleLia, tareaActual_, config, null, ref msg, 31);
					if (!string.IsNullOrEmpty(msg))
						WriteServiceLog(nombreArchivo, msg + @"\r\n");
					// A failed download is recorded, but the lines are still read; the parser then
					// throws inside the try below, and the record gets ErrorGeneral.
					ftpHelper.DownloadFTP(appPathImport_ + nombreArchivo, config.DatosFtp, ref msg);

					if (!string.IsNullOrEmpty(msg))
					{
						if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorDeDescarga, msg, ref msg))
							WriteServiceLog(nombreArchivo, msg + @"\r\n");
					}

					try
					{
						var cantImportados = 0;
						var cantImportadosMod = 0;
						ent.DB.ClearAllParameters();
						ent.DB.AddParameter("NROCOM", nroCom);
						// Each voucher-type row whose BCGOLDEN equals the 8-digit number gives one
						// voucher, with its account taken from the joined table. With no rows,
						// both counters stay 0.
						string sql = @"SELECT TC.CODINT, TC.BCGOLDEN, BE.NROCTACTE FROM TIPOCOMP TC LEFT OUTER JOIN BWORLDEXPORT_NRO_CTACTE BE ON TC.BCGOLDEN = BE.FACTURA WHERE TC.BCGOLDEN = @NROCOM";
						foreach (DataRow dtFila in ent.Query(sql).Rows)
						{
							var codInt = NNString(dtFila["CODINT"]);
							var NroCom = NNString(dtFila["BCGOLDEN"]);
							var ctaCteInt = NNInt32(dtFila["NROCTACTE"]);
							var depOrigen = config.Deposi;

							// Resetear clears the previous row's voucher so its lines do not carry
							// over.
							bEComproNoCon.Resetear();
							bEComproNoCon.Codigo = codInt;
							bEComproNoCon.Numero = NNInt32(nroCom);
							bEComproNoCon.PtoVta = config.Boca;
							// Vouchers use letter N, point of sale config.Boca and the 8-digit
							// number as an integer.
							bEComproNoCon.Letra = "N";

							bEComproNoCon.NroCuenta = ctaCteInt;
							bEComproNoCon.Cab.DEPOSI_ = depOrigen;
							bEComproNoCon.Cab.DEPORI_ = depOrigen;
							bEComproNoCon.Cab.FECHA_ = new DateTime(NNInt32(Left(nroCom, 4)),
																		NNInt32(Mid(nroCom, 5, 2)),
																		NNInt32(Right(nroCom, 2)));
							bEComproNoCon.Cab.OBSERV_ = "Fenvilin" + NroCom;
							// A voucher that already exists is only logged, which keeps repeated
							// runs from duplicating it.
							if (bEComproNoCon.YaExiste() == false)
							{
								using (TextFieldParser parser = new TextFieldParser(appPathImport_ + nombreArchivo))
								{
									parser.TextFieldType = FieldType.Delimited;
									// A row whose first field is "TIPO LINEA" is skipped. The
									// others need at least 8 fields, otherwise indexing throws and
									// the whole file goes to the catch.
									parser.SetDelimiters(";");
									string[] fila = null;
									while (!parser.EndOfData)
									{
										fila = parser.ReadFields();
										if (fila[0] != "TIPO LINEA")
										{
											//cod Articulo
											var codArticulo = fila[2];
											//nombre articulo
											var nomArticulo = fila[3]; //ignorado para la importación
																	   //cantidadSinDecimal
											var cantKilos = NNDecimal(Val(fila[4].Replace(".", ",")));   //en kgsAAAAA.AAAA
																										 //precioPorKilo
											var precPorKilo = NNDecimal(Val(fila[5].Replace(".", ",")));  //en Pesos AAAAAA.AA
																										  //Importe
											var importe = NNDecimal(Val(fila[6].Replace(".", ",")));      //en Pesos AAAAAAAAA.AA
																										  //Tipo de packs 
											var tipoEnvase = fila[7];	//realmente viene con los precios de todos los envases (pack+Bins)

											// por cada "Tipo de pack" se llenan las lineas de envases, solo para los que tengan codArticulos validos								

											bEComproNoCon.StockHelper.Article.CODIGO_ = codArticulo;

											// Only lines whose article exists are added; an
											// unknown article is logged and mailed, and the rest
											// of the voucher goes on.
											if (bEComproNoCon.StockHelper.Article.Validar())
											{
												// In (1 + 0 / 100) the division is between integers
												// and gives 0, so the factor is 1 and the price per
												// kilo passes unchanged; the line text joins field 7
												// and field 0.
												bEComproNoCon.AddArt(bEComproNoCon.StockHelper.Article.CODIGO_, cantKilos, precPorKilo * (1 + 0 / 100), 0, 0,
														"Lote: " + tipoEnvase + " Cod: " + fila[0], 0, 0, precPorKilo * (1 + 0 / 100),
														false, 0, 0, 0, 0, 0, 0, 0, 0, 0, "", "");
											}
											else
											{
												msg = "Nro Comp502: " + nroCom + " Articulo " + codArticulo + " No existe en " + nombreArchivo;
												WriteServiceLog(archLogImport_, msg + "\r\n");
												if (enviarMail_)
												{
													datosMail.Titulo = msg;
													datosMail.Cuerpo = msg +
															$"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
															$"<br/>Tarea: {tareaActual_}" +
															$"<br/>Servidor: {ent.Server}" +
															$"<br/>Base: {ent.Base}" +
															@"<br/>";
													bwHelper.EnviarMail(datosMail);
												}
											}
										}
									}
								}

								var msgGrabar = "";
								// A voucher is saved only when at least one line was added. A
								// Grabar result of 0 counts in cantImportados, any other result in
								// cantImportadosMod.
								if (bEComproNoCon.DtDet().Rows.Count > 0)
								{
									if (bEComproNoCon.Grabar(ref msgGrabar) == 0)
									{
										cantImportados = cantImportados + 1;
										if (config.Debug == 1)
										{
											WriteServiceLog("DraleLia.log", "PELMEBEX 502: " + dtFila["NUMINT"] + " - " + "Importado OK" + "\r\n");
										}
										else
										{
											WriteServiceLog(archLogImport_, "PELMEBEX 502: " + dtFila["NUMINT"] + " - " + "Importado OK" + "\r\n");
										}
										if (enviarMail_)
										{
											datosMail.Titulo = @"Recepción de comprobante Pelmebex <502>: " + dtFila["NUMINT"] + " - ";
											datosMail.Cuerpo = "Importado OK" + $@"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
													$"<br/>Tarea: {tareaActual_}" +
													$"<br/>Servidor: {ent.Server}" +
													$"<br/>Base: {ent.Base}" +
													@"<br/>";
											bwHelper.EnviarMail(datosMail);
										}
									}
									else
									{
										cantImportadosMod = cantImportadosMod + 1;
									}
								}
								else
								{
									msg = "Nro Comp502: " + NroCom + " No tiene detalle validos en " + nombreArchivo + "\r\n";

									WriteServiceLog(archLogImport_, msg);
								}
							}
							else
							{
								msg = $"ARCHIVO {archivosFTP[i].ToUpper()} ,COMPROBANTE: {bEComproNoCon.Codigo} - {bEComproNoCon.PtoVta} - {bEComproNoCon.Numero}" + "\r\n";
								WriteServiceLog(archLogImport_, msg);
							}
						}

						string respProceso = "";
						// The file is renamed to .PROCESADO and marked FinalizadoOk only when
						// cantImportados is 0 and cantImportadosMod is above 0; every other
						// outcome is marked FinalizadoConError and the file stays on the server.
						if (cantImportados == 0 && cantImportadosMod > 0)
						{
							{
								config.DatosFtp.Url = config.DatosFtp.UrlInicial + archivosFTP[i];
								ftpHelper.RenameFTP(nombreArchivo.ToUpper().Replace(".TXT", ".PROCESADO"), config.DatosFtp);
								msg = $"Se importaron {cantImportadosMod} comprobante en {nombreArchivo}";
								if (config.Debug == 1)
									WriteServiceLog(archLogImport_, msg);
								if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoOk, msg, ref msg))
									WriteServiceLog(archLogImport_, msg + @"\r\n");
							}
						}
						else
						{
							msg = $"Rto: { cantImportadosMod } comprobantes en { nombreArchivo }, debo Archivos Procesados:{ cantImportados } comprobantes en { nombreArchivo }";
							WriteServiceLog(archLogImport_, msg);
							if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.FinalizadoConError, msg, ref msg))
								WriteServiceLog(archLogImport_, msg + @"\r\n");
						}

						if (enviarMail_)
						{
							datosMail.Titulo = @"Recepción de comprobante <502>: " + nombreArchivo;
							datosMail.Cuerpo = respProceso +
											$"<br/>Empresa: {ent.Empresa.NOMBRE_}" +
											$"<br/>Tarea: {tareaActual_}" +
											$"<br/>Servidor: {ent.Server}" +
											$"<br/>Base: {ent.Base}" +
											@"<br/>";
							bwHelper.EnviarMail(datosMail);
						}
					}
					catch (Exception ex)
					{
						// The error text includes the database name and the last query attempted,
						// to help trace which statement failed.
						var errMsj = $"ArchivoADO: {ent.DB.GetDBName()}<br/>Error en archivo {nombreArchivo}: {ex.Message} - {ent.DB.LastQueryIntentada}";
						WriteServiceLog(archLogImport_, errMsj);

						if (!archTransacHelper.CrearLogArchivo(idArchivoTransac, FuncionesComunes.EEstadosArchivoTransac.ErrorGeneral, errMsj, ref msg))
							WriteServiceLog(archLogImport_, msg + @"\r\n");
					}
				}
			}
			catch (Exception e)
			{
				WriteServiceLog(archLogImport_, @"Error: " + e.Message + @"\r\n");
			}
			finally
			{
				ent.DesConectar();
			}
		}

		/// <summary>
		/// Hands order import off to BEComproNoCon after the same connection, default and user
		/// checks as the other imports; Tipo chooses whether that step runs.
		/// </summary>
		public async Task ImportarPedidos_elnoFen(ConfigImport config, DatosMail datosMail = null, string Tipo = "BE_PEDIDOS") // PEDIDOS
		{
			try
			{
				ent.Conectar();
				ent.Empresa.NUMERO_ = 1;
				ent.Empresa.Validar();
				// The DEPOREM defaults are filled before the user check, because that check uses
				// config.Respon.
				if (config.Deposi == 0)
					config.Deposi = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG FROM CONFIG WHERE CODIGO = 'DEPOREM'"));
				if (config.Respon == 0)
					config.Respon = Comunes.FuncionesComunes.NNInt16(ent.DB.GetNumber("SELECT CONFIG2 FROM CONFIG WHERE CODIGO = 'DEPOREM'"));
				ent.Usuario.NUMERO_ = config.Respon;
				if (!ent.Usuario.Validar())
					throw new Exception($"El usuario {config.Respon} que esta configurado en el NRESPON en el archivo de configuracion no existe");

				BE_Comprobantes.BEComproNoCon bEComproNoCon = new BE_Comprobantes.BEComproNoCon(ent);

				// Only when Tipo is not "BE_PEDIDOSCAL" is the asynchronous import awaited.
				// Because the await sits inside the try, its exceptions are logged here and the
				// finally block disconnects only after it completes. With "BE_PEDIDOSCAL" the
				// method only connects, checks and disconnects.
				if (Tipo != "BE_PEDIDOSCAL")
                    await bEComproNoCon.ImportarPedidosAPITorrilinAsync(config, datosMail, archLogImport_, tareaActual_, appPathImport_);// ARCHIVO JSON
			}
			catch (Exception e)
			{
				WriteServiceLog(archLogImport_, @"Error: " + tareaActual_ + @": " + e.Message + @"\r\n");
			}
			finally
			{
				ent.DesConectar();
			}
		}
	}
	//FIN DE Clase ImportBW
}
