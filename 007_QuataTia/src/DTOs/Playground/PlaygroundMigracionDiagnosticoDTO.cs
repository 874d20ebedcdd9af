/*
 * Check result with Origen and Destino, a TamanoMb size, an optional VersionPostgres, Problemas
 * and Avisos lists, and two separate flags, Puede and Success.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundMigracionDiagnosticoDTO
{
    public List<string> Avisos { get; set; } = new();
    public string Destino { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public List<string> Problemas { get; set; } = new();
    public bool Puede { get; set; }
    public bool Success { get; set; }
    public int TamanoMb { get; set; }
    public string? VersionPostgres { get; set; }
}
