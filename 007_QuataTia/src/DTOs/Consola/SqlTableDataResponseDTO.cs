/*
 * A page of rows, each a string-keyed dictionary of nullable values, with Page, PageSize and
 * TotalCount as ints.
 */
namespace QuataTia.DTOs.Consola;

public class SqlTableDataResponseDTO
{
    public List<SqlColumnDTO> Columns { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    public int TotalCount { get; set; }
}
