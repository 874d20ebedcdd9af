using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class CierreEjercicioResponseDTO : ResponseModelDTO
{
    public List<string> Advertencias { get; set; } = new();
    public string AsientoApertura { get; set; } = string.Empty;
    public string AsientoAperturaPresupuesto { get; set; } = string.Empty;
    public string AsientoPresupuesto { get; set; } = string.Empty;
    public string AsientoReal { get; set; } = string.Empty;
    public List<int> AsientosGrabados { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public bool PuedeGrabar { get; set; }
}
