/*
 * Request shape in which Activo, ClavePlano, Deposi, ExentoMfa and Numero are nullable and stay
 * null when unset, while HabiliLibre, RefrescarActivo and ReiniciarMfa are plain flags that
 * default to false.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioPrepararWebRequestDTO
{
    public DateTime? Activo { get; set; }
    public string? ClavePlano { get; set; }
    public short? Deposi { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool? ExentoMfa { get; set; }
    public bool HabiliLibre { get; set; }
    public string Login { get; set; } = string.Empty;
    public short? Numero { get; set; }
    public bool RefrescarActivo { get; set; }
    public bool ReiniciarMfa { get; set; }
}
