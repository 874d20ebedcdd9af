using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Interfaces;

/// <summary>
/// Administración de parámetros generales: lista el catálogo, lee, inserta, modifica y
/// elimina uno por código.
/// </summary>
public interface IParametrosAdminService
{
    /// <summary>Catálogo completo de parámetros.</summary>
    Task<List<ParametroGeneralDTO>> ListarAsync(CancellationToken cancellationToken = default);

    /// <summary>Detalle de un código.</summary>
    Task<ParametroGeneralDetalleDTO> LeerAsync(string codigo, CancellationToken cancellationToken = default);

    /// <summary>Inserta un código nuevo.</summary>
    Task<ConfiguracionOpResultDTO> CrearAsync(ParametroGeneralDTO dto, CancellationToken cancellationToken = default);

    /// <summary>Modifica un código.</summary>
    Task<ConfiguracionOpResultDTO> ModificarAsync(ParametroGeneralDTO dto, CancellationToken cancellationToken = default);

    /// <summary>Elimina un código.</summary>
    Task<ConfiguracionOpResultDTO> EliminarAsync(string codigo, CancellationToken cancellationToken = default);
}
