namespace QuataTia.DTOs.CRM;

/// <summary>Una línea del historial de una tarea del Planner: quién hizo qué y cuándo.</summary>
public class CrmPlannerActividadDTO
{
    public DateTime Fecha { get; set; }
    public string? Autor { get; set; }
    public string Texto { get; set; } = string.Empty;
}
