/*
 * Resolves two catalog settings against a tenant database. One method decides whether list prices
 * should use a fixed price column. It reads the parameter string of the Catalogo use case, falling
 * back to PedidoFarmaPanel, and caches the result per alias for five minutes. The other collects
 * the distinct non-empty values stored for articles under attributes with a given name and control
 * type 10 or 110. It then keeps only those that pass ArticulosHelper.esCodigoAtributoValido.
 */
using System.Net.Mime;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.DTOModels;
using Comunes.Models;
using Comunes.Models.AtributosArticulos;
using Comunes.Models.Stock;
using RalbeTia.Sdk.Tools;
using AtributosArticulosModel = SabioDbContext.Atributos_ArticulosModel;
using AtributosModel = SabioDbContext.AtributosModel;
using SabioDbContext;
using Serilog;
using System.Collections.Concurrent;
using NPOI.HPSF;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        /// <summary>
        /// Preferencia de columna de precio en listas cuando el usecase da tipo fijo (1–4), leída del parame del usecase Catalogo (o PedidoFarmaPanel).
        /// Cacheado por alias con TTL corto (5 minutos).
        /// </summary>
        private async Task<(bool fijar, int tipo)> ObtenerPreferenciaPrecioForzadaDesdeUsecaseAsync(SabioDbContext.SabioDbContext db, string alias)
        {
            // The key varies only by alias, so a cache hit skips the database entirely, and edits
            // to the use case parameters show up after at most five minutes.
            string cacheKey = $"usecase:Catalogo:FijarPreferenciaPrecio:{alias}";
            var cachePref = await CacheService.GetAsync<PreferenciaPrecioForzadaCacheDto>(cacheKey);
            if (cachePref != null)
                return (cachePref.Fijar, cachePref.Tipo);

            var filas = await db.Usecase.AsNoTracking()
                .Where(u => u.Esnodo == true && (u.Formul == "Catalogo" || u.Formul == "PedidoFarmaPanel"))
                .Select(u => new { u.Formul, u.Parame })
                .ToListAsync();
            // A Catalogo row wins; otherwise the first fetched row is used, and with no rows
            // parame stays null, so both settings come from the parsers' fallbacks.
            string? parame = filas.FirstOrDefault(x => x.Formul == "Catalogo")?.Parame
                             ?? filas.FirstOrDefault()?.Parame;

            bool fijar = ParameEsTrue(parame, "FijarPreferenciaPrecio");
            int tipo = ParameEntero(parame, "PreferenciaPrecioFija", 4);
            // Out-of-range values are forced to 4; for example, PreferenciaPrecioFija=0 or
            // PreferenciaPrecioFija=7 both end up as tipo 4.
            if (tipo < 1 || tipo > 4) tipo = 4;

            await CacheService.SetAsync(cacheKey, new PreferenciaPrecioForzadaCacheDto { Fijar = fijar, Tipo = tipo }, TimeSpan.FromMinutes(5));
            return (fijar, tipo);
        }

        /// <summary>
        /// Busca códigos de atributo por etiqueta en todos los Atributos_Articulos donde Atributo == AtributosModel.Numero
        /// (Tipoctrl 10 o 110). Solo valores no vacíos y distintos.
        /// </summary>
        private async Task<List<string>> ListarCodigosAtributosPorEtiquetaAsync(SabioDbContext.SabioDbContext db, string etiqueta)
        {
            var codigos = await db.Atributos_Articulos.AsNoTracking()
                .Where(aa => aa.Valor != null && aa.Valor != "")
                .Where(aa => db.Atributos.Any(a =>
                    a.Numero == aa.Atributo
                    && a.Nombre == etiqueta
                    && (a.Tipoctrl == 10 || a.Tipoctrl == 110)))
                .Select(aa => aa.Valor)
                .Distinct()
                .ToListAsync();
            // The validity check runs in memory on the list that the database has already made
            // distinct.
            return codigos.Where(ArticulosHelper.esCodigoAtributoValido).ToList();
        }
    }
}
