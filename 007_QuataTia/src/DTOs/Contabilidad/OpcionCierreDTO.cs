/*
 * Pairs a short Valor with an optional display Texto.
 */
namespace QuataTia.DTOs.Contabilidad;

public class OpcionCierreDTO
{
    public short Valor { get; set; }
    public string? Texto { get; set; }
}
