/*
 * A named series that holds item Points and a parallel list of decimal Values that may be null.
 */
namespace QuataTia.DTOs.RalbeTia;

public class AgentViewSeriesDTO
{
    public string Name { get; set; } = string.Empty;
    public List<AgentViewItemDTO> Points { get; set; } = new();
    public List<decimal?> Values { get; set; } = new();
}
