/*
 * Lists the stock-movement detail lines linked to the voucher identified by nroint, in both
 * directions: movements whose Nrocon points to it and the movements it points to through its own
 * Nrocon. Headers come from Mov_Articulos, detail lines from Det_Mov_Articulos, article
 * descriptions from Articulos and voucher definitions from CargarDefinicionesComprobanteAsync.
 * These are joined in memory into ComprobanteAplicacionLineaDTO rows.
 */
#nullable enable
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{
	private static async Task<List<ComprobanteAplicacionLineaDTO>> ObtenerComprobantesParaQueAplicanAsync(SabioDbContext.SabioDbContext db, int nroint)
	{
		// One query covers both directions: rows that reference nroint, plus the nroint rows that
		// reference some other positive Nrocon.
		var origen = await db.Mov_Articulos
			.AsNoTracking()
			.Where(m => (m.Nrocon == nroint && m.Nroint != nroint) || (m.Nroint == nroint && m.Nrocon != null && m.Nrocon != nroint && m.Nrocon > 0))
			.Select(m => new { m.Nroint, m.Fecha, m.Compro, m.Nrocom, m.Nrocon })
			.ToListAsync();

		// The Nrocon values on nroint's own rows are the movements it applies to, which need their
		// own header rows loaded.
		List<int> origenNrocon = origen
			.Where(m => m.Nroint == nroint && m.Nrocon.HasValue)
			.Select(m => m.Nrocon!.Value)
			.Distinct()
			.ToList();

		if (origenNrocon.Count > 0)
		{
			var relacionados = await db.Mov_Articulos
				.AsNoTracking()
				.Where(m => origenNrocon.Contains(m.Nroint))
				.Select(m => new { m.Nroint, m.Fecha, m.Compro, m.Nrocom, m.Nrocon })
				.ToListAsync();

			// The nroint rows only served to find targets, so they are dropped before the related
			// headers are appended.
			origen = origen
				.Where(m => m.Nroint != nroint)
				.Concat(relacionados)
				.ToList();
		}
		else
		{
			origen = origen.Where(m => m.Nroint != nroint).ToList();
		}

		// With no related movement there is nothing to look up, so the later queries are skipped.
		if (origen.Count == 0)
		{
			return new List<ComprobanteAplicacionLineaDTO>();
		}

		List<int> nroints = origen.Select(m => m.Nroint).ToList();

		var articulos = await db.Det_Mov_Articulos
			.AsNoTracking()
			.Where(d => nroints.Contains(d.Nroint))
			.Select(d => new { d.Nroint, d.Articu, d.Cantid })
			.ToListAsync();

		List<string> codigosArt = articulos
			.Select(d => d.Articu)
			.Where(a => !string.IsNullOrWhiteSpace(a))
			.Distinct()
			.ToList()!;

		var descripciones = await db.Articulos
			.AsNoTracking()
			.Where(a => codigosArt.Contains(a.Codigo!))
			.Select(a => new { a.Codigo, a.Descri })
			.ToListAsync();

		var descriArt = descripciones.ToDictionary(a => a.Codigo!, StringComparer.OrdinalIgnoreCase);
		var comprobantes = await CargarDefinicionesComprobanteAsync(db, origen.Select(m => m.Compro));
		var origenPorNroint = origen.ToDictionary(m => m.Nroint);

		List<ComprobanteAplicacionLineaDTO> resultado = new();
		foreach (var item in articulos.OrderBy(x => x.Nroint))
		{
			// Detail lines without a matching header are skipped.
			if (!origenPorNroint.TryGetValue(item.Nroint, out var c))
			{
				continue;
			}

			// A missing definition leaves the default tuple, so Tabla falls back to TablaStock and
			// Tipcom falls back to 3.
			comprobantes.TryGetValue(c.Compro ?? string.Empty, out var definicion);
			descriArt.TryGetValue(item.Articu ?? string.Empty, out var art);

			resultado.Add(new ComprobanteAplicacionLineaDTO
			{
				Asient = c.Nroint,
				Tabla = string.IsNullOrWhiteSpace(definicion.Item2) ? TablaStock : definicion.Item2,
				Tipcom = definicion.Item1 == 0 ? (short)3 : definicion.Item1,
				Compro = c.Compro,
				Nrocom = FormatearNroCom(c.Nrocom),
				Fecha = c.Fecha,
				Articulo = item.Articu,
				Descripcion = art?.Descri,
				Importe = item.Cantid.GetValueOrDefault()
			});
		}

		// Rows are ordered by date, then voucher number and article code, both compared
		// case-insensitively.
		return resultado
			.OrderBy(l => l.Fecha)
			.ThenBy(l => l.Nrocom, StringComparer.OrdinalIgnoreCase)
			.ThenBy(l => l.Articulo, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}
}
