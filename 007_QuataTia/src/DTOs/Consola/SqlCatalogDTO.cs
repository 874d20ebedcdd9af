/*
 * Groups catalog objects into six lists by kind. Every list starts empty rather than null, so
 * readers can enumerate any of them without a null check.
 */
namespace QuataTia.DTOs.Consola;

public class SqlCatalogDTO
{
    public List<SqlObjectDTO> Functions { get; set; } = new();
    public List<SqlObjectDTO> Generators { get; set; } = new();
    public List<SqlObjectDTO> Procedures { get; set; } = new();
    public List<SqlObjectDTO> Tables { get; set; } = new();
    public List<SqlObjectDTO> Triggers { get; set; } = new();
    public List<SqlObjectDTO> Views { get; set; } = new();
}
