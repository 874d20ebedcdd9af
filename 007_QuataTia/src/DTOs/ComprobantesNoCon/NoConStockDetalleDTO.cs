/*
 * Breaks down an article's stock. It holds overall physical, committed, available and incoming
 * figures. It also holds physical stock per deposit, committed and incoming documents with their
 * open balance, and a history with quantity, unit net and discount. Every list starts empty and
 * every string in the line types starts as "", so consumers can iterate and read them without null
 * checks.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class NoConStockDetalleDTO
{
    public decimal StockFisico { get; set; }
    public decimal StockComprometido { get; set; }
    public decimal StockDisponible { get; set; }
    public decimal StockAIngresar { get; set; }
    public string? Obsolmedornes { get; set; }
    public List<StockDepositoLineaDTO> PorDeposito { get; set; } = new();
    public List<StockDocumentoLineaDTO> Comprometido { get; set; } = new();
    public List<StockDocumentoLineaDTO> Entrante { get; set; } = new();
    public List<StockHistorialLineaDTO> Historial { get; set; } = new();
}

public class StockDepositoLineaDTO
{
    public short NumeroDeposito { get; set; }
    public string NombreDeposito { get; set; } = "";
    public decimal StockFisico { get; set; }
}

public class StockDocumentoLineaDTO
{
    public DateTime Fecha { get; set; }
    public string Comprobante { get; set; } = "";
    public string Nombre { get; set; } = "";
    public decimal Saldo { get; set; }
}

public class StockHistorialLineaDTO
{
    public string Comprobante { get; set; } = "";
    public string Nrocom { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string Titular { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal NetoUnitario { get; set; }
    public decimal Descuento { get; set; }
}
