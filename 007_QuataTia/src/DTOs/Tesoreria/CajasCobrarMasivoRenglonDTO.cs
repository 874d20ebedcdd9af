namespace QuataTia.DTOs.Tesoreria;

/// <summary>Una factura cobrada en el cobro masivo.</summary>
public class CajasCobrarMasivoRenglonDTO
{
    public int Asiento { get; set; }
    public int Cliente { get; set; }
    public string Aclaracion { get; set; } = string.Empty;
}
