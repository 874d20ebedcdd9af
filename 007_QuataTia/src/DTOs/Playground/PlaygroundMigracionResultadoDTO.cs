/*
 * Migration result: counts of Tablas, Indices, Secuencias and ClavesForaneas, a long Filas total,
 * sizes in MB before and after as longs, the Estructura and BasePostgres strings, and an Avisos
 * list.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundMigracionResultadoDTO
{
    public List<string> Avisos { get; set; } = new();
    public string BasePostgres { get; set; } = string.Empty;
    public int ClavesForaneas { get; set; }
    /// <summary>
    /// Cuadra is a single flag stored apart from the Cuadre rows; nothing here derives one from the
    /// other.
    /// </summary>
    public bool Cuadra { get; set; }
    public List<PlaygroundCuadreDTO> Cuadre { get; set; } = new();
    public string Estructura { get; set; } = string.Empty;
    public long Filas { get; set; }
    public int Indices { get; set; }
    /// <summary>
    /// ObjetosPropios, ObjetosSinPortar, SinPortar and TriggersPropios are plain string lists,
    /// empty by default.
    /// </summary>
    public List<string> ObjetosPropios { get; set; } = new();
    public List<string> ObjetosSinPortar { get; set; } = new();
    public int Secuencias { get; set; }
    public List<string> SinPortar { get; set; } = new();
    public int Tablas { get; set; }
    public long TamanoOrigenMb { get; set; }
    public long TamanoPostgresMb { get; set; }
    public List<string> TriggersPropios { get; set; } = new();
}
