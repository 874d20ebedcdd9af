namespace QuataTia.DTOs.RalbeTia;

public class UsuarioListadoFilaDTO
{
    public string Bloqueado { get; set; } = string.Empty;
    public bool ClaveEnBD { get; set; }
    public string ComprobantesGenerados { get; set; } = string.Empty;
    public bool DobleDeNumero { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Grupos { get; set; } = string.Empty;
    public string Login { get; set; } = string.Empty;
    public bool MailCompartido { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Supervisor { get; set; } = string.Empty;
    public string UltimoComprobante { get; set; } = string.Empty;
}
