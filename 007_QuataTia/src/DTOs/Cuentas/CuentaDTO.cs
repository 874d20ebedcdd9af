/*
 * Summary row for account lists: NUMINT, NUMERO and TIPO are ints, while activity, locality, VAT
 * regime and zone are text, not codes.
 */
namespace QuataTia.DTOs.Cuentas;

public class CuentaDTO
{
    public string ACTIVI { get; set; } = string.Empty;
    public string AFIP_CUIT { get; set; } = string.Empty;
    public string CALLE { get; set; } = string.Empty;
    /// <summary>
    /// LOCALI is the only nullable string here, and the other text fields start empty.
    /// </summary>
    public string? LOCALI { get; set; }
    public string NOMBRE { get; set; } = string.Empty;
    public string NOMBRE2 { get; set; } = string.Empty;
    public int? NUMERO { get; set; }
    public string NUMIDE { get; set; } = string.Empty;
    public int NUMINT { get; set; }
    public string REGIVA { get; set; } = string.Empty;
    /// <summary>
    /// TIPO is int? here, while the account types elsewhere use short.
    /// </summary>
    public int? TIPO { get; set; }
    public string ZONA { get; set; } = string.Empty;
}
