/*
 * Reports vouchers issued under a CAEA to the WSFEv1 web service and reads CAEA status and CAEA
 * vouchers from the database. WSFE_FECAEARegInformativo keeps only pending vouchers, groups them
 * by point of sale and voucher type, and splits each group into batches of at most MaxRegCAEA. For
 * each voucher it loads the accounting move, entry, voucher, account, IVA letter, identifier,
 * currency and IVA regime records, then builds one detail request. Each batch is sent on its own,
 * and its result is saved per detail or, failing that, for the whole batch. The record objects are
 * created once and reused, so every Validar call overwrites the previous voucher's data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Comunes;
using Comunes.Models.Contables;
using WSFEv1;
using BE_Queries;
using SylaVel;

namespace BE_Comprobantes
{
	public partial class Cae : ICAE
	{
		/// <summary>
		/// Returns true whenever it finishes; service errors reach callers only through HayError
		/// and the saved results. A voucher whose IVA letter is not found throws, which stops every
		/// batch not yet sent.
		/// </summary>
		public bool WSFE_FECAEARegInformativo(List<ComprobanteCAEA> Comprobantes)
		{
			MOVCONTABLES movconta = new MOVCONTABLES(EN);
			ASIENTOS asient = new ASIENTOS(EN);
			COMPROBANTES comprob = new COMPROBANTES(EN);
			CUENTAS cuent = new CUENTAS(EN);
			TBL_COMPRO_IVA compiva = new TBL_COMPRO_IVA(EN);
			IDENTIFICADORES idenrit = new IDENTIFICADORES(EN);
			MONEDAS monedas = new MONEDAS(EN);
			REGIVA regiva = new REGIVA(EN);
			WSFE_FECompTotXRequestAsync();

			// A value of zero or less falls back to 100, which also keeps the index / MaxRegCAEA
			// division below from dividing by zero.
			if (MaxRegCAEA <= 0)
			{
				MaxRegCAEA = 100;
			}

			AsignarLotesInformativo(Comprobantes);

			foreach (var cabeceraSalida in Comprobantes
				.Where(c => EsPendienteInformativo(c))
				.GroupBy(c => new { c.ptovta, c.tipcom }))
			{
				// Example: a group of 250 vouchers with MaxRegCAEA 100 gets indices 0-99, 100-199
				// and 200-249, giving three batches of 100, 100 and 50.
				List<List<ComprobanteCAEA>> loteCAEA = cabeceraSalida
					.Select((compro, index) => new { compro, index })
					.GroupBy(x => x.index / MaxRegCAEA)
					.Select(grp => grp.Select(x => x.compro).ToList())
					.ToList();

				foreach (List<ComprobanteCAEA> loteCAEAElement in loteCAEA)
				{
					FECAEACabRequest cabecera = new FECAEACabRequest()
					{
						CantReg = loteCAEAElement.Count
					};

					cabecera.CbteTipo = (int)cabeceraSalida.Key.tipcom;
					cabecera.PtoVta = (int)cabeceraSalida.Key.ptovta;

					List<FECAEADetRequest> detalleSalida = new List<FECAEADetRequest>();

					foreach (var detalle in loteCAEAElement)
					{
						movconta.ASIENT_ = detalle.asient;

						// A voucher whose move fails Validar is skipped without any message, and
						// CantReg is recounted after the loop.
						if (movconta.Validar())
						{
							asient.NUMERO_ = movconta.ASIENT_;
							asient.Validar();
							comprob.CODIGO_ = movconta.COMPRO_;
							comprob.Validar();
							cuent.NUMINT_ = movconta.NUMTIT_;
							cuent.Validar();
							compiva.CODCOM_ = comprob.CODIGO_;
							// The IVA letter is the last character of the voucher number.
							compiva.LETRA_ = movconta.NROCOM_.Right(1);

							if (!compiva.Validar())
							{
								throw new Exception(Txt.N_ELCOMPROBANTE + comprob.CODIGO_ + Txt.N_NOSEENCUENTRALALETRA + movconta.NROCOM_.Right(1));
							}

							// Each detail carries one voucher, so the range start and end come
							// from the same eight characters of NROCOM_.
							FECAEADetRequest reg = new FECAEADetRequest()
							{
								CbteDesde = Convert.ToInt64(movconta.NROCOM_.Mid(5, 8)),
								CbteHasta = Convert.ToInt64(movconta.NROCOM_.Mid(5, 8)),
								CbteFch = movconta.FECHA_.ToString(Txt.COD_FORMATFECHA8N)
							};

							reg.Concepto = (int)new Sistema(EN).GetPrimerTipoProducto(movconta.ASIENT_);

							reg.CAEA = movconta.NROCAE_;
							reg.CbteFchHsGen = movconta.FECHA_.ToString(Txt.COD_FORMATFECHA8N) + asient.HORA_.ToString(Txt.COD_FORMATHORACAE);

							// A concept of 0 becomes 1. Any concept above 1 also gets the due date
							// and a service period from FECHA_ to FECVEN_.
							if (reg.Concepto == 0)
							{
								reg.Concepto = 1;
							}

							idenrit.NUMERO_ = cuent.IDENTI_;
							idenrit.Validar();

							reg.DocTipo = (int)idenrit.CODIVA_;
							// Dashes are removed from the CUIT, and the checked cast throws
							// OverflowException if the parsed value does not fit in a long.
							reg.DocNro = checked((long)FuncionesComunes.Val(cuent.CUIT_.Replace(Txt.N_GUION, Txt.N_NULO)));

							if (reg.Concepto > 1)
							{
								reg.FchVtoPago = movconta.FECVEN_.ToString(Txt.COD_FORMATFECHA8N);
								reg.FchServDesde = movconta.FECHA_.ToString(Txt.COD_FORMATFECHA8N);
								reg.FchServHasta = movconta.FECVEN_.ToString(Txt.COD_FORMATFECHA8N);
							}

							DataTable CAEDBantesA;

							// The listed types in the first case get an associated period covering
							// only the voucher date. Types 201, 206 and 211 get the payment due
							// date. The last group lists the entries applied to this one as
							// associated vouchers, using the company's own CUIT.
							switch (cabecera.CbteTipo)
							{
								case 2:
								case 3:
								case 7:
								case 8:
								case 12:
								case 13:
								case 52:
								case 53:
									reg.PeriodoAsoc = new Periodo()
									{
										FchDesde = movconta.FECHA_.ToString(Txt.COD_FORMATFECHA8N),
										FchHasta = movconta.FECHA_.ToString(Txt.COD_FORMATFECHA8N)
									};

									break;
								case 201:
								case 206:
								case 211:
									reg.FchVtoPago = movconta.FECVEN_.ToString(Txt.COD_FORMATFECHA8N);
									break;
								case 202:
								case 203:
								case 207:
								case 208:
								case 212:
								case 213:
									CAEDBantesA = this.CCon.ObtenerContablesAplicadosAfip(movconta.ASIENT_);

									if (CAEDBantesA != null)
									{
										List<CbteAsoc> lcar = new List<CbteAsoc>();

										foreach (DataRow carr in CAEDBantesA.Rows)
										{
											lcar.Add(new CbteAsoc()
											{
												Tipo = FuncionesComunes.NNInt32(carr[Txt.COLNAME_COMPRO_COD]),
												PtoVta = FuncionesComunes.NNInt32(carr["PTOVTA"]),
												Nro = FuncionesComunes.NNInt32(carr["NROCOM"]),
												Cuit = EN.Empresa.CUIT_.Replace(Txt.N_GUION, Txt.N_NULO).Trim(),
												CbteFch = FuncionesComunes.NNDate(carr["FECCOM"]).ToString(Txt.COD_FORMATFECHA8N)
											});
										}

										if (lcar.Count > 0)
										{
											reg.CbtesAsoc = lcar.ToArray();
										}
									}

									break;
							}

							// An optional row applies when the type lies within its from/to range,
							// both ends included; for example, a row from 201 to 213 applies to
							// type 206.
							DataTable ddopcional = this.EN.PH.GetParms(Txt.EXTSTRMK_OPCIONALESR62);

							if (ddopcional != null)
							{
								if (ddopcional.Rows.Count > 0)
								{
									List<Opcional> lopcional = new List<Opcional>();

									foreach (DataRow dfilopt in ddopcional.Rows)
									{
										if (cabecera.CbteTipo >= FuncionesComunes.NNInt32(dfilopt[FuncionesBasicasExtendidas.COL_TIPOCOMPRODESDE]))
										{
											if (cabecera.CbteTipo <= FuncionesComunes.NNInt32(dfilopt[FuncionesBasicasExtendidas.COL_TIPOCOMPROHASTA]))
											{
												lopcional.Add(new Opcional()
												{
													Id = FuncionesComunes.NNString(dfilopt[FuncionesBasicasExtendidas.COL_IDOPCIONAL]),
													Valor = FuncionesComunes.NNString(dfilopt[FuncionesBasicasExtendidas.COL_VALOROPCIONAL])
												});
											}
										}
									}

									if (lopcional.Count > 0)
									{
										reg.Opcionales = lopcional.ToArray();
									}
								}
							}

							monedas.NUMERO_ = movconta.MONEDA_;
							monedas.Validar();

							reg.MonId = monedas.CODIVA_;

							// Pesos use a rate of 1. Any other currency uses the move's TASA_ and
							// sends CanMisMonExt, so every amount below is divided by that rate.
							if (monedas.CODIVA_ == Txt.C_PES)
							{
								reg.MonCotiz = 1;
							}
							else
							{
								reg.MonCotiz = (double)movconta.TASA_;
								reg.CanMisMonExt = Txt.N_CHARN;
							}

							regiva.NUMERO_ = cuent.REGIVA_;
							regiva.Validar();

							reg.CondicionIVAReceptorId = (int)regiva.CODIVA_;

							// Each rate's IVA is rounded before the sum. With IVA1 and IVA2 both
							// 100 and a rate of 3, this gives 33.33 + 33.33 = 66.66, where
							// rounding 200 / 3 would give 66.67.
							reg.ImpIVA = Math.Round(Math.Round((double)movconta.IVA1_ / reg.MonCotiz, 2) + Math.Round((double)movconta.IVA2_ / reg.MonCotiz, 2), 2);

							// For letter COS_P, all net and non-taxed amounts go into ImpNeto and
							// ImpTotConc is 0. Otherwise the non-taxed part is reported apart.
							if (movconta.NROCOM_.Right(1) == Txt.COS_P)
							{
								reg.ImpNeto = Math.Round((double)(movconta.NETO1_ + movconta.NETO2_ + movconta.NOGRAB_) / reg.MonCotiz, 2);
								reg.ImpTotConc = 0;
							}
							else
							{
								reg.ImpNeto = Math.Round(Math.Round((double)movconta.NETO1_ / reg.MonCotiz, 2) + Math.Round((double)movconta.NETO2_ / reg.MonCotiz, 2), 2);
								reg.ImpTotConc = Math.Round((double)movconta.NOGRAB_ / reg.MonCotiz, 2);
							}

							reg.ImpTrib = Math.Round((double)(movconta.RETDGR_ + movconta.RETGAN_ + movconta.RETIVA_) / reg.MonCotiz, 2);
							reg.ImpTotal = Math.Round((double)movconta.TOTAL_ / reg.MonCotiz, 2);

							// Under a foreign rate, separate rounding can leave the total out of
							// line with its parts. If the gap exceeds 0.01, the total becomes the
							// sum of the parts; for example, parts of 100.02 against a total of
							// 100.00 set the total to 100.02.
							if (movconta.TASA_ != decimal.One)
							{
								if (Math.Round(Math.Abs(reg.ImpTotal - (reg.ImpIVA + reg.ImpNeto + reg.ImpTrib + reg.ImpTotConc)), 2) > 0.01)
								{
									reg.ImpTotal = Math.Round(reg.ImpIVA + reg.ImpNeto + reg.ImpTrib + reg.ImpTotConc, 2);
								}
							}

							reg.Iva = null;

							// The IVA array stays null when there is no IVA. Otherwise there is
							// one entry for each non-zero rate, and its code comes from
							// CodigoAfipIva.
							if ((movconta.IVA1_ + movconta.IVA2_) != decimal.Zero)
							{
								List<AlicIva> iva = new List<AlicIva>();

								if (movconta.IVA1_ != decimal.Zero)
								{
									AlicIva iva1 = new AlicIva()
									{
										Id = (int)CodigoAfipIva(movconta.ALICU1_),
										Importe = Math.Round((double)movconta.IVA1_ / reg.MonCotiz, 2),
										BaseImp = Math.Round((double)movconta.NETO1_ / reg.MonCotiz, 2)
									};

									iva.Add(iva1);

									if (this.ConDebug)
									{
										FuncionesComunes.WriteServiceLog(ArchLog,
											string.Format(Txt.N_EINDEXDOR62DE, movconta.ALICU1_, iva1.Id) +
											string.Format(Txt.N_EIMPDAFDOR62DE, iva1.Importe, iva1.BaseImp));
									}
								}

								if (movconta.IVA2_ != decimal.Zero)
								{
									AlicIva iva2 = new AlicIva()
									{
										Id = (int)CodigoAfipIva(movconta.ALICU2_),
										Importe = Math.Round((double)movconta.IVA2_ / reg.MonCotiz, 2),
										BaseImp = Math.Round((double)movconta.NETO2_ / reg.MonCotiz, 2)
									};

									iva.Add(iva2);

									if (this.ConDebug)
									{
										FuncionesComunes.WriteServiceLog(ArchLog,
											string.Format(Txt.N_EINDEXDOR62DE, movconta.ALICU2_, iva2.Id) +
											string.Format(Txt.N_EIMPDAFDOR62DE, iva2.Importe, iva2.BaseImp));
									}
								}

								reg.Iva = iva.ToArray();
							}

							// Gross income, income tax and IVA withholdings use tribute ids 2, 3
							// and 1. They get a description only for types above 200, and the
							// array is null when none apply.
							List<Tributo> trib = new List<Tributo>();

							if (movconta.RETDGR_ != decimal.Zero)
							{
								Tributo iibb = new Tributo()
								{
									Id = 2,
									BaseImp = Math.Round((double)movconta.DEDNET_ / reg.MonCotiz, 2),
									Importe = Math.Round((double)movconta.RETDGR_ / reg.MonCotiz, 2),
									Alic = (double)movconta.DEDALI_
								};

								if (cabecera.CbteTipo > 200)
								{
									iibb.Desc = Txt.JURIDI_INGRE;
								}

								trib.Add(iibb);
							}

							if (movconta.RETGAN_ != decimal.Zero)
							{
								Tributo gcias = new Tributo()
								{
									Id = 3,
									BaseImp = Math.Round((double)movconta.DEDNE2_ / reg.MonCotiz, 2),
									Importe = Math.Round((double)movconta.RETGAN_ / reg.MonCotiz, 2),
									Alic = (double)movconta.DEDAL2_
								};

								if (cabecera.CbteTipo > 200)
								{
									gcias.Desc = Txt.JURIDI_GANAN;
								}
								trib.Add(gcias);
							}

							if (movconta.RETIVA_ != decimal.Zero)
							{
								Tributo iva = new Tributo()
								{
									Id = 1,
									BaseImp = Math.Round((double)movconta.DEDNOG_ / reg.MonCotiz, 2),
									Importe = Math.Round((double)movconta.RETIVA_ / reg.MonCotiz, 2),
									Alic = (double)movconta.DEDPER_
								};

								if (cabecera.CbteTipo > 200)
								{
									iva.Desc = Txt.JURIDI_IVA;
								}

								trib.Add(iva);
							}

							reg.Tributos = trib.Any() ? trib.ToArray() : null;

							detalleSalida.Add(reg);
						}
					}

					// CantReg is recounted here so that vouchers skipped by a failed Validar are
					// not counted.
					cabecera.CantReg = detalleSalida.Count;

					FECAEARequest encabezado = new FECAEARequest()
					{
						FeCabReq = cabecera,
						FeDetReq = detalleSalida.ToArray()
					};

					// The callback is set on the process-wide ServicePointManager, so it affects
					// every HTTPS call in the process.
					System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidarCertificado;
					
					WSFEv1.ServiceSoapClient wsfev1 = new WSFEv1.ServiceSoapClient(ServiceSoapClient.EndpointConfiguration.ServiceSoap, this.UrlService);
					FEAuthRequest auth = new FEAuthRequest()
					{
						Cuit = CUIT,
						Token = StrTokenAut,
						Sign = StrSignAut
					};

					// The asynchronous call is blocked on, so each batch is sent and answered
					// before the next one is built.
					FECAEAResponse response = wsfev1.FECAEARegInformativoAsync(auth, encabezado).GetAwaiter().GetResult().Body.FECAEARegInformativoResult;

					// Errors and events both go to HayError with their code; nothing is raised
					// when no handler is attached.
					if (response.Errors != null)
					{
						foreach (Err err in response.Errors)
						{
							this.HayError?.Invoke(err.Code.ToString(), string.Format(Txt.N_ECODE62DE, err.Code, err.Msg));
						}
					}

					if (response.Events != null)
					{
						foreach (Evt evt in response.Events)
						{
							this.HayError?.Invoke(evt.Code.ToString(), string.Format(Txt.N_ECODE62DE, evt.Code, evt.Msg));
						}
					}

					// If the response has per-detail results, each is matched to the batch and
					// saved. Otherwise every voucher in the batch is saved as pending, with the
					// error and event text. Without that text, the reason is the approved value or
					// a generic message.
					if (response.FeDetResp != null && response.FeDetResp.Length > 0)
					{
						foreach (FECAEADetResponse fild in response.FeDetResp)
						{
							GrabarResultadoDetalleCAEA(loteCAEAElement, fild, movconta);
						}
					}
					else
					{
						string motivoPendiente =TextoErroresCabeceraCAEA(response.Errors, response.Events);

						if (string.IsNullOrWhiteSpace(motivoPendiente))
						{
							motivoPendiente = response.FeCabResp?.Resultado == Txt.C_APROB
								? Txt.C_APROB
								: Txt.N_EOBSOLMEDORNPOSIBLE;
						}

						foreach (ComprobanteCAEA compro in loteCAEAElement)
						{
							GrabarPendienteObsolmedornCAEA(compro, motivoPendiente);
						}
					}

					if (response.FeCabResp != null && response.FeCabResp.Resultado == Txt.C_APROB)
					{
						// The logged count is the number of batches in the group, not the number
						// of vouchers.
						FuncionesComunes.WriteServiceLog(ArchLog, string.Format(Txt.N_ENUMERO62DE, cabeceraSalida.Key.ptovta, cabeceraSalida.Key.tipcom, loteCAEA.Count()));
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Builds a paged query from the filters and maps its rows to EstadoCAEA. Any failure is
		/// rethrown with a fixed message, and the cause is kept as the inner exception.
		/// </summary>
		public async Task<IEnumerable<EstadoCAEA>> ObtenerCAEAs(Dictionary<string, object> filtros, int nroPagina = 0, int nRegistros = 100)
		{
			try
			{
				SQLResult query = EN.Queries.Contables.QObtenerCAEAs(filtros, nroPagina, nRegistros);

				return await ((System.Data.IDbConnection)this.EN.DB.connection).QueryAsync<EstadoCAEA>(query.Query, param: query.Parametros);
			}
			catch (Exception ex)
			{
				throw new Exception(Txt.N_ENOSEPUDLABA, ex);
			}
		}

		/// <summary>
		/// Loads a page of CAEA vouchers and assigns batches to them the same way the sender does
		/// before filtering them. Failures are wrapped like in ObtenerCAEAs.
		/// </summary>
		public async Task<IEnumerable<ComprobanteCAEA>> ObtenerComprobantesCAEAs(Dictionary<string, object> filtros, int nroPagina = 0, int nRegistros = 100)
		{
			try
			{
				SQLResult query = EN.Queries.Contables.QObtenerComprobantesConCAEA(filtros, nroPagina, nRegistros);
				List<ComprobanteCAEA> comprobantes = (await ((System.Data.IDbConnection)this.EN.DB.connection).QueryAsync<ComprobanteCAEA>(query.Query, param: query.Parametros)).ToList();
				AsignarLotesInformativo(comprobantes);

				return comprobantes;
			}
			catch (Exception ex)
			{
				throw new Exception(Txt.N_ECDOERRRPERAC, ex);
			}
		}
	}
}
