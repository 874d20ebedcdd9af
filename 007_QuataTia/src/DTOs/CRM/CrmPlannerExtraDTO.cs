/*
 * Bundles extra planner data, namely activity, attachments, checklist, comments, tags and
 * recordings, as lists that start empty, plus an int Prioridad; Mail has no initializer and stays
 * null until assigned.
 */
namespace QuataTia.DTOs.CRM;

public class CrmPlannerExtraDTO
{
    public List<CrmPlannerActividadDTO> Actividad { get; set; } = new();
    public List<CrmPlannerAdjuntoDTO> Adjuntos { get; set; } = new();
    public List<CrmPlannerItemDTO> Checklist { get; set; } = new();
    public List<CrmPlannerComentarioDTO> Comentarios { get; set; } = new();
    public List<string> Etiquetas { get; set; } = new();
    public List<CrmPlannerGrabacionDTO> Grabaciones { get; set; } = new();
    public CrmPlannerOrigenMailDTO Mail { get; set; }
    public int Prioridad { get; set; }
}
