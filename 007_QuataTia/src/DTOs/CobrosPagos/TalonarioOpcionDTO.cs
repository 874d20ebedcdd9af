/*
 * One selectable talonario option, identified by Boca, Letra and Numero, with a display Nombre.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class TalonarioOpcionDTO
{
    public short Boca { get; set; }
    public string Letra { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
