/*
 * Pairs a rate code with its percentage value.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;



public class AlicuotaIvaDTO

{

    public string Codigo { get; set; } = string.Empty;

    public decimal Porcentaje { get; set; }
}
