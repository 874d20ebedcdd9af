namespace QuataTia.DTOs.Consola;

public class SqlIndexDTO
{
    public bool Active { get; set; }
    public string ConstraintType { get; set; } = string.Empty;
    public bool Descending { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Statistics { get; set; } = string.Empty;
    public bool Unique { get; set; }
}
