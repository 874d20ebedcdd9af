namespace QuataTia.DTOs.Vitrina;

/// <summary>
/// Una pieza del escaparate.
/// </summary>
public class VitrinaPiezaDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;

    /// <summary>
    /// Lo que es, en una línea.
    /// </summary>
    public string Resumen { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to false, so a piece that omits the flag is off.
    /// </summary>
    public bool Prendida { get; set; }
    public List<VitrinaPantallaDTO> Pantallas { get; set; } = new();
    /// <summary>
    /// Paso and EnElPaso may be null; Con and Sin are never null and default to an empty string.
    /// </summary>
    public string? Paso { get; set; }

    public string Con { get; set; } = string.Empty;
    public string Sin { get; set; } = string.Empty;

    public string? EnElPaso { get; set; }
}
