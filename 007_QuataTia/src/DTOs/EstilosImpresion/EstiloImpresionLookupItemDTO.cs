/*
 * A lookup entry with Numero, Nombre and a nullable Codigo.
 */
namespace QuataTia.DTOs.EstilosImpresion;

public class EstiloImpresionLookupItemDTO
{
    public string? Codigo { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
