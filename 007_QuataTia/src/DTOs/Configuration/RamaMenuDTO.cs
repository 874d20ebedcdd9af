/*
 * Menu branch row in which every string, plus Oculta and Orden, is nullable and starts null; only
 * Nodos, an int, defaults to zero.
 */
namespace QuataTia.DTOs.Configuration;

public class RamaMenuDTO
{
    public string? Codigo { get; set; }
    public string? Edicio { get; set; }
    public string? Image1 { get; set; }
    public string? Label { get; set; }
    public int Nodos { get; set; }
    public bool? Oculta { get; set; }
    public short? Orden { get; set; }
    public string? Padre { get; set; }
}
