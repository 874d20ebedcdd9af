namespace QuataTia.DTOs.Tableros;

/// <summary>
/// El pedido de la función "tablero-nuevo": solo el nombre.
/// </summary>
public class TableroNuevoRequestDTO
{
    /// <summary>
    /// Name of the new board. It may be null or empty.
    /// </summary>
    public string? Nombre { get; set; }
}
