/*
 * Pairs a Name with its SqlObjectKind; Name starts empty.
 */
namespace QuataTia.DTOs.Consola;

public class SqlObjectDTO
{
    public SqlObjectKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
}
