namespace QuataTia.DTOs.Articulos;

/// <summary>
/// Una imagen del artículo en el ABM: número, nombre, tipo, peso en bytes y medidas en píxeles.
/// </summary>
public class ImagenArticuloDetalleDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public short Tipo { get; set; }
    public int Bytes { get; set; }
    public int Ancho { get; set; }
    public int Alto { get; set; }
}
