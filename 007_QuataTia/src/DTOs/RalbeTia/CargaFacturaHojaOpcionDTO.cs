/*
 * One selectable option with Valor, Texto, Detalle and a PorQueNo string, all empty by default.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaOpcionDTO
{
    public string Detalle { get; set; } = string.Empty;
    public string PorQueNo { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
    public string Valor { get; set; } = string.Empty;
}
