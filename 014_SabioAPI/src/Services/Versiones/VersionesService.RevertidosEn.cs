/*
 * Maps each table and key pair changed by the given revision numbers to the revision that changed
 * it, using one query over Versiones_Det. An empty list returns an empty dictionary without
 * querying.
 */
using Comunes.Models;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Versiones;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;


namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
{

    private static async Task<Dictionary<(string Tabla, string Clave), int>> RevertidosEnAsync(
		SabioDbContext.SabioDbContext db, List<int> reversiones, CancellationToken ct)
	{
		var dict = new Dictionary<(string, string), int>();

		if (reversiones.Count == 0) return dict;

		var lista = await db.Versiones_Det
			.AsNoTracking()
			.Where(d => reversiones.Contains(d.Numver))
			.Select(d => new { d.Numver, d.Tabla, d.Clave })   
			.ToListAsync(ct);

		foreach (var i in lista)
		{
			// Table names are trimmed and uppercased, while keys are only trimmed. Callers must
			// normalize their lookup pairs the same way.
			var tabla = (i.Tabla ?? "").Trim().ToUpperInvariant();
			var clave = (i.Clave ?? "").Trim();
			// Keeps the highest revision seen for a pair, so the latest revision wins among duplicates.
			if (!dict.TryGetValue((tabla, clave), out var actual) || i.Numver > actual)
				dict[(tabla, clave)] = i.Numver;
		}

		return dict;
	}

}
