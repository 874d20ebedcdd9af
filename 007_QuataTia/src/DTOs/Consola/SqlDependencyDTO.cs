/*
 * One dependency entry with its Direccion, Kind and Name, plus the Campos involved, which start as
 * an empty list.
 */
namespace QuataTia.DTOs.Consola;

public class SqlDependencyDTO
{
    public string Direccion { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> Campos { get; set; } = new();
}
