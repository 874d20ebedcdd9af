using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasPermisosDTO : ResponseModelDTO
{
    public string Abrir { get; set; } = string.Empty;
    public string AbrirOtro { get; set; } = string.Empty;
    public string Cerrar { get; set; } = string.Empty;
    public string Conciliar { get; set; } = string.Empty;
    public bool EsSupervisor { get; set; }
    public string ImprimirConciliacion { get; set; } = string.Empty;
    public string IngresoEgreso { get; set; } = string.Empty;
    public string TraspasoDetallado { get; set; } = string.Empty;
    public string TraspasoRapido { get; set; } = string.Empty;
    public string VerDetalleComprobante { get; set; } = string.Empty;
}
