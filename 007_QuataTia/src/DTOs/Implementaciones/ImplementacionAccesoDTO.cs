/*
 * Adds a nullable Ficha, a Mensaje and a Usuario to ResponseModelDTO.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionAccesoDTO : ResponseModelDTO
{
    public ImplementacionFichaDTO? Ficha { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
}
