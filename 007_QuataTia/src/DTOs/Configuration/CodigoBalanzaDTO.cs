/*
 * Holds a Prefijo and three int lengths; LargoTotal is stored as given, not computed from the
 * other two.
 */
namespace QuataTia.DTOs.Configuration;

public class CodigoBalanzaDTO
{
    public int LargoCodigo { get; set; }
    public int LargoDigitoVerificador { get; set; }
    public int LargoTotal { get; set; }
    public string Prefijo { get; set; } = string.Empty;
}
