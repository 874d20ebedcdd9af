/*
 * Prices the sale units of catalog products in two ways. GetPrecio works on a context the caller
 * supplies, asks CalcularPreciosArticulosAsync for calculation 3 and then applies the account's
 * per-article discount. GetPrecioDirecto opens its own context from the factory and asks for
 * calculation 4 with a list position. Both drop null codes, de-duplicate them and load the base
 * data once with ObtenerDatosBasePreciosAsync before pricing. Each result row records how its
 * price was obtained.
 */
using Comunes.Models.Stock;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services;

namespace SabioAPI.Services.Domain
{
    /// <summary>Precio de una unidad de venta de un artículo del catálogo y cómo se obtuvo.</summary>
    public class PrecioUnidadArticulo
    {
        public string Codart { get; set; } = string.Empty;
        public int IdUnidad { get; set; }
        public decimal Precio { get; set; }
        public ModoPrecioEnum ModoPrecio { get; set; }
        public string Detalle { get; set; } = string.Empty;
    }

    /// <summary>
    /// Precios de las unidades de los productos del catálogo (ArticulosService.ObtenerCatalogoAsync).
    /// </summary>
    public partial class PreciosService
    {
        /// <summary>
        /// Only the two-argument constructor sets this. GetPrecioDirecto throws when it is null.
        /// </summary>
        private readonly ISabioDbContextFactory? _dbFactory;

        /// <summary>
        /// Chains to the cache-only constructor, so that constructor's setup still runs before the
        /// factory is stored.
        /// </summary>
        public PreciosService(ICacheService? cacheService, ISabioDbContextFactory? dbFactory) : this(cacheService)
        {
            _dbFactory = dbFactory;
        }

        /// <summary>Los campos de código del catálogo (barras, códigos alternativos, referencia), fuera del código del artículo.</summary>
        public static bool EsCampoCodigo(string nombreCampo) =>
            nombreCampo != null && new[] { "Codbar", "Codabr", "Cod1", "Cod2", "Referencia", "barras", "barrasGtin", "barrasPropietario", "CodartOmas" }
                .Contains(nombreCampo, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Precio de lista standard (VALU 3) de cada unidad, con los descuentos del cliente si hay cuenta.
        /// </summary>
        public async Task<List<PrecioUnidadArticulo>> GetPrecio(SabioDbContext.SabioDbContext db, List<Producto> productos, int nroCuenta)
        {
            // Products without CODART are skipped here and in every step below.
            var codigos = productos.Where(p => p.CODART != null).Select(p => p.CODART).Distinct().ToList();
            var bases = await ObtenerDatosBasePreciosAsync(db, codigos);
            var precios = await CalcularPreciosArticulosAsync(db, codigos, 3, null, null, DateTime.Now, bases);
            // Each discount request pairs a code with its rubro, subrubro and brand, plus the
            // fixed values 0 and 1m. nroCuenta picks whose discounts apply.
            var descuentos = await CalcularDescuentosArticulosAsync(db,
                productos.Where(p => p.CODART != null)
                    .Select(p => (p.CODART, (short)p.RUBRO, (short)p.SUBRUB, p.MARCA, (short)0, 1m)).ToList(),
                nroCuenta);

            var filas = new List<PrecioUnidadArticulo>();
            // A product whose code got no list price yields no rows at all.
            foreach (var prod in productos.Where(p => p.CODART != null && precios.ContainsKey(p.CODART)))
            {
                var precio = precios[prod.CODART];
                var modo = ModoPrecioEnum.Lista;
                var detalle = "Precio de lista";
                // Only a non-zero Descue changes anything. Otherwise the list price is kept and
                // the row is marked as Lista.
                if (descuentos.TryGetValue(prod.CODART, out var dto) && dto.Descue != 0)
                {
                    // Descue is applied as a percentage off the list price, and the result is
                    // rounded to 5 decimals.
                    precio = Math.Round(precio * (1 - dto.Descue / 100), 5);
                    modo = ModoPrecioEnum.Descuento;
                    detalle = $"Descuento {dto.Strdes} cuenta {nroCuenta}";
                }
                // Every unit of the product gets the same price. A product with no units adds
                // nothing.
                filas.AddRange(prod.Unidades.Select(u => new PrecioUnidadArticulo
                {
                    Codart = prod.CODART, IdUnidad = u.IdUnidad, Precio = precio, ModoPrecio = modo, Detalle = detalle
                }));
            }
            return filas;
        }

        /// <summary>
        /// Precio de la lista número <paramref name="posicion"/> (VALU 4), forzado por PCATALOGOFORZADO.
        /// </summary>
        public async Task<List<PrecioUnidadArticulo>> GetPrecioDirecto(string alias, List<Producto> productos, int posicion)
        {
            // Fails before any work when the factory was never provided.
            if (_dbFactory == null)
                throw new InvalidOperationException("PreciosService sin fábrica de contextos: no puede abrir la empresa " + alias);
            using var db = _dbFactory.CreateDbContext(alias);
            var codigos = productos.Where(p => p.CODART != null).Select(p => p.CODART).Distinct().ToList();
            var bases = await ObtenerDatosBasePreciosAsync(db, codigos);
            var precios = await CalcularPreciosArticulosAsync(db, codigos, 4, (short)posicion, null, DateTime.Now, bases);
            // One row per priced code rather than per unit, so IdUnidad stays 0 on every row.
            return precios.Select(kv => new PrecioUnidadArticulo
            {
                Codart = kv.Key, Precio = kv.Value, ModoPrecio = ModoPrecioEnum.Especial, Detalle = $"Lista {posicion}"
            }).ToList();
        }
    }
}
