/*
 * Pairs a facet Valor with its Cantidad of entries; Valor starts empty rather than null.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLogFacetaDTO
{
    public int Cantidad { get; set; }
    public string Valor { get; set; } = string.Empty;
}
