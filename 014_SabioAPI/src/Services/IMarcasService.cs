/*
 * Declares brand queries: two list variants, one brand chosen by a where string that defaults to
 * empty, and public brands for an alias that need an articles service passed in.
 */
using Comunes;
using Comunes.Models.Stock;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="MarcasService"/>.
/// </summary>
public interface IMarcasService
{
    Task<List<Marca>> ObtenerMarcasAsync();
    Task<List<Marca>> ObtenerTodasMarcasAsync();
    Task<Marca?> ObtenerMarcaAsync(string where = "");
    Task<List<MarcaPublicaDTO>> ObtenerMarcasPublicasAsync(string alias, IArticulosService articulosService);
}
