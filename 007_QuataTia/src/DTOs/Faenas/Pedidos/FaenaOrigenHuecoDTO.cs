/*
 * Holds one gap entry. DiaEntrega is a required short, while DiaFaena and DiaFaenaSugerido are
 * nullable, so an unassigned day is null rather than 0.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaOrigenHuecoDTO
{
    public int Cuenta { get; set; }
    public short DiaEntrega { get; set; }
    public short? DiaFaena { get; set; }
    public short? DiaFaenaSugerido { get; set; }
    public int Forma { get; set; }
    public string NombreBoca { get; set; } = string.Empty;
    public string NombreForma { get; set; } = string.Empty;
}
