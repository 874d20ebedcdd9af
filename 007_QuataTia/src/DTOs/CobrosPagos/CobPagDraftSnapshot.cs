/*
 * Snapshot of a draft form, holding the selected caja and account, the comprobante code, date,
 * totals, manual number, talonario key, images, and lists of cash, cheque, transfer and retention
 * entries. The lists start empty and CuentaSeleccionada is nullable, so an unselected account
 * stays null. SavedAtUtc is a string, so the save time travels as text rather than as a DateTime.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class CobPagDraftSnapshot
{
    public bool Aplicaciones { get; set; }
    public string CajaSeleccionada { get; set; } = string.Empty;
    public List<CobPagDraftMedioDTO> Cheques { get; set; } = new();
    public string CodigoComprobante { get; set; } = string.Empty;
    public int? CuentaSeleccionada { get; set; }
    public List<CobPagDraftMedioDTO> Efectivo { get; set; } = new();
    public DateTime Fecha { get; set; }
    public List<ImagenAdjuntaDTO> Imagenes { get; set; } = new();
    public decimal MontoTotal { get; set; }
    public int NroComprobanteManual { get; set; }
    public string Obsolmedorn { get; set; } = string.Empty;
    public List<CobPagDraftRetencionDTO> Retenciones { get; set; } = new();
    public string SavedAtUtc { get; set; } = string.Empty;
    public int TalonarioClave { get; set; }
    public List<CobPagDraftMedioDTO> Transferencias { get; set; } = new();
    public bool Version { get; set; }
}
