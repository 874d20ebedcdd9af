/*
 * Saves a non-accounting voucher built from a customer's cart inside one explicit transaction. It
 * finds the talonario to build the voucher number and draws keys from the sequence service. It
 * then checks totals and limits, inserts the header, and adds one detail row per usable cart line,
 * an optional transport movement and optional cart removal. Everything is committed together, and
 * only then are the stock caches for each cart article invalidated; failures there are only
 * logged. Validation problems return (0, message), and any exception before commit rolls back and
 * returns a generic message.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.ComponentModel.DataAnnotations;
using static SabioAPI.Services.Domain.StockReglasService;

namespace SabioAPI.Services.Domain
{
	public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
	{

		/// <summary>
		/// Graba un comprobante no contable a partir de los datos del carrito del cliente.
		/// Usa transacción explícita: rollback automático si la grabación falla.
		/// Retorna (NumintGenerado, null) en éxito o (0, mensaje) en validación/error.
		/// </summary>
		public async Task<(int NumintGenerado, string MensajeError)> GrabarComprobanteNoContableDesdeCarritoAsync(
			string codigoComprobante,
			CarritoDTO carritoResult,
			string alias,
			int nroCuenta,
			string? obsolmedornes,
			string? respon,
			string? titula,
			bool limpiarCarrito,
			ConfiguracionDTO config = null,
			EntregaCarritoDTO entrega = null,
			bool polinomialActiva = false,
			bool poliPreciActiva = false,
			bool retiraXMostrador = false)
		{
			// A null config becomes a default-constructed instance, so every config read below is
			// safe without null checks.
			config ??= new ConfiguracionDTO();
			// Both the context and the transaction are disposed when the method exits; the early
			// validation returns never commit, so disposing the open EF Core transaction discards
			// its work.
			await using var db = CachePorBase.Contexto(alias);
			await using var tx = await db.Database.BeginTransactionAsync();

			try
			{
				var cab = carritoResult.Totales;
				// Fixed at 1 and written both as the header's Tasa and as each line's Presen.
				double api = 1;

				// 1. Calcular numcom = PTOVTA + NRO(8 díg) + LETRA
				var talonario = await db.Comproxtal
					.AsNoTracking()
					.Join(
						db.Talonarios.AsNoTracking(),
						cxt => cxt.Talona,
						t => t.Numero,
						(cxt, t) => new { cxt, t })
					.Where(x => x.cxt.Compro == codigoComprobante)
					.Select(x => new { x.cxt.Talona, x.cxt.Letra, PtoVta = x.t.Boca })
					.FirstOrDefaultAsync();

				// Null when no Comproxtal row for this voucher code joins to a talonario.
				if (talonario == null)
				{
					MyLogger.logger.Error("GrabarComprobanteNoContableDesdeCarritoAsync: no se encontró talonario para comprobante {Compro}, cuenta {NroCuenta}", codigoComprobante, nroCuenta);
					return (0, $"No se encontró la configuración del talonario para el comprobante '{codigoComprobante}'. Por favor, contacte al administrador.");
				}

				// Each talonario has its own named sequence, so numbering is independent per
				// talonario.
				var nombretalonario = $"GEN_TAL{talonario.Talona}";
				var nrocom = await _pkSequenceService.GetNextByNameAsync(db, nombretalonario);
				// D4 and D8 pad to at least four and eight digits: PtoVta 3, nrocom 125 and Letra
				// "A" give "000300000125A".
				var nroTiket = $"{talonario.PtoVta:D4}{nrocom:D8}{talonario.Letra}";

				// 2. PK del cabezal
				var numint = await _pkSequenceService.GetNextAsync<MovnocontablesModel>(db);

				// 3. Vendedor del cliente (desnormalizado en CUENTAS)
				short vendedorCliente = 0;
				// The vendor is looked up only when the config shows vendors and the account is
				// positive; a missing account yields 0, which later becomes 1.
				if (config.MuestraVendedor && nroCuenta > 0)
				{
					vendedorCliente = await db.Cuentas
						.AsNoTracking()
						.Where(c => c.Numint == nroCuenta)
						.Select(c => c.Vended)
						.FirstOrDefaultAsync();
				}

				// 4. Estado por defecto
				short estadoDefault = 0;
				// Only the first entry of the comma list is used, so "3,5" gives 3; unparsable
				// text leaves 0, which later becomes 1.
				if (!string.IsNullOrEmpty(config.MuestraEstados))
					short.TryParse(config.MuestraEstados.Split(',')[0].Trim(), out estadoDefault);

				// 5. Depósito y moneda por defecto
				short deposito = config.DepositoXDef > 0 ? (short)config.DepositoXDef : (short)1;
				// Both depot and currency fall back to 1 when the config value is not positive.
				short moneda = config.MonedaXDefecto > 0 ? config.MonedaXDefecto : (short)1;

				// 6. Fecha de vencimiento
				DateTime ahora = DateTime.Now;
				// Null when DiasVence is not positive; the header then uses the current time as
				// its due date.
				DateTime? fecVenc = config.DiasVence > 0
					? ahora.AddDays(config.DiasVence)
					: null;

				// 7. Forma de pago: ForPagXDef si viene del cliente, 2 (CTA CTE) fallback
				short forPagEfectiva = config.ForPagXDef > 0 ? (short)config.ForPagXDef : (short)2;

				// 8. Aplicar defaults para campos que pueden llegar como 0 del cliente
				if (vendedorCliente == 0) vendedorCliente = 1;
				// Zero vendor and state are replaced with 1 after the lookups, so the header never
				// stores 0 for either.
				if (estadoDefault == 0) estadoDefault = 1;

				// 8b. Validar total del comprobante
				if (cab.Total < 0 && !config.OcultaPrecios)
				{
					// With prices hidden the negative-total check is skipped entirely.
					MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: total negativo {Total} para cuenta {NroCuenta}", cab.Total, nroCuenta);
					return (0, "El total del pedido no puede ser negativo. Revise los precios y descuentos aplicados.");
				}
				// A zero total passes only when prices are hidden or the config accepts zero
				// amounts.
				if (cab.Total == 0 && !config.OcultaPrecios && !config.AceptaMontoCero)
				{
					MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: total en cero para cuenta {NroCuenta}", nroCuenta);
					return (0, "El total del pedido es cero. Verifique que los artículos tengan precio asignado.");
				}

				// 9. Validar montoLimite y limiteLineas
				if (config.MontoLimite > 0 && cab.Total > config.MontoLimite)
				{
					MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: total {Total} supera monto límite {Limite} para cuenta {NroCuenta}", cab.Total, config.MontoLimite, nroCuenta);
					return (0, $"El total del pedido ({cab.Total:N2}) supera el monto máximo permitido ({config.MontoLimite:N2}). Reduzca la cantidad de artículos o comuníquese con su vendedor.");
				}
				// The line count comes from the cart totals, not from counting LineasArticulos.
				if (config.LimiteLineas > 0 && cab.CantidadLineas > config.LimiteLineas)
				{
					MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: {CantLineas} líneas supera límite {Limite} para cuenta {NroCuenta}", cab.CantidadLineas, config.LimiteLineas, nroCuenta);
					return (0, $"El pedido contiene {cab.CantidadLineas} artículos distintos, pero el máximo permitido es {config.LimiteLineas}. Divida el pedido en varios envíos.");
				}

				// Lispre is taken from the first cart line's article, or 1 when there is none;
				// Hora comes from a second clock read, so it can differ slightly from Fecha.
				var cabezal = new MovnocontablesModel
				{
					Numint = numint,
					Compro = codigoComprobante,
					Nrocom = nroTiket,
					Fecha = ahora,
					Fecven = fecVenc ?? ahora,
					Ctacte = nroCuenta,
					Moneda = moneda,
					Tasa = (decimal)api,
					Neto1 = cab.Neto1,
					Neto2 = cab.Neto2,
					Nograb = cab.Nograb,
					Iva1 = cab.Iva1,
					Iva2 = cab.Iva2,
					Total = cab.Total,
					Descue = cab.Descue,
					Pordes = cab.Pordes,
					Impint = cab.Impint,
					Alicu1 = cab.Alicu1,
					Alicu2 = cab.Alicu2,
					Lispre = carritoResult.LineasArticulos?.FirstOrDefault()?.Articulo?.ListaPreciosUsada ?? ((short)1),
					Forpag = forPagEfectiva,
					Unineg = 1,
					Deposi = deposito,
					Depori = 1,
					Vended = vendedorCliente,
					Respon = respon,
					Estado = estadoDefault,
					Numori = 0,
					Factor = 0,
					Canti1 = 0,
					Canti2 = 0,
					Hora = DateTime.Now.TimeOfDay,
					Observ = string.IsNullOrWhiteSpace(obsolmedornes) ? null : obsolmedornes,
					Titula = string.IsNullOrWhiteSpace(titula) ? null : titula,
					Fecing = ahora
				};

				db.Movnocontables.Add(cabezal);
				// The header is saved first so the row exists before detail rows reference it
				// through Numero; it stays inside the transaction, so a later rollback removes it.
				await db.SaveChangesAsync();

				// 9. Grabar líneas
				short orden = 1;
				foreach (var linea in carritoResult.LineasArticulos)
				{
					var art = linea.Articulo;
					// Lines without an article code or with zero quantity are skipped, and orden
					// advances only for written lines: quantities 2, 0, 5 get orders 1 and 2.
					if (string.IsNullOrEmpty(art.CodigoArticulo) || linea.Cantidad == 0)
						continue;

					// Each detail gets its own key; Ctrcom reuses the line's origin key when
					// positive, otherwise this new key.
					var numDetart = await _pkSequenceService.GetNextAsync<DetmovnoconartModel>(db);

					var detalle = new DetmovnoconartModel
					{
						Numint = numDetart,
						Numero = numint,            // FK → MOVNOCONTABLES.Numint
						Orden = orden,
						Cantid = linea.Cantidad,
						Codart = art.CodigoArticulo,
						Descri = art.Descripcion,
						Preuni = art.PrecioUnitario,
						Lispre = art.ListaPreciosUsada > 0 ? art.ListaPreciosUsada : (short)1,
						Iva = art.PorcentajeIVA,
						Cosrep = art.CostoReposicion,
						Presen = (decimal)api,
						Descue = art.Descuento,
						Peso = art.Peso,
						Strdes = art.StringDescuentos,
						Impint = art.MontoImpInt,
						Cencos = 1,
						Ctrcom = linea.NumintOrigen > 0 ? linea.NumintOrigen : numDetart,
						Ubicar = (art.Ubicacion > 0 ? art.Ubicacion : 1),
						Tara = 0,
						Eshijo = false,
						Gtacom = 0,
						Gtavta = 0,
						Tranid = 0,
						Comisi = 0,
						Prepar = 0,
						Priori = 0,
						Ajuste = 0,
						Valadi = 0,
						Noimpr = 0,
						Numpad = 0,
						Estado = 0,
						Usuari = 0,

						Canhis = 0,
						Deposi = deposito,
						Fecstk = ahora,
						Cprstk = -1
					};

					// Details are only added here; they are saved together at the final
					// SaveChangesAsync.
					db.Detmovnoconart.Add(detalle);

					// MVP Polinomial: escribir descuentos como DTODISXNOCON para que CMSAPO
					// pueda aplicar la fórmula polinomial al leer la línea de pedido.
					if (poliPreciActiva && config.Tipo != (int)ETipoComp.Externo)
						PoliticaPreciosDtosHelper.AgregarDtosXNocon(db, numDetart, art.IdsDescuentos);

					orden++;
				}

				// Líneas de transporte si el comprobante maneja transportes
				// Resolver número de transporte a usar:
				//   - retiraXMostrador → transporte asignado al mostrador
				//   - si no hay → leer NUMER1/NUMER2 del CUENTAS del cliente
				int numtraMostrador = retiraXMostrador
					? (entrega?.TransporteMostrador ?? 0)
					: 0;
				// A counter-pickup transport takes priority; the account's transport is looked up
				// only when none was given.
				int numtraEfectivo = numtraMostrador;

				if (numtraEfectivo == 0 && config.ConTransportes && nroCuenta > 0 && config.CampoDelTransporte > 0)
				{
					var cuenta = await db.Cuentas
						.AsNoTracking()
						.Where(c => c.Numint == nroCuenta)
						.Select(c => new { c.Numer1, c.Numer2 })
						.FirstOrDefaultAsync();
					// CampoDelTransporte 1 reads Numer1; any other positive value reads Numer2, so
					// 2 uses Numer2.
					numtraEfectivo = config.CampoDelTransporte == 1 ? (cuenta?.Numer1 ?? 0) : (cuenta?.Numer2 ?? 0);

					if (numtraEfectivo == 0)
					{
						string campo = config.CampoDelTransporte == 1 ? "NUMER1" : "NUMER2";
						MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: cuenta {NroCuenta} no tiene transporte asignado (campo {Campo} es 0). Comprobante {Compro}", nroCuenta, campo, codigoComprobante);
						// The explicit rollback discards the header and everything else already
						// written in this transaction.
						await tx.RollbackAsync();
						return (0, "El cliente no tiene un transporte asignado. Por favor, comuníquese con el administrador para configurar el transporte.");
					}

					// The account's transport number must match a Cuenta in Transportes.
					if (!await db.Transportes.AsNoTracking().AnyAsync(t => t.Cuenta == numtraEfectivo))
					{
						MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: el transporte N° {NumTra} asignado a la cuenta {NroCuenta} no existe en TRANSPORTES. Comprobante {Compro}", numtraEfectivo, nroCuenta, codigoComprobante);
						await tx.RollbackAsync();
						return (0, $"El transporte asignado al cliente (N° {numtraEfectivo}) no existe en el sistema. Por favor, contacte al administrador para corregir la configuración.");
					}
				}

				// Si el transporte viene del mostrador y le falta chofer o vehículo,
				// el pedido se graba sin transporte.
				if (numtraEfectivo > 0)
				{
					// The first driver and vehicle rows for the transport are used; either is 0
					// when none exists.
					short numcho = await db.Choxtra
						.AsNoTracking()
						.Where(ch => ch.Numtra == numtraEfectivo)
						.Select(ch => ch.Numcho)
						.FirstOrDefaultAsync();

					short numveh = await db.Vehxtra
						.AsNoTracking()
						.Where(v => v.Numtra == numtraEfectivo)
						.Select(v => v.Numveh)
						.FirstOrDefaultAsync();

					// Only a counter-pickup transport is dropped for a missing driver or vehicle;
					// an account transport is written even with 0 values.
					if (numtraMostrador > 0 && (numcho == 0 || numveh == 0))
					{
						MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: el transporte de mostrador {NumTra} no tiene chofer o vehículo; el pedido se graba sin transporte. Comprobante {Compro}", numtraEfectivo, codigoComprobante);
					}
					else
					{
						// The movement links to the header through Nummov = numint.
						int numtra = await _pkSequenceService.GetNextAsync<MovtransporteModel>(db);
						var movtrans = new MovtransporteModel
						{
							Numint = numtra,
							Numtra = numtraEfectivo,
							Nummov = numint,
							Numcho = numcho,
							Numveh = numveh,
							Horcar = DateTime.Now.TimeOfDay
						};
						db.Movtransporte.Add(movtrans);
					}
				}

				// 10. Limpiar carrito si corresponde
				if (limpiarCarrito)
				{
					// Every cart row of the client is removed, not just the lines in
					// carritoResult.
					var itemsCarrito = await db.Carrito.Where(c => c.Cliente == nroCuenta).ToListAsync();
					db.Carrito.RemoveRange(itemsCarrito);
				}

				// One save writes details, discount rows, transport and cart removal; the commit
				// then makes header and all of these permanent together.
				await db.SaveChangesAsync();
				await tx.CommitAsync();

				// Invalidar caches por cada artículo del pedido (fuera de la transacción)
				try
				{
					// The stock-availability notice is sent only when the cart was cleared.
					if (limpiarCarrito)
						_stockDisponibleChequeoService.Avisar(alias, nroCuenta);
					// Uses the same depot written to the detail rows, so the physical-stock key
					// matches the saved stock.
					string deposId = deposito > 0 ? deposito.ToString() : "0";
					string pfx = CachePorBase.Prefijo(db);
					foreach (var linea in carritoResult.LineasArticulos)
					{
						string codArt = linea.Articulo?.CodigoArticulo;
						if (string.IsNullOrEmpty(codArt)) continue;
						// Invalidation runs for every cart line with a code, including lines
						// skipped above for zero quantity.
						await _cacheService.RemoveAsync(StockService.ClaveFisico(pfx, codArt, deposId));
						await _cacheService.RemoveAsync(ClaveComprometido(pfx, codArt, 0));
						_stockDisponibleSnapshotService.MarcarArticuloDesactualizado(alias, codArt);
					}
				}
				catch (Exception exCache)
				{
					// Cache errors only log; the voucher is already committed and its numint is
					// still returned.
					MyLogger.logger.Error(exCache, "GrabarComprobanteNoContableDesdeCarritoAsync: error al invalidar caches tras grabar comprobante {Numint}, cuenta {NroCuenta}", numint, nroCuenta);
				}

				return (numint, null);
			}
			catch (Exception ex)
			{
				// Reached only before the commit, because the code after the commit has its own
				// catch.
				await tx.RollbackAsync();
				MyLogger.logger.Error(ex, "Error en GrabarComprobanteNoContableDesdeCarritoAsync para cuenta {NroCuenta}, comprobante {Compro}", nroCuenta, codigoComprobante);
				return (0, "Ocurrió un error interno al procesar el pedido. Por favor, inténtelo nuevamente o contacte al soporte.");
			}
		}
	}
}
