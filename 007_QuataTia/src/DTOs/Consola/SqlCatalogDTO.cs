namespace QuataTia.DTOs.Consola;

public class SqlCatalogDTO
{
    public string Functions { get; set; } = string.Empty;
    public string Generators { get; set; } = string.Empty;
    public string Procedures { get; set; } = string.Empty;
    public string Tables { get; set; } = string.Empty;
    public string Triggers { get; set; } = string.Empty;
    public string Views { get; set; } = string.Empty;
}
