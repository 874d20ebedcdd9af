/*
 * Names an entity, optionally its TableName, and lists its ColumnMetadataDTO columns.
 */
namespace QuataTia.DTOs.OBJ;

public class EntityMetadataDTO
{
    public List<ColumnMetadataDTO> Columns { get; set; } = new();
    public string EntityName { get; set; } = string.Empty;
    public string? TableName { get; set; }
}
