/*
 * Pairs a numeric code with a display name that starts empty.
 */
namespace QuataTia.DTOs.Stock
{
    public class Rubro
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
    }
}
