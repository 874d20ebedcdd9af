/*
 * A stored template with Id, Archivo, Perfil, a Creada date, Articulos and Comprobantes counts, a
 * Copia flag, and optional Origen, Ficha and Resumen texts.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundPlantillaClienteDTO
{
    public string Archivo { get; set; } = string.Empty;
    public int Articulos { get; set; }
    public int Comprobantes { get; set; }
    /// <summary>
    /// ConFoto is a string, not a bool, and defaults to empty.
    /// </summary>
    public string ConFoto { get; set; } = string.Empty;
    public bool Copia { get; set; }
    public DateTime Creada { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Perfil { get; set; } = string.Empty;
    /// <summary>
    /// Relevamiento maps string keys to string values. DeLaFicha is a separate list, and both start
    /// empty.
    /// </summary>
    public Dictionary<string, string> Relevamiento { get; set; } = new();
    public string? Origen { get; set; }
    public string? Ficha { get; set; }
    public string? Resumen { get; set; }
    public List<string> DeLaFicha { get; set; } = new();
}
