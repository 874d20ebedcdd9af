/*
 * Holds one row of a user listing. ComprobantesGenerados and UltimoComprobante are nullable and
 * stay null when unset, while every other count and flag defaults to zero or false.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioListadoFilaDTO
{
    public bool Bloqueado { get; set; }
    public bool ClaveEnBD { get; set; }
    public int? ComprobantesGenerados { get; set; }
    public bool DobleDeNumero { get; set; }
    public string Email { get; set; } = string.Empty;
    public List<string> Grupos { get; set; } = new();
    public string Login { get; set; } = string.Empty;
    public int MailCompartido { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public bool Supervisor { get; set; }
    public DateTime? UltimoComprobante { get; set; }
    public bool EsRoot { get; set; }
    /// <summary>
    /// SinClave and ClaveEnBD are separate flags, both false by default, so a row can carry either
    /// one independently of the other.
    /// </summary>
    public bool SinClave { get; set; }

    /// <summary>Rows sharing this row's mail, this one included.</summary>
    public int CompartenElMail { get; set; }
}
