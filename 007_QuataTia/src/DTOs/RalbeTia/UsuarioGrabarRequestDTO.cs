/*
 * Request to save a user. Nearly every setting is nullable, so an unset value can be told apart
 * from zero, false or empty. The text fields AreaNombre, DepositoNombre, UninegNombre and Login
 * instead start as empty strings.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioGrabarRequestDTO
{
    public short? Area { get; set; }
    public string AreaNombre { get; set; } = string.Empty;
    public string? ClavePlano { get; set; }
    public string? CopiarDe { get; set; }
    public bool Crear { get; set; }
    public short? Deposi { get; set; }
    public string DepositoNombre { get; set; } = string.Empty;
    public string? Email { get; set; }
    public bool EnLote { get; set; }
    public bool? EsRoot { get; set; }
    /// <summary>
    /// Grupos is declared nullable but starts as an empty list, so it is null only when a caller or
    /// deserializer sets it to null explicitly.
    /// </summary>
    public List<string>? Grupos { get; set; } = new();
    public List<string> GruposNombres { get; set; } = new();
    public string Login { get; set; } = string.Empty;
    public string? Nombre { get; set; }
    public short? Numero { get; set; }
    public List<string> PantallasEtiquetas { get; set; } = new();
    public short? Ptovta { get; set; }
    /// <summary>
    /// PuedeIngresar and EsRoot are nullable bools, each with three states: true, false and not
    /// given.
    /// </summary>
    public bool? PuedeIngresar { get; set; }
    public string? Quien { get; set; }
    public List<string> QuitarGrupos { get; set; } = new();
    public short? Unineg { get; set; }
    public string UninegNombre { get; set; } = string.Empty;
}
