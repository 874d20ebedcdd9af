/*
 * Save reply adding the resulting Codigo, a message and a RequiereClaveBloqueo flag to the shared
 * response fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ArticuloABMGuardarResponseDTO : ResponseModelDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public bool RequiereClaveBloqueo { get; set; }
}
