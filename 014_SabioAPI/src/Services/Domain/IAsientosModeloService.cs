/*
 * Model-entry maintenance: paged listing by filter, detail by number, save, modify, delete,
 * lookups and search for imputable accounts. None of these calls take a cancellation token.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.Contabilidad;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public interface IAsientosModeloService
{
    Task<AsientosModeloListadoResponseDTO> ListarAsync(string filtro, int pagina, int registrosPorPagina);

    /// <summary>
    /// The detail is nullable, so callers must handle a number that yields no result.
    /// </summary>
    Task<AsientoModeloDetalleDTO?> ObtenerDetalleAsync(int numero);

    /// <summary>
    /// Save and modify share one request DTO and one response DTO.
    /// </summary>
    Task<AsientoModeloResponseDTO> GrabarAsync(AsientoModeloGrabarRequestDTO request);

    Task<AsientoModeloResponseDTO> ModificarAsync(AsientoModeloGrabarRequestDTO request);

    Task<AsientoModeloResponseDTO> EliminarAsync(int numero);

    Task<AsientosModeloLookupsDTO> ObtenerLookupsAsync();

    Task<List<AsientoModeloCuentaLookupDTO>> BuscarCuentasImputablesAsync(string filtro);
}
