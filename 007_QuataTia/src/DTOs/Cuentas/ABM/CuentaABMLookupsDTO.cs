using QuataTia.DTOs.RalbeTia;

namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMLookupsDTO
{
    public List<MovimientosCtaCteLookupDTO> Actividades { get; set; } = new();
    public List<MovimientosCtaCteLookupDTO> Categorias { get; set; } = new();
    public string DomiciliosFacturacionOrigen { get; set; } = string.Empty;
    public List<MovimientosCtaCteLookupDTO> Localidades { get; set; } = new();
    public decimal PlanCuentasIVACompras { get; set; }
    public decimal PlanCuentasIVAVentas { get; set; }
    public decimal PlanCuentasRetencionGanancias { get; set; }
    public decimal PlanCuentasRetencionIVA { get; set; }
    public decimal PlanCuentasRetencionIngBrutos { get; set; }
    public string Rubros { get; set; } = string.Empty;
    public decimal TipoRetenciones { get; set; }
    public List<CuentaTipoDTO> Tipos { get; set; } = new();
    public string TiposDomiciliosCobranza { get; set; } = string.Empty;
    public string TiposIibb { get; set; } = string.Empty;
    public decimal TiposIva { get; set; }
    public List<MovimientosCtaCteLookupDTO> Zonas { get; set; } = new();
}
