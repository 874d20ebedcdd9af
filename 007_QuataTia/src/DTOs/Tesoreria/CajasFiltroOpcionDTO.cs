/*
 * One filter choice with a code, a name, a number and a transport number.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasFiltroOpcionDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public int Transporte { get; set; }
}
