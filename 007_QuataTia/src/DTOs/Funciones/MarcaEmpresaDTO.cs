/*
 * Returns an optional brand color and name with the common response fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Funciones;

public class MarcaEmpresaDTO : ResponseModelDTO
{
    public string? Color { get; set; }
    public string? Nombre { get; set; }
}
