namespace QuataTia.DTOs.CRM;

/// <summary>
/// Holds a Numero and Nombre pair; the parameterless constructor leaves Nombre empty and Numero 0,
/// and both constructors leave Tiporelacion null.
/// </summary>
public class CrmOpcionDTO
{
    public CrmOpcionDTO() { }
    /// <summary>
    /// Passing a null nombre here overwrites the empty default, so Nombre can end up null through
    /// this constructor.
    /// </summary>
    public CrmOpcionDTO(int numero, string nombre) { Numero = numero; Nombre = nombre; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public int? Tiporelacion { get; set; }
}
