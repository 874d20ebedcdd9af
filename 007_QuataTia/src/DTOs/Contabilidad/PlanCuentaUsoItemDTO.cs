/*
 * Records a Tabla name, its Descripcion and a Cantidad count.
 */
namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentaUsoItemDTO
{
    public int Cantidad { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string Tabla { get; set; } = string.Empty;
}
