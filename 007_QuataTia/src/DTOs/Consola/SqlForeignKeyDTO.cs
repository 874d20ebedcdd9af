/*
 * Foreign key description. Columns and RefColumns are separate lists, both starting empty, and
 * nothing here checks that their lengths match.
 */
namespace QuataTia.DTOs.Consola;

public class SqlForeignKeyDTO
{
    public string Name { get; set; } = string.Empty;
    public string OnDelete { get; set; } = string.Empty;
    public string OnUpdate { get; set; } = string.Empty;
    public string RefTable { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = new();
    public List<string> RefColumns { get; set; } = new();
}
