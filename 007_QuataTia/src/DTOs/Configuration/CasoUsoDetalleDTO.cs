/*
 * Detailed view of a CasoUso. It repeats the CasoUsoDTO fields without inheriting them and adds
 * counts (Grupos, Hijos, UsuariosDirectos), HijosMuestra, Avisos, Parametros and Rama data. Here
 * Codigo, Config, Parame and Rama are non-null strings that default to empty, and Oculta is a
 * plain bool.
 */
using QuataTia.DTOs.RalbeTia;

namespace QuataTia.DTOs.Configuration;

public class CasoUsoDetalleDTO
{
    public List<string> Avisos { get; set; } = new();
    public bool Bloque { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
    public string? Descri { get; set; }
    public bool EsNodo { get; set; }
    public string? Formul { get; set; }
    public int Grupos { get; set; }
    /// <summary>
    /// Hijos is a count and HijosMuestra is a separate list, so nothing here ties the list's length
    /// to that count.
    /// </summary>
    public int Hijos { get; set; }
    public List<string> HijosMuestra { get; set; } = new();
    public string? Image1 { get; set; }
    public string? Image2 { get; set; }
    public string? Label { get; set; }
    public string? Nodo { get; set; }
    public bool Oculta { get; set; }
    public string Parame { get; set; } = string.Empty;
    public List<CasoUsoParametroDTO> Parametros { get; set; } = new();
    public string Rama { get; set; } = string.Empty;
    /// <summary>
    /// RamaExiste is stored separately from Rama, so Rama can be non-empty while RamaExiste is
    /// false.
    /// </summary>
    public bool RamaExiste { get; set; }
    public string? RamaLabel { get; set; }
    public int UsuariosDirectos { get; set; }
    public string? Webmnu { get; set; }
    public string? Weburl { get; set; }
}
