namespace SabioAPI.Services.CRM;

using QuataTia.DTOs.RalbeTia;
using SabioAPI.Interfaces;

/// <summary>
/// El selector de vendedores de la ficha CRM: el mismo maestro que leen las tools
/// (<see cref="IMaestrosIAService.ListarVendedoresAsync"/>), vendedores y su usuario de UserSecurity juntos.
/// </summary>
public class CrmFichaSelrovikService : ICrmFichaSelrovikService
{
    private readonly IMaestrosIAService _maestros;

    public CrmFichaSelrovikService(IMaestrosIAService maestros) => _maestros = maestros;

    public async Task<List<VendedorRadiografiaDTO>> VendedoresAsync(string alias, CancellationToken ct = default)
    {
        var (vendedores, error) = await _maestros.ListarVendedoresAsync(alias, ct);
        if (error is not null) throw new InvalidOperationException(error);
        return vendedores;
    }
}
