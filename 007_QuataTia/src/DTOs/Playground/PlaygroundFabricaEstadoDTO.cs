/*
 * State of one run: Trabajo, Modelo, Origen, Creador, the current Paso, the Corriendo and Exito
 * flags, an optional Error, and the Avisos and Residuos lists.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundFabricaEstadoDTO
{
    public List<string> Avisos { get; set; } = new();
    public bool Corriendo { get; set; }
    public string Creador { get; set; } = string.Empty;
    public string? Error { get; set; }
    public bool Exito { get; set; }
    /// <summary>
    /// Inicio and Fin are not nullable, so when unset they hold DateTime.MinValue rather than null.
    /// </summary>
    public DateTime Fin { get; set; }
    public DateTime Inicio { get; set; }
    public string Modelo { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string Paso { get; set; } = string.Empty;
    public List<string> Residuos { get; set; } = new();
    public string Trabajo { get; set; } = string.Empty;
}
