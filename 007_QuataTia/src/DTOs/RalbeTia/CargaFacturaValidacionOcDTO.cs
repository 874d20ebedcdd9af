namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// La factura comparada con la orden de compra que cita: el veredicto ("coincide", "difiere" o
/// vacío mientras no se pudo validar), la OC hallada en el sistema, las monedas, los netos y
/// totales en la moneda de comparación y las notas que explican el resultado.
/// </summary>
public class CargaFacturaValidacionOcDTO
{
    public string Estado { get; set; }

    /// <summary>La OC tal como la cita el papel.</summary>
    public string OcPapel { get; set; }

    /// <summary>Numint de la OC hallada; 0 si no se halló.</summary>
    public int Numint { get; set; }

    /// <summary>La OC hallada, como punto de venta-número.</summary>
    public string Oc { get; set; }

    public DateTime? FechaOc { get; set; }

    public string MonedaOc { get; set; }

    public string MonedaFactura { get; set; }

    public string MonedaComparacion { get; set; }

    public decimal NetoOc { get; set; }

    public decimal TotalOc { get; set; }

    public decimal NetoFactura { get; set; }

    public decimal TotalFactura { get; set; }

    public List<string> Detalle { get; set; } = new();

    /// <summary>La condición de cancelación del papel, aparte del veredicto.</summary>
    public string AvisoCancelacion { get; set; }
}
