/*
 * Holds a count, a message, two string lists Renglones and Sacados, and a Success flag that
 * defaults to false.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioBorradorDTO
{
    public int Cantidad { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public List<string> Renglones { get; set; } = new();
    public List<string> Sacados { get; set; } = new();
    public bool Success { get; set; }
}
