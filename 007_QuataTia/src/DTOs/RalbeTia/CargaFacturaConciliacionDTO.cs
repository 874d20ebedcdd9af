/*
 * One matching row that compares PrecioPapel with a PrecioOc that may be null, alongside Cantidad,
 * Aplicado, Estado, Detalle, Origen, RenglonOrigen and Papel.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaConciliacionDTO
{
    public decimal Aplicado { get; set; }
    public decimal Cantidad { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string Papel { get; set; } = string.Empty;
    public decimal? PrecioOc { get; set; }
    public decimal PrecioPapel { get; set; }
    public string RenglonOrigen { get; set; } = string.Empty;
}
