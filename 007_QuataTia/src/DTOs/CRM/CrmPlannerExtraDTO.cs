namespace QuataTia.DTOs.CRM;

public class CrmPlannerExtraDTO
{
    public List<object> Actividad { get; set; } = new();
    public List<object> Adjuntos { get; set; } = new();
    public List<object> Checklist { get; set; } = new();
    public List<object> Comentarios { get; set; } = new();
    public List<string> Etiquetas { get; set; } = new();
    public List<CrmPlannerGrabacionDTO> Grabaciones { get; set; } = new();
    public CrmPlannerOrigenMailDTO Mail { get; set; }
    public int Prioridad { get; set; }
}
