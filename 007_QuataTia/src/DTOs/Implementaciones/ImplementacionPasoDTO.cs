namespace QuataTia.DTOs.Implementaciones;

/// <summary>Un paso de la implementación (IMPL_PASOS) con su nombre del catálogo de pasos.</summary>
public class ImplementacionPasoDTO
{
    public int Paso { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Icono { get; set; } = string.Empty;
    /// <summary>PENDIENTE, CURSO o HECHO.</summary>
    public string Estado { get; set; } = string.Empty;
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    /// <summary>Lo que se muestra al lado del paso (la ficha pone el avance del relevamiento y de la configuración).</summary>
    public string? Detalle { get; set; }
}
