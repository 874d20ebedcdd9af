namespace QuataTia.DTOs.FacturacionQuincena;

/// <summary>Asiento al que ya se aplicó el renglón del remito (una FCP o una factura).</summary>
public class FacturacionQuincenaAplicacionDTO
{
    public int Asiento { get; set; }
    public string Comprobante { get; set; } = string.Empty;
}
