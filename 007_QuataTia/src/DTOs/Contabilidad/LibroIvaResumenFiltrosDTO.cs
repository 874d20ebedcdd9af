/*
 * Extends LibroIvaFiltrosDTO with a Sumarizado switch and a VCompro string.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaResumenFiltrosDTO : LibroIvaFiltrosDTO
{
    public bool Sumarizado { get; set; }
    public string VCompro { get; set; } = string.Empty;
}
