namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentasLookupsDTO
{
    public string Cajas { get; set; } = string.Empty;
    public string Monedas { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string TiposPlanCuenta { get; set; } = string.Empty;
    public string UnidadesNegocio { get; set; } = string.Empty;
}
