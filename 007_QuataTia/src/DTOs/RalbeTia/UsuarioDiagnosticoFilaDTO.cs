/*
 * Holds one user row with many independent flags and counts. Activo, Area, DiasActivo,
 * DeposiNombre and Unineg are nullable, so an unknown value can be told apart from zero or empty,
 * while Deposi and Ptovta are plain shorts that default to 0.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioDiagnosticoFilaDTO
{
    public DateTime? Activo { get; set; }
    public short? Area { get; set; }
    public bool Bloqueado { get; set; }
    public bool ClaveVencidaPortal { get; set; }
    public int CuentasQueHeredan { get; set; }
    public short Deposi { get; set; }
    public string? DeposiNombre { get; set; }
    public bool DepositoOk { get; set; }
    public int? DiasActivo { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool EmailValido { get; set; }
    public bool EsRoot { get; set; }
    public bool EsSoporteSabio { get; set; }
    public bool FantasmaB2B { get; set; }
    /// <summary>
    /// Grupos and PantallasSeguridad start as empty lists, so a row with none still serializes an
    /// empty array.
    /// </summary>
    public List<string> Grupos { get; set; } = new();
    public string Login { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public short Numero { get; set; }
    public List<string> PantallasSeguridad { get; set; } = new();
    public int PermisosParticulares { get; set; }
    public short Ptovta { get; set; }
    public bool TieneClaveUrl { get; set; }
    public short? Unineg { get; set; }
    public int VendedoresQueHeredan { get; set; }
}
