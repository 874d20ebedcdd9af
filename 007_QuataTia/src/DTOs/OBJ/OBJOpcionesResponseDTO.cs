/*
 * Holds a list of options plus a flag that marks the list as cut short.
 */
namespace QuataTia.DTOs.OBJ
{
    public class OBJOpcionesResponseDTO
    {
        public List<OBJOpcionDTO> Opciones { get; set; } = new();
        public bool Truncado { get; set; }
    }
}
