/*
 * Holds a Tipo text, which starts empty, plus Motivo and Valor, which are nullable and stay null
 * when absent.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CrmRespuestaAccionDTO
{
    public string? Motivo { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string? Valor { get; set; }
}
