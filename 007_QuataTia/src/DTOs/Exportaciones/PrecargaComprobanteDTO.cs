/*
 * Holds a comprobante preload result: the Comprobantes and ComprobantesInvalidos string lists,
 * Renglones, Filtros, numeric and string identifiers, and Success with ErrorMessage for the
 * outcome.
 */
namespace QuataTia.DTOs.Exportaciones;

public class PrecargaComprobanteDTO
{
    public List<string> Comprobantes { get; set; } = new();
    public List<string> ComprobantesInvalidos { get; set; } = new();
    public bool Contable { get; set; }
    public int CtaCte { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public List<string> Filtros { get; set; } = new();
    public string Id { get; set; } = string.Empty;
    public int NroArchivo { get; set; }
    public int NroExportacion { get; set; }
    public List<RenglonPrecargaDTO> Renglones { get; set; } = new();
    /// <summary>
    /// Defaults to false, so the result reads as failed until a caller sets it.
    /// </summary>
    public bool Success { get; set; }
}
