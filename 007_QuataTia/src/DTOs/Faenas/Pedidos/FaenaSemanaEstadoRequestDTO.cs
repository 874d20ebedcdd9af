/*
 * Carries a week Numero and its Estado. An omitted Estado stays null.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaSemanaEstadoRequestDTO
{
    public string? Estado { get; set; }
    public int Numero { get; set; }
}
