namespace QuataTia.DTOs.Tesoreria;

/// <summary>Recibida por transferencia bancaria (payload tipado).</summary>
public class CanjeTransferenciaLineaDTO
{
    /// <summary>
    /// Bank account that received the transfer; Monto is the amount credited to it.
    /// </summary>
    public short CueBan { get; set; }

    public decimal Monto { get; set; }

    public string? Observ { get; set; }
}
