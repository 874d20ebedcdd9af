/*
 * Reports an outcome with output lines. Previa, Registros and Version are nullable and stay null
 * when the operation leaves them unset.
 */
namespace QuataTia.DTOs.RalbeTia;

public class MaestroAplicarResultadoDTO
{
    public List<string> Lineas { get; set; } = new();
    public string Mensaje { get; set; } = string.Empty;
    public MaestroPreviaPropuestaDTO? Previa { get; set; }
    public int? Registros { get; set; }
    public bool Success { get; set; }
    public int? Version { get; set; }
}
