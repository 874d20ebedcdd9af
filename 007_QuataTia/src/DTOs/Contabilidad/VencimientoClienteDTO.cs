namespace QuataTia.DTOs.Contabilidad;

/// <summary>Saldo abierto de un cliente o proveedor por fecha de emisión, con los días transcurridos.</summary>
public class VencimientoClienteDTO
{
    public int? CodigoCliente { get; set; }
    public string? RazonSocial { get; set; }
    public DateTime Emision { get; set; }
    public decimal Saldo { get; set; }
    public int DiasDemora { get; set; }
}
