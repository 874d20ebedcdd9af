/*
 * Holds a Cliente string, a Nombre and an integer Numero.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class CatClienteDTO
{
    public string Cliente { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
