using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;
using System.Collections.Generic;

namespace SabioAPI.Services.Domain
{

	public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
	{
		/// <summary>
		/// Returns null when every check passes, otherwise the first failing check's message; only
		/// missing line descriptions are changed before returning.
		/// </summary>
		public async Task<string?> ValidarParaGrabar(GrabarNoConCabeceraDTO cab, IReadOnlyCollection<GrabarNoConLineaDTO> lineas, SabioDbContext.SabioDbContext db, ComprobanteNoContableConfigDTO config)
		{
			// Descripci?n de l?nea vac?a ? traerla del maestro de art?culos (el front la dej? as?).
			var codigos = lineas.Select(l => l.Codart.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			// Codes are trimmed for the query, so a stored code with trailing spaces matches only
			// if the database comparison ignores them.
			var arts = await db.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo)).Select(a => new { a.Codigo, a.Descri }).ToListAsync();
			// Keyed by trimmed code, case-insensitive, to match the trimmed, case-insensitive list
			// above; two articles differing only by case would throw here.
			var porCodigo = arts.ToDictionary(a => a.Codigo.Trim(), a => a.Descri, StringComparer.OrdinalIgnoreCase);

			// Art?culo que no existe en el maestro ? no graba y avisa cu?l.
			var inexistente = codigos.FirstOrDefault(c => !porCodigo.ContainsKey(c));
			// Runs before descriptions are filled, so no line is changed when an article is
			// missing.
			if (inexistente != null) return $"Artículo inexistente: {inexistente}. Sacalo o elegí uno del maestro.";

			// Only blank descriptions are replaced; if the master description is null the line
			// gets an empty string.
			foreach (var linea in lineas.Where(l => string.IsNullOrWhiteSpace(l.Descri))) linea.Descri = porCodigo.GetValueOrDefault(linea.Codart.Trim())?.Trim() ?? string.Empty;
			// Dep?sito debe existir (tabla Depositos) ? FK cbtengre_D7F4...
			if (cab.Deposi > 0 && !await db.Depositos.AsNoTracking().AnyAsync(d => d.Numero == cab.Deposi))
				return $"El depósito {cab.Deposi} no existe. Elegí otro depósito.";
			// Estado v?lido.
			if (cab.Estado != 0 && !await db.Estadosnocon.AsNoTracking().AnyAsync(e => e.Numero == cab.Estado))
				return $"El estado {cab.Estado} no existe. Elegí otro estado.";
			// Renglones aplicados por regla: si el comprobante origen se modific?/borr? de afuera, hay que avisar.
			var origenes = lineas.Where(l => l.Ctrcom > 0 && l.Numint <= 0).Select(l => l.Ctrcom).Distinct().ToList();
			// Only lines applied from a source line and not yet saved (Numint <= 0) are checked.
			if (origenes.Count > 0)
			{
				var vigentes = await db.Detmovnoconart.AsNoTracking().Where(d => origenes.Contains(d.Numint)).Select(d => d.Numint).ToListAsync();
				// Counting works because origenes is distinct; duplicate Numint rows in
				// Detmovnoconart would make the counts differ.
				if (vigentes.Count != origenes.Count) return "Un renglón aplicado por regla ya no existe en el comprobante de origen (lo borraron o modificaron). Volvé a traer las reglas.";
			}
			// Transporte y chofer (Choxtra): si no viene chofer, el transporte debe tener al menos uno.
			if (config.ConTransportes && cab.Transporte.HasValue && cab.Transporte.Value > 0)
			{
				var numtra = cab.Transporte.Value;
				if (!await db.Transportes.AsNoTracking().AnyAsync(t => t.Cuenta == numtra)) return $"El transporte {numtra} no existe. Elegí otro transporte.";
				// A header without a chofer (null or <= 0) is accepted only if the carrier has at
				// least one driver in Choxtra.
				if (cab.Chofer.GetValueOrDefault() <= 0 && !await db.Choxtra.AsNoTracking().AnyAsync(c => c.Numtra == numtra)) return $"El transporte {numtra} no tiene choferes cargados. Asignale uno en Transportes o elegí otro transporte.";
			}
			return null;
		}
	}

}
