/*
 * Holds one account entry: a single Calidad, a Calidades list that starts empty, and the
 * MediasPedidas integer.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaSemanaBocaMediasDTO
{
    public int Calidad { get; set; }
    public List<int> Calidades { get; set; } = new();
    public int Cuenta { get; set; }
    public int MediasPedidas { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
