/*
 * One link between two comprobantes, from DesdeTabla/DesdeAsient to HastaTabla/HastaAsient, with a
 * link Tipo, an optional amount and a nullable partial flag.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteHistorialVinculoDTO
{
    public int DesdeAsient { get; set; }
    public string DesdeTabla { get; set; } = string.Empty;
    public bool? EsParcial { get; set; }
    public int HastaAsient { get; set; }
    public string HastaTabla { get; set; } = string.Empty;
    public decimal? Monto { get; set; }
    public string Tipo { get; set; } = string.Empty;
}
