/*
 * One checkbook choice, given as a number with its name.
 */
namespace QuataTia.DTOs.Tesoreria;

public class ChequeraItemDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
