/*
 * Declares order import: one call extracts items from uploaded files guided by text instructions,
 * and the other processes one item code and quantity for an account, with optional deposit
 * arguments.
 */
using Microsoft.AspNetCore.Http;
using Comunes;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Catalogo;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="ImportacionPedidoService"/>.
/// </summary>
public interface IImportacionPedidoService
{
    Task<ExtraccionPedidoResponseDTO> ExtraerItemsDeArchivosAsync(List<IFormFile> archivos, string instrucciones);
    Task<ItemPedidoImportadoDTO> ProcesarItemAsync(string codigo, int cantidad, int nroCuenta, short? deposito = null, List<short>? depositos = null);
}
