namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// A field of a new article with the value most used in its subrubro: the field (UNIDAD, PERFIL,
/// ...), its label, the number and the name of that number.
/// </summary>
public class ListaPreciosPropiedadDTO
{
    public string Campo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public int? Valor { get; set; }
    public string Descripcion { get; set; } = "";
}
