/*
 * Extends Entorno with its runtime services: running SQL statements and scripts through DB,
 * reading the schema, and writing the database version parameter, audit logs and replication
 * transactions. It also makes HTTP calls, releases the connection on Dispose, and issues and
 * checks one-time codes for three kinds of user. Most methods work on shared members (DB,
 * Parametro, Usuario, CuentaB2B, VendedorB2B, PH), which must already be set up and positioned
 * before the call. Errors are mostly turned into return values; GrabarLog, and EjecutarQuery with
 * NoParar false, rethrow them.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using FirebirdSql.Data.FirebirdClient;
using UtilData.SQL;
using System.Linq;
using Comunes;
using Serilog;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Data.Common;

namespace SylaVel
{
	public partial class Entorno : IDisposable
	{
		/// <summary>
		/// 3050 is Firebird's default server port. Port_ through ModoLite_ are static, so every
		/// Entorno instance shares them.
		/// </summary>
		private static int Port_ = 3050;

		private static FuncionesComunes.EMotores Motor_ = FuncionesComunes.EMotores.Firebird_3;
		
		private static string Version_ = "";
		
		private static bool ModoServer_ = false;
		private static bool ModoLite_ = false;


		
		/// <summary>
		/// Compares two space-separated texts word by word and describes the first mismatch, or
		/// returns empty when they agree. For "A B C" against "A X" it returns "B != X". "A B"
		/// against "A" gives "B &lt;No Existe&gt;", and "A" against "A B" gives the extra-fields
		/// message. The Split calls come before the try, so a null argument throws instead of
		/// returning a message.
		/// </summary>
		private string Diferencia(string ori, string des)
		{

			string[] arrOrigen = ori.Split(' ');
			string[] arrDestino = des.Split(' ');
			string dif = string.Empty;

			try
			{
				for (int i = 0; i < arrOrigen.Length; i++)
				{
					if (i > arrDestino.Length - 1)
					{
						dif = arrOrigen[i] + " <No Existe>";
						break;
					}
					if (arrOrigen[i] != arrDestino[i])
					{
						dif = arrOrigen[i] + " != " + arrDestino[i];
						break;
					}
				}

				if (string.IsNullOrEmpty(dif) && (arrDestino.Length > arrOrigen.Length))
				{
					dif = "El Destino contiene mas campos que el origen";
				}
			}
			catch (Exception ex)
			{
				dif = ex.Message;
			}

			return dif;
		}

		public string EjecutarDDL(string sDDL)
		{	 
			return DB.EjecutarScriptFromString(sDDL);  
		}

		public async Task<string> EjecutarDDLAsync(string sDDL)
		{
			return await DB.EjecutarScriptFromStringAsync(sDDL);
		}

		public string EjecutarScript(string sPath)
		{    
			return DB.EjecutarScriptFromPath(sPath);
		}

		private static int Orden_ = 1;

	
		/// <summary>
		/// Progress callback carrying a message, a total and the current step.
		/// </summary>
		public delegate void EstructuraOutputEventHandler(string msg, int tot, int avance);

		public delegate void BackupOutputEventHandler(string msg);

		public delegate void EstructuraScriptEventHandler(string sql);



		public DataSet GetSchema()
		{   
			return DB.GetSchema();
		}        
    
		/// <summary>
		/// Writes Version into TEXTO1_ of the VERSION parameter for company 1. It updates the
		/// parameter when PH.Setear finds it, and adds it with a description otherwise. The
		/// connection is always closed in finally, and any failure is swallowed, so the caller gets
		/// no sign of it.
		/// </summary>
		public void GrabaVersionDeBase()
		{
			try
			{
				this.Conectar();
				if (this.PH.Setear("VERSION"))
				{
					Parametro.EMPRES_ = 1;
					Parametro.CODIGO_ = "VERSION";
					Parametro.Validar();
					Parametro.TEXTO1_ = Version;
					Parametro.Modificar();
				}
				else
				{
					Parametro.EMPRES_ = 1;
					Parametro.CODIGO_ = "VERSION";
					Parametro.DESCRI_ = "Versión de base de datos";
					Parametro.TEXTO1_ = Version;
					Parametro.Agregar();
				}

				// Reset runs only on the success path; an exception skips it.
				PH.Reset();

				return;

			}
			catch (Exception ex)
			{
				return;
			}
			finally
			{
				DesConectar();
			}
		}

        
		/// <summary>
		/// Opens a connection with the given values and returns the whole schema as DataSet XML.
		/// Any failure yields an empty string.
		/// </summary>
		public string GetXML(string bServer, string bBase, string bUser, string bPass, string sChar = "ISO8859_1", int nPort = 3050)
		{
			string myCon;
			string mXML;

			try
			{
				myCon = DB.GetConnectionString(bServer, bBase, bUser, bPass, nPort,sChar);
				DB.AbrirConexion(myCon);
				mXML = DB.GetSchema().GetXml();  
				return mXML;
			}
			catch (Exception ex)
			{
				return "";
			}
		}    

		/// <summary>
		/// Positions Parametro on code sCod for the current company and returns whether Validar
		/// found it. Company 0 is treated as company 1.
		/// </summary>
		public bool SetearParametro(string sCod)        
		{                              		
			Parametro.CODIGO_ = sCod;
			Parametro.EMPRES_ = (Empresa.NUMERO_ == 0) ? (short)1 : Empresa.NUMERO_;    

			return Parametro.Validar();			
		}

		public bool EjecutarQuery(string str, bool NoParar)
		{

			string iErr = "";
			return EjecutarQuery(str, NoParar, ref iErr);

		}


		public bool EjecutarQuery(string str)
		{
			string iErr = "";
			return EjecutarQuery(str, false, ref iErr);
		}
		/// <summary>
		/// With NoParar true, a thrown error becomes false; with NoParar false, the error
		/// propagates. Errors that DB.Execute reports itself come back in strErr, which the shorter
		/// overloads discard.
		/// </summary>
		public bool EjecutarQuery(string str, bool NoParar, ref string strErr)
		{
			try
			{
				return DB.Execute(str, NoParar, ref strErr);
			}
			catch (Exception ex)
			{
				if (!NoParar)
				{
					throw ex;
				}
				return false;
			}

		}
		/// <summary>
		/// Runs the blocking overload on the thread pool with NoParar false. Any error is rethrown
		/// there and turned into false here.
		/// </summary>
		public async Task<bool> EjecutarQueryAsync(string str)
		{
			bool bRet = false;

			try
			{
				bRet = await Task.Run(() => EjecutarQuery(str));
			}
			catch (Exception)
			{
				return false;
			}


			return bRet;
		}


		/// <summary>
		/// Writes one LOGS row for use case sCaso, first creating the USECASE when Validar does not
		/// find it. OBSERV_ joins the observation, Version and system info with &lt;BRK&gt;. Any
		/// failure is written with WriteLog and rethrown to the caller.
		/// </summary>
		public void GrabarLog(string sCaso, string sObse, int nPK = 0, string sPK = "")
		{

			try
			{

				string sE = "";

				USECASE uCaso = new USECASE(this);
				uCaso.CODIGO_ = sCaso;

				/* si no existe el caso de uso se crea, a fin de poder cambiarlo cuando se desee */
				if (!uCaso.Validar())
				{
					DataTable dt = new DataTable();
					uCaso.Consultar(dt);
					uCaso.DESCRI_ = "Sin Descripción";
					uCaso.ESNODO_ = false;
					// The new case takes RAMA_ and NODO_ from the first row that Consultar
					// returns; with no rows this indexing throws.
					uCaso.RAMA_ = (FuncionesComunes.NNString(dt.Rows[0]["IMAGEN_"]));
					uCaso.NODO_ = (FuncionesComunes.NNString(dt.Rows[0]["TIPO_"]));

					if (!uCaso.Agregar(false, ref sE))
					{
						throw new Exception("Problemas con algún Caso de Uso: " + sCaso + " - " + sE);
					}
				}

				//si existe lo grabo

				LOGS l = new LOGS(this)
				{
					CASOUS_ = sCaso,
					FECHA_ = DB.FechaServer(),
					HORA_ = DB.HoraServer().ToString("HH:mm:ss"),
					NUMERO_ = 0,
					OBSERV_ = sObse + "<BRK>" + Version + "<BRK>" + FuncionesComunes.SysInfo,
					PKNUME_ = nPK,
					PKTEXT_ = sPK,
					USUARI_ = Usuario.NUMERO_,
					WINNET_ = Environment.MachineName.Trim(),
					WINUSE_ = Environment.UserName.Trim()
				};

				// sE is cleared so the error text reported next belongs only to the LOGS insert.
				sE = "";

				if (!l.Agregar(false, ref sE))
				{
					throw new Exception(sE); 
				}



				// The Serilog entry is written only when no debugger is attached; the LOGS row is
				// written either way.
				if (!Debugger.IsAttached)
				{
    					MyLogger.logger.Information("Log: {caso}<BRK>{Obsolmedorn}<BRK>{PKNUME}<BRK>{PKTEXT}", l.CASOUS_,l.OBSERV_,l.PKNUME_,l.PKTEXT_);
				}
			}
			catch (Exception ex)
			{
				FuncionesComunes.WriteLog(ex, "Al grabar Log " + sCaso + "->" + sObse);
    			throw ex;
			}
			
		}

		/// <summary>
		/// Select of the purchases check the vouchers run on an entry (@ASIENT_) before and after
		/// deleting it; the caller appends the column alias. Its text (a database function) is in no
		/// file: declared without text.
		/// </summary>
		public string GetFuncionCompras() => null;

		/// <summary>
		/// Name of the id parameter ("ID" + this) a voucher's custom SQL (PH.MEMO1_) reads the new
		/// internal number from. Its text is in no file: declared without text.
		/// </summary>
		public string IdGViewCentralPara { get; }

		/// <summary>
		/// Adds one TRANSACCIONES row for each PLANTRAN template of table sTabla whose filters
		/// match. Each filter field acts as a wildcard when empty or zero. A template with ACCION_
		/// "" and ZONA_ 0 matches any action and zone, while ACCION_ "M" matches only sAccion "M".
		/// Errors are logged with WriteLog and not rethrown, so rows added before a failure stay.
		/// </summary>
		public void GraboTran(string sTabla, string sAccion, short nSuc, int nPK, string sCodigo = "", int nPresup = 0, string sDescri = "", int nPtoVta = 0, int nZona = 0)
		{
			PLANTRAN trs = new PLANTRAN(this);
			DESTINOS_TRAN dtr = new DESTINOS_TRAN(this);
			TRANSACCIONES tr = new TRANSACCIONES(this);

			try
			{

				DB.AddParameter<string>("@tabla", sTabla);
				trs.Consultar(trs.dt, "TABLA_ = @tabla");

				if (trs.dt.Rows.Count > 0)
				{
					foreach (DataRow r in trs.dt.Rows)
					{
						trs.SetProperty(r);

						if ((trs.ACCION_ == sAccion) || (string.IsNullOrEmpty(trs.ACCION_)))
						{
							if ((trs.CODIGO_ == sCodigo) || (string.IsNullOrEmpty(trs.CODIGO_)))
							{
								if ((trs.PRESUP_ == nPresup) || (trs.PRESUP_ == 0))
								{
									if ((trs.ZONA_ == nZona) || (trs.ZONA_ == 0))
									{
										if ((trs.PTOVTA_ == nPtoVta) || (trs.PTOVTA_ == 0))
										{


											/* En el caso de borrar primero hay que grabar sin PKDEST porque se necesita serverinfo */
											if (sAccion != "B")
											{
												DB.AddParameter<string>("@TABLA", sTabla);
												DB.AddParameter<string>("@OPERAC", "B");
												DB.AddParameter<int>("@NUMERO", nPK);
												DB.AddParameter<Int16>("@DESTIN", trs.DESTIN_);

												tr.PKDEST_ = DB.GetNumber("select pkdest_ from tr_busca_destino(@tabla,@operac,@numero,@destin) ");
											}
											else
											{
												tr.PKDEST_ = 0;
											}

											/* ahora sigo con las asignaciónes normales */
											dtr.NUMERO_ = trs.DESTIN_;
											// Validar loads the destination whose SERVER_ and
											// BASE_ are written into OBSERV_ below.
											dtr.Validar();
											
											// The same tr object serves every matching template,
											// so each field is set again before each Agregar.
											tr.NUMERO_ = 0;
											tr.FECHA_ = FechaServer();
											tr.HORA_ = HoraServer();
											tr.ACCION_ = sAccion;
											tr.ESTADO_ = 1;
											tr.NUMPLA_ = trs.NUMERO_;
											tr.OBSERV_ = "Plantilla N°:"+trs.NUMERO_.ToString()+"-"+trs.DESCRI_+"<BRK>Remoto: "+dtr.SERVER_+"->"+dtr.BASE_+"<BRK><BRK>"+sDescri+"<BRK><BRK>"+FuncionesComunes.Replace( FuncionesComunes.Space(30),"<BRK>" ," ")+"<BRK>";
											tr.SUCURS_ = nSuc;
											tr.PKNUME_ = nPK;										
											
											tr.Agregar();									 


										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				FuncionesComunes.WriteLog(ex, "Error al generar Tran de " + sTabla + " Operación: " + sAccion);
			}

			return;
		}

		/// <summary>
		/// Reports whether a request to a fixed external web address gets any response; any
		/// exception means false.
		/// </summary>
		public bool DisponeConexion()
		{
			WebRequest myReq = WebRequest.Create(new Uri("http://www.google.com.ar"));
			try
			{
				myReq.GetResponse().Close();
				myReq = null;
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Sends a JSON request and parses the reply as a JObject. Only GET and POST are handled.
		/// Other methods and transport errors are rethrown wrapped in a "Problemas con la Consulta
		/// Web" exception. Parsing happens after the try, so a reply that is not a JSON object
		/// throws unwrapped.
		/// </summary>
		public JObject PeticionHttp(string url, string metodo = "GET", object param = null)
		{

			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			string rpta = null;
			Stream streamResponse;

			httpWebRequest.ContentType = "application/json";
			httpWebRequest.Accept = "application/json";
			httpWebRequest.Method = metodo;

			try
			{

				if (metodo == "GET")
				{
					streamResponse = httpWebRequest.GetResponse().GetResponseStream();
					StreamReader streamReader = new StreamReader(streamResponse);
					rpta = streamReader.ReadToEnd();
					streamResponse.Close();
				}
				else if (metodo == "POST")
				{
					// param is serialized with JObject.FromObject, so it must map to JSON
					// properties. Its byte count sets ContentLength before the body is written.
					var body = JObject.FromObject(param);
					var contenido = System.Text.Encoding.UTF8.GetBytes(body.ToString());

					httpWebRequest.ContentLength = contenido.Length;

					Stream dataStream = httpWebRequest.GetRequestStream();
					dataStream.Write(contenido, 0, contenido.Length);
					dataStream.Close();

					/* obtengo respuesta */
					streamResponse = httpWebRequest.GetResponse().GetResponseStream();
					StreamReader streamReader = new StreamReader(streamResponse);
					rpta = streamReader.ReadToEnd();
					streamResponse.Close();
				}
				else
				{
					throw new Exception("Método Web no implementado");
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Problemas con la Consulta Web", ex);
			}

			/* armo y retorno lo recibido */
			return JObject.Parse(rpta);

		}

		#region Disposable
		
		/// <summary>
		/// disposedValue makes a second call do nothing. The connection is disposed with its errors
		/// ignored. The cached UPH_ and UUsuario_ are cleared only when EntornoUnico, and a debug
		/// line is logged first in server mode.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					try
					{
						if ((_db != null) && EntornoUnico && ModoServer)
						{
							try 
							{
 							    string s = Base ?? "SIN BASE";
    				    		    Comunes.MyLogger.logger.Debug("Entorno Dispose() de {base}",s);
							}
                            catch 
							{

							}
						}

						if (_db != null)
						{
							try
							{
								_db.Dispose();
							}
							catch 
							{

							}
							_db = null;
						}


						if (EntornoUnico)
						{
							UPH_ = null;
							UUsuario_ = null;
						}
					}
					catch (Exception ex)
					{
						Comunes.MyLogger.logger.Error(ex, "Problemas en Entorno.Dispose()");
					}
				}

				disposedValue = true;
			}
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		#endregion


/* manejo soporte */

		public string EnviarCodigo(string correo)
		{

			try
			{
				// Generates a six-digit code, stores it in the user's password field and mails it.
				// A random 32-bit value modulo 899999, plus 100000, gives a code from 100000 to
				// 999998. For internal users and sellers a stored email takes the place of correo.
				// A client without MAIL_ gets correo saved as theirs. If QueTipoSoy matches none
				// of the three kinds, nothing is stored but the mail is still sent to correo.
				int codigo;
				using (var generator = System.Security.Cryptography.RandomNumberGenerator.Create())
				{
					byte[] buffer = new byte[4];
					generator.GetBytes(buffer);
					codigo = 100000 + (int)(BitConverter.ToUInt32(buffer, 0) % 899999u);
				}

				if (QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Interno)
				{
					if (!Usuario.Validar())
					{
						return "Usuario no encontrado...";
					}
					Usuario.CLAVE_ = codigo.ToString();
					if (!string.IsNullOrEmpty(Usuario.EMAIL_))
					{
						correo = Usuario.EMAIL_;
					}
					if (!Usuario.Modificar())
					{
						return "Problemas al recordar tus datos...";
					}
				}

				if (QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Cliente)
				{
					if (!CuentaB2B.Validar())
					{
						return "Cuenta no encontrada...";
					}
					CuentaB2B.PASSWD_ = codigo.ToString();

					if (string.IsNullOrEmpty(CuentaB2B.MAIL_))
					{
						CuentaB2B.MAIL_ = correo;
					}
					correo = CuentaB2B.MAIL_;
										
					if (!CuentaB2B.Modificar())
					{
						return "Problemas al recordar tus datos...";
					}
				}

				if (QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Vendedor)
				{
					if (!VendedorB2B.Validar())
					{
						return "Cuenta no encontrada...";
					}
					VendedorB2B.PASSWD_ = codigo.ToString();
					if (!string.IsNullOrEmpty(VendedorB2B.MAIL_))
					{
						correo = VendedorB2B.MAIL_;
					}
					if (!VendedorB2B.Modificar())
					{
						return "Problemas al recordar tus datos...";
					}
				}

				return FuncionesComunes.SendMail(PH, "Tu código es: " + codigo.ToString(), correo, "", "", "Tu código es: " + codigo.ToString());

			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}


		/// <summary>
		/// Checks cod against the code EnviarCodigo stored for the current kind of user. On a match
		/// it stamps ACTIVO_ with the server date and stores pass encrypted, in URL_ for internal
		/// users and in PASSWD_ for the others. When QueTipoSoy matches none of the three kinds, it
		/// returns "OK" without any check.
		/// </summary>
		public string VerificarCodigo(int cod, string pass)
		{
			try
			{
				if (QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Interno)
				{
					if (!Usuario.Validar() || Usuario.CLAVE_ != cod.ToString())
					{
						return "Datos no correspondientes...";
					}

					Usuario.ACTIVO_ = FechaServer();
					Usuario.URL_ = EncriptadorWS.EncriptarCadena(pass);

					if (!Usuario.Modificar())
					{
						return "Problemas al registrar tus datos...";
					}
				}

				if (QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Cliente)
				{

					if (!CuentaB2B.Validar() || CuentaB2B.PASSWD_ != cod.ToString())
					{
						return "Datos no correspondientes...";
					}

					CuentaB2B.ACTIVO_ = FechaServer();
					CuentaB2B.PASSWD_ = EncriptadorWS.EncriptarCadena(pass);

					if (!CuentaB2B.Modificar())
					{
						return "Problemas al registrar tus datos...";
					}
				}

				if (QueTipoSoy == FuncionesComunes.ETiposDeUsuarios.Vendedor)
				{

					if (!VendedorB2B.Validar() || VendedorB2B.PASSWD_ != cod.ToString())
					{
						return "Datos no correspondientes...";
					}

					VendedorB2B.ACTIVO_ = FechaServer();
					VendedorB2B.PASSWD_ = EncriptadorWS.EncriptarCadena(pass);

					if (!VendedorB2B.Modificar())
					{
						return "Problemas al registrar tus datos...";
					}
				}

				return "OK";

			}
			catch (Exception ex)
			{
				return ex.Message;
			}

		}
	}
}
