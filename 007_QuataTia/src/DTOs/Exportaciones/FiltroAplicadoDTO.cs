/*
 * An Etiqueta/Valor pair of nullable strings; either may be null.
 */
namespace QuataTia.DTOs.Exportaciones;

public class FiltroAplicadoDTO
{
    public string? Etiqueta { get; set; }
    public string? Valor { get; set; }
}
