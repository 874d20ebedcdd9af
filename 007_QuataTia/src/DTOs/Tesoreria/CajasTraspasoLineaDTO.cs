/*
 * One line in a transfer, with its amount, total, currency, dates, account, holder, entity, type
 * and the source register and turn.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasTraspasoLineaDTO
{
    public string Act { get; set; } = string.Empty;
    public string Autori { get; set; } = string.Empty;
    public int Caja { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public string CtaCaja { get; set; } = string.Empty;
    public string Cuenta { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string Entidad { get; set; } = string.Empty;
    /// <summary>
    /// FecVen is nullable while Fecha is not, so a line with no due date keeps null here.
    /// </summary>
    public DateTime? FecVen { get; set; }
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Moneda and NumEst are shorts, while Caja, Nro, NroTurno and NumInt are ints.
    /// </summary>
    public short Moneda { get; set; }
    public decimal Monto { get; set; }
    public string Movi { get; set; } = string.Empty;
    public string NomMon { get; set; } = string.Empty;
    public int Nro { get; set; }
    public int NroTurno { get; set; }
    public short NumEst { get; set; }
    public int NumInt { get; set; }
    /// <summary>
    /// Numero is a string here while Nro and NumInt are ints, so this number can hold non-digit
    /// characters.
    /// </summary>
    public string Numero { get; set; } = string.Empty;
    public int TipCon { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string TipoPago { get; set; } = string.Empty;
    public string Titular { get; set; } = string.Empty;
    /// <summary>
    /// Total is a second decimal amount kept next to Monto.
    /// </summary>
    public decimal Total { get; set; }
    public string UsuarioCumplido { get; set; } = string.Empty;
    /// <summary>
    /// UsuarioRecCaja is an int, while UsuarioCumplido is a string.
    /// </summary>
    public int UsuarioRecCaja { get; set; }
}
