/*
 * Carries query text to try and a page code; Sql may be null.
 */
namespace QuataTia.DTOs.Tableros;

public class TableroProbarRequestDTO
{
    public string? Sql { get; set; }
    public string Pagina { get; set; } = string.Empty;
}
