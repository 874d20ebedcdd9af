/*
 * Declares two asynchronous reads of product types: the whole list, and a single one chosen by
 * number, whose result is nullable.
 */
using Comunes.Models.Stock;
using SabioDbContext;
using Comunes;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="TipoProductoService"/>.
/// </summary>
public interface ITipoProductoService
{
    Task<List<TipoProducto>> ObtenerTiposProductosAsync();
    Task<TipoProducto?> ObtenerTipoProductoAsync(int numero);
}
