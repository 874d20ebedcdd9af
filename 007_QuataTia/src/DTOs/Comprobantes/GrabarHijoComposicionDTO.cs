namespace QuataTia.DTOs.Comprobantes;

/// <summary>
/// Recurso para insertar productos que forman parte de otro producto
/// </summary>
public class GrabarHijoComposicionDTO
{
    /// <summary>
    /// Contiene el número del artículo del producto que forma parte del seleccionado
    /// </summary>
    public required string Codart { get; set; }

    /// <summary>
    /// Contiene la descripción del producto
    /// </summary>
    public string? Descri { get; set; }

    /// <summary>
    /// Cantidad del producto hijo que contiene el seleccionado
    /// </summary>
    public decimal Cantidad { get; set; }

    /// <summary>
    /// Precio del producto hijo
    /// </summary>
    public decimal Precio { get; set; }
}
