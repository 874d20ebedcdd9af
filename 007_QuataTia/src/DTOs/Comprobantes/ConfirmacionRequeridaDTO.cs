/*
 * A required confirmation: a code, a title, the ParametroClave it relates to, and an optional
 * message and ErrorClave.
 */
namespace QuataTia.DTOs.Comprobantes;

public class ConfirmacionRequeridaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string? ErrorClave { get; set; }
    public string? Mensaje { get; set; }
    public string ParametroClave { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
}
