/*
 * Provides lookups for accounts: Cajas, Monedas, TiposPlanCuenta and UnidadesNegocio. Each list
 * starts empty, and Success is preset to true.
 */
namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentasLookupsDTO
{
    public List<PlanCuentaCajaLookupDTO> Cajas { get; set; } = new();
    public List<ContabilidadLookupItemDTO> Monedas { get; set; } = new();
    public bool Success { get; set; } = true;
    public List<ContabilidadLookupItemDTO> TiposPlanCuenta { get; set; } = new();
    public List<ContabilidadLookupItemDTO> UnidadesNegocio { get; set; } = new();
}
