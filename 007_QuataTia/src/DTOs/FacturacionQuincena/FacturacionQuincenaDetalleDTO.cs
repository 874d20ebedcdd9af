/*
 * Adds AsientoAcopio and Cantera to every FacturacionQuincenaConsultaDTO filter.
 */
namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaDetalleDTO : FacturacionQuincenaConsultaDTO
{
    public int AsientoAcopio { get; set; }
    public string Cantera { get; set; } = string.Empty;
}
