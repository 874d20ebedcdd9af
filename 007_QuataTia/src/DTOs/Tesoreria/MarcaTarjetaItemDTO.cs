/*
 * One card brand list item, with a short number, description and type.
 */
namespace QuataTia.DTOs.Tesoreria
{
    public class MarcaTarjetaItemDTO
    {
        public short Numero    { get; set; }
        public string Descripcion { get; set; } = string.Empty;
        public short Tipo      { get; set; }
    }
}
