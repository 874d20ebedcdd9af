/*
 * Gathers the option lists for the account form, each starting empty: activities, categories,
 * localities and zones; chart-of-accounts lists for VAT purchases and sales and three
 * withholdings; rubros, withholding types, collection address types; account types; and
 * billing-origin addresses.
 */
using QuataTia.DTOs.RalbeTia;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMLookupsDTO
{
    public List<MovimientosCtaCteLookupDTO> Actividades { get; set; } = new();
    public List<MovimientosCtaCteLookupDTO> Categorias { get; set; } = new();
    public List<CuentaABMDomiciliosFOItemDTO> DomiciliosFacturacionOrigen { get; set; } = new();
    public List<MovimientosCtaCteLookupDTO> Localidades { get; set; } = new();
    public List<CuentaABMPlanCuentaLookupItemDTO> PlanCuentasIVACompras { get; set; } = new();
    public List<CuentaABMPlanCuentaLookupItemDTO> PlanCuentasIVAVentas { get; set; } = new();
    public List<CuentaABMPlanCuentaLookupItemDTO> PlanCuentasRetencionGanancias { get; set; } = new();
    public List<CuentaABMPlanCuentaLookupItemDTO> PlanCuentasRetencionIVA { get; set; } = new();
    public List<CuentaABMPlanCuentaLookupItemDTO> PlanCuentasRetencionIngBrutos { get; set; } = new();
    public List<CuentaABMLookupItemDTO> Rubros { get; set; } = new();
    public List<CuentaABMLookupItemDTO> TipoRetenciones { get; set; } = new();
    /// <summary>
    /// Tipos uses CuentaTipoDTO, not the shared lookup item type used by Rubros and
    /// TipoRetenciones.
    /// </summary>
    public List<CuentaTipoDTO> Tipos { get; set; } = new();
    public List<CuentaABMLookupItemDTO> TiposDomiciliosCobranza { get; set; } = new();
    /// <summary>
    /// TiposIibb maps an integer code to a nullable string.
    /// </summary>
    public Dictionary<int, string?> TiposIibb { get; set; } = new();
    /// <summary>
    /// TiposIva is a bare string list with no codes attached.
    /// </summary>
    public List<string> TiposIva { get; set; } = new();
    public List<MovimientosCtaCteLookupDTO> Zonas { get; set; } = new();
}
