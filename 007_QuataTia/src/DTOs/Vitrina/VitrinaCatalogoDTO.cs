/*
 * Holds the showcase catalog, the request to enter it and the reply to that entry.
 * VitrinaCatalogoDTO and VitrinaEntradaDTO extend ResponseModelDTO, so they also carry whatever
 * that base adds.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Vitrina;

public class VitrinaCatalogoDTO : ResponseModelDTO
{
    public List<VitrinaRubroDTO> Rubros { get; set; } = new();
}

public class VitrinaEntrarDTO
{
    /// <summary>
    /// All three fields are nullable, so any of them may be left out of the request.
    /// </summary>
    public string? Rubro { get; set; }
    public string? Vista { get; set; }
    public string? Sitio { get; set; }
}

public class VitrinaEntradaDTO : ResponseModelDTO
{
    /// <summary>
    /// Inicio is the only nullable field, and the other strings start as empty strings.
    /// </summary>
    public string? Inicio { get; set; }
    public string Ventana { get; set; } = string.Empty;
    public string Src { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string Expira { get; set; } = string.Empty;
}

/// <summary>
/// Un rubro del escaparate con sus piezas, su circuito y sus preguntas.
/// </summary>
public class VitrinaRubroDTO
{
    public string Id { get; set; } = string.Empty;
    public string Rubro { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;

    public string Bajada { get; set; } = string.Empty;

    public string Empresa { get; set; } = string.Empty;
    /// <summary>
    /// Piezas holds VitrinaPiezaDTO entries, and Flujo is a separate list of VitrinaPasoDTO kept
    /// beside the plain Circuito string.
    /// </summary>
    public List<VitrinaPiezaDTO> Piezas { get; set; } = new();
    public string Circuito { get; set; } = string.Empty;
    public List<VitrinaPasoDTO> Flujo { get; set; } = new();

    public List<string> Preguntas { get; set; } = new();

    public string? FueraDeLaWeb { get; set; }

    public bool Tienda { get; set; }
}
