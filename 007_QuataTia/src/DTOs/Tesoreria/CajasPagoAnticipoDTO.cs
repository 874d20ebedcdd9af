namespace QuataTia.DTOs.Tesoreria;

/// <summary>Pago a cuenta (anticipo) de una factura del cobro masivo.</summary>
public class CajasPagoAnticipoDTO
{
    public int Asiento { get; set; }
    public decimal Importe { get; set; }
}
