/*
 * Contract for store announcements: list by filters, fetch, save, delete by number, plus category
 * options.
 */
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.TiendaAnuncios;

namespace SabioAPI.Interfaces;

public interface ITiendaAnunciosService
{
    Task<TiendaAnunciosListadoResponseDTO> ListarAsync(TiendaAnunciosFiltrosDTO filtros);
    /// <summary>
    /// A null result means there is no detail for that number.
    /// </summary>
    Task<TiendaAnunciosDetalleDTO?> ObtenerDetalleAsync(int numero);
    Task<TiendaAnunciosResponseDTO> GrabarAsync(TiendaAnunciosGrabarRequestDTO request);
    Task<TiendaAnunciosResponseDTO> EliminarAsync(int numero);
    Task<List<FiltroOpcionDTO>> ListarCategoriasAsync();
}
