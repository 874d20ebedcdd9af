/*
 * Pairs a Codigo with a Nombre, both defaulting to empty.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionLookupItemDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
}
