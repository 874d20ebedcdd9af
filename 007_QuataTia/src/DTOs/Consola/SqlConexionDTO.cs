namespace QuataTia.DTOs.Consola;

/// <summary>
/// Una conexión que ofrece la consola SQL: los datos de la empresa configurada y, si la base es del
/// Playground, su etiqueta.
/// </summary>
public class SqlConexionDTO
{
    public string Alias { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;
    public int Port { get; set; }
    public string User { get; set; } = string.Empty;
    public bool SoloConsola { get; set; }
    public string? Playground { get; set; }
}
