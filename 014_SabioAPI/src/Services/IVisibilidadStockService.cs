using Comunes;
using Comunes.Models.Menu;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="VisibilidadStockService"/>.
/// </summary>
public interface IVisibilidadStockService
{
    Task<bool> OcultoAsync();
}
