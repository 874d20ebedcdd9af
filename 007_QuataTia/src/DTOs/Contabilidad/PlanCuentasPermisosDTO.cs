/*
 * Holds the AltaPlancu, ElimPlancu and ModiPlancu flags, each defaulting to false.
 */
namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentasPermisosDTO
{
    public bool AltaPlancu { get; set; }
    public bool ElimPlancu { get; set; }
    public bool ModiPlancu { get; set; }
}
