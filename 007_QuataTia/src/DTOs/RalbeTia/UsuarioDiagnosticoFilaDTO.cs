namespace QuataTia.DTOs.RalbeTia;

public class UsuarioDiagnosticoFilaDTO
{
    public bool Activo { get; set; }
    public string Area { get; set; } = string.Empty;
    public bool Bloqueado { get; set; }
    public bool ClaveVencidaPortal { get; set; }
    public int CuentasQueHeredan { get; set; }
    public string Deposi { get; set; } = string.Empty;
    public string? DeposiNombre { get; set; }
    public bool DepositoOk { get; set; }
    public int? DiasActivo { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool EmailValido { get; set; }
    public bool EsRoot { get; set; }
    public bool EsSoporteSabio { get; set; }
    public bool FantasmaB2B { get; set; }
    public List<string> Grupos { get; set; } = new();
    public string Login { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public List<string> PantallasSeguridad { get; set; } = new();
    public int PermisosParticulares { get; set; }
    public string Ptovta { get; set; } = string.Empty;
    public bool TieneClaveUrl { get; set; }
    public string Unineg { get; set; } = string.Empty;
    public int VendedoresQueHeredan { get; set; }
}
