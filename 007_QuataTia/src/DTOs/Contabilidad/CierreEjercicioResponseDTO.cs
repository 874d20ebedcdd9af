/*
 * Reports the outcome of a year-end close or its preview. Four built entries, AsientoReal,
 * AsientoPresupuesto, AsientoApertura and AsientoAperturaPresupuesto, are each nullable and null
 * until set. It also lists the numbers in AsientosGrabados, carries Advertencias and a Mensaje,
 * and has a PuedeGrabar flag.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class CierreEjercicioResponseDTO : ResponseModelDTO
{
    public List<string> Advertencias { get; set; } = new();
    public AsientoDetalleDTO? AsientoApertura { get; set; }
    public AsientoDetalleDTO? AsientoAperturaPresupuesto { get; set; }
    public AsientoDetalleDTO? AsientoPresupuesto { get; set; }
    public AsientoDetalleDTO? AsientoReal { get; set; }
    public List<int> AsientosGrabados { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public bool PuedeGrabar { get; set; }
}
