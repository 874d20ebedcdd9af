/*
 * Index description. Statistics is a nullable double that stays null unless assigned, and Columns
 * starts empty.
 */
namespace QuataTia.DTOs.Consola;

public class SqlIndexDTO
{
    public bool Active { get; set; }
    public string ConstraintType { get; set; } = string.Empty;
    public bool Descending { get; set; }
    public string Name { get; set; } = string.Empty;
    public double? Statistics { get; set; }
    public List<string> Columns { get; set; } = new();
    public bool Unique { get; set; }
}
