/*
 * Holds one implementation record: account data, staff, stage, dates and step progress, with an
 * embedded PlaygroundDemoDTO. Alta, FechaAlta, Inicio and Salida are nullable and stay null until
 * set. Demo has no initializer, so it is null by default.
 */
using QuataTia.DTOs.Playground;

namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionDTO
{
    public string? Alias { get; set; }
    public DateTime? Alta { get; set; }
    public string Arranque { get; set; } = string.Empty;
    public int? Cantidad { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public string? Contacto { get; set; }
    public int? Cuenta { get; set; }
    public string CuentaCuit { get; set; } = string.Empty;
    public string CuentaNombre { get; set; } = string.Empty;
    public PlaygroundDemoDTO Demo { get; set; }
    public int Dias { get; set; }
    public int? Encargado { get; set; }
    public string Establecimiento { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string EtapaCodigo { get; set; } = string.Empty;
    public string? EtapaNombre { get; set; }
    public DateTime? FechaAlta { get; set; }
    /// <summary>
    /// Implementador is a nullable short while Encargado is a nullable int. Only
    /// ImplementadorNombre defaults to an empty string.
    /// </summary>
    public short? Implementador { get; set; }
    public string ImplementadorNombre { get; set; } = string.Empty;
    public DateTime? Inicio { get; set; }
    public int Numero { get; set; }
    public string OrigenDatos { get; set; } = string.Empty;
    /// <summary>
    /// PasoActual is a plain int next to the Pasos list; this type does not check that it points
    /// into Pasos.
    /// </summary>
    public int PasoActual { get; set; }
    public List<ImplementacionPasoDTO> Pasos { get; set; } = new();
    public string? Producto { get; set; }
    public DateTime? Salida { get; set; }
    public string UltimaAccion { get; set; } = string.Empty;
}
