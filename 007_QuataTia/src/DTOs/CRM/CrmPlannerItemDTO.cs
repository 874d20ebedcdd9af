namespace QuataTia.DTOs.CRM;

/// <summary>Un paso del checklist de una tarea del Planner.</summary>
public class CrmPlannerItemDTO
{
    public string Id { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
    public bool Hecho { get; set; }
    /// <summary>Quién lo completó y cuándo; null mientras no está hecho.</summary>
    public string? HechoPor { get; set; }
    public DateTime? HechoEn { get; set; }
}
