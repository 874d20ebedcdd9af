using Comunes;
using Comunes.Models.Stock;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="SubRubrosService"/>.
/// </summary>
public interface ISubRubrosService
{
    Task<List<Subrubro>> ObtenerSubRubrosAsync();
    Task<Subrubro?> ObtenerSubRubroAsync(string where);
}
