/*
 * Returns one page of log items together with the Limit and Offset used and a long Total; Error
 * defaults to empty and Items to an empty list, so neither is null on construction.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLogsPaginadoDTO
{
    public string Error { get; set; } = string.Empty;
    public List<CrmLogItemDTO> Items { get; set; } = new();
    public int Limit { get; set; }
    public int Offset { get; set; }
    public string Query { get; set; } = string.Empty;
    public long Total { get; set; }
}
