namespace QuataTia.DTOs.CRM;

/// <summary>Lo que trajo el pedido para armar la cotización: el cliente y lo que pidió.</summary>
public class CrmCotizarPreciosPedidoDTO
{
    /// <summary>
    /// The account the prices are quoted for.
    /// </summary>
    public int Cuenta { get; set; }
    public List<CrmCotizarRenglonDTO> Renglones { get; set; } = [];
}

/// <summary>Un renglón por mandar: qué cantidad pidió el cliente.</summary>
public class CrmCotizarRenglonDTO
{
    public string Codart { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to one unit when the request leaves it out.
    /// </summary>
    public decimal Cantidad { get; set; } = 1m;
}

/// <summary>El precio y la disponibilidad, listo para contestarle al cliente.</summary>
public class CrmCotizarPrecioDTO
{
    public string Codart { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }

    public decimal PrecioUnitario { get; set; }
    /// <summary>
    /// Alongside PrecioUnitario and Iva, as the server worked them out; this class does no
    /// arithmetic.
    /// </summary>
    public decimal PrecioFinal { get; set; }
    public decimal Iva { get; set; }

    public decimal StockDisponible { get; set; }
    /// <summary>
    /// Comes with StockDisponible; the server is the one that decides it.
    /// </summary>
    public bool SinStock { get; set; }

    /// <summary>Texto corto cuando el artículo no está en lista.</summary>
    public string? Error { get; set; }
}

/// <summary>El presupuesto: lo que pidió el cliente y la nota.</summary>
public class CrmPresupuestoPedidoDTO
{
    public List<CrmCotizarRenglonDTO> Renglones { get; set; } = [];
    public string? Mensaje { get; set; }
    /// <summary>
    /// On by default: the quote is sent to the contact unless this says otherwise.
    /// </summary>
    public bool Mandar { get; set; } = true;
}

/// <summary>Lo que devolvió la emisión: número para rendir y el ticket ya movido al embudo.</summary>
public class CrmPresupuestoResultadoDTO
{
    /// <summary>
    /// The internal number of the issued voucher.
    /// </summary>
    public int Numint { get; set; }
    public string Comprobante { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public bool Enviado { get; set; }
    /// <summary>
    /// Explains a failed send, for the operator.
    /// </summary>
    public string? Aviso { get; set; }
    public CrmVentaTicketDTO? Venta { get; set; }
}
