/*
 * Holds one log entry: Usuario and Alias, Host, Ip and Modulo, Accion and Mensaje, and Critico,
 * Gravedad and Txtnivel. Every string defaults to empty.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class LogSabioDTO
{
    public string Accion { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public string Critico { get; set; } = string.Empty;
    /// <summary>
    /// Fechasistema is a DateTime while TimestampSistema is a string; the two are separate fields.
    /// </summary>
    public DateTime Fechasistema { get; set; }
    public string Gravedad { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string Ip { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string TimestampSistema { get; set; } = string.Empty;
    public string Txtnivel { get; set; } = string.Empty;
    public int Usuario { get; set; }
}
