/*
 * Writes the accounting-entry lines for the current voucher from its auto-entry configuration,
 * together with the stock, serial, coupon, cheque, bank and withholding records tied to each line.
 * GenerarDetalleAutoAsiento reads the configuration rows returned by AutoAsiento and switches on
 * each row's imputation kind. Each kind posts zero or more DETASIENTOS lines through one shared
 * instance whose REGLON_ counter rises by one before every save, and most linked records copy that
 * asiento number and line. Debit and credit running totals are kept throughout. At the end, a
 * difference of up to 0.09 is moved onto the last saved line, and the totals must then match to
 * two decimals. The shared field difRedo is added to the first line that reaches a difRedo step
 * and then reset to zero, while failed saves and pending cancellation abort by throwing.
 */
using System;
using Dapper;
using System.Data;
using MySql.Data.MySqlClient;
using BE_Stock;
using BE_Ws_Afip.Afip;
using SylaVel;
using System.Linq;
using UtilData;
using SqlKata;
using BE_Tesoreria;
using Comunes;
using static Comunes.FuncionesComunes;
using static System.Math;
using MySqlX.XDevAPI.Relational;
using BE_Contabilidad;
using System.Data.SqlClient;
using System.ServiceModel;

namespace BE_Comprobantes
{
	public partial class BEComproCon : BEComprobantes
	{		
		/// <summary>
		/// Loops over the auto-entry configuration rows in the order AutoAsiento returns them, so
		/// line numbers follow that order. Line amounts come from Cab, Com and the detail tables
		/// (DtDet, DtEfe, DtCup and so on). The method throws on the first failed save, on
		/// cancellation, when the configuration is empty, and when debit and credit still differ
		/// after the final adjustment.
		/// </summary>
		private void GenerarDetalleAutoAsiento()
		{
			// Running debit and credit sums of every saved line. Each line adds its amount after
			// its sign has been normalised, and the two sums are compared at the end.
			decimal vDebe = 0;
			decimal vHaber = 0;

			// A single stock-detail object is reused for every article row. SetProperty reloads it
			// from each row, and later assignments override only the fields they name.
			DETMOVCONTABLES det = new DETMOVCONTABLES(EN);
			// Created only the first time a row refers to a non-accounting line, then reused for
			// every later row.
			DETCONXNOCONXART detConNoc = null;
			// Shared by every case, so CUENTA_, TIPO_, CENCOS_ and OBSERV_ keep their previous
			// values until a case overwrites them. After the loop it still holds the last saved
			// line, which the final balancing adjusts.
			DETASIENTOS detAsi = new DETASIENTOS(EN);
			NEGO_CONTABLES detNego = new NEGO_CONTABLES(EN);

			// The counter starts at 0, and every line adds 1 before saving, so the first line gets
			// number 1 and later numbers run in save order.
			detAsi.REGLON_ = 0;
			detAsi.NUMERO_ = Asi.NUMERO_;
			// Loads the configuration rows for this voucher. An empty result skips every posting
			// and throws at the end.
			DataTable vTablaAuto = this.AutoAsiento(0, EN.dl.CVACIO());
			string vError = EN.dl.CVACIO();
			
			if (vTablaAuto.Rows.Count > 0)
			{
				foreach (DataRow vFilaAuto in vTablaAuto.Rows)
				{
					// Checked once per configuration row and again inside the longer inner loops,
					// so a cancelled background run stops between lines instead of at the end.
					if (EN.Worker != null && EN.Worker.CancellationPending)
					{
						throw new Exception(EN.dl.CANULARSEEJECUCION());
					}

					// The imputation column decides which case handles the row. A value that
					// matches no case writes nothing for that row.
					var vImputa = (FuncionesComunes.EImputaciones)FuncionesComunes.NNInt32(vFilaAuto[EN.dl.CIMP_AUTOASIENTOS()]);

					switch (vImputa)
					{
						#region ARTICULOS
						case FuncionesComunes.EImputaciones.ARTICULOS:
						case FuncionesComunes.EImputaciones.PrecioFinal:
							// Article lines are written only for purchases, sales, or vouchers
							// that accept discounts with IVA. Otherwise this case writes nothing.
							if (EsCompras || EsVentas || AceptaDtosConIVA)
							{
								//Si no toma la cuenta del articulo, disc. IVA y es de tipo 0,1,2 toma las que estan en la config de auto asiento
								if (!Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])) || FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CIMP_AUTOASIENTOS()]) == 99)
								{
									// When DETALL_ is 3 the code skips per-article lines and falls
									// through to the single summary line. When the detail table
									// fails ValidarDataTable, the break below still runs, so no
									// line is written at all.
									if (Com.DETALL_ != 3)
									{
										if (FuncionesComunes.ValidarDataTable(this.DtDet()))
										{
											// True when IVA is not shown separately and the
											// voucher does not show final prices. In that case
											// each stored unit price has its IVA removed further
											// down.
											bool conIva = !DiscrIVA() && !MuestraPrecioFinal;
											// Header discount percentage, applied to every article
											// line on top of the row's own per-unit discount.
											decimal pDesc = Cab.PORDES_;
											// Remembers the last point of sale whose state was
											// updated in this call, so consecutive rows with the
											// same point of sale run the update only once.
											int pto_Vta = 0;
											foreach (DataRow vFila in this.DtDet().Rows)
											{
												if (EN.Worker != null && EN.Worker.CancellationPending)
												{
													throw new Exception(EN.dl.CANULARSEEJECUCION());
												}

												// Per-unit discount of the row. It is subtracted
												// from the unit total before multiplying by the
												// quantity, and it drives the extra discount line
												// further down.
												decimal vDescu = FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_DESC()]);

												detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
												// When the imputation value is 99, the configured
												// account replaces the article row's own account.
												detAsi.CUENTA_ = (FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CIMP_AUTOASIENTOS()]) == 99 ? FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]) : FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()])).ToString();
												detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);

												// Line amount = (unit total − unit discount) ×
												// quantity × (1 − header % / 100) × rate, rounded to
												// 4 places. For example, a unit total of 100, a
												// discount of 10, a quantity of 2, a header discount
												// of 5% and a rate of 1 give 90 × 2 × 0.95 = 171.
												detAsi.MONTO_ = Round(((FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_TOTREG()]) - vDescu) * FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_CANTID()]) * (1 - pDesc / 100) * Cab.TASA_), 4);

												// The pending rounding difference is added to the
												// first article line only, before the sign check,
												// and is then cleared so no other line adds it
												// again.
												if (difRedo != 0)
												{
													detAsi.MONTO_ += difRedo;
													difRedo = 0;
												}

												detAsi.OBSERV_ = Asi.CONCEP_ + EN.dl.CSTRSEPARADOR() + FuncionesComunes.NNString(vFila[EN.dl.CXCODART()]) + EN.dl.CSTRSEPARADOR() + FuncionesComunes.NNString(vFila[EN.dl.CXDESCRIP()]);
												// Cost centre priority: the general cost centre,
												// then the article row's centre, then the
												// configuration row's centre when the first two give
												// 0.
												detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFila[EN.dl.CXCENCOS()]) : CentroDeCostoGral);

												if (detAsi.CENCOS_ == 0)
												{
													detAsi.CENCOS_ = FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]);
												}

												detAsi.TASA_ = Cab.TASA_;

												// A negative amount is stored as its absolute value
												// on the opposite side. For example, −50 on the
												// debit side becomes 50 on the credit side, which
												// keeps MONTO_ non-negative in every saved line.
												if (detAsi.MONTO_ < 0)
												{
													detAsi.MONTO_ = Abs(detAsi.MONTO_);
													detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
												}

												// Adds the amount to the side the line ended on
												// after the possible swap, so the totals match what
												// was saved.
												if (detAsi.TIPO_ == EN.dl.CDEBE())
												{
													vDebe += detAsi.MONTO_;
												}
												else
												{
													vHaber += detAsi.MONTO_;
												}

												// This overload passes an error string by reference,
												// and its text is appended to the thrown message.
												if (!detAsi.Agregar(false, ref vError))
												{
													throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLEDEASIENTOS() + vError);
												}

												// Reloads the stock-detail object from the current
												// article row before the price and link fields are
												// adjusted.
												det.SetProperty(vFila);

												//Divido el precio de venta por el iva si no estoy discriminando o si estoy liquidando IVA
												if (conIva)
												{
													// For example, a unit price of 121 with IVA at 21
													// becomes 121 / 1.21 = 100.
													det.PREUNI_ = Round(det.PREUNI_ / (1 + (det.IVA_ / 100)), 6);
												}

												//Si es muestra gratis
												// y es ajuste de no compras tengo que guardar el valor del descuento en VALADI_ para generar el mov contable de la mercadería
												if (FuncionesComunes.NNInt16(vFila[EN.dl.CLF_TRANSE()]) == 1)
												{
													// The discount is stored converted by the header
													// rate. Rows with a different flag value store 0, so
													// an earlier row's value does not carry over.
													det.VALADI_ = vDescu * Cab.TASA_;
												}
												else
												{
													det.VALADI_ = 0;
												}

												// The discount is taken from the unit price after
												// IVA removal and before the rate conversion. For
												// example, with a price of 100 after IVA, a discount
												// of 10 and a rate of 2, the result is (100 − 10) ×
												// 2 = 180.
												det.PREUNI_ -= vDescu;
												det.ASIENT_ = Asi.NUMERO_;
												det.REGLON_ = detAsi.REGLON_;

												// The cross-reference fields are filled only when
												// the row did not already carry them, so existing
												// references from the row are kept.
												if (det.CTRASI_ == 0)
												{
													det.CTRASI_ = Asi.NUMERO_;
												}

												if (det.CTRREG_ == 0)
												{
													det.CTRREG_ = detAsi.REGLON_;
												}

												det.PREUNI_ = Round(det.PREUNI_ * Cab.TASA_, 6);

												// A negative price is rejected only when it was
												// caused by a discount. A negative price with no
												// discount passes.
												if (det.PREUNI_ < 0 && vDescu > 0)
												{
													throw new Exception(EN.dl.CDESCUENTOMUYALTO());
												}

												// Si es venta, es minorista, setea cantidades y precios fraccionados
												if (EsVentas && EN.PH.Setear(CLAVES_P_H.RegX) && EN.PH.BOOLE1_)
												{
													//Solo si es venta, cuando quito stock, le setco lo fraccionado.se asume que tambien en remitos
													if (Com.SIGNO_ == EN.dl.CSIGNOPOSITIVO() || EN.PH.BOOLE2_)
													{
														StockHelper.Article.CODIGO_ = FuncionesComunes.NNString(vFila[EN.dl.CXCODART()]);

														// Splits the sold quantity into units when the
														// article is marked for calculated quantities and
														// has a positive pack size.
														if (StockHelper.Article.Validar() && StockHelper.Article.CALCAN_ && StockHelper.Article.CANTID_ > 0)
														{
															// The presentation keeps the original quantity, and
															// the quantity and price are scaled by the pack
															// size. For example, 2 packs of 12 at 240 each
															// become 24 units at 20, and the line total of 480
															// stays the same.
															det.PRESEN_ = det.CANTID_;
															det.CANTID_ = det.CANTID_ * StockHelper.Article.CANTID_;
															det.PREUNI_ = det.PREUNI_ / StockHelper.Article.CANTID_;
														}
													}
												}

												//Si estan activos llgan los datos de los hijos de comprobantes con composición
												det.ESHIJO_ = false;

												// Only a zero value is replaced, so a no-print flag
												// that is already set survives.
												if (det.NOIMPR_ == 0)
												{
													det.NOIMPR_ = FuncionesComunes.NNInt16(SolapaHijos && FuncionesComunes.NNBoolean(vFila[EN.dl.CCB1_EXPARA()]) && NOImprimePadres);
												}

												if (!det.Agregar(false, ref vError))
												{
													throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE() + vError);
												}

												// Changes the article master as a side effect. When
												// the row's pack quantity differs from the
												// article's, the article is updated to the row's
												// value. The result of Modificar is not checked.
												if (CargaPrecioXBulto)
												{
													StockHelper.Article.CODIGO_ = FuncionesComunes.NNString(vFila[EN.dl.CXCODART()]);

													if (StockHelper.Article.Validar())
													{
														if (StockHelper.Article.CANTID_ != FuncionesComunes.NNDecimal(vFila[EN.dl.CBULTO()]))
														{
															StockHelper.Article.CANTID_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CBULTO()]);
															StockHelper.Article.Modificar();
														}
													}
												}

												// Rows tied to a business deal get a link record
												// pointing at the same asiento and line as the stock
												// detail.
												if (FuncionesComunes.NNInt32(vFila[EN.dl.CNEGOCI()]) != 0)
												{
													detNego.NEGOCI_ = FuncionesComunes.NNInt32(vFila[EN.dl.CNEGOCI()]);
													detNego.ASIENT_ = det.ASIENT_;
													detNego.REGLON_ = det.REGLON_;

													if (!detNego.Agregar())
													{
														throw new Exception(EN.dl.CERRORALGRABARNEGOCIOS());
													}
												}

												#region NRO SERIES CTA-art No contables

												// Rows that draw on a non-accounting line must have
												// enough remaining balance there.
												if (FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NUMINT()]) > 0)
												{
													// For example, with a remaining balance of 3 and a
													// requested quantity of 5, the save stops here with
													// a message giving both figures and the article
													// code.
													decimal saldoLineaNoc = ObtenerSaldoLineaNoc(FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NUMINT()]));

													if (saldoLineaNoc < FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_CANTID()]))
													{
														throw new Exception(EN.dl.CCANTIDAD() + FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_CANTID()]).ToString(EN.dl.CSTRCANTDECIMALESMON()) + EN.dl.CDISPONIBLE() + saldoLineaNoc.ToString(EN.dl.CSTRCANTDECIMALESMON()) + EN.dl.CSUPERIORASALDOENLINEADESCRIPCION() + FuncionesComunes.NNString(vFila[EN.dl.CXCODART()]));
													}

													if (detConNoc == null)
													{
														detConNoc = new DETCONXNOCONXART(EN);
													}

													detConNoc.ASIENT_ = det.ASIENT_;
													detConNoc.REGLON_ = det.REGLON_;
													detConNoc.NUMINT_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NUMINT()]);
													detConNoc.ORICON_ = 1;

													if (!detConNoc.Agregar())
													{
														throw new Exception(EN.dl.CERRORALGRABAR_CONXNOCONXART());
													}

													bool serRequeridos = FuncionesComunes.NNInt16(vFila[EN.dl.CXNOC_SERIALR()]) == 1;//Vtas, entran todos
													bool serObligatorios = FuncionesComunes.NNInt16(vFila[EN.dl.CXNOC_SERIALO()]) == 1;//Compras

													// Serial records are written only when serials are
													// enabled and the non-accounting line requires them
													// in either mode.
													if (ConNrosSerie && (serRequeridos || serObligatorios))
													{
														//Aquellas lineas del concepto no contable que llevan serie
														//Si el art es serial blanda CON Serie, me traigo compras vendedor y por tanto impacta en cta 1113
														DataTable dt = StockHelper.ConsultarIDSerialesPorLineaNoCon(detConNoc.NUMINT_);
														// The quantities of all serials recorded for the
														// non-accounting line are summed. The comparison
														// below uses det.CANTID_, which may already have
														// been scaled by the pack size.
														decimal sumSerie = dt.AsEnumerable().Sum(x => FuncionesComunes.NNDecimal(x["CANTID_"]));

														if (dt.Rows.Count > 0)//verificar que no importará en gral, sino no llevará las nros serie
														{
															// For example, serials totalling 3 against a line
															// quantity of 4 throw, naming the article and the
															// line quantity.
															if (sumSerie != det.CANTID_)
															{
																throw new Exception(EN.dl.CERROREN() + det.CODART_ + EN.dl.CSUMASSERIESDIF() + det.CANTID_);
															}

															// One movement object is reused for every serial.
															// Its four fields are overwritten on each iteration
															// before saving.
															MOVSERIALESCONTABLES movSeCont = new MOVSERIALESCONTABLES(EN);

															foreach (DataRow v in dt.Rows)
															{
																movSeCont.ASIENT_ = det.ASIENT_;
																movSeCont.REGLON_ = det.REGLON_;
																movSeCont.CANTID_ = FuncionesComunes.NNDecimal(v["CANTID_"]);
																movSeCont.NROSER_ = FuncionesComunes.NNInt32(v["NROSER_"]);

																if (!movSeCont.Agregar())
																{
																	throw new Exception(EN.dl.CNOSEPUDOGRABARNROSERIE() + movSeCont.NROSER_ + EN.dl.CPARAARTEN() + det.CODART_);
																}

																if (ControlarSerialesNegativos)
																{
																	// After the serial is recorded, its physical stock
																	// is checked. In the required mode the stock must be
																	// 0 or 1, and in the mandatory mode it only has to
																	// be zero or more.
																	int stkAct = (int)StockHelper.ObtenerStockFisicoPorSerial(movSeCont.NROSER_);

																	if (serRequeridos)//si ES blanda
																	{
																		if ((stkAct < 0) || (stkAct > 1))
																		{
																			throw new Exception(EN.dl.CNOELSTOCKFINALESTACORRECTO() + stkAct);
																		}
																	}
																	else if (serObligatorios) //si ES dura
																	{
																		if (stkAct < 0)
																		{
																			throw new Exception(EN.dl.CSTOCKFINALINCORRECTO() + stkAct + EN.dl.CSTOCKFINALINCORRECTO2() + det.CODART_);
																		}
																	}
																}
															}
														}
													}

													//si tengo # serie, es factura de venta fiscal a extraNJet, debo actualizar la tabla cabecera. 
													if (EstadoACambiar > 0 && FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NUMINT()]) > 0)
													{
														int ptoVenta = EN.GetNumber(EN.dl.CSQLSELECTPTOVENFROMCONFIGINTERFAZEXTRANET() + FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NUMINT()]));

														// For example, rows tied to points of sale 3, 3 and
														// 5 run the update for 3 and then 5. A lookup that
														// returns 0 runs no update.
														if (ptoVenta > 0 && pto_Vta != ptoVenta)
														{
															EN.Execute(EN.dl.CSQLUPDATE_ESTADO_VENTA() + EstadoACambiar + EN.dl.CSQLUPDATE_ESTADO_VENTA2() + ptoVenta);
															pto_Vta = ptoVenta;
														}
													}
												}
												else if (ConNrosSerie && FuncionesComunes.NNInt16(vFila[EN.dl.CXNOC_SERIALR()]) == 1 && FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NROSERI()]) != 0)
												{
													MOVSERIALESCONTABLES messeCont = new MOVSERIALESCONTABLES(EN)
													{
														ASIENT_ = det.ASIENT_,
														REGLON_ = det.REGLON_,
														CANTID_ = 1,
														NROSER_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NROSERI()])
													};

													if (!messeCont.Agregar())
													{
														throw new Exception(EN.dl.CNOSEPUDOGRABARNROSERIE() + messeCont.NROSER_ + EN.dl.CPARAARTEN() + det.CODART_);
													}

													// This 0-to-1 stock check always runs on this path,
													// whatever ControlarSerialesNegativos says.
													int stkAct = (int)StockHelper.ObtenerStockFisicoPorSerial(messeCont.NROSER_);

													if ((stkAct < 0) || (stkAct > 1))
													{
														throw new Exception(EN.dl.CNOELSTOCKFINALESTACORRECTO() + stkAct);
													}

													// When the conditions in this line hold, a second
													// check requires the serial's stock in the entry's
													// depot to be zero or more.
													if (ControlarSerialesNegativos && Com.AFESTK_ && Com.SIGSTK_ == EN.dl.CSTRSEPARADOR())
													{
														stkAct = StockHelper.ObtenerStkFisPorIDSerial(messeCont.NROSER_, Asi.DEPOSI_);

														if (stkAct < 0)
														{
															throw new Exception(EN.dl.CSTOCKDEPOSITOMENORACERO() + det.CODART_ + EN.dl.COCURRIDOELMISMOERRORENELDEPOSITO() + Asi.DEPOSI_ + EN.dl.CPARAELNUMEROSERIE());
														}
													}
												}

												#endregion

												//si La acción al cumplir el objetivo es igual al costo de reposición
												if (MuestraCheckActCosto && FuncionesComunes.NNBoolean(vFila[EN.dl.CXACTCOSREP()]) && Tipo == FuncionesComunes.ETipo.tcCompras)
												{
													if (!StockHelper.ActualizarPrecioCosto(vFila, (int)Cab.MONEDA_, Cab.FECHA_, ref vError))
													{
														EN.GrabarLog(UseCase, vError, 0, EN.dl.CVACIO());
													}
												}

												//////////////COMPOSICIONES///////////////
												if (SolapaHijos && FuncionesComunes.NNBoolean(vFila[EN.dl.CCB1_EXPARA()]))
												{
													if (DsComposiciones.Tables[EN.dl.CSTRTABLA() + det.REGPAD_] != null)
													{
														foreach (DataRow vHojita in DsComposiciones.Tables[EN.dl.CSTRTABLA() + det.REGPAD_].Rows)
														{
															// Component lines are saved with amount 0, so they
															// do not change the debit and credit totals. They
															// keep the parent line's account, side and cost
															// centre.
															detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
															detAsi.MONTO_ = 0;
															// The note is built from whatever article
															// StockHelper currently holds, not from the
															// component row.
															detAsi.OBSERV_ = StockHelper.Article.CODIGO_ + EN.dl.CSTRSEPARADOR() + StockHelper.Article.DESCRI_;

															if (!detAsi.Agregar(false, ref vError))
															{
																throw new Exception(EN.dl.CNOSEPUDOGRABARDETALLEDEASIENTOS() + vError);
															}

															det.REGLON_ = detAsi.REGLON_;
															det.CTRREG_ = detAsi.REGLON_;
															// Each component reuses the parent's stock-detail
															// values and overrides only the fields set here. The
															// next article row resets ESHIJO_ to false.
															det.ESHIJO_ = true;
															det.NOIMPR_ = FuncionesComunes.NNInt16(NOImprimeHijos);
															det.CODART_ = FuncionesComunes.NNString(vHojita[EN.dl.CXCODART()]);
															det.DESCRI_ = FuncionesComunes.NNString(vHojita[EN.dl.CXDESCRIP()]);

															if (EsCompras)
															{
																// Purchases take the component's cost as its unit
																// price, and every other voucher type takes its sale
																// price.
																det.PREUNI_ = FuncionesComunes.NNDecimal(vHojita[EN.dl.CCB1_COSTO()]);
															}
															else
															{
																det.PREUNI_ = FuncionesComunes.NNDecimal(vHojita[EN.dl.CPREVEN()]);
															}

															det.CANTID_ = FuncionesComunes.NNDecimal(vHojita[EN.dl.CLF_CANTID()]);

															// Flips the component quantity, so that 3 becomes
															// −3.
															if (SignoHijosOpuesto)
															{
																det.CANTID_ *= -1;
															}

															if (!det.Agregar(false, ref vError))
															{
																throw new Exception(EN.dl.CERROR() + det.CODART_ + EN.dl.CNOSEPUDOGRABARDETALLEDECOMPOSICION() + vError);
															}
														}

														// For a parent whose composition table exists, this
														// moves straight to the next article row, so the
														// discount-account line below is not written for it.
														continue;
													}
												}
												////////////////////////////////////////

												StockHelper.Article.CODIGO_ = FuncionesComunes.NNString(vFila[EN.dl.CCO1_CODART()]);

												if (StockHelper.Article.CODIGO_ != EN.dl.CVACIO() && StockHelper.Article.Validar() && vDescu != 0)//Agrego el art en la cuenta descuento
												{
													// The discount article's account must be postable.
													// Otherwise the entry stops here.
													string ctaAseteseria = GetArtCta(StockHelper.Article.CODIGO_);

													if (!Esimputable(ctaAseteseria))
													{
														throw new Exception(EN.dl.CTAASETESERIANOIMPETADAADEFINIR());
													}

													detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
													// The same value-99 rule as the main line applies:
													// the configured account replaces the discount
													// article's account.
													detAsi.CUENTA_ = (FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CIMP_AUTOASIENTOS()]) == 99 ? FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]) : ctaAseteseria).ToString();
													detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);

													// For example, a discount of 10, a quantity of 2, a
													// header discount of 5% and a rate of 1 give 19.
													// Added to the 171 of the main line, that gives 190
													// = 100 × 2 × 0.95, the undiscounted amount.
													detAsi.MONTO_ = Round((vDescu * FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_CANTID()])) * (1 - pDesc / 100) * Cab.TASA_, 4);

													detAsi.OBSERV_ = Asi.CONCEP_ + EN.dl.CSTRSEPARADOR() + StockHelper.Article.CODIGO_ + EN.dl.CSTRSEPARADOR() + StockHelper.Article.DESCRI_;
													detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFila[EN.dl.CXCENCOS()]) : CentroDeCostoGral);

													if (detAsi.CENCOS_ == 0)
													{
														detAsi.CENCOS_ = FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]);
													}

													detAsi.TASA_ = Cab.TASA_;

													if (detAsi.MONTO_ < 0)
													{
														detAsi.MONTO_ = Abs(detAsi.MONTO_);
														detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
													}

													if (detAsi.TIPO_ == EN.dl.CDEBE())
													{
														vDebe += detAsi.MONTO_;
													}
													else
													{
														vHaber += detAsi.MONTO_;
													}

													if (!detAsi.Agregar(false, ref vError))
													{
														throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLEDEASIENTOS() + vError);
													}

													// The stock row for the discount reloads the article
													// row and then takes the discount article's
													// identity, its replacement cost, the converted
													// discount as unit price, and zero commission.
													det.SetProperty(vFila);

													det.PREUNI_ = vDescu * Cab.TASA_;
													det.COMISI_ = 0;
													det.COSREP_ = StockHelper.Article.COSREP_;
													det.CODART_ = StockHelper.Article.CODIGO_;
													det.DESCRI_ = StockHelper.Article.DESCRI_;
													det.ASIENT_ = Asi.NUMERO_;
													det.REGLON_ = detAsi.REGLON_;
													det.CTRASI_ = Asi.NUMERO_;
													det.CTRREG_ = detAsi.REGLON_;
													// The no-print flag is taken from the same column
													// that triggers the free-sample value, not from the
													// composition settings.
													det.NOIMPR_ = FuncionesComunes.NNInt16(vFila[EN.dl.CLF_TRANSE()]);
													det.VALADI_ = 0;

													if (!det.Agregar(false, ref vError))
													{
														throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE() + vError);
													}
												}
											}
										}

										// Ends this configuration row after the per-article lines,
										// so the summary line below is written only when
										// per-article posting was not chosen.
										break;
									}
								}

								// Single summary line used when the configured account is postable
								// or DETALL_ is 3. Its note is the header observation.
								detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
								detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
								detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
								// The converted sum of the two net amounts and the non-taxed
								// amount, without rounding. For example, (100 + 50 + 10) × 1.5 =
								// 240.
								detAsi.MONTO_ = (Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_) * Cab.TASA_;
								detAsi.OBSERV_ = Cab.OBSERV_;
								detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
								detAsi.TASA_ = Cab.TASA_;

								// The pending rounding difference is absorbed here, before the
								// sign check, when no article line has already taken it.
								if (difRedo != 0)
								{
									detAsi.MONTO_ += difRedo;
									difRedo = 0;
								}

								if (detAsi.MONTO_ < 0)
								{
									detAsi.MONTO_ = Abs(detAsi.MONTO_);
									detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
								}

								if (detAsi.TIPO_ == EN.dl.CDEBE())
								{
									vDebe += detAsi.MONTO_;
								}
								else
								{
									vHaber += detAsi.MONTO_;
								}

								if (!detAsi.Agregar())
								{
									throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
								}
							}
							break;
                        #endregion
                        #region TOTAL
                        // Posts the supplier-side total when the voucher is being loaded or is not
                        // a payment-form-1 voucher.
                        case FuncionesComunes.EImputaciones.TOTAL:
							if (EsDeCargaComprobantes || (Cab.FORPAG_ != 1))
							{
								if (EsCompras || EsPagos)
								{
									// When loading, each row of the accounts table gets its own
									// line instead of the single total.
									if (EsDeCargaComprobantes && FuncionesComunes.ValidarDataTable(DtCuentasCon()))
									{
										foreach (DataRow vFila in DtCuentasCon().Rows)
										{
											detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
											detAsi.CUENTA_ = FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()]);
											detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
											// The row amount is used without rounding, and each
											// row carries its own rate.
											detAsi.MONTO_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]);
											detAsi.OBSERV_ = FuncionesComunes.NNString(vFila[EN.dl.CXOBSERV()]) + EN.dl.CSTRSEPARADOR2() + Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
											detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFila[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
											detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

											if (detAsi.MONTO_ < 0)
											{
												detAsi.MONTO_ = Abs(detAsi.MONTO_);
												detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
											}

											if (detAsi.TIPO_ == EN.dl.CDEBE())
											{
												vDebe += detAsi.MONTO_;
											}
											else
											{
												vHaber += detAsi.MONTO_;
											}

											if (!detAsi.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
											}

											// Rows whose equality flag is not 1 get an extra
											// exchange-difference line, and the exchange account
											// must then be configured.
											if (FuncionesComunes.NNInt16(vFila[EN.dl.CXOIGUAL()]) != 1)
											{
												if (String.IsNullOrEmpty(CtaXDifCambio))
												{
													throw new Exception(EN.dl.CCTADIFCAMBIONOESTADEFINIDA());
												}

												detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
												detAsi.CUENTA_ = CtaXDifCambio;
												detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
												// Difference = rate × amount − amount. For example,
												// a rate of 1.05 on 1000 gives 50, and a rate of
												// 0.95 gives −50, which the sign check moves to the
												// other side.
												detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]) * FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]) - FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
												// The exchange note prefixes the text of the line
												// just saved, so it also carries the voucher
												// reference.
												detAsi.OBSERV_ = EN.dl.CDIFCAMBIOMASGASTOS() + detAsi.OBSERV_;
												detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
												detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

												if (detAsi.MONTO_ < 0)
												{
													detAsi.MONTO_ = Abs(detAsi.MONTO_);
													detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
												}

												if (detAsi.TIPO_ == EN.dl.CDEBE())
												{
													vDebe += detAsi.MONTO_;
												}
												else
												{
													vHaber += detAsi.MONTO_;
												}

												if (!detAsi.Agregar())
												{
													throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
												}
											}
										}

										// Leaves the switch so the single total line below is not
										// written as well.
										break;
									}

									detAsi.REGLON_ += FuncionesComunes.NNInt16(1);

									//Primero busco en el auto asiento pero deberia ser siempre cta de proveedor la que esta en el comprobabte
									//Puede que esté mal en el auto asiento por eso busco la que esta en el comprobante que es la que existe mejor dicho la que necesariamente debe existir.
									string ctaAAcargar = EN.dl.CVACIO();

									// The configured account is preferred, and the voucher's own
									// account is the fallback. When neither is postable the entry
									// stops.
									if (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
									{
										ctaAAcargar = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
									}
									else if (Esimputable(Cta.CUENTA_))
									{
										ctaAAcargar = Cta.CUENTA_;
									}
									else
									{
										throw new Exception(EN.dl.CLACUENTANOESCORRECTAAPAGO());
									}

									detAsi.CUENTA_ = ctaAAcargar;
									detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
									// The header total rounded to 4 places, not multiplied by the
									// rate, although the rate is stored on the line.
									detAsi.MONTO_ = Round(Cab.TOTAL_, 4);
									detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
									detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
									detAsi.TASA_ = Cab.TASA_;

									if (detAsi.MONTO_ < 0)
									{
										detAsi.MONTO_ = Abs(detAsi.MONTO_);
										detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
									}

									if (detAsi.TIPO_ == EN.dl.CDEBE())
									{
										vDebe += detAsi.MONTO_;
									}
									else
									{
										vHaber += detAsi.MONTO_;
									}

									if (!detAsi.Agregar())
									{
										throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
									}
								}
							}
							break;
						#endregion
						#region TOTAL
						// Customer-side counterpart of the TOTAL case. The per-row path applies
						// only to collections loaded with an accounts table.
						case FuncionesComunes.EImputaciones.TOTALCLIENTES:
							if (EsDeCargaComprobantes && FuncionesComunes.ValidarDataTable(DtCuentasCon()) && EsCobros)
							{
								foreach (DataRow vFila in DtCuentasCon().Rows)
								{
									detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
									detAsi.CUENTA_ = FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()]);
									detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
									detAsi.MONTO_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]);
									detAsi.OBSERV_ = FuncionesComunes.NNString(vFila[EN.dl.CXOBSERV()]) + EN.dl.CSTRSEPARADOR2() + Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
									detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFila[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
									detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

									if (detAsi.MONTO_ < 0)
									{
										detAsi.MONTO_ = Abs(detAsi.MONTO_);
										detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
									}

									if (detAsi.TIPO_ == EN.dl.CDEBE())
									{
										vDebe += detAsi.MONTO_;
									}
									else
									{
										vHaber += detAsi.MONTO_;
									}

									if (!detAsi.Agregar())
									{
										throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
									}

									if (FuncionesComunes.NNInt16(vFila[EN.dl.CXOIGUAL()]) != 1)
									{
										if (String.IsNullOrEmpty(CtaXDifCambio))
										{
											throw new Exception(EN.dl.CCTADIFCAMBIONOESTADEFINIDA());
										}

										detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
										detAsi.CUENTA_ = CtaXDifCambio;
										detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
										detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]) * FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]) - FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
										detAsi.OBSERV_ = EN.dl.CDIFCAMBIOMASGASTOS() + detAsi.OBSERV_;
										detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
										detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

										if (detAsi.MONTO_ < 0)
										{
											detAsi.MONTO_ = Abs(detAsi.MONTO_);
											detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
										}

										if (detAsi.TIPO_ == EN.dl.CDEBE())
										{
											vDebe += detAsi.MONTO_;
										}
										else
										{
											vHaber += detAsi.MONTO_;
										}

										if (!detAsi.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
										}
									}
								}

								break;
							}

							// Without the per-row path, sales and collections not using payment
							// form 1 get one line for the voucher total.
							if (Cab.FORPAG_ != 1)
							{
								// El de venta, cobranza y provision 'TAL
								if (EsVentas || EsCobros)
								{
									detAsi.REGLON_ += FuncionesComunes.NNInt16(1);

									//Primero busco en el auto asiento  --TOTAL-- pero deberia ser siempre cta de cliente la que esta en el comprobabte
									//Puede que esté mal en el auto asiento por eso busco la que esta en el comprobante que es la que existe mejor dicho la que necesariamente debe existir.
									string ctaAAcargar = EN.dl.CVACIO();

									// Same preference as the supplier total: the configured
									// account first, then the voucher account, and an error naming
									// collections when neither is postable.
									if (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
									{
										ctaAAcargar = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
									}
									else if (Esimputable(Cta.CUENTA_))
									{
										ctaAAcargar = Cta.CUENTA_;
									}
									else
									{
										throw new Exception(EN.dl.CLACUENTANOESCORRECTACOBRO());
									}

									detAsi.CUENTA_ = ctaAAcargar;
									detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
									detAsi.MONTO_ = Round(Cab.TOTAL_, 4);
									detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
									detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
									detAsi.TASA_ = Cab.TASA_;

									if (detAsi.MONTO_ < 0)
									{
										detAsi.MONTO_ = Abs(detAsi.MONTO_);
										detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
									}

									if (detAsi.TIPO_ == EN.dl.CDEBE())
									{
										vDebe += detAsi.MONTO_;
									}
									else
									{
										vHaber += detAsi.MONTO_;
									}

									if (!detAsi.Agregar())
									{
										throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
									}
								}
							}
							break;
						#endregion
						#region EFECTIVO
						// Cash is posted only when the header has a cash amount.
						case FuncionesComunes.EImputaciones.EFECTIVO:
							if (Cab.EFECTI_ != 0)
							{
								// Sales and purchases need payment form 1, and collections and
								// payments always qualify.
								if (((EsVentas || EsCompras) && Cab.FORPAG_ == 1) || 
									((EsCobros || EsPagos)))
								{
									if (FuncionesComunes.ValidarDataTable(DtEfe()))
									{
										// Only cash rows that match the table filter are posted.
										foreach (DataRow vFila in DtEfe().Select(EN.dl.CSTRFILTRORG()))
										{
											if (EN.Worker != null && EN.Worker.CancellationPending)
											{
												throw new Exception(EN.dl.CANULARSEEJECUCION());
											}

											detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
											// The configured account is preferred, and the cash
											// row's own account is used when the configured one is
											// not postable.
											detAsi.CUENTA_ = (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])) ? FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]) 
												: FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()])).ToString();
											detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
											detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
											detAsi.OBSERV_ = Asi.CONCEP_;
											detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
											detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

											if (detAsi.MONTO_ < 0)
											{
												detAsi.MONTO_ = Abs(detAsi.MONTO_);
												detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
											}

											// Here the rounding difference is added after the sign
											// swap and only for collections and payments, so for
											// sales and purchases it stays pending for a later
											// case.
											if (EsCobros || EsPagos)
											{
												if (difRedo != 0)
												{
													detAsi.MONTO_ += difRedo;
													difRedo = 0;
												}
											}

											if (detAsi.TIPO_ == EN.dl.CDEBE())
											{
												vDebe += detAsi.MONTO_;
											}
											else
											{
												vHaber += detAsi.MONTO_;
											}

											if (!detAsi.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
											}

											// Foreign-currency cash rows add an
											// exchange-difference line using the same rate formula
											// as the totals.
											if (FuncionesComunes.NNInt16(vFila[EN.dl.CXOIGUAL()]) != 1)
											{
												if (String.IsNullOrEmpty(CtaXDifCambio))
												{
													throw new Exception(EN.dl.CCTADIFCAMBIONOESTADEFINIDA());
												}

												detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
												detAsi.CUENTA_ = CtaXDifCambio;
												detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
												detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]) * FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]) - FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
												// Unlike the other exchange lines, the note uses the
												// entry concept rather than the previous line's
												// note.
												detAsi.OBSERV_ = EN.dl.CDIFCAMBIOMASGASTOS() + Asi.CONCEP_;
												detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral==0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
												detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

												if (detAsi.MONTO_ < 0)
												{
													detAsi.MONTO_ = Abs(detAsi.MONTO_);
													detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
												}

												if (detAsi.TIPO_ == EN.dl.CDEBE())
												{
													vDebe += detAsi.MONTO_;
												}
												else
												{
													vHaber += detAsi.MONTO_;
												}

												if (!detAsi.Agregar())
												{
													throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
												}
											}
										}
									}
								}
							}
							break;
						#endregion
						#region CUPONES
						// Card coupons are posted only when the coupon table is valid and the
						// credit and debit card totals do not cancel to zero.
						case FuncionesComunes.EImputaciones.iTarjetas:
							if (FuncionesComunes.ValidarDataTable(DtCup()) && (Cab.TARCRE_ + Cab.TARDEB_) != 0)
							{
								// Because && binds tighter, this reads as collections, or
								// payments, or sales with payment form 1.
								if (EsCobros || EsPagos || EsVentas && Cab.FORPAG_ == 1)
								{
									foreach (DataRow vFila in DtCup().Rows)
									{
										if (EN.Worker != null && EN.Worker.CancellationPending)
										{
											throw new Exception(EN.dl.CANULARSEEJECUCION());
										}

										// Collections and sales post every coupon, while payments
										// post only coupons whose credit flag is set.
										if (EsCobros || EsVentas || FuncionesComunes.NNBoolean(vFila[EN.dl.CXACRED()]))
										{
											detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
											// The configured account is preferred over the coupon
											// row's account.
											detAsi.CUENTA_ = (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])) ? FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]) : FuncionesComunes.NNString(vFila[EN.dl.CCU_CUENTA()])).ToString();
											detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
											detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
											detAsi.OBSERV_ = Asi.CONCEP_ + EN.dl.CSTRSEPARADOR3() + FuncionesComunes.NNString(vFila[EN.dl.CLF_NUMTAR()]);
											detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
											// The rate is fixed at 1, so coupon amounts are posted
											// as entered.
											detAsi.TASA_ = 1;

											if (detAsi.MONTO_ < 0)
											{
												detAsi.MONTO_ = Abs(detAsi.MONTO_);
												detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
											}

											if (detAsi.TIPO_ == EN.dl.CDEBE())
											{
												vDebe += detAsi.MONTO_;
											}
											else
											{
												vHaber += detAsi.MONTO_;
											}

											if (!detAsi.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
											}

											//Graba en los movimientos de cupones
											MOVCUPONES movCupones = new MOVCUPONES(EN);

											// Collections and sales register a new coupon with
											// NUMINT_ 0. The NUMINT_ value read after Agregar is
											// what the movement stores.
											if (EsCobros || EsVentas)
											{
												CUPONES cupon = new CUPONES(EN)
												{
													NUMINT_ = 0,
													NUMTAR_ = FuncionesComunes.NNString(vFila[EN.dl.CLF_NUMTAR()]),
													AUTORI_ = FuncionesComunes.NNString(vFila[EN.dl.CLF_AUTORI()]),
													TARJET_ = FuncionesComunes.NNInt16(vFila[EN.dl.CXTARJETA()]),
													TITULA_ = FuncionesComunes.NNString(vFila[EN.dl.CLF_TITULAR()]),
													TELEFO_ = FuncionesComunes.NNString(vFila[EN.dl.CCU_TELEFO()]),
													TIPO_ = FuncionesComunes.NNInt16(vFila[EN.dl.CLF_TIPO()]),
													MONTO_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()])
												};

												// An empty card number or authorization code is
												// replaced by the configured default before saving.
												if (cupon.NUMTAR_ == EN.dl.CVACIO())
												{
													cupon.NUMTAR_ = DefaultNroCupon;
												}

												if (cupon.AUTORI_ == EN.dl.CVACIO())
												{
													cupon.AUTORI_ = DefaultNroAutoriCupon;
												}

												if (!cupon.Agregar())
												{
													throw new Exception(EN.dl.CNOSEPUDOGRABARCUPON() + cupon.TITULA_.Trim() + EN.dl.CPOR() + cupon.MONTO_);
												}

												// New coupons start in the pending state.
												movCupones.NUMINT_ = cupon.NUMINT_;
												movCupones.ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EstadosTarjeta.PENDIENTE);
											}
											else
											{
												// Payments reference an existing coupon by the id in
												// the card column and mark it delivered.
												movCupones.NUMINT_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXTARJETA()]);
												movCupones.ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EstadosTarjeta.etEntregado);
											}

											// The movement points at the coupon's entry line and
											// carries the cash shift and voucher date.
											movCupones.ASIENT_ = Asi.NUMERO_;
											movCupones.REGLON_ = detAsi.REGLON_;
											movCupones.CAJA_ = TurnoCaja;
											movCupones.FECHA_ = Cab.FECHA_;

											if (!movCupones.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELMOVIMIENTODEPAGOCONTARJETA());
											}
										}
									}
								}
							}
							
							break;
						#endregion
						#region CONCEPTOS CONTABLES
						// Posts the voucher's total IVA as one line.
						case FuncionesComunes.EImputaciones.CCNONEDITABLE:
						case FuncionesComunes.EImputaciones.CCEDITABLE:

							// The line is allowed when the configured account is postable and the
							// VAT book is not 3, or when discounts with IVA are accepted or the
							// voucher type is 1 or 2.
							if ((Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])) && Com.LIBIVA_ != 3) ||
								(AceptaDtosConIVA || Com.TIPO_ == 2 || Com.TIPO_ == 1)) //0-Compra,1-Venta o si está Discriminando o es Liquidacion IVA
							{
								#region IMPUTACIÓN IVA

								if ((Cab.IVA1_ + Cab.IVA2_) != 0)
								{
									detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
									// Only the configured account is used here, with no fallback
									// to another account.
									detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
									detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
									detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
									detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
									// IVA1 and IVA2 are added and rounded to 4 places, without the
									// rate applied.
									detAsi.MONTO_ = Round(Cab.IVA1_ + Cab.IVA2_, 4);
									detAsi.TASA_ = Cab.TASA_;

									if (detAsi.MONTO_ < 0)
									{
										detAsi.MONTO_ = Abs(detAsi.MONTO_);
										detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
									}

									if (detAsi.TIPO_ == EN.dl.CDEBE())
									{
										vDebe += detAsi.MONTO_;
									}
									else
									{
										vHaber += detAsi.MONTO_;
									}

									if (!detAsi.Agregar())
									{
										throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
									}
								}

								#endregion
							}
							break;
						#endregion
						#region RETENCION D.G.R 
						// Provincial withholding: one line on the configured account, or itemised
						// lines when that account is not postable.
						case FuncionesComunes.EImputaciones.RETDRG:
							if (Cab.RETDGR_ != 0)
							{
								if (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
								{
									detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
									detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
									detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
									detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
									detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
									// The header amount is used as stored, rounded to 4 places,
									// with no rate applied.
									detAsi.MONTO_ = Round(Cab.RETDGR_, 4);
									detAsi.TASA_ = Cab.TASA_;

									if (detAsi.MONTO_ < 0)
									{
										detAsi.MONTO_ = Abs(detAsi.MONTO_);
										detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
									}

									if (detAsi.TIPO_ == EN.dl.CDEBE())
									{
										vDebe += detAsi.MONTO_;
									}
									else
									{
										vHaber += detAsi.MONTO_;
									}

									if (!detAsi.Agregar())
									{
										throw new Exception(EN.dl.CERRORRETENCIONDGR());
									}
								}
								else
								{
									// Each perception row that matches the filter posts to its own
									// account.
									if (FuncionesComunes.ValidarDataTable(DtPer()))
									{
										foreach (DataRow vFila in DtPer().Select(EN.dl.CSTRFILTRORG()))
										{
											detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
											detAsi.CUENTA_ = FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()]);
											detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
											detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
											detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
											// Unlike the single-line path, row amounts are
											// multiplied by the header rate. For example, 200 at a
											// rate of 1.5 gives 300.
											detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]) * Cab.TASA_, 4);
											detAsi.TASA_ = Cab.TASA_;

											if (detAsi.MONTO_ < 0)
											{
												detAsi.MONTO_ = Abs(detAsi.MONTO_);
												detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
											}

											if (detAsi.TIPO_ == EN.dl.CDEBE())
											{
												vDebe += detAsi.MONTO_;
											}
											else
											{
												vHaber += detAsi.MONTO_;
											}

											if (!detAsi.Agregar())
											{
												throw new Exception(EN.dl.CERRORRETENCIONVARIOSIIBBDGRPAG() + FuncionesComunes.NNString(vFila[EN.dl.CXDESCRIP()]));
											}
										}
									}

									// For sales, taxes with a non-zero value that validate as type
									// 2 (the code comment calls these perceptions) each get a line
									// on the tax's own account.
									if (FuncionesComunes.ValidarDataTable(DtDetImp()) && EsVentas)
									{
										// One tax object is reused. Setting NUMERO_ and calling
										// Validar loads the account, type and name read below.
										IMPUESTOS impPercepcuion = new IMPUESTOS(EN);

										//Puede haber Percepcion de ingresos brutos, internos, etc que aumentan el p total
										foreach (DataRow vFila in DtDetImp().Rows)
										{
											if (FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_VALOR()]) != 0)
											{
												impPercepcuion.NUMERO_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXNUMERO()]);

												// Rows whose tax fails to validate or has another
												// type are skipped silently.
												if (impPercepcuion.Validar() && impPercepcuion.TIPO_ == 2)//Percepción
												{
													detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
													detAsi.CUENTA_ = impPercepcuion.CUENTA_;
													detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
													detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
													detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + impPercepcuion.NOMBRE_;
													detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_VALOR()]) * Cab.TASA_, 4);
													detAsi.TASA_ = Cab.TASA_;

													if (detAsi.MONTO_ < 0)
													{
														detAsi.MONTO_ = Abs(detAsi.MONTO_);
														detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
													}

													if (detAsi.TIPO_ == EN.dl.CDEBE())
													{
														vDebe += detAsi.MONTO_;
													}
													else
													{
														vHaber += detAsi.MONTO_;
													}

													if (!detAsi.Agregar())
													{
														throw new Exception(EN.dl.CERRORRETENCIONIMPUESTOUSER() + impPercepcuion.NOMBRE_);
													}
												}
											}
										}
									}
								}
							}
							break;
						#endregion
						#region RETENCION I.V.A
						// VAT withholding posts a line only when the header amount is non-zero and
						// the configured account is postable. Otherwise nothing is written.
						case FuncionesComunes.EImputaciones.RETIVA:
							if (Cab.RETIVA_ != 0)
							{
								if (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
								{
									detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
									detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
									detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
									detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
									detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
									detAsi.MONTO_ = Round(Cab.RETIVA_, 4);
									detAsi.TASA_ = Cab.TASA_;

									if (detAsi.MONTO_ < 0)
									{
										detAsi.MONTO_ = Abs(detAsi.MONTO_);
										detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
									}

									if (detAsi.TIPO_ == EN.dl.CDEBE())
									{
										vDebe += detAsi.MONTO_;
									}
									else
									{
										vHaber += detAsi.MONTO_;
									}

									if (!detAsi.Agregar())
									{
										throw new Exception(EN.dl.CERRORRETENCIONIVA());
									}
								}
							}
							break;
						#endregion
						#region RETENCION GANANCIAS
						// Income-tax withholding uses the configured account when it is postable.
						case FuncionesComunes.EImputaciones.RETGAN:
							if (Cab.RETGAN_ != 0)
							{
								if (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
								{
									detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
									detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
									detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
									detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
									detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
									detAsi.MONTO_ = Round(Cab.RETGAN_, 4);
									detAsi.TASA_ = Cab.TASA_;

									if (detAsi.MONTO_ < 0)
									{
										detAsi.MONTO_ = Abs(detAsi.MONTO_);
										detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
									}

									if (detAsi.TIPO_ == EN.dl.CDEBE())
									{
										vDebe += detAsi.MONTO_;
									}
									else
									{
										vHaber += detAsi.MONTO_;
									}

									if (!detAsi.Agregar())
									{
										throw new Exception(EN.dl.CERRORRETENCIONGANANCIAS());
									}
								}
								//almaceno impuestos que afectan el total
								else if (FuncionesComunes.ValidarDataTable(DtDetImp()) && EsVentas)
								{
									IMPUESTOS impPercepcuion = new IMPUESTOS(EN);

									foreach (DataRow vFila in DtDetImp().Rows)
									{
										if (FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_VALOR()]) != 0)
										{
											impPercepcuion.NUMERO_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXNUMERO()]);

											if (impPercepcuion.Validar() && impPercepcuion.TIPO_ == 3)//Impuestos nacionales
											{
												detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
												detAsi.CUENTA_ = impPercepcuion.CUENTA_;
												detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
												detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
												detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + impPercepcuion.NOMBRE_;
												detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_VALOR()]) * Cab.TASA_, 4);
												detAsi.TASA_ = Cab.TASA_;

												if (detAsi.MONTO_ < 0)
												{
													detAsi.MONTO_ = Abs(detAsi.MONTO_);
													detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
												}

												if (detAsi.TIPO_ == EN.dl.CDEBE())
												{
													vDebe += detAsi.MONTO_;
												}
												else
												{
													vHaber += detAsi.MONTO_;
												}

												if (!detAsi.Agregar())
												{
													throw new Exception(EN.dl.CERRORRETENCIONIMPUESTOUSER() + impPercepcuion.NOMBRE_);
												}
											}
										}
									}
								}
							}
							break;
						#endregion
						#region IMPUESTOS INTERNOS
						case FuncionesComunes.EImputaciones.iImpuestosInternos:
							// The single & evaluates both sides, so Esimputable runs even when the
							// internal-tax amount is 0. A line is written only when both sides are
							// true.
							if ((Cab.IMPINT_ != 0) & Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
							{
								detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
								detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
								detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
								detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
								detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
								detAsi.MONTO_ = Round(Cab.IMPINT_, 4);
								detAsi.TASA_ = Cab.TASA_;

								if (detAsi.MONTO_ < 0)
								{
									detAsi.MONTO_ = Abs(detAsi.MONTO_);
									detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
								}

								if (detAsi.TIPO_ == EN.dl.CDEBE())
								{
									vDebe += detAsi.MONTO_;
								}
								else
								{
									vHaber += detAsi.MONTO_;
								}

								if (!detAsi.Agregar())
								{
									throw new Exception(EN.dl.CERRORATOTCOMPROIMPUESTOSINTERNOS());
								}
							}
							break;
						#endregion
						#region TRANFERENCIA
						// The transfers case also covers own cheques for payments, further down in
						// the same case.
						case FuncionesComunes.EImputaciones.TRANSFERENCIAS:
							if (EsPagos || EsCobros || EsVentas)
							{
								if (FuncionesComunes.ValidarDataTable(DtTran()) && Cab.TRANFE_ != 0)
								{
									foreach (DataRow vFila in DtTran().Rows)
									{
										if (EN.Worker != null && EN.Worker.CancellationPending)
										{
											throw new Exception(EN.dl.CANULARSEEJECUCION());
										}

										detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
										// The configured account is preferred over the transfer
										// row's bank account.
										detAsi.CUENTA_ = (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])) ? FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]) : FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()])).ToString();
										detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
										detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
										detAsi.OBSERV_ = Asi.CONCEP_ + EN.dl.CSTRSEPARADOR4() + FuncionesComunes.NNString(vFila[EN.dl.CXOBSCRE_CXP()]);
										detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
										detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

										if (detAsi.MONTO_ < 0)
										{
											detAsi.MONTO_ = Abs(detAsi.MONTO_);
											detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
										}

										// As in cash, the rounding difference is added after the
										// sign swap.
										if (difRedo != 0)
										{
											detAsi.MONTO_ += difRedo;
											difRedo = 0;
										}

										if (detAsi.TIPO_ == EN.dl.CDEBE())
										{
											vDebe += detAsi.MONTO_;
										}
										else
										{
											vHaber += detAsi.MONTO_;
										}

										if (!detAsi.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
										}

										if (FuncionesComunes.NNInt16(vFila[EN.dl.CXOIGUAL()]) != 1)
										{
											if (String.IsNullOrEmpty(CtaXDifCambio))
											{
												throw new Exception(EN.dl.CCTADIFCAMBIONOESTADEFINIDA());
											}

											detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
											detAsi.CUENTA_ = CtaXDifCambio;
											detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
											detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]) * FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]) - FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
											detAsi.OBSERV_ = EN.dl.CDIFCAMBIOMASGASTOS() + detAsi.OBSERV_;
											detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
											detAsi.TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]);

											if (detAsi.MONTO_ < 0)
											{
												detAsi.MONTO_ = Abs(detAsi.MONTO_);
												detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
											}

											if (detAsi.TIPO_ == EN.dl.CDEBE())
											{
												vDebe += detAsi.MONTO_;
											}
											else
											{
												vHaber += detAsi.MONTO_;
											}

											if (!detAsi.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
											}
										}

										// The bank movement is saved after any exchange line, so
										// its line number points at the last line written for this
										// transfer row.
										MOVBANCOS movBancos = new MOVBANCOS(EN)
										{
											NUMERO_ = FuncionesComunes.NNInt16(vFila[EN.dl.CBA_CODIGO()]),
											ASIENT_ = detAsi.NUMERO_,
											REGLON_ = detAsi.REGLON_,
											TIPMOV_ = (short)((EsCobros || EsVentas && Com.SIGNO_ == EN.dl.CSIGNOPOSITIVO()) ? 12 : 11),
											FECHA_ = Cab.FECHA_,
											FECVEN_ = FuncionesComunes.NNDate(vFila[EN.dl.CXFECGENER()]),
											MONTO_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]),
											OBSERV_ = Left(Trim(Cab.TITULA_), 15) + EN.dl.CSTRSEPARADOR2() + NroComMostrar + EN.dl.CSTRSEPARADOR2() + FuncionesComunes.NNString(vFila[EN.dl.CBA_NROOP()]).Trim()
										};

										if (!movBancos.Agregar())
										{
											throw new Exception(EN.dl.CERRORALGRABARENMTOSBANCOS());
										}
									}
								}
							}

							// Own cheques are written only for payments, under the transfers
							// configuration row.
							if (EsPagos)
							{
								if (FuncionesComunes.ValidarDataTable(DtCheP()) && Cab.CHEQUE_ != 0)
								{
									foreach (DataRow vFila in DtCheP().Rows)
									{
										if (EN.Worker != null && EN.Worker.CancellationPending)
										{
											throw new Exception(EN.dl.CANULARSEEJECUCION());
										}

										detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
										detAsi.CUENTA_ = (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])) ? FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]) : FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()])).ToString();
										detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
										detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
										detAsi.OBSERV_ = Asi.CONCEP_ + EN.dl.CSTRSEPARADOR5() + FuncionesComunes.NNString(vFila[EN.dl.CXOBSCRE_CXP()]);
										detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
										// Own cheques are posted at rate 1.
										detAsi.TASA_ = 1;

										if (detAsi.MONTO_ < 0)
										{
											detAsi.MONTO_ = Abs(detAsi.MONTO_);
											detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
										}

										if (difRedo != 0)
										{
											detAsi.MONTO_ += difRedo;
											difRedo = 0;
										}

										if (detAsi.TIPO_ == EN.dl.CDEBE())
										{
											vDebe += detAsi.MONTO_;
										}
										else
										{
											vHaber += detAsi.MONTO_;
										}

										if (!detAsi.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
										}

										// Registers the issued cheque under its bank and number,
										// with its due date and order flags.
										CHEQUESPRO cheque = new CHEQUESPRO(EN)
										{
											CHEQUE_ = FuncionesComunes.NNInt16(vFila[EN.dl.CXBANCO()]),
											NUMERO_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXNUMERO()]),
											FECHA_ = Cab.FECHA_,
											FECVEN_ = FuncionesComunes.NNDate(vFila[EN.dl.CXFECGENER()]),
											MONTO_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]),
											TITULA_ = FuncionesComunes.NNString(vFila[EN.dl.CXTITULAR()]),
											NOALAO_ = FuncionesComunes.NNBoolean(vFila[EN.dl.CXNOALAORD()])
										};

										if (!cheque.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARCHEQUEPROPIO());
										}

										// The cheque movement starts as pending delivery, linked
										// to the same entry line.
										if (!new MOVCHEQUESPRO(EN)
										{
											CHEQUE_ = cheque.CHEQUE_,
											NUMERO_ = cheque.NUMERO_,
											FECHA_ = Cab.FECHA_,
											ASIENT_ = detAsi.NUMERO_,
											REGLON_ = detAsi.REGLON_,
											ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EEstadosCheques.PEND_ENTREGAR),
											CAJA_ = TurnoCaja
										}.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARELMOVIMIENTODECHEQUEPROPIO());
										}

										// The bank movement for an own cheque uses type 10 and
										// takes its voucher number from the row's internal number.
										MOVBANCOS movBancos = new MOVBANCOS(EN)
										{
											NUMERO_ = FuncionesComunes.NNInt16(vFila[EN.dl.CBA_CODIGO()]),
											ASIENT_ = detAsi.NUMERO_,
											REGLON_ = detAsi.REGLON_,
											TIPMOV_ = 10,
											FECHA_ = Cab.FECHA_,
											FECVEN_ = FuncionesComunes.NNDate(vFila[EN.dl.CXFECGENER()]),
											MONTO_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]),
											NROCOM_ = FuncionesComunes.NNInt32(vFila[EN.dl.CLF_NUMINT()]).ToString()
										};

										// The note is built after construction because it reads
										// the trimmed NROCOM_ just assigned.
										movBancos.OBSERV_ = EN.dl.CCHEQUECOB() + movBancos.NROCOM_.Trim() + EN.dl.CSTRSEPARADOR2() + Left(Trim(Cab.TITULA_), 15) + EN.dl.CSTRSEPARADOR2() + NroComMostrar;

										if (!movBancos.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARELMOVIMIENTODEBANCOS());
										}
									}
								}
							}
							break;
						#endregion
						#region CHEQUES 3ROS
						// Third-party cheques are written only when the cheque table is valid and
						// the header cheque amount is non-zero.
						case FuncionesComunes.EImputaciones.CHEQUES3:
							if (FuncionesComunes.ValidarDataTable(DtChe3()) && Cab.CHEQUE_ != 0)
							{
								foreach (DataRow vFila in DtChe3().Rows)
								{
									if (EN.Worker != null && EN.Worker.CancellationPending)
									{
										throw new Exception(EN.dl.CANULARSEEJECUCION());
									}

									// Collections post every cheque, while other voucher types
									// post only cheques whose credit flag is set.
									if (EsCobros || FuncionesComunes.NNBoolean(vFila[EN.dl.CXACRED()]))
									{
										detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
										// Only the configured account is used here, with no
										// fallback to another account.
										detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
										detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
										detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
										// The note joins the concept, the cheque number and the
										// delivering bank.
										detAsi.OBSERV_ = Asi.CONCEP_ + EN.dl.CSTRSEPARADOR6() + FuncionesComunes.NNInt32(vFila[EN.dl.CXNROCHEQUE()]).ToString() + EN.dl.CSTRSEPARADOR2() + FuncionesComunes.NNString(vFila[EN.dl.CCU_BCOENTREGA()]);
										detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
										detAsi.TASA_ = 1;

										if (detAsi.MONTO_ < 0)
										{
											detAsi.MONTO_ = Abs(detAsi.MONTO_);
											detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
										}

										if (difRedo != 0)
										{
											detAsi.MONTO_ += difRedo;
											difRedo = 0;
										}

										if (detAsi.TIPO_ == EN.dl.CDEBE())
										{
											vDebe += detAsi.MONTO_;
										}
										else
										{
											vHaber += detAsi.MONTO_;
										}

										if (!detAsi.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
										}

										MOVCHEQUES3 movCheque3ro = new MOVCHEQUES3(EN);

										//Graba en los movimientos
										if (EsCobros)
										{
											// Collections register a new cheque with NUMINT_ 0.
											// Its NUMINT_ after Agregar is stored in the movement,
											// which starts in stock.
											CHEQUES3 cheque = new CHEQUES3(EN)
											{
												NUMINT_ = 0,
												BANCO_ = FuncionesComunes.NNInt16(vFila[EN.dl.CLF_BCOEMISOR()]),
												FECHA_ = Cab.FECHA_,
												FECVEN_ = FuncionesComunes.NNDate(vFila[EN.dl.CCU_FECHVTO()]),
												NOALAO_ = FuncionesComunes.NNBoolean(vFila[EN.dl.CXNOALAORD()]),
												TERCER_ = FuncionesComunes.NNBoolean(vFila[EN.dl.CLF_TERCERO()]),
												MONEDA_ = FuncionesComunes.NNInt16(vFila[EN.dl.CXMONEDA()]),
												MONTO_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CLF_VALOR()]),
												NUMERO_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXNROCHEQUE()]),
												TITULA_ = FuncionesComunes.NNString(vFila[EN.dl.CLF_TITULAR()]),
												TASA_ = FuncionesComunes.NNDecimal(vFila[EN.dl.CXTASA()]),
												DOCUME_ = FuncionesComunes.NNBoolean(vFila[EN.dl.CLF_DOCUME()]),
												E_CHEQ_ = FuncionesComunes.NNBoolean(vFila[EN.dl.CCU_E_CHEQ()])
											};

											if (!cheque.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELCHEQUEDETERCEROS() + cheque.NUMERO_);
											}

											movCheque3ro.NUMINT_ = cheque.NUMINT_;
											movCheque3ro.ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EEstadosCheques.ENTER_STOCK);
										}
										else
										{
											// Other voucher types reference an existing cheque
											// through the non-accounting-number column and mark it
											// delivered.
											movCheque3ro.NUMINT_ = FuncionesComunes.NNInt32(vFila[EN.dl.CXNOC_NUMINT()]);
											movCheque3ro.ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EEstadosCheques.ecEntregado);
										}

										movCheque3ro.FECHA_ = Cab.FECHA_;
										movCheque3ro.ASIENT_ = detAsi.NUMERO_;
										movCheque3ro.REGLON_ = detAsi.REGLON_;
										movCheque3ro.CAJA_ = TurnoCaja;

										if (!movCheque3ro.Agregar())
										{
											throw new Exception(EN.dl.CNOSEPUDOGRABARELMOVIMIENTODECHEQUEPROPIO());
										}
									}
								}
							}
							break;
						#endregion
						#region DESCUENTOS
						// Discounts are posted only when the discount table is valid and the
						// header discount is non-zero.
						case FuncionesComunes.EImputaciones.DESCUENTOS:
							if (FuncionesComunes.ValidarDataTable(DtDtos()) && Cab.DESCUE_!=0)
							{
								foreach (DataRow vFila in DtDtos().Rows)
								{
									if (EN.Worker != null && EN.Worker.CancellationPending)
									{
										throw new Exception(EN.dl.CANULARSEEJECUCION());
									}

									// Zero-amount discount rows are skipped. Each remaining row
									// posts to its own account at rate 1.
									if (FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]) != 0)
									{
										detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
										detAsi.CUENTA_ = FuncionesComunes.NNString(vFila[EN.dl.CXCUENTA()]);
										detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
										detAsi.MONTO_ = Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXITEMTOTAL()]), 4);
										detAsi.OBSERV_ = Asi.CONCEP_;
										detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
										detAsi.TASA_ = 1;

										if (detAsi.MONTO_ < 0)
										{
											detAsi.MONTO_ = Abs(detAsi.MONTO_);
											detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
										}

										// Added after the sign swap, as in the other payment
										// cases.
										if (difRedo != 0)
										{
											detAsi.MONTO_ += difRedo;
											difRedo = 0;
										}

										if (detAsi.TIPO_ == EN.dl.CDEBE())
										{
											vDebe += detAsi.MONTO_;
										}
										else
										{
											vHaber += detAsi.MONTO_;
										}

										if (!detAsi.Agregar())
										{
											throw new Exception(EN.dl.CERRORALGRABARDESCUENTODEVENTA());
										}
									}
								}
							}
							break;
						#endregion
						#region RETENCIONES
						// Every one of these withholding codes shares this path. The code of the
						// configuration row is passed to the lookup below.
						case FuncionesComunes.EImputaciones.RETENCIONES1:
						case FuncionesComunes.EImputaciones.RETENCIONES2:
						case FuncionesComunes.EImputaciones.RETENCIONES3:
						case FuncionesComunes.EImputaciones.RETENCIONES4:
						case FuncionesComunes.EImputaciones.RETENCIONES5:
						case FuncionesComunes.EImputaciones.RETENCIONES6:
						case FuncionesComunes.EImputaciones.RETENCIONESA:
						case FuncionesComunes.EImputaciones.RETENCIONESB:
						case FuncionesComunes.EImputaciones.RETENCIONESC:
						case FuncionesComunes.EImputaciones.RETENCIONESD:
							if (FuncionesComunes.ValidarDataTable(DtRetDin()))
							{
								// A separate voucher instance is used for looking up each
								// withholding's configuration and numbering, leaving this
								// instance's state untouched.
								BEComproCon retencion = new BEComproCon(EN);
								
								foreach(DataRow vFila in DtRetDin().Rows)
								{
									if (EN.Worker != null && EN.Worker.CancellationPending)
									{
										throw new Exception(EN.dl.CANULARSEEJECUCION());
									}

									// Only rows with a positive value are posted. Zero and
									// negative values are skipped.
									if (FuncionesComunes.NNDecimal(vFila[EN.dl.CXLF_VALOR()]) > 0)
									{
										retencion.Codigo = FuncionesComunes.NNString(vFila[EN.dl.CXRET_CODIGO()]);

										// Looks up the withholding's own configuration by its code
										// and the current imputation code.
										DataTable ic = retencion.AutoAsiento(FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CIMP_AUTOASIENTOS()]), EN.dl.CVACIO());
										
										// A line is written only when the code is not empty and
										// the lookup returns exactly one row. Zero or several rows
										// skip the withholding.
										if (!String.IsNullOrEmpty(retencion.Codigo) && ic.Rows.Count == 1)
										{
											DataRow r = ic.Rows[0];

											detAsi.REGLON_ += FuncionesComunes.NNInt16(1);

											// The configured account is preferred, and the
											// withholding's own configured account is the
											// fallback.
											if (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
											{
												detAsi.CUENTA_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
											}
											else
											{
												detAsi.CUENTA_ = FuncionesComunes.NNString(r[EN.dl.CXCUENTA()]);
											}

											detAsi.TIPO_= FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
											detAsi.MONTO_= Round(FuncionesComunes.NNDecimal(vFila[EN.dl.CXLF_VALOR()]), 4);
											detAsi.OBSERV_ = Asi.CONCEP_;
											detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
											detAsi.TASA_ = 1;

											if (detAsi.MONTO_ < 0)
											{
												detAsi.MONTO_ = Abs(detAsi.MONTO_);
												detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
											}

											if (detAsi.TIPO_ == EN.dl.CDEBE())
											{
												vDebe += detAsi.MONTO_;
											}
											else
											{
												vHaber += detAsi.MONTO_;
											}

											if (!detAsi.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE());
											}

											//Grabar ret en su tabla
											DETRETENCIONES detRet = new DETRETENCIONES(EN)
											{
												ASIENT_ = detAsi.NUMERO_,
												REGLON_ = detAsi.REGLON_,
												NUMINT_ = 0,
												COMPRO_ = FuncionesComunes.NNString(vFila[EN.dl.CXRET_CODIGO()]),
												DESCRI_ = FuncionesComunes.NNString(vFila[EN.dl.CXDESCRIP()]),
												TOTAL_= detAsi.MONTO_,
												OBSERV_ = Left(FuncionesComunes.NNString(vFila[EN.dl.CXLF_TEXTO()]).Trim(' ') + EN.dl.CSTRSEPARADOR() + detAsi.OBSERV_, 10240)
											};

											//Generar el nro si es generado. Si no lo agarro de la grilla, porque fue editado
											if (retencion.EsGenerado)
											{
												// Generated withholdings take the next number from
												// the withholding voucher's letter. Otherwise the
												// number and date come from the grid row, which may
												// have been edited.
												retencion.Letra = retencion.Com.LETRA_;
												retencion.GetProximoNro(1, 0, false);

												detRet.NUMERO_ = retencion.NroComGraba;
												detRet.FECHA_ = Cab.FECHA_;
											}
											else
											{
												detRet.NUMERO_ = FuncionesComunes.NNString(vFila[EN.dl.CLF_NUMERO()]);
												detRet.FECHA_ = FuncionesComunes.NNDate(vFila[EN.dl.CLF_FECHA()]);
											}

											// The saved withholding's NUMINT_ is read afterwards
											// to link its calculation rows.
											if (!detRet.Agregar())
											{
												throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLEDERETENCIONES() + detRet.COMPRO_+ EN.dl.CSTRSEPARADOR2() + detRet.NUMERO_+ EN.dl.CPOR() + detRet.TOTAL_);
											}

											// Calculation rows are selected by a filter string
											// built from the withholding code.
											DataRow[] rows = this.DtRetDet().Select(EN.dl.CXTP() + detRet.COMPRO_ + EN.dl.CSTRCOMILLAS());
											DETRETMOV detr = new DETRETMOV(EN);

											foreach (DataRow vFila1 in rows)
											{
												// Each calculation row is saved with NUMINT_ reset
												// to 0 on the reused object and with NUMRET_
												// pointing at the withholding just saved.
												detr.NUMINT_ = 0;
												detr.NUMRET_ = detRet.NUMINT_;
												detr.CODIGO_ = FuncionesComunes.NNString(vFila1[EN.dl.CXC()]);
												detr.ORDEN_ = FuncionesComunes.NNInt16(vFila1[EN.dl.CXO()]);
												detr.FORMUL_ = FuncionesComunes.NNString(vFila1[EN.dl.CXF()]);
												detr.TIPO_ = FuncionesComunes.NNInt16(vFila1[EN.dl.CXTP()]);
												detr.VALOR_ = FuncionesComunes.NNString(vFila1[EN.dl.CXVAL()]);
												detr.IMPRIM_ = FuncionesComunes.NNInt16(vFila1[EN.dl.CXIMPRIMIR()]);

												if (!detr.Agregar())
												{
													throw new Exception(EN.dl.CNOSEPUDOGRABARELMOVIMIENTODERETENCIONES());
												}
											}
										}
									}
								}
							}

							break;
						#endregion
						#region CUPONES EN LIQUIDACIÓN
						// In card settlement mode, one line for the voucher total covers every
						// coupon being settled.
						case FuncionesComunes.EImputaciones.CUPONESENLIQ:
							if (EnModoLiqTar && DtCupLiq().Rows.Count > 0)
							{
								detAsi.REGLON_ += FuncionesComunes.NNInt16(1);
								string ctaAAcargar = EN.dl.CVACIO();

								//Primero busco en el auto asiento  --EFECTIVO-- pero deberia ser siempre la de efect que esta en el comprobante
								//Puede que esté mal en el auto asiento por eso busco la que esta en el comprobante que es la que existe mejor dicho la que necesariamente debe existir.
								if (Esimputable(FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()])))
								{
									ctaAAcargar = FuncionesComunes.NNString(vFilaAuto[EN.dl.CXCUENTA()]);
								}
								else if (Esimputable(Cta.CUENTA_))
								{
									ctaAAcargar = Cta.CUENTA_;
								}
								else
								{
									throw new Exception(EN.dl.CNOEXISTECTA());
								}

								// Uses the configured account when it is postable and otherwise
								// the voucher account, as chosen above.
								detAsi.CUENTA_ = ctaAAcargar;
								detAsi.TIPO_ = FuncionesComunes.NNString(vFilaAuto[EN.dl.CTIPO_MOVIMIENTO()]);
								// The total is used unrounded at rate 1.
								detAsi.MONTO_ = Cab.TOTAL_;
								detAsi.OBSERV_ = Cab.COMPRO_ + EN.dl.CSTRSEPARADOR() + Cab.NROCOM_ + EN.dl.CSTRSEPARADOR2() + Cab.OBSERV_;
								detAsi.CENCOS_ = FuncionesComunes.NNInt16(CentroDeCostoGral == 0 ? FuncionesComunes.NNInt16(vFilaAuto[EN.dl.CXCENCOS()]) : CentroDeCostoGral);
								detAsi.TASA_ = 1;

								if (detAsi.MONTO_ < 0)
								{
									detAsi.MONTO_ = Abs(detAsi.MONTO_);
									detAsi.TIPO_ = ((detAsi.TIPO_ == EN.dl.CDEBE()) ? EN.dl.CHABER() : EN.dl.CDEBE()).ToString();
								}

								if (detAsi.TIPO_ == EN.dl.CDEBE())
								{
									vDebe += detAsi.MONTO_;
								}
								else
								{
									vHaber += detAsi.MONTO_;
								}

								if (!detAsi.Agregar(false, ref vError))
								{
									throw new Exception(EN.dl.CNOSEPUDOGRABARELDETALLE() + vError);
								}

								//Graba en los movimientos de cupones
								MOVCUPONES movCupon = new MOVCUPONES(EN);

								// Every settled coupon is marked collected and linked to the same
								// single line.
								foreach (DataRow vFila in DtCupLiq().Rows)
								{
									movCupon.NUMINT_ = FuncionesComunes.NNInt32(vFila[EN.dl.CNUMINT()]);
									movCupon.ASIENT_ = detAsi.NUMERO_;
									movCupon.REGLON_ = detAsi.REGLON_;
									movCupon.ESTADO_ = FuncionesComunes.NNInt16(FuncionesComunes.EstadosTarjeta.COBRADO);
									// The movement date comes from the entry, while most other
									// movements here use the voucher header date.
									movCupon.FECHA_ = Asi.FECHA_;
									movCupon.CAJA_ = TurnoCaja;

									if (!movCupon.Agregar(false, ref vError))
									{
										throw new Exception(EN.dl.CNOSEPUDOGRABARELMOVIMIENTODEPAGOCONTARJETA() + vError);
									}	
								}
							}
							break;
							#endregion
					}
				}

				// Difference between debits and credits after every configuration row has been
				// processed.
				decimal tt = vDebe - vHaber;

				if (Abs(tt) > 0)
				{
					// Up to 0.09 is absorbed by the last saved line. For example, debits of 100.05
					// against credits of 100 give 0.05. A credit line rises by 0.05, or a debit
					// line falls by 0.05.
					if (Abs(tt) <= FuncionesComunes.NNDecimal(0.09))//Hago que el total de debe y haber sea igual
					{
						if (detAsi.TIPO_ == EN.dl.CHABER())
						{
							detAsi.MONTO_ += tt;
						}
						else
						{
							detAsi.MONTO_ -= tt;
						}

						// The adjusted amount is written back to the line already saved. The
						// result of Modificar is not checked.
						detAsi.Modificar();

						// Brings the running totals in line with the adjusted amount, so the
						// comparison below sees them balanced.
						if (detAsi.TIPO_ == EN.dl.CDEBE())
						{
							vDebe -= tt;
						}
						else
						{
							vHaber += tt;
						}
					}
				}

				// Both totals are rounded to 2 places before comparing, so differences below half
				// a cent are ignored.
				vDebe = Round(vDebe, 2);
				vHaber = Round(vHaber, 2);

				// Any remaining imbalance, including one larger than the 0.09 tolerance, stops the
				// entry with both totals in the message.
				if (vDebe != vHaber)
				{
					throw new Exception(EN.dl.CEL() + vDebe.ToString() + EN.dl.CNODIFIERE() + vHaber.ToString());
				}
			}
			else
			{
				// No configuration rows means no lines could be generated, which is treated as an
				// error.
				throw new Exception(EN.dl.CERRORALGUARDARLASCUENTAS());
			}
		}
	}
}
