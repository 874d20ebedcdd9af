/*
 * Serves bank reconciliation for the company database named by the caller's "Alias" claim.
 * ConsultarAsync lists an account's movements, filtered by reconciliation state, dates, text and
 * statement id. CalcularTotalesAsync adds the rows already reconciled in the database to the rows
 * the screen sends. GrabarAsync writes the reconciliation marks inside one transaction, and when
 * the CONCIFECHA parameter is on it also creates or deletes a linked automatic journal entry for
 * movements of type 10. Each public method checks the alias first, opens its own context and
 * reports failures through the Fallar* helpers instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
	public partial class ConciliacionBancariaService : TesoreriaBancosServiceBase, IConciliacionBancariaService
	{
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly ISabioDbContextFactory _sabioDbContextFactory;
		private readonly ISistemaConfigService _sistemaConfigService;
		private readonly IPkSequenceService _pkSequenceService;
		private readonly IUseCaseEventLogService _useCaseEventLogService;

		/// <summary>
		/// Movement type whose reconciliation also creates or removes the automatic entry in
		/// GrabarAsync; movements of other types only get their marks changed.
		/// </summary>
		private const short TipmovAsientoConciliacion = 10;

		public ConciliacionBancariaService(
			IHttpContextAccessor httpContextAccessor,
			ISabioDbContextFactory sabioDbContextFactory,
			ISistemaConfigService sistemaConfigService,
			IPkSequenceService pkSequenceService,
			IUseCaseEventLogService useCaseEventLogService)
		{
			_httpContextAccessor = httpContextAccessor;
			_sabioDbContextFactory = sabioDbContextFactory;
			_sistemaConfigService = sistemaConfigService;
			_pkSequenceService = pkSequenceService;
			_useCaseEventLogService = useCaseEventLogService;
		}

		/// <summary>
		/// Returns an empty string when there is no HTTP context, user or "Alias" claim, and every
		/// public method treats that as unauthorized.
		/// </summary>
		private string GetAlias()
		{
			return _httpContextAccessor.HttpContext?.User?.Claims
				.FirstOrDefault(c => c.Type == "Alias")?.Value ?? string.Empty;
		}

		/// <summary>
		/// The "UserId" claim goes through FuncionesComunes.NNInt32 and is cast to short;
		/// GrabarAsync rejects any result of zero or less.
		/// </summary>
		private short GetUsuarioInterno()
		{
			string claim = _httpContextAccessor.HttpContext?.User?.Claims
				.FirstOrDefault(c => c.Type == "UserId")?.Value;
			return (short)FuncionesComunes.NNInt32(claim);
		}

		// -------------------------------------------------------------------
		// Consulta los movimientos de la cuenta con el filtro de estado,
		// reutilizando el query base del libro bancos.
		// -------------------------------------------------------------------
		public async Task<ConciliacionResponseDTO> ConsultarAsync(ConciliacionFiltrosDTO filtros)
		{
			var response = new ConciliacionResponseDTO();

			string alias = GetAlias();
			if (string.IsNullOrEmpty(alias))
				return FallarUnauthorized(response, "Alias de empresa no disponible.");

			if (filtros.CuentaBancaria <= 0)
				return FallarParametro(response, "Debe seleccionar una cuenta bancaria.");

			try
			{
				using var db = _sabioDbContextFactory.CreateDbContext(alias);

				// Estado 1 passes 1, Estado 2 passes 0, and any other value (for example 0 or 3)
				// passes -2 to the base query as its reconciliation code.
				int concil = filtros.Estado switch
				{
					1 => 1,
					2 => 0,
					_ => -2
				};

				// Reuses the libro bancos base query with the movement type from the filter and 0
				// for the operator and cost center.
				var query = LibroBancoQuery.CrearQueryBase(
					db,
					filtros.CuentaBancaria,
					concil,
					operadorMovimiento: 0,
					movimiento: filtros.TipoMovimiento,
					centroCosto: 0);

				// Lower bounds are cut to midnight, so a time sent by the client does not drop
				// earlier rows of that day; the contable dates filter A.Fecha and the extracto
				// dates filter M.Feccon.
				if (filtros.FecContableDesde.HasValue)
				{
					DateTime d = filtros.FecContableDesde.Value.Date;
					query = query.Where(r => r.A.Fecha >= d);
				}

				if (filtros.FecContableHasta.HasValue)
				{
					// Upper bounds are exclusive at the next midnight, so the whole end day is
					// included: an end of the 31st at 15:00 becomes < the 1st at 00:00.
					DateTime h = filtros.FecContableHasta.Value.Date.AddDays(1);
					query = query.Where(r => r.A.Fecha < h);
				}

				if (filtros.FecExtractoDesde.HasValue)
				{
					DateTime d = filtros.FecExtractoDesde.Value.Date;
					query = query.Where(r => r.M.Feccon >= d);
				}

				if (filtros.FecExtractoHasta.HasValue)
				{
					DateTime h = filtros.FecExtractoHasta.Value.Date.AddDays(1);
					query = query.Where(r => r.M.Feccon < h);
				}

				// The term is matched against the upper-cased name + "-" + observation, so a term
				// that spans the end of the name and the start of the observation can match; a
				// null observation counts as empty.
				string contiene = filtros.Contiene?.Trim().ToUpper();
				if (!string.IsNullOrEmpty(contiene))
				{
					query = query.Where(r =>
						(r.T.Nombre + "-" + (r.M.Observ ?? "")).ToUpper().Contains(contiene));
				}

				// The trimmed statement id must equal Extcon exactly, with no case folding.
				string extracto = filtros.Extracto?.Trim();
				if (!string.IsNullOrEmpty(extracto))
				{
					query = query.Where(r => r.M.Extcon == extracto);
				}

				// Rows whose Presup is true are hidden unless the user holds the CONTAPRESU
				// permission and the CONTAPRESU parameter is on; both are required.
				var permisos = await _sistemaConfigService.CheckPermisosAsync(alias, ["CONTAPRESU"]);
				var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
				bool modificarPresupuestarios = permisos.GetValueOrDefault("CONTAPRESU")
					&& LibroBancoService.GetParametroBool(parametros, "CONTAPRESU");
				if (!modificarPresupuestarios)
				{
					query = query.Where(r => r.A.Presup != true);
				}

				// Sorts by due date, then entry and line, which gives the grid a stable order.
				query = query.OrderBy(r => r.M.Fecven).ThenBy(r => r.M.Asient).ThenBy(r => r.M.Reglon);

				// The projection runs in the database; MapearFila runs in memory after
				// ToListAsync.
				var filas = await LibroBancoQuery.Proyectar(db, query).ToListAsync();

				response.Filas = filas.Select(LibroBancoQuery.MapearFila).ToList();
				return response;
			}
			catch (Exception ex)
			{
				// Any exception is logged with the account and returned as a generic failure, so
				// the caller never receives it.
				MyLogger.logger.Error(ex,
					"Error en ConciliacionBancariaService.ConsultarAsync cuenta {Cuenta}",
					filtros.CuentaBancaria);
				return FallarGenerico(response, "No se pudo consultar la conciliación bancaria.");
			}
		}

		// -------------------------------------------------------------------
		// Totales de la barra inferior: lo ya conciliado en la base (con el
		// mismo filtro de fecha de la grilla) y, de las filas que manda la
		// pantalla, las marcadas (conciliadas ahora, sin grabar) y las no
		// marcadas. El total general suma los tres bloques.
		// -------------------------------------------------------------------
		public async Task<ConciliacionTotalesResponseDTO> CalcularTotalesAsync(ConciliacionTotalesRequestDTO request)
		{
			var response = new ConciliacionTotalesResponseDTO();

			string alias = GetAlias();
			if (string.IsNullOrEmpty(alias))
				return FallarUnauthorized(response, "Alias de empresa no disponible.");

			if (request.CuentaBancaria <= 0)
				return FallarParametro(response, "Debe seleccionar una cuenta bancaria.");

			try
			{
				using var db = _sabioDbContextFactory.CreateDbContext(alias);

				// Always reconciled rows (code 1) with only the contable start date applied, so
				// there is no end date and no text or type filter here.
				var query = LibroBancoQuery.CrearQueryBase(db, request.CuentaBancaria, 1,
					operadorMovimiento: 0, movimiento: 0, centroCosto: 0);
				if (request.FecContableDesde.HasValue)
				{
					DateTime d = request.FecContableDesde.Value.Date;
					query = query.Where(r => r.A.Fecha >= d);
				}

				var permisos = await _sistemaConfigService.CheckPermisosAsync(alias, ["CONTAPRESU"]);
				var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
				if (!(permisos.GetValueOrDefault("CONTAPRESU") && LibroBancoService.GetParametroBool(parametros, "CONTAPRESU")))
					query = query.Where(r => r.A.Presup != true);

				// Each database row becomes a totals row with Concil true, so it can be
				// concatenated with the screen's rows.
				var conciliados = (await LibroBancoQuery.Proyectar(db, query).ToListAsync())
					.Select(LibroBancoQuery.MapearFila)
					.Select(f => new ConciliacionFilaTotalesDTO { Concil = true, Debe = f.Debe, Haber = f.Haber })
					.ToList();

				response.YaConciliados = CalcularBloque(conciliados);
				response.ConciliadosAhora = CalcularBloque(request.Filas.Where(f => f.Concil));
				response.NoConciliados = CalcularBloque(request.Filas.Where(f => !f.Concil));
				// The general total counts database rows plus every screen row, so a screen row
				// that is also reconciled in the database is counted twice here.
				response.TotalGeneral = CalcularBloque(conciliados.Concat(request.Filas));
				return response;
			}
			catch (Exception ex)
			{
				MyLogger.logger.Error(ex,
					"Error en ConciliacionBancariaService.CalcularTotalesAsync cuenta {Cuenta}",
					request.CuentaBancaria);
				return FallarGenerico(response, "No se pudieron calcular los totales de la conciliación.");
			}
		}

		// -------------------------------------------------------------------
		// Conciliar: marca o desmarca los movimientos y, con el parámetro
		// CONCIFECHA activo, al conciliar crea el asiento automático:
		//   1) asiento nuevo con el concepto del movimiento y la fecha de
		//      conciliación,
		//   2) renglón contra la cuenta contable del renglón original,
		//   3) renglón contra la cuenta contable de la cuenta bancaria,
		//   4) vínculo en Asixmovban.
		// Al desconciliar se elimina ese asiento.
		// Toda la operación va en una transacción.
		// -------------------------------------------------------------------
		public async Task<ConciliacionGrabarResponseDTO> GrabarAsync(ConciliacionGrabarRequestDTO request)
		{
			var response = new ConciliacionGrabarResponseDTO();

			string alias = GetAlias();
			if (string.IsNullOrEmpty(alias))
				return FallarUnauthorized(response, "Alias de empresa no disponible.");

			if (request.Items.Count == 0)
				return FallarParametro(response, "No hay movimientos para grabar.");

			// Only rows being reconciled need a date and a non-blank statement id; the first row
			// that lacks either ends the call before the database is touched.
			foreach (var item in request.Items.Where(i => i.Concil))
			{
				if (!item.FecCon.HasValue)
					return FallarParametro(response, $"Falta la fecha de conciliación en el asiento {item.Asient}.");
				if (string.IsNullOrWhiteSpace(item.ExtCon))
					return FallarParametro(response, $"Falta el identificador de extracto en el asiento {item.Asient}.");
			}

			// The user is needed as Respon on generated entries and for the event log, so an id of
			// zero or less stops the save.
			short respon = GetUsuarioInterno();
			if (respon <= 0)
				return FallarUnauthorized(response, "No se pudo determinar el usuario responsable.");

			try
			{
				using var db = _sabioDbContextFactory.CreateDbContext(alias);

				var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
				// CONCIFECHA is read once and applies to the whole batch.
				bool graAsiCon = LibroBancoService.GetParametroBool(parametros, "CONCIFECHA");

				// With EF Core, a retrying execution strategy reruns this whole lambda,
				// transaction included, and the counters are declared inside it so a retry
				// restarts them at zero.
				var strategy = db.Database.CreateExecutionStrategy();
				return await strategy.ExecuteAsync(async () =>
				{
					await using var transaction = await db.Database.BeginTransactionAsync();
					try
					{
						int conciliados = 0;
						int desconciliados = 0;
						foreach (var item in request.Items)
						{
							// Looked up by account, entry and line; a missing movement throws,
							// which rolls back every earlier item and becomes a parameter failure
							// carrying this message.
							var mov = await db.Movbancos.FirstOrDefaultAsync(m =>
								m.Numero == item.Numero && m.Asient == item.Asient && m.Reglon == item.Reglon);
							if (mov is null)
								throw new InvalidOperationException($"El movimiento bancario del asiento {item.Asient} no existe.");

							if (item.Concil)
							{
								// Month and year are stored apart from the date: a date in March
								// of some year gives Mescon 3 and Anicon that year.
								mov.Feccon = item.FecCon!.Value.Date;
								mov.Mescon = (short)item.FecCon!.Value.Month;
								mov.Anicon = (short)item.FecCon!.Value.Year;
								mov.Extcon = item.ExtCon!.Trim();
								conciliados++;

								// The entry is created only when the parameter is on and the
								// movement has type 10, after the marks are set, because the new
								// entry takes its date from mov.Feccon.
								if (graAsiCon && mov.Tipmov == TipmovAsientoConciliacion)
									await CrearAsientoConciliacionSiNoExisteAsync(db, mov, respon);
							}
							else
							{
								// Unreconciling clears the date, zeroes the month and year and
								// empties the statement id.
								mov.Feccon = null;
								mov.Mescon = 0;
								mov.Anicon = 0;
								mov.Extcon = "";
								desconciliados++;

								if (graAsiCon && mov.Tipmov == TipmovAsientoConciliacion)
									await EliminarAsientoConciliacionSiExisteAsync(db, mov);
							}

							// Saves after each item, which also stores the entry lines and link
							// added by the helpers, so later lookups in the same transaction see
							// them; nothing is final until CommitAsync.
							await db.SaveChangesAsync();
						}

						// The log receives the same context and the counts before the commit.
						await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
							db,
							respon,
							$"Conciliación bancaria cta {request.CuentaBancaria}: {conciliados} conciliados, {desconciliados} desconciliados",
							(int)request.CuentaBancaria);
						// Counts reach the response only after a successful commit.
						await transaction.CommitAsync();
						response.Conciliados = conciliados;
						response.Desconciliados = desconciliados;
						return response;
					}
					catch
					{
						// Rolls back and rethrows, so the outer catches decide between a parameter
						// failure and a generic one.
						await transaction.RollbackAsync();
						throw;
					}
				});
			}
			catch (InvalidOperationException ex)
			{
				// Returns the message without logging; this covers this file's own
				// InvalidOperationException throws and any other InvalidOperationException raised
				// during the save.
				return FallarParametro(response, ex.Message);
			}
			catch (Exception ex)
			{
				MyLogger.logger.Error(ex,
					"Error en ConciliacionBancariaService.GrabarAsync cuenta {Cuenta}",
					request.CuentaBancaria);
				return FallarGenerico(response, "No se pudo grabar la conciliación bancaria.");
			}
		}

		// Genera el asiento automático del movimiento: el asiento lleva el
		// concepto del movimiento y como fecha la fecha de conciliación.
		private async Task CrearAsientoConciliacionSiNoExisteAsync(SabioDbContext.SabioDbContext db, MovbancosModel mov, short respon)
		{
			// Skips creation when a link already exists, so reconciling the same movement again
			// does not create a second entry.
			bool yaVinculado = await db.Asixmovban.AsNoTracking().AnyAsync(x =>
				x.Movban == mov.Numero && x.Asiban == mov.Asient && x.Regban == mov.Reglon);
			if (yaVinculado)
				return;

			// Se localiza el renglón contable original para replicar el lado del
			// movimiento bancario sin asumir débito o crédito.
			var original = await db.Detasientos.AsNoTracking().Where(d =>
					d.Numero == mov.Asient
					&& d.Reglon == mov.Reglon)
				.Select(d => new { d.Cuenta, d.Tipo, d.Monto, d.Cencos, d.Tasa })
				.FirstOrDefaultAsync();
			if (original is null)
				throw new InvalidOperationException(
					$"No existe el renglón contable original del asiento {mov.Asient} para generar el asiento de conciliación.");

			// Maps the bank account number to its ledger account, which is required for the second
			// line.
			string? ctaBanco = await db.Cuebancos.AsNoTracking()
				.Where(c => c.Numero == mov.Numero)
				.Select(c => c.Cuenta)
				.FirstOrDefaultAsync();
			if (string.IsNullOrWhiteSpace(ctaBanco))
				throw new InvalidOperationException(
					$"La cuenta bancaria {mov.Numero} no tiene cuenta contable configurada para el asiento de conciliación.");

			// One sequence value serves both as Numero and as Asinum.
			int asiento = await _pkSequenceService.GetNextAsync<AsientosModel>(db);

			// A null Observ concatenates as empty, leaving just the trimmed prefix; longer texts
			// are cut to 250 characters.
			string concepto = ("Conciliación: " + mov.Observ).Trim();
			if (concepto.Length > 250)
				concepto = concepto.Substring(0, 250);

			// Asiento nuevo con el concepto del movimiento y la fecha de conciliación.
			db.Asientos.Add(new AsientosModel
			{
				Numero = asiento,
				Fecha = mov.Feccon!.Value.Date,
				Concep = concepto,
				Tipo = 1,
				Oculta = false,
				Deposi = 1,
				Asidep = 1,
				Asinum = asiento,
				Respon = respon,
				Unineg = 1,
				Fecing = DateTime.Now,
				Presup = false,
				Subtip = 0,
				Hora = DateTime.Now.TimeOfDay
			});
			// The header is saved before its detail lines are added.
			await db.SaveChangesAsync();

			string tipoBanco = original.Tipo == "D" ? "H" : "D";

			db.Detasientos.Add(new DetasientosModel
			{
				Numero = asiento,
				Reglon = 1,
				Cuenta = original.Cuenta,
				Tipo = tipoBanco,
				Monto = original.Monto,
				Observ = "",
				Cencos = original.Cencos,
				Tasa = original.Tasa
			});
			db.Detasientos.Add(new DetasientosModel
			{
				Numero = asiento,
				Reglon = 2,
				Cuenta = ctaBanco,
				Tipo = original.Tipo,
				Monto = original.Monto,
				Observ = "",
				Cencos = original.Cencos,
				Tasa = original.Tasa
			});
			// This link keyed by movement account, entry and line is what the existence check and
			// EliminarAsientoConciliacionSiExisteAsync look up; the caller's SaveChangesAsync
			// stores it with the lines.
			db.Asixmovban.Add(new AsixmovbanModel
			{
				Asient = asiento,
				Movban = mov.Numero,
				Asiban = mov.Asient,
				Regban = mov.Reglon
			});
		}

		/// <summary>
		/// Without a link nothing is removed; otherwise it removes the link, every detail line of
		/// the linked entry and then the header.
		/// </summary>
		private static async Task EliminarAsientoConciliacionSiExisteAsync(SabioDbContext.SabioDbContext db, MovbancosModel mov)
		{
			var vinculo = await db.Asixmovban.FirstOrDefaultAsync(x =>
				x.Movban == mov.Numero && x.Asiban == mov.Asient && x.Regban == mov.Reglon);
			if (vinculo is null)
				return;

			db.Asixmovban.Remove(vinculo);

			var detalles = await db.Detasientos.Where(d => d.Numero == vinculo.Asient).ToListAsync();
			db.Detasientos.RemoveRange(detalles);
			// Link and details are saved before the header is loaded; the header removal is saved
			// by the caller's SaveChangesAsync.
			await db.SaveChangesAsync();

			var cabecera = await db.Asientos.FirstOrDefaultAsync(a => a.Numero == vinculo.Asient);
			if (cabecera is not null)
				db.Asientos.Remove(cabecera);
		}

		/// <summary>
		/// Rounds to 2 decimals after summing, not per row: Debe 100 and 30.50 with Haber 200 give
		/// Cantidad 2, Debitos 130.50, Creditos 200 and Saldo 69.50; an empty input gives all
		/// zeros.
		/// </summary>
		private static ConciliacionTotalesBloqueDTO CalcularBloque(IEnumerable<ConciliacionFilaTotalesDTO> filas)
		{
			var bloque = new ConciliacionTotalesBloqueDTO();
			foreach (var fila in filas)
			{
				bloque.Cantidad++;
				bloque.Debitos += fila.Debe;
				bloque.Creditos += fila.Haber;
			}
			bloque.Debitos = Math.Round(bloque.Debitos, 2);
			bloque.Creditos = Math.Round(bloque.Creditos, 2);
			bloque.Saldo = Math.Round(bloque.Creditos - bloque.Debitos, 2);
			return bloque;
		}
	}
}
