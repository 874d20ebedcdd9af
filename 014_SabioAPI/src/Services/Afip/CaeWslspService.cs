/*
 * Requests and records the CAE for a livestock or poultry settlement through WSLSP, starting from
 * an accounting movement identified by its entry number. SolicitarCaeAsync reads the movement, its
 * voucher type, the account and its delivery-note and cut rows. It gets a cached ticket and asks
 * WSLSP for the last authorized number of the point of sale. Only when the movement's number
 * follows that number does it build and send the ganadera or avícola request; it then stores the
 * CAE on the tracked movement and saves. The two public query methods reuse the same connection
 * path through ConectarAsync and return -1 or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Afip;
using SabioDbContext;
using WSLSP;
using SabioAPI.Services.Playground;

namespace SabioAPI.Services.Afip
{
	/// <summary>
	/// Liquidaciones electrónicas (WSLSP) de la LSP: con el número del talonario
	/// <c>GENCAE</c> arma el <c>generarLiquidacion</c> o
	/// <c>generarLiquidacionAvicola</c> y guarda el CAE sobre el movimiento
	/// contable del asiento.
	///
	/// <para>WSLSP NO acepta reintento en falla: correlativo estricto con
	/// ARCA. Por eso antes de pedir se consulta al último número del punto de venta
	/// y, si tiene autorizado el número del asiento, se toma ese mismo comprobante
	/// como válido en vez de pedir otro.</para>
	/// </summary>
	public class CaeWslspService : ServiceErrorBase, ICaeWslspService
	{
		private ISistemaConfigService _sistemaConfigService;
		/// <summary>
		/// Ticket cache keyed by alias, CUIT and the "wslsp" service name; the factory passed to
		/// GetAsync is what requests a new ticket from WslspConexion.
		/// </summary>
		private IAfipTokenCache _tokenCache;

		public CaeWslspService(ISistemaConfigService sistemaConfigService, IAfipTokenCache tokenCache)
		{
			_sistemaConfigService = sistemaConfigService;
			_tokenCache = tokenCache;
		}

		/// <summary>
		/// Returns a response whose Errores list explains every early exit; no exception escapes.
		/// Each lookup failure returns before any call to ARCA. Any exception after the CAE was
		/// obtained is reported as GuardadoFallido instead of as an error.
		/// </summary>
		public async Task<SolicitarCaeResponseDTO> SolicitarCaeAsync(SabioDbContext.SabioDbContext db, string alias, int asiento, bool testing, CancellationToken ct = default)
		{
			var response = new SolicitarCaeResponseDTO();
			// En las bases demo del Playground, producción es imposible: siempre
			// homologación.
			var demo = BasesDemo.EsDemo(db);
			// Demo bases are forced to homologation even when the caller asked for production, so
			// every later choice that depends on testing also follows the homologation values.
			testing |= demo;

			var mov = await db.Movcontables.FirstOrDefaultAsync(m => m.Asient == asiento, ct);
			if (mov == null)
			{
				response.Errores.Add(new MensajeAfipDTO(0, $"No se encontró el movimiento contable del asiento {asiento}."));
				return response;
			}

			// Punto de venta (4 dígitos), número (8 dígitos) y letra del comprobante del asiento.
			var (ptoVta, numero, letra) = ParseNrocom(mov.Nrocom);

			// El comprobante AFIP para el talonario; sin código, liquidación (180).
			var tipo = (await db.Tbl_Compro_Iva.AsNoTracking()
				.Where(t => t.Codcom == mov.Compro && t.Letra == letra).Select(t => (short?)t.Codigo).FirstOrDefaultAsync(ct)).GetValueOrDefault();
			// tipo is 0 when no Tbl_Compro_Iva row matches the movement's comprobante and letter,
			// so that case never reaches this rejection and falls through to the 180 default
			// below.
			if (tipo >= 186)
			{
				// 186 en adelante es compra directa: todavía se emite desde el escritorio.
				response.Errores.Add(new MensajeAfipDTO(0, $"La liquidación de compra directa ({mov.Compro}, código ARCA {tipo}) todavía se emite desde el escritorio."));
				return response;
			}
			if (tipo == 0) tipo = (short)180;

			// La cuenta de la liquidación: CUIT + RUCA (Numer2).
			var cuenta = await db.Cuentas.AsNoTracking().Where(c => c.Numint == mov.Ctacte).Select(c => new { c.Cuit, c.Numer2 }).FirstOrDefaultAsync(ct);
			if (cuenta == null)
			{
				response.Errores.Add(new MensajeAfipDTO(0, $"No se encontró la cuenta {mov.Ctacte} de la liquidación."));
				return response;
			}

			// Tipo de liquidación, categorías y códigos del entorno GENCAE.
			var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
			// A null config means there is no GENCAE entry for this point of sale with WSLSP, or
			// no certificate; the message differs only for demo bases.
			var config = WslspConexion.Resolver(parametros, ptoVta, testing, false);
			if (config == null)
			{
				response.Errores.Add(new MensajeAfipDTO(0, demo
						? "Esta es una base de demo del Playground: factura electrónico sólo contra la homologación de ARCA, con el certificado de prueba de Sabio, y este servidor no lo tiene. Copialo en playground/cae-homologacion.pfx de la carpeta pública (o completá Settings:Playground:CaeCertificado), o apagá la factura electrónica del talonario."
						: $"No hay configuración de CAE (GENCAE{ptoVta:D4} con WSLSP) o certificado (CAECERT)."));
				return response;
			}

			// Homologation always uses a fixed CUIT; production reads it from the database, where
			// 0 means it could not be found.
			var cuit = testing ? 20251416088L : await WslspConexion.ObtenerCuitEmpresaAsync(db, ct);
			if (cuit == 0)
			{
				response.Errores.Add(new MensajeAfipDTO(0, "No se pudo determinar el CUIT de la empresa para producción."));
				return response;
			}

			var observ = (mov.Observ ?? string.Empty).ToUpperInvariant();
			// Settlement kind comes from the movement's observation text. Because esAvicola
			// selects the poultry branch first, a text such as "POLLO Y CERDO" is treated as
			// avícola and esCerdo is ignored.
			var esAvicola = observ.Contains("AVICOLA") || observ.Contains("POLLO");
			var esCerdo = observ.Contains("CERDO") || observ.Contains("PORCIN");

			// Distinct delivery-note numbers of the consignments liquidated by this entry; nulls
			// are filtered out so Remitos can trim every item.
			var remitos = await db.V_Liquido_Consignados_Monto.AsNoTracking()
				.Where(v => v.Liqpro == asiento && v.Nrorem != null)
				.Select(v => v.Nrorem).Distinct().ToListAsync(ct);

			var cortes = await db.V_Cortes_Liquidados.AsNoTracking()
				.Where(v => v.Liqpro == asiento).ToListAsync(ct);

			try
			{
				// The same auth object serves the sequence query, the lookup of an existing
				// authorization and the final request.
				var ticket = await _tokenCache.GetAsync(alias, cuit, "wslsp",
					() => WslspConexion.PedirTicketAsync(config, cuit, testing));
				var auth = new WSLSP.Auth { cuit = cuit, token = ticket.Token, sign = ticket.Sign };
				var ws = new LspPortTypeClient(LspPortTypeClient.EndpointConfiguration.LSP, config.UrlService);

				// WSLSP no acepta reintento en falla: correlativo estricto con
				// ARCA. Antes de pedir se consulta el último número del punto de venta;
				// si tiene autorizado exactamente el número de este asiento, se toma
				// ese mismo comprobante como válido.
				var ultimo = await UltimoAsync(ws, auth, ptoVta, tipo);
				// The number is already used in ARCA. Only a voucher whose date and commission
				// match this movement is taken as this same settlement. Any other voucher stops
				// the process without asking for a CAE.
				if (ultimo >= numero)
				{
					var autorizada = await ConsultarAsync(ws, auth, ptoVta, tipo, numero, esAvicola);
					// A match means an earlier attempt was authorized but never saved. The CAE is
					// recorded from the existing header, and no new request is sent.
					if (autorizada != null && EsLaMisma(autorizada, mov.Fecha, mov.Descue ?? 0))
					{
						Grabar(mov, autorizada.Cabecera);
						await db.SaveChangesAsync(ct);
						response.Autorizado = true;
						response.Cae = mov.Nrocae;
						response.CaeVencimiento = mov.Feccae;
						response.CbteNro = numero;
						response.Obsolmedornes.Add(new MensajeAfipDTO(0, "ARCA ya había autorizado esta liquidación en un intento anterior que se cortó: se usó ese mismo CAE."));
						return response;
					}
					response.Errores.Add(new MensajeAfipDTO(0,
						$"ARCA ya tiene autorizado el número {numero} (último autorizado: {ultimo}) para otra liquidación. " +
						"No se pidió CAE. Volvé a grabar: el sistema toma el número siguiente."));
					return response;
				}
				// -1 means the last-number query gave no usable answer, and the request goes ahead
				// anyway. Otherwise the number must be exactly next: with numero 15, ultimo 14
				// proceeds while ultimo 12 is refused.
				if (ultimo != -1 && ultimo != numero - 1)
				{
					response.Errores.Add(new MensajeAfipDTO(0, $"El número {numero} no es correlativo con ARCA (último autorizado: {ultimo}). No se solicitó CAE."));
					return response;
				}

				// Clears the CAE on the tracked entity before the call; the change reaches the
				// database only through a later SaveChangesAsync.
				mov.Nrocae = string.Empty;
				CabeceraLiquidacionRespuesta cabecera;
				CodigoDescripcion[] errores;
				if (esAvicola)
				{
					var peticion = ArmarAvicola(parametros, mov, cuenta.Cuit, cuenta.Numer2 ?? 0, ptoVta, numero, config.NroRuca, remitos, cortes, testing);
					var respuesta = (await ws.generarLiquidacionAvicolaAsync(auth, peticion)).respuesta;
					cabecera = respuesta?.cabecera;
					errores = respuesta?.errores;
				}
				else
				{
					var peticion = ArmarGanadera(parametros, mov, cuenta.Cuit, cuenta.Numer2 ?? 0, ptoVta, numero, config.NroRuca, remitos, cortes, esCerdo, testing);
					var respuesta = (await ws.generarLiquidacionAsync(auth, peticion)).respuesta;
					cabecera = respuesta?.cabecera;
					errores = respuesta?.errores;
				}
				// ARCA's errors are copied even when a CAE also comes back, so an authorized
				// response can still carry messages.
				response.Errores.AddRange(WslspConexion.Errores(errores));

				// A missing header or a header without caeSpecified counts as not authorized; the
				// generic message is added only when ARCA sent no error of its own.
				if (cabecera == null || !cabecera.caeSpecified)
				{
					if (response.Errores.Count == 0)
					{
						response.Errores.Add(new MensajeAfipDTO(0, "ARCA no devolvió el CAE de la liquidación."));
					}
					return response;
				}

				// Autorizado is set before Grabar and the save, so any exception from here on is
				// caught by the filtered catch below and the CAE is still returned.
				response.Autorizado = true;
				response.Cae = cabecera.cae.ToString(CultureInfo.InvariantCulture);
				response.CaeVencimiento = cabecera.fechaVencimientoCae;
				response.CbteNro = numero;

				Grabar(mov, cabecera);
				await db.SaveChangesAsync(ct);
			}
			catch (Exception ex) when (response.Autorizado)
			{
				// Si ARCA ya devolvió el CAE, un fallo _después_ no puede pasar por
				// "no se emitió, reintentá": el comprobante es válido y WSLSP no
				// vuelve a dejar pedirlo. Se devuelve el CAE para imprimir.
				Comunes.MyLogger.logger.Error(ex, "CAE {Cae} de la liquidación autorizado por ARCA (asiento {Asiento}, alias {Alias}), pero no se pudo guardar.", response.Cae, asiento, alias);
				// Tells the caller the CAE is valid in ARCA but not stored on the movement.
				response.GuardadoFallido = true;
			}
			catch (Exception ex)
			{
				// Reached only while Autorizado is false, so nothing was authorized and the
				// exception text goes back as an error.
				Comunes.MyLogger.logger.Error(ex, "Error al solicitar el CAE WSLSP del asiento {Asiento} alias {Alias}", asiento, alias);
				response.Errores.Add(new MensajeAfipDTO(0, $"Error al solicitar el CAE de la liquidación: {ex.Message}"));
			}

			return response;
		}

		/// <summary>
		/// Returns -1 for a non-positive point of sale, for missing configuration or CUIT, when
		/// WSLSP reports errors with number 0, and for any exception. A cbteTipo of zero or less is
		/// queried as 180.
		/// </summary>
		public async Task<int> ObtenerUltimoNumeroAfipAsync(SabioDbContext.SabioDbContext db, string alias, int ptoVta, short cbteTipo, bool testing, CancellationToken ct = default)
		{
			try
			{
				if (ptoVta <= 0)
				{
					return -1;
				}
				var conectado = await ConectarAsync(db, alias, ptoVta, testing, ct);
				if (conectado == null)
				{
					return -1;
				}
				var (ws, auth) = conectado.Value;
				return await UltimoAsync(ws, auth, ptoVta, cbteTipo <= 0 ? (short)180 : cbteTipo);
			}
			catch (Exception ex)
			{
				MyLogger.logger.Warning(ex, "No se pudo consultar el último número de WSLSP (alias {Alias}, pv {Pv}, tipo {Tipo}).", alias, ptoVta, cbteTipo);
				return -1;
			}
		}

		/// <summary>
		/// Returns false on any failure or missing configuration. The poultry query is chosen with
		/// the same AVICOLA/POLLO text test used by SolicitarCaeAsync, and the match uses EsLaMisma
		/// with the given date and commission.
		/// </summary>
		public async Task<bool> EsMismaLiquidacionAutorizadaAsync(SabioDbContext.SabioDbContext db, string alias, int ptoVta, short cbteTipo, long numero, DateTime fecha, decimal comision, string observ, bool testing, CancellationToken ct = default)
		{
			try
			{
				var conectado = await ConectarAsync(db, alias, ptoVta, testing, ct);
				if (conectado == null)
				{
					return false;
				}
				var (ws, auth) = conectado.Value;
				var esAvicola = (observ ?? string.Empty).ToUpperInvariant().Contains("AVICOLA")
					|| (observ ?? string.Empty).ToUpperInvariant().Contains("POLLO");
				var autorizada = await ConsultarAsync(ws, auth, ptoVta, cbteTipo <= 0 ? (short)180 : cbteTipo, (int)numero, esAvicola);
				return autorizada != null && EsLaMisma(autorizada, fecha, comision);
			}
			catch (Exception ex)
			{
				MyLogger.logger.Warning(ex, "No se pudo consultar la liquidación {Numero} en WSLSP (alias {Alias}, pv {Pv}).", numero, alias, ptoVta);
				return false;
			}
		}

		/// <summary>
		/// Config + ticket de WSLSP + el que factura, listo para llamar al servicio.
		/// Null si falta el CUIT o la configuración para el entorno
		/// (el que llama decide qué mensaje dar porque cada método nota errores distintos).
		/// </summary>
		private async Task<(LspPortTypeClient ws, WSLSP.Auth auth)?> ConectarAsync(
			SabioDbContext.SabioDbContext db, string alias, int ptoVta, bool testing, CancellationToken ct)
		{
			// Applies the same demo-base override as SolicitarCaeAsync, so both paths resolve the
			// same environment and CUIT for a given base.
			testing |= BasesDemo.EsDemo(db);
			var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
			var config = WslspConexion.Resolver(parametros, ptoVta, testing, false);
			if (config == null)
			{
				return null;
			}
			var cuit = testing ? 20251416088L : await WslspConexion.ObtenerCuitEmpresaAsync(db, ct);
			if (cuit == 0)
			{
				return null;
			}
			var auth = await _tokenCache.GetAsync(alias, cuit, "wslsp",
				() => WslspConexion.PedirTicketAsync(config, cuit, testing));
			return (new LspPortTypeClient(LspPortTypeClient.EndpointConfiguration.LSP, config.UrlService),
				new WSLSP.Auth { cuit = cuit, token = auth.Token, sign = auth.Sign });
		}

		/// <summary>
		/// Builds the livestock request. Type and category come from parameters when the key
		/// exists, otherwise from fixed defaults. A key whose Numer1 is null yields 0, not the
		/// default.
		/// </summary>
		private static GenerarLiquidacionSolicitud ArmarGanadera(Dictionary<string, ParametrosModel> parametros, MovcontablesModel mov, string cuitCuenta, int rucaCuenta, int ptoVta, int numero, long nroRuca, List<string> remitos, List<V_Cortes_LiquidadosModel> cortes, bool esCerdo, bool testing)
		{
			var tipoLiquidacion = parametros.TryGetValue("WSLSP-TIPO", out var tipo) ? (short)(tipo.Numer1 ?? 0) : (short)6;
			short operacion = 3, caracterEmisor = 7, caracterReceptor = 4;
			long codCategoria = parametros.TryGetValue("WSLSP-CATE", out var cate) ? (long)(cate.Numer1 ?? 0) : 510208;
			// The pork variant changes the operation, both character codes and the category, which
			// is read from WSLSP-CATP instead of WSLSP-CATE.
			if (esCerdo)
			{
				operacion = 103;
				caracterEmisor = 106;
				caracterReceptor = 102;
				codCategoria = parametros.TryGetValue("WSLSP-CATP", out var catp) ? (long)(catp.Numer1 ?? 0) : 52030302;
			}
			var alicuota = mov.Alicu1 ?? 0;
			var cuitComprador = WslspConexion.SoloDigitos(cuitCuenta);

			var peticion = new GenerarLiquidacionSolicitud
			{
				codOperacion = operacion,
				remito = Remitos(remitos),
				gasto = new[] { Comision(mov, alicuota) },
				datosLiquidacion = new DatosLiquidacionSolicitud
				{
					codMotivo = 5,
					fechaComprobante = mov.Fecha,
					fechaOperacion = mov.Fecha,
					fechaRecepcionSpecified = false,
					fechaFaenaSpecified = false,
					frigorifico = new FrigorificoSolicitud
					{
						cuit = cuitComprador,
						nroPlanta = testing ? 1 : 1970
					}
				},
				emisor = new EmisorSolicitud
				{
					codCaracter = caracterEmisor,
					tipoComprobante = 180,
					puntoVenta = ptoVta,
					nroComprobante = numero,
					nroRUCASpecified = nroRuca != 0,
					nroRUCA = nroRuca == 0 ? 0 : (testing ? 1011 : nroRuca)
				},
				receptor = new ReceptorSolicitud
				{
					codCaracter = caracterReceptor,
					operador = new ReceptorOperadorSolicitud
					{
						cuit = testing ? 30160000011 : cuitComprador,
						nroRUCASpecified = true,
						nroRUCA = testing ? 1011 : rucaCuenta
					}
				},
				tributo = Tributos(mov)
			};
			// One detail item per cut. Cuts whose net rounds to zero, or with zero quantity, are
			// dropped: a Neto_Entero of 0.4 rounds to 0 and is skipped. An unparsable Codafi gives
			// codCorte 0.
			peticion.itemDetalleLiquidacion = cortes
				.Where(c => Math.Round((decimal)(c.Neto_Entero ?? 0)) != 0 && (c.Can_Entera ?? 0) != 0)
				.Select(c => new ItemDetalleLiquidacionSolicitud
				{
					tipoLiquidacion = tipoLiquidacion,
					codCorte = short.TryParse(c.Codafi?.Trim(), out var codAfip) ? codAfip : (short)0,
					codCorteSpecified = true,
					alicuotaIVA = alicuota,
					alicuotaIVASpecified = true,
					cantidad = c.Can_Entera ?? 0,
					cantidadPorCorte = c.Can_Entera ?? 0,
					cantidadPorCorteSpecified = true,
					cuitClienteSpecified = false,
					cantidadCabezasSpecified = false,
					cantidadKgVivoSpecified = false,
					nroTropaSpecified = true,
					nroTropa = 1,
					precioRecuperoSpecified = false,
					precioUnitario = Math.Round((decimal)(c.Neto_Entero ?? 0), 3),
					codCategoria = codCategoria
				}).ToArray();
			return peticion;
		}

		private static GenerarLiquidacionAvicolaSolicitud ArmarAvicola(Dictionary<string, ParametrosModel> parametros, MovcontablesModel mov, string cuitCuenta, int rucaCuenta, int ptoVta, int numero, long nroRuca, List<string> remitos, List<V_Cortes_LiquidadosModel> cortes, bool testing)
		{
			// The poultry type reads Numer2 of WSLSP-TIPO, whereas the livestock request reads
			// Numer1 of the same key.
			var tipoLiquidacion = parametros.TryGetValue("WSLSP-TIPO", out var tipo) ? (short)(tipo.Numer2 ?? 0) : (short)7;
			var tipoCarneAviar = parametros.TryGetValue("WSLSP-AVIA", out var avia) ? (short)(avia.Numer1 ?? 0) : (short)6;
			var codCategoria = parametros.TryGetValue("WSLSP-CATE", out var cate) ? (long)(cate.Numer1 ?? 0) : 1;
			var alicuota = mov.Alicu1 ?? 0;

			var peticion = new GenerarLiquidacionAvicolaSolicitud
			{
				codOperacion = 203,
				remito = Remitos(remitos),
				gasto = new[] { Comision(mov, alicuota) },
				datosLiquidacion = new DatosLiquidacionAvicolaSolicitud
				{
					codMotivo = 203,
					fechaComprobante = mov.Fecha,
					fechaOperacion = mov.Fecha,
					condicionVenta = new[] { new CondicionVentaSolicitud { codigo = 1 } }
				},
				emisor = new EmisorAvicolaSolicitud
				{
					codCaracter = 206,
					tipoComprobante = 157,
					puntoVenta = ptoVta,
					nroComprobante = numero,
					nroRUCASpecified = nroRuca != 0,
					nroRUCA = nroRuca == 0 ? 0 : (testing ? 333 : nroRuca)
				},
				receptor = new ReceptorAvicolaSolicitud
				{
					codCaracter = 202,
					nroRUCASpecified = true,
					nroRUCA = testing ? 333 : rucaCuenta,
					tipoDoc = 80,
					nroDoc = testing ? 20190000037 : WslspConexion.SoloDigitos(cuitCuenta)
				},
				tributo = Tributos(mov)
			};
			// Unlike the livestock request, no cut is filtered out here. A Codafi that parses to a
			// non-zero number overrides the WSLSP-AVIA default for tipoCarneAviar.
			peticion.itemDetalleLiquidacion = cortes.Select(c => new ItemDetalleLiquidacionAvicolaSolicitud
			{
				tipoLiquidacion = tipoLiquidacion,
				alicuotaIVA = alicuota,
				alicuotaIVASpecified = true,
				cantidad = c.Can_Entera ?? 0,
				cuitClienteSpecified = false,
				precioUnitario = Math.Round((decimal)(c.Neto_Entero ?? 0), 3),
				codCategoriaSpecified = true,
				codCategoria = codCategoria,
				tipoCarneAviar = short.TryParse(c.Codafi?.Trim(), out var codAfip) && codAfip != 0 ? codAfip : tipoCarneAviar,
				tipoCarneAviarSpecified = true
			}).ToArray();
			return peticion;
		}

		// Los últimos 13 caracteres de cada remito, con un cero delante.
		private static RemitoSolicitud[] Remitos(List<string> remitos)
		{
			// An empty list yields one fixed remito value. Otherwise each number is trimmed, cut
			// to its last 13 characters, prefixed with "0" and deduplicated: "0001-00001234"
			// becomes "00001-00001234".
			return remitos.Count == 0
				? new[] { new RemitoSolicitud { nroRemito = "12345-12345678" } }
				: remitos.Select(r => r.Trim()).Select(r => "0" + (r.Length <= 13 ? r : r.Substring(r.Length - 13))).Distinct().Select(r => new RemitoSolicitud { nroRemito = r }).ToArray();
		}

		/// <summary>Comisión del consignatario, con su alícuota.</summary>
		private static GastoSolicitud Comision(MovcontablesModel mov, decimal alicuota)
		{
			// Gasto code 16 carries the commission (Descue). ConsultarAsync reads the same code
			// back, so EsLaMisma can compare commissions.
			return new GastoSolicitud
			{
				alicuotaIVA = alicuota,
				alicuotaIVASpecified = true,
				codGasto = 16,
				importe = Math.Round(mov.Descue ?? 0, 3),
				importeSpecified = true,
				alicuotaSpecified = false,
				baseImponibleSpecified = false
			};
		}

		/// <summary>Retenciones informativas (ganancias y Rentas de la provincia).</summary>
		private static TributoSolicitud[] Tributos(MovcontablesModel mov)
		{
			// Each non-zero retention becomes one tributo, rounded to 2 decimals. With neither
			// present the method returns null rather than an empty array.
			var tributos = new List<TributoSolicitud>();
			if ((mov.Retdgr ?? 0) != 0)
			{
				tributos.Add(new TributoSolicitud { codTributo = 5, importe = Math.Round(mov.Retdgr ?? 0, 2), importeSpecified = true });
			}
			if ((mov.Retgan ?? 0) != 0)
			{
				tributos.Add(new TributoSolicitud { codTributo = 3, importe = Math.Round(mov.Retgan ?? 0, 2), importeSpecified = true });
			}
			return tributos.Count == 0 ? null : tributos.ToArray();
		}

		private static void Grabar(MovcontablesModel mov, CabeceraLiquidacionRespuesta cabecera)
		{
			// Fills the movement's CAE fields from an ARCA header; Cae_Id becomes 0 when the
			// barcode number does not parse as an int.
			mov.Nrocae = cabecera.cae.ToString(CultureInfo.InvariantCulture);
			mov.Feccae = cabecera.fechaVencimientoCae;
			mov.Cae_Id = int.TryParse(cabecera.nroCodigoBarras, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cai) ? cai : 0;
		}

		private static async Task<int> UltimoAsync(LspPortTypeClient ws, WSLSP.Auth auth, int ptoVta, short codCom)
		{
			// -1 when there is no response, or when errors come with number 0. If errors come with
			// a non-zero number, that number is still returned.
			var r = (await ws.consultarUltimoNroComprobantePorPtoVtaAsync(auth, new ConsultarUltNroComprobantePorPtoVtaSolicitud { puntoVenta = ptoVta, tipoComprobante = codCom })).respuesta;
			return r == null || (r.errores != null && r.errores.Length > 0 && r.nroComprobante == 0) ? -1 : (int)r.nroComprobante;
		}

		private static async Task<Autorizada> ConsultarAsync(LspPortTypeClient ws, WSLSP.Auth auth, int ptoVta, short codCom, int numero, bool esAvicola)
		{
			// Returns null unless the header reports a CAE. Date and commission are pulled from
			// the response for EsLaMisma, and a missing gasto 16 gives a null commission.
			var solicitud = new ConsultarLiquidacionPorNroComprobanteSolicitud { puntoVenta = ptoVta, tipoComprobante = codCom, nroComprobante = numero };
			if (esAvicola)
			{
				var c = (await ws.consultarLiquidacionAvicolaPorNroCompAsync(auth, solicitud)).respuesta;
				var cab = c?.cabecera;
				return cab?.caeSpecified == true ? new Autorizada(cab, c.datosLiquidacion?.fechaComprobante, c.gasto?.FirstOrDefault(g => g.codGasto == 16)?.importe) : null;
			}
			var g = (await ws.consultarLiquidacionPorNroComprobanteAsync(auth, solicitud)).respuesta;
			var cabG = g?.cabecera;
			return cabG?.caeSpecified == true ? new Autorizada(cabG, g.datosLiquidacion?.fechaComprobante, g.gasto?.FirstOrDefault(x => x.codGasto == 16)?.importe) : null;
		}

		/// <summary>Que lo autorizado en ARCA con ese número sea el mismo comprobante que estoy por pedir.</summary>
		private static bool EsLaMisma(Autorizada autorizada, DateTime fecha, decimal comision)
		{
			// Dates match by day only. The commission is rounded to 3 decimals and must differ by
			// less than 0.01: 1234.5678 becomes 1234.568 and matches an authorized 1234.56. A
			// missing authorized date or commission never matches.
			return autorizada.Fecha?.Date == fecha.Date && autorizada.Comision.HasValue && Math.Abs(autorizada.Comision.Value - Math.Round(comision, 3)) < 0.01m;
		}

		private static (int ptoVta, int numero, string letra) ParseNrocom(string? nrocom)
		{
			var n = (nrocom ?? string.Empty).Trim();
			// The first 4 characters are the point of sale, the next 8 the number and character 13
			// the letter: "000300001234B" gives (3, 1234, "B"). Shorter text gives (0, 0, "A").
			return n.Length < 13 ? (0, 0, "A") : (int.Parse(n.Substring(0, 4), CultureInfo.InvariantCulture), int.Parse(n.Substring(4, 8), CultureInfo.InvariantCulture), n.Substring(12, 1));
		}

		/// <summary>
		/// Holds an existing authorization as returned by ConsultarAsync: the header used by
		/// Grabar, plus the date and commission checked by EsLaMisma.
		/// </summary>
		private sealed record Autorizada(CabeceraLiquidacionRespuesta Cabecera, DateTime? Fecha, decimal? Comision);
	}
}
