/*
 * One check state choice, with its short number and its name.
 */
namespace QuataTia.DTOs.Tesoreria;

public class EstadoChequeItemDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
