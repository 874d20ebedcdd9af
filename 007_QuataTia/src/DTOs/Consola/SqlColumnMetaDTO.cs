/*
 * Column metadata with CLR and provider type names, nullability and blob flags. ProviderTypeName,
 * BaseTable and BaseColumn are nullable and start null.
 */
namespace QuataTia.DTOs.Consola;

public class SqlColumnMetaDTO
{
    public string ClrTypeName { get; set; } = string.Empty;
    public bool IsNullable { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ProviderTypeName { get; set; }
    public bool IsBlob { get; set; }
    public bool IsTextBlob { get; set; }
    public string? BaseTable { get; set; }
    public string? BaseColumn { get; set; }
}
