/*
 * Response model for one certificate. It holds Codigo and Tipo, a Numero stored as text, a Numint,
 * a Mensaje that may be null, and the flags Emitido, Exitoso, Incierto and Retenciones.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Impuestos;

public class ImpuestosCertificadoDTO : ResponseModelDTO
{
    public string Codigo { get; set; } = string.Empty;
    /// <summary>
    /// El and Resultado have no initializers, so they stay null until assigned.
    /// </summary>
    public ImpuestosCertificadoEl El { get; set; }
    public bool Emitido { get; set; }
    public bool Exitoso { get; set; }
    public bool Incierto { get; set; }
    public string? Mensaje { get; set; }
    public string Numero { get; set; } = string.Empty;
    public int Numint { get; set; }
    public ImpuestosCertificadoResult Resultado { get; set; }
    public bool Retenciones { get; set; }
    public string Tipo { get; set; } = string.Empty;
}
