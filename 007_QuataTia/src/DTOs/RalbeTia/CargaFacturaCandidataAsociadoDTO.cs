namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Una factura ya grabada del proveedor a la que podría aplicarse la nota leída, cuando el papel
/// no cita la suya: asiento, número, fecha, total y lo que le queda de saldo.
/// </summary>
public class CargaFacturaCandidataAsociadoDTO
{
    public int Asiento { get; set; }

    public string Numero { get; set; } = string.Empty;

    public DateTime Fecha { get; set; }

    public decimal Total { get; set; }

    public decimal Saldo { get; set; }
}
