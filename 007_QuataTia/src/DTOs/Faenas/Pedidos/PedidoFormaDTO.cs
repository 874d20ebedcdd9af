/*
 * Holds a form definition with Orden, Minimo and Multiplo. ExentoMultiplo is a string while
 * UsaMultiplo is a bool, and TipoDesposte is nullable.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoFormaDTO
{
    public string ExentoMultiplo { get; set; } = string.Empty;
    public string Familia { get; set; } = string.Empty;
    public int Id { get; set; }
    public int Minimo { get; set; }
    public int Multiplo { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Orden { get; set; }
    public int PartMedia { get; set; }
    public int? TipoDesposte { get; set; }
    public bool UsaMultiplo { get; set; }
}
