/*
 * Items has no initializer, so it is null until assigned; Alias starts empty.
 */
namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraAplicarRequestDTO
{
    public string Alias { get; set; } = string.Empty;
    public IReadOnlyList<EstructuraDiffItemDTO> Items { get; set; }
}
