namespace QuataTia.DTOs.Consola;

public class SqlIaRequestDTO
{
    /// <summary>Lo que el usuario pide en palabras.</summary>
    public string Pedido { get; set; } = string.Empty;
    /// <summary>La SQL que tiene en la consola, si la hay (para corregir, explicar u optimizar).</summary>
    public string? Sql { get; set; }
    /// <summary>El error que le dio esa SQL, si lo hubo.</summary>
    public string? Error { get; set; }
}
