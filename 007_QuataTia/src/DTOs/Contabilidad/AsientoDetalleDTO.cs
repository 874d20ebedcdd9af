/*
 * Editable view of an asiento with its renglones. TotalDebe and TotalHaber are stored values, not
 * computed here from Renglones, so nothing keeps them in step with the lines.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoDetalleDTO
{
    public string Concepto { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public int Numero { get; set; }
    public bool Oculta { get; set; }
    public bool Presupuesto { get; set; }
    public List<AsientoRenglonEdicionDTO> Renglones { get; set; } = new();
    public short Respon { get; set; }
    public short Tipo { get; set; }
    public string TipoNombre { get; set; } = string.Empty;
    public decimal TotalDebe { get; set; }
    public decimal TotalHaber { get; set; }
    public short UniNeg { get; set; }
}
