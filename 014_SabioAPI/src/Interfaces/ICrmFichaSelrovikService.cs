using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

/// <summary>Lo que la ficha CRM de Selrovik lee para su pie: los vendedores a cuyo nombre se graba.</summary>
public interface ICrmFichaSelrovikService
{
    /// <summary>El maestro de vendedores de la empresa, con su usuario interno y su acceso al portal.</summary>
    Task<List<VendedorRadiografiaDTO>> VendedoresAsync(string alias, CancellationToken ct = default);
}
