using QuataTia.DTOs.Comprobantes;
namespace QuataTia.DTOs.ComprobantesNoCon;



/// <summary>
/// A validation message tied to one field; Tab names the form tab and is "principal" when not set.
/// </summary>
public class GrabarNoConErrorCampoDTO

{

    public string Campo { get; set; } = string.Empty;

    public string Mensaje { get; set; } = string.Empty;

    public string Tab { get; set; } = "principal";

    /// <summary>Clave de la fila de la grilla a la que apunta el error; vacía para un campo de cabecera.</summary>
    public string FilaKey { get; set; } = string.Empty;

}



/// <summary>
/// Save result; when Success is false, Error, the validation lists or Confirmacion explain why.
/// </summary>
public class GrabarNoConResponse

{

    public bool Success { get; set; }

    public int Numint { get; set; }

    /// <summary>
    /// Both lists start empty but are nullable, so a deserialized payload may still hold null.
    /// </summary>
    public List<string>? ErroresValidacion { get; set; } = new List<string>();

    public List<GrabarNoConErrorCampoDTO>? ErroresCampos { get; set; } = new List<GrabarNoConErrorCampoDTO>();

    public string? Error { get; set; }

    /// <summary>
    /// Set when it is not known whether the save took effect, so retrying can still mean saving
    /// twice.
    /// </summary>
    public bool ResultadoIncierto { get; set; }

    /// <summary>
    /// Filled when the user must confirm a warning before the save can go on.
    /// </summary>
    public ConfirmacionRequeridaDTO? Confirmacion { get; set; }

    public ContraComprobanteResultadoDTO? ContraComprobante { get; set; }
    public bool? SeImprime { get; set; }

    public bool PreguntaSiImprime { get; set; }
    public int ReporteAdicionalTalonario { get; set; }

    public string? AvisoExcesoObra { get; set; }
}
