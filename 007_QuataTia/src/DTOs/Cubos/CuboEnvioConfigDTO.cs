/*
 * Configures a scheduled send: frequency and period enums, a day list and a day of month, a time
 * kept as text, recipients, subject and message, optional Desde, Hasta and Fecha dates, a
 * months-back count and flags for business days only, everything open and active.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboEnvioConfigDTO
{
    public bool Activo { get; set; }
    public string? Asunto { get; set; }
    public int CreadoPor { get; set; }
    public string? CreadoPorNombre { get; set; }
    public DateTime? Desde { get; set; }
    public int DiaDelMes { get; set; }
    public List<int> Dias { get; set; } = new();
    public DateTime? Fecha { get; set; }
    public CuboEnvioFrecuencia Frecuencia { get; set; }
    public DateTime? Hasta { get; set; }
    /// <summary>
    /// Hora is a nullable string rather than a TimeSpan, so nothing here checks its format.
    /// </summary>
    public string? Hora { get; set; }
    public string? Mensaje { get; set; }
    public int MesesAtras { get; set; }
    public string? Para { get; set; }
    public CuboEnvioPeriodo Periodo { get; set; }
    public bool SoloDiasHabiles { get; set; }
    public bool TodoAbierto { get; set; }
}
