/*
 * CRM agent template with display text, a Hace list, a TopeUsdMes integer and a Recomendada flag;
 * Agente has no initializer and starts null.
 */
namespace QuataTia.DTOs.CRM;

public class CrmAgentePlantillaDTO
{
    public CrmAgenteIADTO Agente { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public List<string> Hace { get; set; } = new();
    public string Icono { get; set; } = string.Empty;
    public bool Recomendada { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public int TopeUsdMes { get; set; }
}
