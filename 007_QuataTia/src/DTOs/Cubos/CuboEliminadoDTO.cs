/*
 * Extends ResponseModelDTO with three counts, Accesos, Disenos and Envios, for a deleted cube.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboEliminadoDTO : ResponseModelDTO
{
    public int Accesos { get; set; }
    public int Disenos { get; set; }
    public int Envios { get; set; }
}
