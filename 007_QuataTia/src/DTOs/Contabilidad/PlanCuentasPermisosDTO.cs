namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentasPermisosDTO
{
    public DateTime AltaPlancu { get; set; }
    public string ElimPlancu { get; set; } = string.Empty;
    public string ModiPlancu { get; set; } = string.Empty;
}
