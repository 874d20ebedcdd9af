namespace QuataTia.DTOs.Exportaciones;

public class GrabarFilaCambioDTO
{
    /// <summary>Valores de la clave de la fila que cambia, por columna.</summary>
    public Dictionary<string, object> Clave { get; set; } = new();
    /// <summary>Los valores nuevos de la fila, por campo de la salida.</summary>
    public Dictionary<string, object> Valores { get; set; } = new();
}
