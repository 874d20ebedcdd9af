/*
 * One field filter made of a field name, an operator, a value and an optional upper bound,
 * ValorHasta.
 */
namespace QuataTia.DTOs.OBJ
{
    public class OBJFiltroCampoDTO
    {
        public string Campo { get; set; } = string.Empty;
        public OBJFiltroOperador Operador { get; set; }
        public string? Valor { get; set; }
        public string? ValorHasta { get; set; }
    }
}
