/*
 * Reads product categories (rubros) for the company named by the caller's "Alias" claim and maps
 * them to the shared Rubro model. Both public methods take the lowercased alias from the current
 * HTTP user and open a short-lived context for it through the factory. They query without tracking
 * and convert rows with ToRubro. Nothing propagates to the caller: a missing alias or any
 * exception is logged and becomes an empty list or null, so callers cannot tell "no rows" from a
 * failure.
 */
using Comunes;
using Comunes.Models.Stock;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    /// <summary>
    /// Implementación de rubros (solo lectura).
    /// </summary>
    public class RubrosService : IRubrosService
    {
		private readonly IHttpContextAccessor _contextAccessor;
		private readonly ISabioDbContextFactory _sabioDbContextFactory;

		public RubrosService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
		{
			_contextAccessor = httpContextAccessor;
			_sabioDbContextFactory = sabioDbContextFactory;
		}

		public async Task<List<Comunes.Models.Stock.Rubro>> ObtenerRubrosAsync()
		{
			try
			{
				// The claim value is lowercased before it reaches the factory, so the same
				// configuration is selected whatever case the claim uses.
				var alias = _contextAccessor.HttpContext?.User?.Claims
					.FirstOrDefault(c => c.Type == "Alias")?.Value
					?.ToLowerInvariant();
				if (string.IsNullOrEmpty(alias))
				{
					MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerRubrosAsync");
					return new List<Comunes.Models.Stock.Rubro>();
				}

				// Each call owns its context and disposes it on return. An alias without
				// configuration makes the factory throw, and that exception ends in the catch
				// below.
				using var db = _sabioDbContextFactory.CreateDbContext(alias);
				List<SabioDbContext.Rubros_ArtModel> rubros = await db.Rubros_Art
					.AsNoTracking()
					.OrderBy(r => r.Nombre)
					.ToListAsync();

				return rubros.Select(ToRubro).ToList();
			}
			catch (Exception ex)
			{
				MyLogger.logger.Error(ex, "Error al obtener los rubros");
				return new List<Comunes.Models.Stock.Rubro>();
			}
		}

		/// <summary>
		/// Returns null when the predicate cannot be parsed, when the alias is missing, when no row
		/// has that number, and when the query throws.
		/// </summary>
		public async Task<Comunes.Models.Stock.Rubro> ObtenerRubroAsync(string where = "")
		{
			try
			{
				// El controller construye "WHERE NUMERO = n"; el número se lee desde el predicado
				if (!TryParseNumeroIgual(where, out var numero))
				{
					MyLogger.logger.Warning("ObtenerRubroAsync: predicado no soportado o vacío: {Where}", where ?? "");
					return null;
				}

				var alias = _contextAccessor.HttpContext?.User?.Claims
					.FirstOrDefault(c => c.Type == "Alias")?.Value
					?.ToLowerInvariant();
				if (string.IsNullOrEmpty(alias))
				{
					MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerRubroAsync");
					return null;
				}

				using var db = _sabioDbContextFactory.CreateDbContext(alias);
				SabioDbContext.Rubros_ArtModel rubro = await db.Rubros_Art
					.AsNoTracking()
					.FirstOrDefaultAsync(r => r.Numero == numero);

				return rubro == null ? null : ToRubro(rubro);
			}
			catch (Exception ex)
			{
				MyLogger.logger.Error(ex, "Error al obtener el rubro");
				return null;
			}
		}

		/// <summary>
		/// A null name becomes an empty string and a null Unineg becomes 0, so the returned model
		/// never holds nulls in those fields.
		/// </summary>
		private static Comunes.Models.Stock.Rubro ToRubro(SabioDbContext.Rubros_ArtModel r)
		{
			return new Comunes.Models.Stock.Rubro
			{
				Numero = r.Numero,
				Nombre = r.Nombre ?? "",
				Unineg = r.Unineg ?? 0
			};
		}

		/// <summary>
		/// Extrae el número del predicado de igualdad "WHERE NUMERO = n" que construye el controller.
		/// </summary>
		private static bool TryParseNumeroIgual(string where, out int numero)
		{
			// Only the first case-insensitive "NUMERO = digits" match anywhere in the text counts.
			// "WHERE NUMERO = 12" yields 12, while a number too large for int makes TryParse fail,
			// so the method returns false.
			numero = 0;
			if (string.IsNullOrWhiteSpace(where))
				return false;

			Match m = Regex.Match(where.Trim(), @"(?i)NUMERO\s*=\s*(\d+)");
			return m.Success && int.TryParse(m.Groups[1].Value, out numero);
		}
	}
}
