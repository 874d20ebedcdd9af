namespace QuataTia.DTOs.CRM;

/// <summary>Un archivo adjunto a una tarea del Planner (el documento del CRM con ese número).</summary>
public class CrmPlannerAdjuntoDTO
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public long Bytes { get; set; }
    public string? Tipo { get; set; }
    public string? Autor { get; set; }
    public int Usuario { get; set; }
    public DateTime Fecha { get; set; }
}
