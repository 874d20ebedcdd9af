namespace QuataTia.DTOs.Stock.MovimientosStock;

public class GrabarMovStockRequest
{
    // 'AJU' ajuste de stock, 'TRA' traspaso entre depositos.
    public required string Compro { get; set; }

    /// <summary>
    /// Source warehouse. For a transfer, goods leave from here.
    /// </summary>
    public short Deposito { get; set; }

    public DateTime Fecha { get; set; }

    public string? Observ { get; set; }

    public string? PreFixObserv { get; set; }

    /// <summary>
    /// Booklet used to number the movement. NrocomManual is an optional number typed by hand.
    /// </summary>
    public short Talonario { get; set; }

    public string? NrocomManual { get; set; }

    // Solo para TRA: el deposito de destino del traspaso.
    public short DepositoDestino { get; set; }

    /// <summary>
    /// Booklet for the incoming side of a transfer. It is used only together with DepositoDestino.
    /// </summary>
    public short TalonarioContra { get; set; }

    /// <summary>
    /// Articles to move. The list is empty by default.
    /// </summary>
    public List<MovStockLineaDTO> Lineas { get; set; } = new();
}

public class GrabarMovStockErrorCampoDTO
{
    public string Campo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
}

/// <summary>
/// Result of saving a movement. When Success is false, Error, ErroresValidacion and ErroresCampos
/// explain the reason.
/// </summary>
public class GrabarMovStockResponse
{
    public bool Success { get; set; }
    public int Nroint { get; set; }
    public string? Nrocom { get; set; }
    public string? Error { get; set; }

    // Completados solo en traspasos: el RMA de egreso y la contraparte de entrada.
    public int NrointContra { get; set; }
    public string? NrocomContra { get; set; }

    // El grabado admite impresion; el cliente decide si muestra la confirmacion.
    public bool PreguntarImpresion { get; set; }
    public bool PreguntarImpresionContra { get; set; }

    /// <summary>
    /// General messages go here. Messages tied to a specific input go in ErroresCampos, with their
    /// field name.
    /// </summary>
    public List<string> ErroresValidacion { get; set; } = new();
    public List<GrabarMovStockErrorCampoDTO> ErroresCampos { get; set; } = new();
}
