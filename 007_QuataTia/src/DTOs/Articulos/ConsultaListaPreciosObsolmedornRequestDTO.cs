/*
 * Request sending an article code with an observation text; both are nullable.
 */
namespace QuataTia.DTOs.Articulos;

public class ConsultaListaPreciosObsolmedornRequestDTO
{
    public string? CodArt { get; set; }
    public string? Observ { get; set; }
}
