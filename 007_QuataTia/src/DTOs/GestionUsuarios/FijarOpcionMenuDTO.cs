/*
 * Holds seven strings that default to empty, plus Orden, a nullable short that stays null when no
 * order is given.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class FijarOpcionMenuDTO
{
    public string Htmpage { get; set; } = string.Empty;
    public string Imagen { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public short? Orden { get; set; }
    public string Tipooption { get; set; } = string.Empty;
    public string Valormen { get; set; } = string.Empty;
    public string Valormenpadre { get; set; } = string.Empty;
}
