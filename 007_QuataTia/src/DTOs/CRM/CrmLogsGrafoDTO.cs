/*
 * Aggregates a log result over a Desde to Hasta window into counts, product nodes, and client and
 * user facets; the lists start empty but Conteo has no initializer and is null until assigned, so
 * readers must check it. Analizados is an int while Total is a long.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLogsGrafoDTO
{
    public int Analizados { get; set; }
    public List<CrmLogFacetaDTO> Clientes { get; set; } = new();
    public CrmLogConteoDTO Conteo { get; set; }
    public DateTime Desde { get; set; }
    public string Error { get; set; } = string.Empty;
    public bool Exacto { get; set; }
    public DateTime Generado { get; set; }
    public DateTime Hasta { get; set; }
    public List<CrmLogProductoNodoDTO> Productos { get; set; } = new();
    public long Total { get; set; }
    public List<CrmLogFacetaDTO> Usuarios { get; set; } = new();
}
