/*
 * Pairs a language Codigo with its Descripcion.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public class IdiomaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
}
