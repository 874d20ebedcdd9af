/*
 * Names a sort field and direction, with the direction defaulting to the text "ASC".
 */
namespace QuataTia.DTOs.Estadisticas
{
    public class OrdenDTO
    {
        public string Campo { get; set; } = string.Empty;
        public string Direccion { get; set; } = "ASC";
    }
}
