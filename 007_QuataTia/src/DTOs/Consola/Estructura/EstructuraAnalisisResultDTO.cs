/*
 * Result for one Alias: an AnalisisId, the EstructuraDiffItemDTO items, a TotalScripts count and a
 * FinOk flag that defaults to false.
 */
namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraAnalisisResultDTO
{
    public string Alias { get; set; } = string.Empty;
    public string AnalisisId { get; set; } = string.Empty;
    public bool FinOk { get; set; }
    public List<EstructuraDiffItemDTO> Items { get; set; } = new();
    public int TotalScripts { get; set; }
}
