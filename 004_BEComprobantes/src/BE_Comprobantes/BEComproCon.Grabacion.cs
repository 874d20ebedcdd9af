/*
 * Saves vouchers and their related accounting records inside database transactions. A voucher
 * becomes a journal entry with its header, extras, perceptions, fiscal print and electronic
 * authorization. The code also rejects third-party or own cheques, adjusts livestock settlements
 * to zero through the authorization service, and creates or deletes cancellation documents that
 * offset credits against debits. Write methods open a transaction on EN.DB, throw at the first
 * failing step and roll back in their catch, reporting the message through strErr or the return
 * value. When NoAtomico is set, Grabar leaves transaction start, commit and rollback to its
 * caller.
 */
using System;
using System.Data;
using Comunes;

namespace BE_Comprobantes
{
	public partial class BEComproCon : BEComprobantes
    {
		/// <summary>
		/// Saves this voucher, optionally saves a companion voucher, then marks the third-party
		/// cheque as rejected, all in one transaction. It returns false with the message in strErr
		/// on any failure.
		/// </summary>
		public bool GrabarRechazoCheque(BEComproCon ComproHelperCom, ref string strErr)
		{
			strErr = String.Empty;
			try
			{
				// The transaction opens before any check, so every throw below ends in the
				// rollback in the catch.
				EN.DB.InicioTransaccion();
				// The cheque must have a collection on record (COBRAN not zero) before it can be
				// rejected. It is checked before any voucher is saved, since a fiscal print or an
				// electronic authorization cannot be rolled back.
				if (DrCheRec == null || DrCheRec["COBRAN"].NNInt32() == 0)
				{
					throw new Exception( "No existe el cobro del cheque a rechazar." );
				}
				// Refuses to save a second voucher with the same identity.
				if (YaExiste())
				{
					throw new Exception( "El Comprobante " + DescriCorta + " ya existe." );
				}
				// Grabar returns the new journal entry number, or 0 when validation or any save
				// step fails, with strErr filled.
				if(Grabar(ref strErr) <= 0)
				{
					throw new Exception( "Error al grabar el comprobante:" + strErr);
				}
				// The companion voucher is optional; null skips both its duplicate check and its
				// save.
				if (ComproHelperCom != null)
				{
					if(ComproHelperCom.YaExiste())
					{
						throw new Exception( "El Comprobante " + ComproHelperCom.DescriCorta + " N°" + ComproHelperCom.NroComMostrar + " ya existe." );
					}
					if(ComproHelperCom.Grabar(ref strErr) <= 1)
					{
						throw new Exception( "Error al grabar el comprobante:" + strErr);
					}
				}
				
				// The cheque is marked as rejected only after the voucher or vouchers are saved,
				// inside the same transaction.
				RechazarCheque3ro();
				EN.DB.FinTransaccion();
				return true;
			}
			catch (Exception Ex)
			{
				EN.DB.RollbackTransaccion();
				strErr = Ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Overload for callers that do not need the error text.
		/// </summary>
		public bool GrabarRechazoChequePropio()
		{
			string strErr = String.Empty;
			return GrabarRechazoChequePropio(ref strErr);
		}

		/// <summary>
		/// Same flow as the third-party rejection, but it requires a recorded payment (PAGCHQ)
		/// instead of a collection and has no companion voucher.
		/// </summary>
		public bool GrabarRechazoChequePropio(ref string strErr)
		{
			strErr = String.Empty;
			try
			{
				EN.DB.InicioTransaccion();
				if (DrCheRec == null || DrCheRec["PAGCHQ"].NNInt32() == 0)
				{
					throw new Exception( "No existe el pago del cheque a rechazar." );
				}
				if (YaExiste())
				{
					throw new Exception( "El Comprobante " + DescriCorta + " ya existe." );
				}
				if(Grabar(ref strErr) <= 0)
				{
					throw new Exception( "Error al grabar el comprobante:" + strErr);
				}
				
				RechazarChequePropio();
				EN.DB.FinTransaccion();
				return true;
			}
			catch (Exception Ex)
			{
				EN.DB.RollbackTransaccion();
				strErr = Ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Looks up the default cost center for this voucher code; a result of 0 falls back to cost
		/// center 1.
		/// </summary>
		public short GetCenCosDefault()
		{
			string sSQL = Ventas.gQUERY_CEN_COS_DEFAULT;
			EN.DB.AddParameter("COMPRO", Com.CODIGO_);
			short shCenCos = EN.GetNumber(sSQL).NNInt16();
			if (shCenCos == 0)
			{
				shCenCos = 1;
			}
			return shCenCos;
		}

		/// <summary>
		/// With CenCosDelAuto off, the cost center comes from a query keyed by sCod. With it on, it
		/// comes from the automatic-entry record for the user's business unit, this voucher code
		/// and the purchases or sales imputation; if that record does not validate, the result
		/// stays 0.
		/// </summary>
		public short GetCenCos(String sCod) 
		{
			String sQry =  Ventas.gQUERY_CEN_COS;
			EN.DB.AddParameter("CODIGO", sCod);
			short shCen = 0;
			if (!CenCosDelAuto)
			{
				shCen = EN.GetNumber(sQry).NNInt16();
			}
			else
			{
				var Aut = new AUTOASIENTO(EN)
				{
					UNINEG_ = EN.Usuario.UNINEG_,
					COMPRO_ = Com.CODIGO_,
					CODIMP_ = (EsCompras ? FuncionesComunes.EImputaciones.iCompras : FuncionesComunes.EImputaciones.iVentas).NNInt16()
				};
				if (Aut.Validar())
				{
					shCen = Aut.CENCOS_;
				}
			}
			// CEN is positioned on the chosen cost center as a side effect, so it holds that
			// record after the call.
			CEN.NUMERO_ = shCen;
			CEN.Validar();
			return shCen;
		}

		/// <summary>
		/// Reads the cost center from the journal entry already linked to the header (Cab.ASIENT_).
		/// </summary>
		public short GetCenCos()
		{
			String sQry =  Ventas.gQUERY_CEN_COS_ASIENTO;
			EN.DB.AddParameter("ASIENTO", Cab.ASIENT_);
			return EN.GetNumber(sQry).NNInt16();
		}

		/// <summary>
		/// Defaults to the server date. For purchase and sales vouchers it clamps the date into the
		/// FECHA1_..FECHA2_ window of the VALIDO_FECHA preference, so a date after FECHA2_ becomes
		/// FECHA2_. Other voucher types pass through unchanged.
		/// </summary>
		public DateTime FechaValida(DateTime? fec = null)
        {
			if (!fec.HasValue)
            {
				fec = EN.FechaServer();
            }
			if (EsCompras || EsVentas)
			{
				// A missing preference is an error; inside Grabar this throw rolls the save back.
				if (!EN.PH.Setear("VALIDO_FECHA"))
				{
					throw new Exception("Para definir u/n comprobante debe definir la preferencia para validar la fecha.");
				}
				if (fec < EN.PH.FECHA1_)
				{
					fec = EN.PH.FECHA1_;
				}
				if (fec > EN.PH.FECHA2_)
				{
					fec = EN.PH.FECHA2_;
				}
			}
			return fec.NNDate();
		}

		/// <summary>
		/// An empty list means every product type qualifies. Otherwise each comma-separated token
		/// is parsed with Val and compared, so "1,3,7" with type 3 matches on the second token.
		/// </summary>
		public bool EsProductoDePercepcion(Int32 tipoProd, String tiposPermitidos)
		{
			if (String.IsNullOrEmpty(tiposPermitidos))
			{
				return true;
			}
			var ts = tiposPermitidos;
			// The loop ends because ExtractValor consumes the leading token from ts through ref.
			while (!String.IsNullOrEmpty(ts))
            {
				if (FuncionesComunes.Val(FuncionesComunes.ExtractValor(ref ts, ",")) == tipoProd)
                {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Works the opposite way on an empty list: with PercibeArticulosPermitidos off, every tax
		/// id qualifies, but with it on, an empty list lets none through.
		/// </summary>
		public bool EsArticuloDePercepcion(Int32 idImpuesto, String tiposPermitidos)
		{
			if (!PercibeArticulosPermitidos)
            {
				return true;
			}
			if (String.IsNullOrEmpty(tiposPermitidos))
			{
				return false;
			}
			var ts = tiposPermitidos;
			while (!String.IsNullOrEmpty(ts))
			{
				if (FuncionesComunes.Val(FuncionesComunes.ExtractValor(ref ts, ",")) == idImpuesto)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Compares the holder's VAT regime against each comma-separated code. For example, "1,4"
		/// with REGIVA_ 4 marks the holder as excluded; an empty list excludes nobody.
		/// </summary>
		public bool EsSujetoExcluidoPercep(String excluidos)
		{
			if (String.IsNullOrEmpty(excluidos))
			{
				return false;
			}
			var arr = excluidos.Split(',');
			foreach(var s in arr)
            {
				if (Tit.REGIVA_ == s.NNInt16())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Overload that discards the error text.
		/// </summary>
		public int Grabar()
		{
			string Err = String.Empty;
			return Grabar(ref Err);
		}
	   
		/// <summary>
		/// Main save path. It returns the new journal entry number on success, and 0 when
		/// validation fails or a step throws. Exceptions whose Source is MALA_CREDITOS are rethrown
		/// instead. Cancellation is checked both before validating and before writing.
		/// </summary>
		public int Grabar(ref String strErr)
		{
			strErr = String.Empty;
			// This cancellation check runs before any write, so nothing here needs undoing.
			if (EN.Worker != null && EN.Worker.CancellationPending)
			{
				throw new Exception(FuncionesComunes.gsPROCESO_CANCELADO);
			}
			if (EN.Worker != null)
			{
				EN.Worker.ReportProgress(0, "Validando comprobante " + Com.CODIGO_ +  "...");
			}
			// When validation fails, strErr holds the reason and control falls through to the
			// final return 0.
			if (ValidarGrabacion(ref strErr))
			{
				if (EN.Worker != null && EN.Worker.CancellationPending)
				{
					throw new Exception(FuncionesComunes.gsPROCESO_CANCELADO);
				}
				if (EN.Worker != null)
				{
					EN.Worker.ReportProgress(0, "Grabando comprobante " + Com.CODIGO_ + "...");
				}
				try
				{
					if (!NoAtomico)
					{
						EN.DB.InicioTransaccion();
					}
					// The entry number is reserved first because the header, the cash-turn link,
					// the seller record and the GRABAR_GENERAL script all reference it.
					Asi.NUMERO_ = EN.DB.Gen_ID(TABLAS.ASIENTOS, 1);

					Asi.FECHA_ = FechaValida(Cab.FECHA_);
					// The same concept text is trimmed and reused for the transaction log further
					// down.
					Asi.CONCEP_ = Cab.COMPRO_ + " " + Com.LABEL_ + " " + NroComMostrar + " "  + Cab.TITULA_ + " " + Cab.OBSERV_;
					Asi.TIPO_ = FuncionesComunes.ETipoAsientos.NORMALES.NNInt16();
					Asi.OCULTA_ = false;
					// A warehouse already set on the entry is kept; only an empty one (0) takes
					// the user's.
					if (Asi.DEPOSI_ == 0)
					{
						Asi.DEPOSI_ = EN.Usuario.DEPOSI_;
					}
					Asi.ASIDEP_ = EN.Usuario.DEPOSI_;
					Asi.ASINUM_ = Asi.NUMERO_;
					Asi.RESPON_ = EN.Usuario.NUMERO_;
					Asi.UNINEG_ = Cab.UNINEG_;
					Asi.FECING_ = EN.FechaServer();
					Asi.PRESUP_ = EsPresupuesto;
					Asi.SUBTIP_ = 0;
					Asi.HORA_ = DateTime.Now.TimeOfDay;
					if (!Asi.Agregar(false, ref strErr))
					{
						throw new Exception("Error al grabar el asiento de ajuste de IVA:" + strErr);
					}
					Cab.ASIENT_ = Asi.NUMERO_;
					Cab.FECHA_ = Cab.FECHA_.NNDate();
					Cab.FECVEN_ = Cab.FECVEN_.NNDate();
					// Reserves the next voucher number before the header insert; the catch gives
					// it back through VuelveNumerador if anything later fails.
					GetProximoNro(1);
					Cab.NROCOM_ = NroComGraba;
					AplicarTasa();
					if (!Cab.Agregar(false, ref strErr))
					{
						throw new Exception("Error al grabar el movimiento contable:" + strErr);
					}
					//Si el asiento se está generando desde una caja de ventas, en el asxcaja le paso el código del turno de ventas
					if (TurnoCaja != 0)
					{
						var AxT = new ASIXCAJA(EN)
						{
							ASIENT_ = Asi.NUMERO_,
							NROMOV_ = TurnoCaja
						};
						if (!AxT.Agregar(false, ref strErr))
						{
							throw new Exception("Error al grabar el asiento por caja:" + strErr);
						}
					}
					GenerarDetalleAutoAsiento();
					// Pending orders move to history only when stock is released and
					// Pasar_a_Historico is also set.
					if (DescomprometeStock)
					{
						if (Pasar_a_Historico)
						{
							PasarPedidosAHistoricos(Cab.ASIENT_);
						}
					}
					
					GenerarRecargoYDescuento();
					GrabarAplicaciones();
					// Seller data is written only when a seller is assigned.
					if (MV.VENDED_ != 0)
					{
						MV.ASIENT_ = Asi.NUMERO_;
						if (!MV.Agregar(false, ref strErr))
						{
							throw new Exception("Error al grabar los datos del vendedor:" + strErr);
						}
					}
					GrabarDetLiq();
					GrabarPercepciones();
					GrabarInfoPercepciones();
					// Fiscal printing runs after the database writes but before commit, so a
					// printer failure throws and rolls back the stored voucher.
					if (EsFiscal)
					{
						if (DriverFiscal == null)
						{
							throw new Exception("Error la impresora fiscal esta configurada como: " + Estilo);
						}
						// Removing each handler before adding it keeps repeated saves from
						// attaching it twice; removing a handler that is not attached does
						// nothing.
						DriverFiscal.HayAviso -= new IFiscal.HayAvisoEventHandler(HayErrorFiscal);
						DriverFiscal.HayAviso += new IFiscal.HayAvisoEventHandler(HayErrorFiscal);
						DriverFiscal.HayError -= new IFiscal.HayErrorEventHandler(HayErrorFiscal);
						DriverFiscal.HayError += new IFiscal.HayErrorEventHandler(HayErrorFiscal);
						//La preferencia CABECERA_NO_FISCAL es para imprimirse un resguardo no fiscal al momento de facturar.
						var esComNFAlIniciar = (EN.PH.Setear("CABECERA_NO_FISCAL") && EN.PH.BOOLE1_ && Cab.FORPAG_ > 1);
						// Without the non-fiscal preference, the fiscal receipt is always printed.
						// With it, the fiscal receipt is skipped only when BOOLE2_ is set. For
						// example, FORPAG_ 2 with BOOLE1_ and BOOLE2_ both true prints only the
						// non-fiscal receipt.
						if ((!esComNFAlIniciar || !EN.PH.BOOLE2_) && !DriverFiscal.ImprimeComprobante())            
						{
							throw new Exception("Error en la impresora fiscal 1");
						}
						if (esComNFAlIniciar && (!DriverFiscal.ImprimeComprobanteNoFiscal()))
						{
							throw new Exception("Error en la impresora fiscal 2");
						}
					}
					// The per-code preference GRABAR_GENERAL_<code> can hold SQL in MEMO1_, run
					// with $ASIENT_ bound to the new entry. When that SQL fails, BOOLE2_ decides
					// whether the save aborts or only writes a log line.
					if (EN.PH.Setear("GRABAR_GENERAL_" + Com.CODIGO_))
					{
						if (EN.PH.BOOLE1_ && !String.IsNullOrEmpty(EN.PH.MEMO1_))
						{
							var Atomica = EN.PH.BOOLE2_;
							var Desc = EN.PH.DESCRI_;
							EN.AddParameter("$ASIENT_", Asi.NUMERO_);
							if (!EN.Execute(EN.PH.MEMO1_))
							{
								if (Atomica)
								{
									throw new Exception("No se ha podido ejecutar GRABAR_GENERAL_ " + Desc + ".\r\n" + strErr);
								}
								else
								{
									EN.GrabarLog(UseCase, "No se ha podido ejecutar GRABAR_GENERAL_ " + Desc + ".\r\n" + strErr, Cab.ASIENT_);
								}
							}
						}
					}
					// The transaction record is typed 1 for budgets and 2 otherwise.
					EN.GraboTran(Com.TABLA_, FuncionesComunes.ETransacciones.ALTAS_V1, Asi.ASIDEP_, Asi.NUMERO_, Com.CODIGO_, (EsPresupuesto ? 1 : 2).NNInt16(), Asi.CONCEP_.Trim(), PtoVta, Cta.ZONA_);
					// Over-billing is recorded only for sales with an over-billing article, an
					// over-billing voucher code different from this voucher's, and a nonzero
					// DEDTOT_.
					if (!String.IsNullOrEmpty(CodArtSobreFac))
					{
						if (EsVentas)
						{
							if (!String.IsNullOrEmpty(CodCOMSobreFac))
							{
								if (CodCOMSobreFac != Codigo)
								{
									if (Cab.DEDTOT_ != 0)
									{
										GrabarSobreFacturacion();
									}
								}
							}
						}
					}
					var log = Cab.COMPRO_ + " " + Com.LABEL_ + " " + NroComMostrar + " " + Cab.TITULA_ + " " + Cab.OBSERV_ + " Turno:" + TurnoCaja.ToString() + " Caja:" + Caja.NOMBRE_ + " Monto:" + Cab.TOTAL_.ToString() + " " + (ClaveLimCred ? "CLAVE LIMCRED " : "") + (!String.IsNullOrEmpty(EsApartirDe) ? "EsApartirDe " + EsApartirDe : "");
					EN.GrabarLog(UseCase, log, Cab.ASIENT_);
					// Electronic authorization is the last step before commit, so a refused CAE or
					// CAEA rolls back all the writes above. Testing mode is used under a debugger
					// or when the database name contains "_DESARROLLO".
					if (TieneCAE)
					{
						CAEHelper.CCon = this;
						CAEHelper.HayAviso -= new ICAE.HayAvisoEventHandler(HayErrorFiscal);
						CAEHelper.HayAviso += new ICAE.HayAvisoEventHandler(HayErrorFiscal);
						CAEHelper.HayError -= new ICAE.HayErrorEventHandler(HayErrorFiscal);
						CAEHelper.HayError += new ICAE.HayErrorEventHandler(HayErrorFiscal);
						if (System.Diagnostics.Debugger.IsAttached || EN.Base.Contains("_DESARROLLO"))
						{
							CAEHelper.Modo = ModosCAE.Testing;
							CAEHelper.ConDebug = true;
						}
						else
						{
							CAEHelper.Modo = ModosCAE.Produccion;
						}
						if (LlevaCAEA)
						{
							if (!CAEHelper.SolicitarCAEA())
							{
								throw new Exception("No se ha podido obtener el CAEA. Verifique con su proveedor.");
							}
						}
						else
						{
							if (!CAEHelper.SolicitarCAE(false))
							{
								throw new Exception("No se ha podido obtener el CAE.");
							}
						}
					}
					if (!NoAtomico)
					{
						EN.DB.FinTransaccion();
					}
					return Asi.NUMERO_;
				}
				catch (Exception Exc)
				{
					FuncionesComunes.WriteLog(Exc, "Error al grabar el comprobante " + Cab.COMPRO_ + " Nro " + NroComGraba);
					strErr = Exc.Message;
					if (HayEvento != null)
					{
						HayEvento("Mensaje", Exc.Message);
					}
					// A MALA_CREDITOS error propagates to the caller as it is, bypassing this
					// block's rollback, number return and cancel handling.
					if (Exc.Source == "MALA_CREDITOS")
					{
						throw Exc;
					}
					else
					{
						if(!NoAtomico) {
							EN.DB.RollbackTransaccion();
						}
						VuelveNumerador();
						var erLog = "Error Al grabar comp " + Exc.Message + '\n'+
									Cab.COMPRO_ + " " + Com.LABEL_ + " " + NroComMostrar + " " + Cab.TITULA_ + " " + Cab.OBSERV_ + " Turno:" + TurnoCaja.ToString() + " Caja:" + Caja.NOMBRE_ + " Monto:" + Cab.TOTAL_.ToString() + '\n' +
									Cab.OBSERV_;
						EN.GrabarLog(UseCase, erLog, Cab.ASIENT_);
						// A pending fiscal-header number is saved as cancelled under that number.
						if (CancelarCabeceraFiscal > 0)
						{
							Numero = CancelarCabeceraFiscal;
							GrabarCancelado();
						}
						return 0;
					}
				}
				finally
				{
					// The reset runs on every exit, so a later save never reuses a stale
					// fiscal-header number.
					CancelarCabeceraFiscal = 0;
				}
			}
			return 0;
		}


		/// <summary>
		/// Asks the livestock-settlement service whether this settlement can be adjusted to zero,
		/// collecting messages in tex. It returns false when the voucher code is unmapped, when the
		/// service reply starts with "_", or when the adjustment check fails.
		/// </summary>
		public bool ValidoAjusteACero(ref string tex)
        {
			try
			{
				CAEHelper.CCon = this;
				CAEHelper.HayAviso -= new ICAE.HayAvisoEventHandler(HayErrorFiscal);
				CAEHelper.HayAviso += new ICAE.HayAvisoEventHandler(HayErrorFiscal);
				CAEHelper.HayError -= new ICAE.HayErrorEventHandler(HayErrorFiscal);
				CAEHelper.HayError += new ICAE.HayErrorEventHandler(HayErrorFiscal);
				tex = "";
				// Here testing mode is selected by a debugger or by "DISTRIB" in the database
				// name.
				if (System.Diagnostics.Debugger.IsAttached || EN.Base.Contains("DISTRIB"))
				{
					CAEHelper.Modo = ModosCAE.Testing;
					CAEHelper.ConDebug = true;
					tex += "\r\nTEST!!\r\n";
				}
				else
				{
					CAEHelper.Modo = ModosCAE.Produccion;
				}
				CAEHelper.Servicio = ServiciosCAE.wslsp;
				var CodigoComp = CAEHelper.GetCodCompro(Codigo, Letra).ToString();
				if (String.IsNullOrEmpty(CodigoComp))
				{
					tex += "\r\nError no se ha encontrado ese comprobante: " + Codigo + " " + Letra + "." ;
					return false;
				}
				else
				{
					var corr = CAEHelper.WSLSP_ConsultaCompro(PtoVta, Numero, CodigoComp.NNInt16());
					// A reply starting with an underscore is treated as an error, and its text is
					// passed back in tex.
					if (corr.StartsWith("_"))
					{
						tex += "\r\n" + corr;
						return false;
					}
				}
				// Code "61" or the EsLiquidacionDePOLLO flag selects the Avicola variant of the
				// check.
				if (CodigoComp == "61" || EsLiquidacionDePOLLO)
				{
					if (CAEHelper.SePuedeAjustarLSPAvicola(ref tex))
                    {
						return true;
                    }
					return false;
				}
				else
				{
					if (CAEHelper.SePuedeAjustarLSP(ref tex))
					{
						return true;
					}
					return false;
				}
			}
			catch(Exception Exc)
            {
				tex += "\r\nError:" + Exc.Message + "\r\n";
				return false;
            }
        }

		/// <summary>
		/// Sends the credit adjustment to the service, then clears OCULTA on the entry, its details
		/// and its movements for Cab.ASIENT_. It returns an empty string on success and the error
		/// text otherwise.
		/// </summary>
		public String AjustarLiquidacionACero()
		{
			String strErr = "";
			try
			{
				EN.DB.InicioTransaccion();
				if (CAEHelper == null)
				{
					throw new Exception("CAE Helper is NULL");
				}
				var CodigoComp = CAEHelper.GetCodCompro(Codigo, Letra).ToString();
				if (String.IsNullOrEmpty(CodigoComp))
				{
					throw new Exception("No se encontro ese el comprobante" + Codigo + "." + Letra + ".");
				}
				if (CodigoComp == "61" || EsLiquidacionDePOLLO)
				{
					if (!CAEHelper.WSLSP_SendAjusteDeCreditoAvicola())
					{
						throw new Exception("No se ha podido obtener el CAE del ajuste");
					}
				}
				else
				{
					if (!CAEHelper.WSLSP_SendAjusteDeCredito())
					{
						throw new Exception("No se ha podido obtener el CAE del ajuste");
					}
				}
				// The database updates run only after the service accepted the adjustment; if an
				// update fails, the transaction is rolled back.
				string sQry = "UPDATE " + TABLAS.ASIENTOS + " SET OCULTA='False' WHERE NUMERO=$P_ASIENT_ ";
				EN.DB.AddParameter("P_ASIENT_", Cab.ASIENT_);
				if (!EN.DB.Execute(sQry))
				{
					throw new Exception("No se ha podido actualizar el asiento");
				}
				EN.DB.AddParameter("P_ASIENT_", Cab.ASIENT_);
                sQry = "UPDATE " + TABLAS.DETALLES + " SET OCULTA='False' WHERE ASIENT_=$P_ASIENT_ ";
                if (!EN.DB.Execute(sQry))
                {
                    throw new Exception("No se ha podido actualizar el detalle del asiento");
                }
                EN.DB.AddParameter("P_ASIENT_", Cab.ASIENT_);
                sQry = "UPDATE " + TABLAS.MOVCONTABLES + " SET OCULTA='False' WHERE ASIENT_=$P_ASIENT_ ";
                if (!EN.DB.Execute(sQry))
                {
                    throw new Exception("No se ha podido actualizar el comprobante");
                }

                var log = "Ajuste a cero: " + Cab.COMPRO_ + " " + Com.LABEL_ + " " + NroComMostrar + " " + Cab.TITULA_ + " " + Cab.OBSERV_ + " Monto:" + Cab.TOTAL_.ToString() + " CAI/CAE:" + Cab.NROCAI_;
				EN.GrabarLog(UseCase, log, Cab.ASIENT_);
				EN.DB.FinTransaccion();
				return strErr;
			}
			catch (Exception Exc)
			{
				EN.DB.RollbackTransaccion();
				FuncionesComunes.WriteLog(Exc, "Error al anular el comprobante " + Cab.COMPRO_ + " Nro " + NroComGraba);
				strErr = Exc.Message;
				if (HayEvento != null)
				{
					HayEvento("Mensaje", Exc.Message);
				}
				return strErr;
			}
		}

		/// <summary>
		/// Deletes each detail row together with the application that shares its ORIGEN/DESTIN
		/// pair. It then deletes each entry link together with the journal entry it points to, and
		/// finally the cancellation header. Any failure rolls back and returns false.
		/// </summary>
		public bool EliminarCancelatorio(int id)
		{
			var Cancel = new CANCELATORIOS(EN)
			{
				NUMINT_ = id
			};
			try
			{
				if(!Cancel.Validar())
				{
					throw new Exception("El cancelatorio es inválido");
				}
				EN.DB.InicioTransaccion();
				var DC = new DETCANCELATORIOS(EN);
				var DA = new DETAPLICACIONES(EN);
				var Dt = new DataTable();
				var sWhere = "NUMINT=" + Cancel.NUMINT_.NNString();
				DC.Consultar(Dt, sWhere);
				if (Dt != null)
				{
					if (Dt.Rows.Count > 0)
                    {
						foreach (DataRow Fila in Dt.Rows)
						{
							DC.SetProperty(Fila);
							if (!DC.Validar())
							{
								throw new Exception("El detalle es inválido");
							}
							if (!DC.Eliminar())
							{
								throw new Exception("Error al eliminar el detalle del comprobante");
							}
							// Applications are found by the origin and destination pair, the same
							// pair GrabarCancelatorio writes to both tables.
							String TabDetApl = "ORIGEN=" + DC.ORIGEN_.NNString() + " AND DESTIN=" + DC.DESTIN_.NNString();
							if (!DA.Eliminar(TabDetApl))
							{
								throw new Exception("Error al eliminar la aplicación");
							}
						}
					}
				}
				var AC = new ASIXCANCELATORIOS(EN);
				var Dt2 = new DataTable();
				var WhereCan = "NUMINT=" + Cancel.NUMINT_.NNString();
				AC.Consultar(Dt2, WhereCan);
				if (Dt2 != null)
				{
					if (Dt2.Rows.Count > 0)
					{
						foreach (DataRow Fila in Dt2.Rows)
						{
							AC.SetProperty(Fila);
							if (!AC.Validar())
							{
								throw new Exception("El detalle es inválido");
							}
							if (!AC.Eliminar())
							{
								throw new Exception("Error al eliminar el detalle del comprobante");
							}
							var Asi = new BE_Contabilidad.BEContabilidad(EN);
							Asi.CurrentEntry.NUMERO_ = Fila["ASIENT_"].NNInt32();
							if (!Asi.CurrentEntry.Validar())
							{
								throw new Exception("El comprobante es inválido");
							}
							if (!Asi.EliminarAsiento())
							{
								throw new Exception("Error al eliminar el asiento");
							}
						}
					}
				}
				
				if (!Cancel.Eliminar())
				{
					throw new Exception("Error al eliminar el comprobante");
				}
				EN.DB.FinTransaccion();
				return true;
			}
			catch(Exception)
			{
				EN.DB.RollbackTransaccion();
				return false;
			}
		}

		/// <summary>
		/// Creates a cancellation document that offsets credit rows (MONTO&gt;0) against debit rows
		/// (MONTO&lt;0) from DtApli. It returns the new internal number, or 0 with strErr filled.
		/// </summary>
		public int GrabarCancelatorio(ref String strErr)
		{
			strErr = String.Empty;
			if (EN.Worker != null && EN.Worker.CancellationPending)
			{
				throw new Exception(FuncionesComunes.gsPROCESO_CANCELADO);
			}
			if (EN.Worker != null)
			{
				EN.Worker.ReportProgress(0, "Validando comprobante " + Com.CODIGO_ + "...");
			}
			AuxCom = new BEComprobantes(EN);
			var Cancelatorio = new CANCELATORIOS(EN);
			try
			{
				EN.DB.InicioTransaccion();
				Cancelatorio.NUMINT_ = EN.DB.Proximo(TABLAS.CANCELATORIOS, "NUMINT");
				Cancelatorio.COMPRO_ = (EsCobros ? FuncionesComunes.ETipoComprobante.FORMACANCOBRO : FuncionesComunes.ETipoComprobante.FORMACANCPAGO).ToString();
				AuxCom.Codigo = Cancelatorio.COMPRO_ ;
				AuxCom.Letra = "";
				AuxCom.PtoVta = PtoVta;
				// The visible number comes from a separate numerator for the cancellation type
				// with no letter, formatted as a four-digit point of sale, a dash and eight
				// digits.
				AuxCom.GetProximoNro(1,0,false);
				Cancelatorio.NROCOM_ = AuxCom.PtoVta.ToString("0000") + "-" + AuxCom.Numero.ToString("00000000") + AuxCom.Letra;
				Cancelatorio.CTACTE_ = Cta.NUMINT_;
                Cancelatorio.TOTAL_ = 0;
				Cancelatorio.FECHA_ = Cab.FECHA_;
				Cancelatorio.CUIT_ = Cta.CUIT_;
				Cancelatorio.NUMTIT_ = Tit.NUMINT_;
				Cancelatorio.OBSERV_ = Cab.OBSERV_;
				Cancelatorio.TITULA_ = Tit.NOMBRE_;
                Cancelatorio.UNINEG_ = Cab.UNINEG_;
				if (!Cancelatorio.Agregar(true, ref strErr))
				{
					throw new Exception("Error al grabar el comprobante" + strErr);
				}
				GenerarRecargoYDescuento();
				var DetApl = new DETAPLICACIONES(EN);
				var DetCan = new DETCANCELATORIOS(EN)
				{
					NUMINT_ = Cancelatorio.NUMINT_
				};
				// Both sets are ordered by due date, then by internal number, so the oldest debits
				// are settled first.
				var drFacts = DtApli().Select("MONTO<0", "FECVTO,NUMINT");
				var drNCreds = DtApli().Select("MONTO>0", "FECVTO,NUMINT");
				decimal ImporteSel = 0, ImporteFila = 0;
				// Greedy matching: a credit with IMPREV 100 against debits of 60 and 70 applies
				// 60, then 40, leaving the second debit at 30. IMPREV is updated on the rows
				// themselves, so later credits see only the remaining debit balances.
				foreach (DataRow Fila in drNCreds)
				{
					DetApl.ORIGEN_ = Fila["NUMINT"].NNInt32();
					foreach (DataRow FilaFacts in drFacts)
					{
						ImporteSel = Fila["IMPREV"].NNDecimal();
						ImporteFila = FilaFacts["IMPREV"].NNDecimal();
						// Debits already settled down to 0 are skipped.
						if (ImporteFila > 0)
						{
							DetApl.DESTIN_ = FilaFacts["NUMINT"].NNInt32();
							if (ImporteSel >= ImporteFila)
							{
								Fila["IMPREV"] = Fila["IMPREV"].NNDecimal() - ImporteFila;
								FilaFacts["IMPREV"] = 0;
								DetApl.MONTO_ = ImporteFila;
							}
							else
							{
								FilaFacts["IMPREV"] = FilaFacts["IMPREV"].NNDecimal() - ImporteSel;
								Fila["IMPREV"] = 0;
								DetApl.MONTO_ = ImporteSel;
							}
							if (!DetApl.Agregar(true, ref strErr))
							{
								throw new Exception("Error al grabar la aplicación:" + strErr);
							}
							// Each application is mirrored as a cancellation detail, which is how
							// EliminarCancelatorio later finds it.
							DetCan.ORIGEN_ = DetApl.ORIGEN_;
							DetCan.DESTIN_ = DetApl.DESTIN_;
							if (!DetCan.Agregar(true, ref strErr))
							{
								throw new Exception("Error al grabar el detalle del comprobante:" + strErr);
							}
							// Stops scanning debits once this credit is fully used.
							if (Fila["IMPREV"].NNDecimal() == 0)
							{
								break;
							}
						}
					}
				}
				var log = Cancelatorio.COMPRO_ + " " + AuxCom.Com.LABEL_ + " " + AuxCom.NroComMostrar + " " + Tit.NOMBRE_ + " " + Cancelatorio.OBSERV_ + " Turno:" + TurnoCaja.ToString() + " Caja:" + Caja.NOMBRE_ + '\n';
				EN.GrabarLog(UseCase, log, Cab.ASIENT_);
				EN.DB.FinTransaccion();
				return Cancelatorio.NUMINT_;
			}
			catch (Exception Exc)
			{
				EN.DB.RollbackTransaccion();
				FuncionesComunes.WriteLog(Exc, "Error al grabar el comprobante " + AuxCom.Com.CODIGO_ + " Nro " + AuxCom.NroComMostrar);
				strErr = Exc.Message;
				if (HayEvento != null)
				{
					HayEvento("Mensaje", Exc.Message);
				}
				var erLog = "Error Al grabar comp " + Exc.Message + '\n' +
							AuxCom.Com.CODIGO_ + " " + AuxCom.Com.LABEL_ + " " + AuxCom.NroComMostrar + " " + Tit.NOMBRE_ + " " + Cancelatorio.OBSERV_ + " Turno:" + TurnoCaja.ToString() + " Caja:" + Caja.NOMBRE_ + '\n';
				EN.GrabarLog(UseCase, erLog, Cab.ASIENT_);
				return 0;
			}
		}
	}
}
