namespace QuataTia.DTOs.Articulos;

/// <summary>
/// La hoja de atributos editable de un artículo: su código y nombre, los atributos con su valor,
/// el largo máximo de un valor y si el artículo está en proceso.
/// </summary>
public class ArticuloABMAtributosDTO
{
    public ArticuloABMAtributosDTO(string codigo, string nombre, List<ArticuloABMAtributoEdicionDTO> atributos)
    {
        Codigo = codigo;
        Nombre = nombre;
        Atributos = atributos;
    }

    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public List<ArticuloABMAtributoEdicionDTO> Atributos { get; set; } = new();
    public int LargoMaximo { get; set; }
    public bool EnProceso { get; set; }
}
