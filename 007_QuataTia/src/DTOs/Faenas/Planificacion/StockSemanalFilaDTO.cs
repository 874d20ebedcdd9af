/*
 * Holds one weekly stock row. Articulo, Categoria and DependeDe have no initializer and start
 * null, unlike Descripcion. Saldo and TotalDisponible are stored values and are not computed here.
 */
namespace QuataTia.DTOs.Faenas.Planificacion;

public class StockSemanalFilaDTO
{
    public int Numero { get; set; }
    public string Articulo { get; set; }
    public string Categoria { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public short OrdenCascada { get; set; }
    public string DependeDe { get; set; }
    public bool CargaManual { get; set; }
    public int Remanente { get; set; }
    public int Programado { get; set; }
    public int TotalDisponible { get; set; }
    public int Pedido { get; set; }
    public int Saldo { get; set; }
}
