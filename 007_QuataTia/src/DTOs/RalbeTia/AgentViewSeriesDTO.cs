namespace QuataTia.DTOs.RalbeTia;

public class AgentViewSeriesDTO
{
    public string Name { get; set; } = string.Empty;
    public List<object> Points { get; set; } = new();
    public List<object> Values { get; set; } = new();
}
