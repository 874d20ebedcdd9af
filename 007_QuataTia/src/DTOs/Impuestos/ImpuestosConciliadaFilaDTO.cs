/*
 * One compared row that holds the ImporteErp and ImporteFisco amounts side by side. It is
 * identified by Agente, Cuit, Certificado, Impuesto, Asiento and a Fecha that may be null.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConciliadaFilaDTO
{
    public string Agente { get; set; } = string.Empty;
    public int Asiento { get; set; }
    public string Certificado { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public decimal ImporteErp { get; set; }
    public decimal ImporteFisco { get; set; }
    public string Impuesto { get; set; } = string.Empty;
}
