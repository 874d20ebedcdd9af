/*
 * An Id/Label string pair for lookup lists.
 */
namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaLookupsDTO
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
