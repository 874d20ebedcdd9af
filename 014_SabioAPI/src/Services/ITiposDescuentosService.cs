using Comunes;
using Comunes.Models.ZENRIVEX;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="TiposDescuentosService"/>.
/// </summary>
public interface ITiposDescuentosService
{
    Task<List<TipoDescuentoDTO>> ObtenerTiposDescuentoAsync(int enGrupo = 0);
}
