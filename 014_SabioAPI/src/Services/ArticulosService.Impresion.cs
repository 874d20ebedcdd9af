/*
 * Supports printing and exporting of catalog and stock listings by building a one-line filter
 * subtitle, a page footer with company name and user, composable database filters over the
 * V_Catalogo view, and a capped ABM article listing. The tenant alias is read from the "Alias"
 * claim of the current request and picks the database through the context factory. Without an
 * alias, the footer falls back to the user name and the ABM listing returns an empty list. Filters
 * only add Where clauses to an IQueryable, so all filtering, ordering and projection run in the
 * database.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using Comunes;
using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using RalbeTia.Sdk;
using SabioAPI.Interfaces;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuataTia;
using SabioDbContext;
using Serilog;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Stock.ConsultaElementos;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        /// <summary>
        /// Subtítulo único de filtros para Excel + PDF (misma regla semántica que arma el front y la consulta al DbContext).
        /// Salida en una línea con separador visual <c>|</c> entre tramos cortos.
        /// </summary>
        private static string ConstruirSubtituloExportacionConsultaElementos(
            ConsultaElementosFiltrosDTO filtros)
        {
            // Parts are added in a fixed order: depot, date, description, code, search. For
            // example, depots [1, 3] with Codart " A10 " gives "Depósito: 1, 3 | Código: A10".
            var partes = new List<string>();

            var depositos = filtros.Depositos;
            if (depositos is { Count: > 0 })
                partes.Add($"Depósito: {string.Join(", ", filtros.Depositos!)}");
            else
                partes.Add("Depósito: Todos");

            if (filtros.Fecha.HasValue)
                partes.Add($"A fecha: {filtros.Fecha.Value:dd/MM/yyyy}");

            // Whitespace-only values are left out, and the values that are shown are trimmed.
            if (!string.IsNullOrWhiteSpace(filtros.Descri))
                partes.Add($"Descripción: {filtros.Descri!.Trim()}");

            if (!string.IsNullOrWhiteSpace(filtros.Codart))
                partes.Add($"Código: {filtros.Codart!.Trim()}");

            if (!string.IsNullOrWhiteSpace(filtros.SearchText))
                partes.Add($"Búsqueda: {filtros.SearchText!.Trim()}");

            return string.Join(" | ", partes);
        }

        /// <summary>
        /// Pie del PDF: «NombreEmpresa» según ficha SAW <c>cemp</c> (<see cref="EmpresasModel.Nombre"/>).
        /// Misma convención que <c>ObtenerCabeceraEmpresa</c>: alias de tenant en el claim del token.
        /// Solo si no se obtiene nombre: fallback al claim <c>name</c> del usuario.
        /// </summary>
        private async Task<string> ObtenerPiePaginaExportacionConsultaElementosAsync()
        {
            // The alias is lower-cased before it is used to open the tenant database, the same way
            // as in ObtenerArticulosABMParaImprimirAsync.
            var alias = _contextAccessor.HttpContext?.User?.Claims?
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            var usuario = _contextAccessor.HttpContext?.User?.Identity?.Name ?? string.Empty;

            // With no tenant, no database can be opened, so the bare user name is returned without
            // the "Usuario:" prefix. It may be an empty string.
            if (string.IsNullOrEmpty(alias))
                return usuario;

            try
            {
                // The context is disposed when the try block ends, which covers both return paths
                // inside it.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // Reads the name from whichever Empresas row comes first, since no ordering is
                // applied. The result is null when the table is empty.
                var nombreEmpresa = await db.Empresas
                    .AsNoTracking()
                    .Select(e => e.Nombre)
                    .FirstOrDefaultAsync();

                // For company name N and user U, the footer is "N — Usuario: U".
                if (!string.IsNullOrWhiteSpace(nombreEmpresa) && !string.IsNullOrWhiteSpace(usuario))
                    return $"{nombreEmpresa} — Usuario: {usuario}";
                if (!string.IsNullOrWhiteSpace(nombreEmpresa))
                    return nombreEmpresa;
            }
            catch (Exception ex)
            {
                // Any failure to connect or query is logged as a warning and swallowed, so the
                // export still gets a footer from the user name alone.
                MyLogger.logger.Warning($"No se pudo obtener el nombre de empresa para el PDF de consulta de stock: {ex.Message}");
            }

            // Reached when the company name is blank or the lookup threw.
            return string.IsNullOrWhiteSpace(usuario)
                ? string.Empty
                : $"Usuario: {usuario}";
        }

        /// <summary>
        /// Each active filter adds one Where clause to the query, so all of them are combined with
        /// AND.
        /// </summary>
        private static IQueryable<SabioDbContext.V_CatalogoModel> AplicarFiltrosConsultaElementos(
            IQueryable<SabioDbContext.V_CatalogoModel> query,
            ConsultaElementosFiltrosDTO f)
        {
            // An exact code match replaces the description and search-text filters. The category
            // and web filters below still apply.
            if (!string.IsNullOrWhiteSpace(f.Codart))
            {
                var codigo = f.Codart.Trim();
                query = query.Where(x => x.Codart == codigo);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(f.Descri))
                {
                    var descripcion = f.Descri.Trim();
                    // The surrounding % signs make this a substring match. Any % or _ in the
                    // user's text reaches the pattern unchanged.
                    query = query.Where(x =>
                        (x.Descri != null && EF.Functions.Like(x.Descri, $"%{descripcion}%")));
                }
                // Terms are upper-cased and compared with upper-cased columns, so matching does
                // not depend on case. For example, "tor 12" adds two clauses: a row must contain
                // "TOR" in some field and "12" in some field, which can be a different field.
                if (!string.IsNullOrWhiteSpace(f.SearchText))
                {
                    // Criterios separados por espacios → AND acumulativo; cada uno puede coincidir en cualquier campo visible.
                    var terminos = f.SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim().ToUpperInvariant())
                        .Where(t => t.Length > 0)
                        .ToArray();
                    foreach (var termino in terminos)
                    {
                        // Each term gets its own pattern variable, so every Where clause in the
                        // loop captures its own term.
                        var patronTermino = $"%{termino}%";
                        query = query.Where(x =>
                            EF.Functions.Like(x.Codart.ToUpper(), patronTermino) ||
                            (x.Codbar != null && EF.Functions.Like(x.Codbar.ToUpper(), patronTermino)) ||
                            (x.Codabr != null && EF.Functions.Like(x.Codabr.ToUpper(), patronTermino)) ||
                            (x.Descri != null && EF.Functions.Like(x.Descri.ToUpper(), patronTermino)) ||
                            (x.Nommar != null && EF.Functions.Like(x.Nommar.ToUpper(), patronTermino)) ||
                            (x.Nomrub != null && EF.Functions.Like(x.Nomrub.ToUpper(), patronTermino)) ||
                            (x.Nomsub != null && EF.Functions.Like(x.Nomsub.ToUpper(), patronTermino)) ||
                            (x.Nommod != null && EF.Functions.Like(x.Nommod.ToUpper(), patronTermino)) ||
                            (x.Nomtip != null && EF.Functions.Like(x.Nomtip.ToUpper(), patronTermino))
                        );
                    }
                }
            }

            // A null, zero or negative id means that filter is not applied.
            if (f.Rubro.HasValue && f.Rubro.Value > 0)
                query = query.Where(x => x.Rubro == f.Rubro.Value);
            if (f.Subrubro.HasValue && f.Subrubro.Value > 0)
                query = query.Where(x => x.Subrub == f.Subrubro.Value);
            if (f.Marca.HasValue && f.Marca.Value > 0)
                query = query.Where(x => x.Marca == f.Marca.Value);
            if (f.Modelo.HasValue && f.Modelo.Value > 0)
                query = query.Where(x => x.Modelo == f.Modelo.Value);
            if (f.TipoProducto.HasValue && f.TipoProducto.Value > 0)
                query = query.Where(x => x.Tippro == f.TipoProducto.Value);

            // A value of 1 keeps only rows where Vtaweb == 1. A value of 2 keeps every other row.
            // Any other value adds no filter.
            if (f.SoloAptoWeb == 1)
                query = query.Where(x => x.Vtaweb == 1);
            else if (f.SoloAptoWeb == 2)
                query = query.Where(x => x.Vtaweb != 1);

            return query;
        }

		/// <summary>
		/// Listado ABM: solo filas de cgva000 maestro alineadas a grilla B (Articulo+SinDato).
		/// </summary>
		public async Task<List<ArticuloABMListadoItemDTO>> ObtenerArticulosABMParaImprimirAsync(
			ArticulosABMFiltrosDTO filtros,
			int maxFilas = 5000)
		{
			var alias = _contextAccessor.HttpContext?.User?.Claims?
				.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
			// A request without a tenant alias gets an empty list instead of an error.
			if (string.IsNullOrEmpty(alias))
			{
				return new List<ArticuloABMListadoItemDTO>();
			}

			// A null filter object is treated as a default filter object.
			filtros ??= new ArticulosABMFiltrosDTO();

			using var db = _sabioDbContextFactory.CreateDbContext(alias);
			var query = db.V_Catalogo.AsNoTracking().AsQueryable();
			query = AplicarFiltrosArticulosAbm(query, db, filtros);

			// Ordering by code before Take makes the cut at maxFilas (5000 by default) return the
			// same rows every time. The projection to DTOs is translated into SQL.
			var lista = await ProyectarListadoAbm(query.OrderBy(x => x.Codart).Take(maxFilas), db)
				.ToListAsync();
			return lista;
		}

		/// <summary>
		/// Fila del listado ABM desde V_Catalogo: código, descripción, marca, rubro y alícuota de IVA.
		/// </summary>
		private static IQueryable<ArticuloABMListadoItemDTO> ProyectarListadoAbm(
			IQueryable<SabioDbContext.V_CatalogoModel> query,
			SabioDbContext.SabioDbContext db)
			=> query.Select(x => new ArticuloABMListadoItemDTO
			{
				Codigo = x.Codart ?? string.Empty,
				Descripcion = x.Descri ?? string.Empty,
				MarcaNombre = x.Nommar ?? string.Empty,
				RubroNombre = x.Nomrub ?? string.Empty,
				AlicuotaIva = x.Iva ?? 0m
			});

		/// <summary>
		/// Clave de caché del listado ABM por empresa y página (pagina y pageSize ya acotados).
		/// </summary>
		private static string BuildArticulosAbmCacheKey(string alias, ArticulosABMFiltrosDTO filtros, int pagina, int pageSize)
			=> $"articulos:abm:{alias.ToLowerInvariant()}|{pagina}|{pageSize}";
    }
}
