namespace QuataTia.DTOs.CRM;

/// <summary>Un comentario de una tarea del Planner.</summary>
public class CrmPlannerComentarioDTO
{
    public string Id { get; set; } = string.Empty;
    /// <summary>El usuario que lo escribió (sólo él lo puede cambiar).</summary>
    public int Usuario { get; set; }
    public string? Autor { get; set; }
    public string Texto { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>Si quien lo escribió lo cambió después.</summary>
    public bool Editado { get; set; }
    /// <summary>El asistente que lo escribió en nombre del usuario, si fue uno.</summary>
    public string? Asistente { get; set; }
}
