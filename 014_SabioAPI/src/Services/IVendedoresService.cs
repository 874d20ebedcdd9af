/*
 * Declares the listing, lookup, create, update and delete operations of VendedoresService, where
 * each seller is keyed by a short numero.
 */
using Comunes;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="VendedoresService"/>.
/// </summary>
public interface IVendedoresService
{
    Task<List<VendedorDto>> ObtenerTodosAsync();
    Task<VendedorDto?> ObtenerPorIdAsync(short numero);
    Task<VendedorDto?> CrearAsync(CrearVendedorDto dto);
    Task<VendedorDto?> ActualizarAsync(ActualizarVendedorDto dto);
    Task<bool> EliminarAsync(short numero);
}
