namespace QuataTia.DTOs.Contabilidad;

/// <summary>Caja para elegir en el plan de cuentas, con su unidad de negocio.</summary>
public class PlanCuentaCajaLookupDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public short Unineg { get; set; }
}
