/*
 * Outcome of a revert: an Ok flag, a Mensaje, the Revertidos and Omitidos counts and an optional
 * Numero.
 */
namespace QuataTia.DTOs.Importaciones;

public class MovPreciosRevertirDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public int? Numero { get; set; }
    public bool Ok { get; set; }
    public int Omitidos { get; set; }
    public int Revertidos { get; set; }
}
