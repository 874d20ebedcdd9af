/*
 * Builds a dashboard response for the company alias taken from the current HTTP context. It lists
 * recent records in a date window, adds totals for the whole window, and flags each listed record
 * as having trozado, desposte or resumen rows. ObtenerAsync opens one per-company context and
 * passes it, with the partly filled response, to CalcularKpisCostoAsync and then to
 * ArmarPlanVsRealAsync, which add cost KPIs and plan-versus-actual rows. The KPI step reads the
 * flags set on response.Faenas, so it must run after the listing is built. Any exception is logged
 * and turned into a failure response.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.Calculators.Faenas;
using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.Services.Faenas;

public class FaenasPanelService : FaenasServiceBase, IFaenasPanelService
{
	/// <summary>
	/// Creates a context per company alias; ObtenerAsync disposes each one it creates through its
	/// using declaration.
	/// </summary>
	private readonly ISabioDbContextFactory _sabioDbContextFactory;
	private readonly IFaenasCosteoService _costeoService;

	public FaenasPanelService(
		IHttpContextAccessor httpContextAccessor,
		ISabioDbContextFactory sabioDbContextFactory,
		IFaenasCosteoService costeoService) : base(httpContextAccessor)
	{
		_sabioDbContextFactory = sabioDbContextFactory;
		_costeoService = costeoService;
	}

	public async Task<FaenasPanelResponseDTO> ObtenerAsync(FaenasPanelFiltrosDTO filtros)
	{
		FaenasPanelResponseDTO response = new FaenasPanelResponseDTO();
		string empresaAlias = GetAlias();
		// Without an alias the method returns an unauthorized result before it touches the
		// database.
		if (string.IsNullOrEmpty(empresaAlias))
			return FallarUnauthorized(response, "Alias de empresa no disponible.");

		try
		{
			using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(empresaAlias);
			// With no dates given, the window runs from 90 days before today through today; both
			// ends are cut to midnight.
			DateTime hasta = (filtros.FechaHasta ?? DateTime.Today).Date;
			DateTime desde = (filtros.FechaDesde ?? hasta.AddDays(-90)).Date;
			// A Top of zero or less falls back to 20 rows.
			int topFaenas = filtros.Top > 0 ? filtros.Top : 20;

			IQueryable<SabioDbContext.Fae_FaenasModel> faenasBase = db.Fae_Faenas
				.AsNoTracking()
				.Where(f => f.Fecha >= desde && f.Fecha <= hasta);
			// With no state filter, rows whose Estado is "4" are left out.
			if (!string.IsNullOrEmpty(filtros.Estado))
				faenasBase = faenasBase.Where(f => f.Estado == filtros.Estado);
			else
				faenasBase = faenasBase.Where(f => f.Estado != "4");

			List<SabioDbContext.Fae_FaenasModel> faenas = await faenasBase
				.OrderByDescending(f => f.Fecha)
				.ThenByDescending(f => f.Numero)
				.Take(topFaenas)
				.ToListAsync();

			// These totals query faenasBase again, not the capped list, so they cover every
			// matching row. For example, 35 matches with Top 20 list 20 rows but report 35.
			// Casting to int? lets an empty sum come back null, which becomes 0.
			response.FaenasPeriodo = await faenasBase.CountAsync();
			response.CabezasPeriodo = await faenasBase.SumAsync(f => (int?)f.Cabeza) ?? 0;
			response.KgCanalPeriodo = await faenasBase.SumAsync(f => f.Kgcanal) ?? 0m;

			// The follow-up queries are limited to the listed numbers, which turn into an IN
			// clause.
			List<int> numeros = faenas.Select(f => f.Numero).ToList();
			// Records with no media rows are missing from this dictionary and get 0 through
			// GetValueOrDefault below.
			Dictionary<int, int> mediasPorFaena = await db.Fae_Medias
				.AsNoTracking()
				.Where(m => numeros.Contains(m.Faena))
				.GroupBy(m => m.Faena)
				.Select(g => new { Faena = g.Key, Cantidad = g.Count() })
				.ToDictionaryAsync(x => x.Faena, x => x.Cantidad);
			// A record counts as trozado when any of its media rows is referenced by a Fae_Trozado
			// row.
			List<int> conTrozado = await db.Fae_Medias
				.AsNoTracking()
				.Where(m => numeros.Contains(m.Faena) && db.Fae_Trozado.Any(t => t.Media == m.Numero))
				.Select(m => m.Faena)
				.Distinct()
				.ToListAsync();
			List<int> conDesposte = await db.Fae_Desposte
				.AsNoTracking()
				.Where(d => numeros.Contains(d.Faena))
				.Select(d => d.Faena)
				.Distinct()
				.ToListAsync();
			List<int> conResumen = await db.Fae_Resumen
				.AsNoTracking()
				.Where(r => numeros.Contains(r.Faena))
				.Select(r => r.Faena)
				.Distinct()
				.ToListAsync();
			// Null provider or frigor ids become 0 here; ConsultarNombresCuentaAsync drops them,
			// so they map to an empty name.
			List<int> cuentasIds = new List<int>();
			cuentasIds.AddRange(faenas.Select(f => f.Provee ?? 0));
			cuentasIds.AddRange(faenas.Select(f => f.Frigor ?? 0));
			Dictionary<int, string> cuentas = await ConsultarNombresCuentaAsync(db, cuentasIds);

			response.Faenas = faenas.Select(f => new FaenaListadoItemDTO
			{
				Numero = f.Numero,
				NumeroFaena = f.Nrofae,
				Fecha = f.Fecha,
				Proveedor = cuentas.GetValueOrDefault(f.Provee ?? 0, string.Empty),
				Frigorifico = cuentas.GetValueOrDefault(f.Frigor ?? 0, string.Empty),
				Cabezas = f.Cabeza,
				Medias = mediasPorFaena.GetValueOrDefault(f.Numero, 0),
				KgCanal = f.Kgcanal ?? 0m,
				Rinde = f.Rinde ?? 0m,
				Estado = f.Estado,
				NombreEstado = FaenasEtiquetas.EstadoFaena(f.Estado),
				TieneTrozado = conTrozado.Contains(f.Numero),
				TieneDesposte = conDesposte.Contains(f.Numero),
				TieneResumen = conResumen.Contains(f.Numero)
			}).ToList();
			// This is the newest listed row, by date then by number, or null when the list is
			// empty.
			response.UltimaFaena = response.Faenas.FirstOrDefault();

			await CalcularKpisCostoAsync(db, response);
			await ArmarPlanVsRealAsync(db, response, desde, hasta);
			return response;
		}
		catch (Exception ex)
		{
			Comunes.MyLogger.logger.Error(ex, "Error en FaenasPanelService.ObtenerAsync");
			return FallarPorExcepcion(response, ex, "No se pudo obtener el panel de faenas.");
		}
	}

	private async Task CalcularKpisCostoAsync(SabioDbContext.SabioDbContext db, FaenasPanelResponseDTO response)
	{
		// Only the first six flagged rows in list order, so the newest ones, are costed, one
		// CalcularAsync call each.
		List<FaenaListadoItemDTO> conResumenODesposte = response.Faenas
			.Where(f => f.TieneResumen || f.TieneDesposte)
			.Take(6)
			.ToList();
		if (conResumenODesposte.Count == 0)
		{
			return;
		}

		decimal ganchoAcumulado = 0m;
		decimal baseAcumulada = 0m;
		decimal kgNoble = 0m;
		decimal kgCanal = 0m;
		int considerados = 0;
		foreach (FaenaListadoItemDTO item in conResumenODesposte)
		{
			CosteoFaenaResultadoDTO? costeo = await _costeoService.CalcularAsync(db, item.Numero);
			// Rows with no costing, no products or no product kilos are skipped and do not count
			// as considered.
			if (costeo == null || costeo.Productos.Count == 0)
			{
				continue;
			}

			decimal kilosProductos = costeo.Productos.Sum(p => p.Kilos);
			if (kilosProductos <= 0m)
			{
				continue;
			}

			// Adding per-kilo cost times kilos gives total cost, which is divided back per kilo
			// below.
			ganchoAcumulado += costeo.Productos.Sum(p => p.GanchoKg * p.Kilos);
			baseAcumulada += costeo.Productos.Sum(p => p.BaseKg * p.Kilos);
			kgNoble += costeo.KgNoble;
			kgCanal += item.KgCanal;
			considerados++;
		}
		if (considerados == 0)
		{
			return;
		}

		// This sums every flagged listed row, not just the six costed ones; it is used only when
		// kgNoble is zero.
		decimal kgCanalConsiderado = response.Faenas
			.Where(f => f.TieneResumen || f.TieneDesposte)
			.Sum(f => f.KgCanal);
		// Example: gancho total 12000 over kgNoble 800 gives 15.00. Merma with kgCanal 1000 and
		// kgNoble 800 gives 20.00; with kgNoble 0 it gives 100.
		decimal baseCalculo = kgNoble > 0m ? kgNoble : kgCanalConsiderado;
		if (baseCalculo > 0m)
		{
			response.CostoGanchoKg = System.Math.Round(ganchoAcumulado / baseCalculo, 2);
			response.CostoBaseKg = System.Math.Round(baseAcumulada / baseCalculo, 2);
		}
		if (kgCanal > 0m)
		{
			response.MermaPorcentaje = System.Math.Round(((kgCanal - kgNoble) / kgCanal) * 100m, 2);
		}
	}

	private static async Task ArmarPlanVsRealAsync(
		SabioDbContext.SabioDbContext db,
		FaenasPanelResponseDTO response,
		DateTime desde,
		DateTime hasta)
	{
		// Takes plan rows whose week overlaps the window, newest week first and by day within each
		// week, capped at 12.
		var raw = await db.Fae_Plan_Faena
			.AsNoTracking()
			.Join(db.Fae_Semanas.AsNoTracking(),
				p => p.Semana,
				s => s.Numero,
				(p, s) => new { p, s })
			.Where(x => x.s.Fecdes <= hasta && x.s.Fechas >= desde)
			.OrderByDescending(x => x.s.Fecdes)
			.ThenBy(x => x.p.Diafae)
			.Select(x => new
			{
				x.p.Diafae,
				x.p.Fecfae,
				x.p.Anicom,
				x.p.Faena,
				x.s.Semana
			})
			.Take(12)
			.ToListAsync();

		if (raw.Count == 0)
		{
			return;
		}

		// Only plan rows linked to a record number above zero count as executed, and only their
		// heads are looked up.
		List<int> ejecutadas = raw
			.Where(p => p.Faena.GetValueOrDefault() > 0)
			.Select(p => p.Faena!.Value)
			.ToList();
		Dictionary<int, int> cabezas = await db.Fae_Faenas
			.AsNoTracking()
			.Where(f => ejecutadas.Contains(f.Numero))
			.ToDictionaryAsync(f => f.Numero, f => f.Cabeza);

		// An unexecuted row, or a linked record missing from the lookup, reports 0 heads.
		response.PlanVsReal = raw.Select(p => new FaenaPlanVsRealDTO
		{
			Etiqueta = $"Semana {p.Semana} · {FaenasEtiquetas.Dia(p.Diafae)}",
			Fecha = p.Fecfae,
			AnimalesPlanificados = p.Anicom,
			CabezasFaenadas = p.Faena.GetValueOrDefault() > 0 ? cabezas.GetValueOrDefault(p.Faena!.Value, 0) : 0,
			Ejecutada = p.Faena.GetValueOrDefault() > 0
		}).ToList();
	}

	private static async Task<Dictionary<int, string>> ConsultarNombresCuentaAsync(
		SabioDbContext.SabioDbContext db,
		List<int> numint)
	{
		// Ids of zero or less are dropped and duplicates are merged; if none remain, no query is
		// sent. A null Nombre maps to an empty string.
		List<int> buscados = numint.Where(n => n > 0).Distinct().ToList();
		if (buscados.Count == 0)
		{
			return new Dictionary<int, string>();
		}

		return await db.Cuentas
			.AsNoTracking()
			.Where(c => buscados.Contains(c.Numint))
			.ToDictionaryAsync(c => c.Numint, c => c.Nombre ?? string.Empty);
	}
}
