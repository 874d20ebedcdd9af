using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Ficha del producto en Buho: alta, baja y modificación de la ficha entera, y sus fotos.
/// </summary>
public interface IBuhoArticulosService
{
    /// <summary>
    /// La ficha de un producto, por codigo.
    /// </summary>
    Task<ArticuloBuhoDTO?> ObtenerAsync(string codigo);

    /// <summary>
    /// Modifica la ficha y devuelve lo que quedo.
    /// </summary>
    Task<ArticuloBuhoDTO?> ModificarAsync(string codigo, ArticuloCambioBuhoRequest cambio);

    /// <summary>
    /// Agrega una foto a la ficha.
    /// </summary>
    Task<ArticuloBuhoDTO?> AgregarFotoAsync(string codigo, IFormFile archivo);

    /// <summary>
    /// Quita una foto de la ficha.
    /// </summary>
    Task<ArticuloBuhoDTO?> QuitarFotoAsync(string codigo, int foto);
}
