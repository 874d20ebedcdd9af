namespace QuataTia.DTOs.Exportaciones;

public class GrabarFilaCambioDTO
{
    /// <summary>Valores de la clave de la fila que cambia, por columna.</summary>
    public Dictionary<string, object> Clave { get; set; } = new();
}
