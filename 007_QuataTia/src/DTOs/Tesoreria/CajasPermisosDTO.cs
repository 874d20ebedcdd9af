/*
 * Cash permissions extending ResponseModelDTO: open, open another, close, reconcile, print
 * reconciliation, income or expense, quick or detailed transfer, document detail, and a supervisor
 * flag.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasPermisosDTO : ResponseModelDTO
{
    public bool Abrir { get; set; }
    public bool AbrirOtro { get; set; }
    public bool Cerrar { get; set; }
    public bool Conciliar { get; set; }
    public bool EsSupervisor { get; set; }
    public bool ImprimirConciliacion { get; set; }
    public bool IngresoEgreso { get; set; }
    public bool TraspasoDetallado { get; set; }
    public bool TraspasoRapido { get; set; }
    public bool VerDetalleComprobante { get; set; }
}
