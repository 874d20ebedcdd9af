/*
 * One selector option identified by Boca, Letra and Numero, with EsElectronica and EsCaea as
 * independent flags that are false by default.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class TalonarioComboItemDTO
{
    public short Boca { get; set; }
    public bool EsCaea { get; set; }
    public bool EsElectronica { get; set; }
    public string Letra { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
