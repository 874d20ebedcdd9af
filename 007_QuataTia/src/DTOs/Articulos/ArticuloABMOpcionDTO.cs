/*
 * Numbered, named choice; Padre stays null when no parent number is set.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMOpcionDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public int? Padre { get; set; }
}
