/*
 * One line of a preview that is shown before user changes are applied. It holds the action, login,
 * name, email, deposit, groups, screens and a raw JSON payload, plus the status and error text for
 * that line.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioPreviaItemVistaDTO
{
    public string Accion { get; set; } = string.Empty;
    public string ClavePlano { get; set; } = string.Empty;
    public string CopiarDe { get; set; } = string.Empty;
    /// <summary>
    /// This is null when no deposit is given, since the type is a nullable short.
    /// </summary>
    public short? Deposi { get; set; }
    public string DepositoNombre { get; set; } = string.Empty;
    public bool Deshabilitar { get; set; }
    public string Destino { get; set; } = string.Empty;
    public List<string> Detalles { get; set; } = new();
    public bool Editable { get; set; }
    public string Email { get; set; } = string.Empty;
    public string ErrorItem { get; set; } = string.Empty;
    /// <summary>
    /// EsRoot and PuedeIngresar are nullable bools, so readers can tell an unset value apart from
    /// an explicit false.
    /// </summary>
    public bool? EsRoot { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the other lists here it is nullable, so a sender may replace the empty default with
    /// null.
    /// </summary>
    public List<string>? Grupos { get; set; } = new();
    public string Login { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public List<string> Pantallas { get; set; } = new();
    public string PayloadJson { get; set; } = string.Empty;
    public bool? PuedeIngresar { get; set; }
    public string Resumen { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
}
