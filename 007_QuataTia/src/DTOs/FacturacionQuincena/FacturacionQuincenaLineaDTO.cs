/*
 * One remito line: CodArt and Descripcion, quantity decimals, Precio, Saldo, Estado and Motivo
 * text, and the Aplicaciones recorded against it.
 */
namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaLineaDTO
{
    public decimal Aplicable { get; set; }
    public List<FacturacionQuincenaAplicacionDTO> Aplicaciones { get; set; } = new();
    /// <summary>
    /// Aplicado is a stored flag and does not depend on whether Aplicaciones has entries.
    /// </summary>
    public bool Aplicado { get; set; }
    public decimal Cantidad { get; set; }
    public string CodArt { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a line may carry no date.
    /// </summary>
    public DateTime? Fecha { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public string NroRemito { get; set; } = string.Empty;
    public decimal Pendiente { get; set; }
    public decimal Precio { get; set; }
    public int Remito { get; set; }
    public decimal Saldo { get; set; }
}
