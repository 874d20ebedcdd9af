using Comunes;
using Comunes.Models.Stock;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="RubrosService"/>.
/// </summary>
public interface IRubrosService
{
    Task<List<Comunes.Models.Stock.Rubro>> ObtenerRubrosAsync();
    Task<Comunes.Models.Stock.Rubro> ObtenerRubroAsync(string where = "");
}
